/*
 * Code-behind for a WPF user control; construction only builds the content declared in XAML.
 */
using System.Windows.Controls;

namespace AlveTro.ClassLibraries.ExcelImporter.Views.ExcelViewParts
{
    public partial class ExcelDataGridView : UserControl
    {
        public ExcelDataGridView()
        {
            InitializeComponent();
        }
    }
}
