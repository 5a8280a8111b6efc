/*
 * Code-behind for a WPF user control whose constructor only loads its XAML content.
 */
using System.Windows.Controls;

namespace AlveTro.ClassLibraries.ExcelImporter.Views
{
    public partial class ExcelImportView : UserControl
    {
        public ExcelImportView()
        {
            InitializeComponent();
        }
    }
}
