/*
 * Code-behind for a user control; the constructor only loads the XAML, so all layout and bindings
 * live in markup.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for NewProductImportResultsView.xaml
    /// </summary>
    public partial class NewProductImportResultsView : UserControl
    {
        public NewProductImportResultsView()
        {
            this.InitializeComponent();
        }
    }
}
