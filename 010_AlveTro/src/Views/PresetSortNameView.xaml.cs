/*
 * Code-behind for a user control whose constructor only loads the XAML that declares its content.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for PresetSortNameView.xaml
    /// </summary>
    public partial class PresetSortNameView : UserControl
    {
        public PresetSortNameView()
        {
            this.InitializeComponent();
        }
    }
}
