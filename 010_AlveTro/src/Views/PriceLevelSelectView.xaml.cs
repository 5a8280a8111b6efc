/*
 * User control code-behind holding no state or handlers; the constructor only builds the elements
 * declared in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for PriceLevelSelectView.xaml
    /// </summary>
    public partial class PriceLevelSelectView : UserControl
    {
        public PriceLevelSelectView()
        {
            this.InitializeComponent();
        }
    }
}
