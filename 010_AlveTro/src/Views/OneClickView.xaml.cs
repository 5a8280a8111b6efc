/*
 * Code-behind with no logic; its constructor only builds the user control's elements from the
 * paired XAML.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for OneClickView.xaml
    /// </summary>
    public partial class OneClickView : UserControl
    {
        public OneClickView()
        {
            this.InitializeComponent();
        }
    }
}
