/*
 * Code-behind for a WPF user control; the constructor only runs InitializeComponent on its markup.
 */
using System.Windows.Controls;

namespace AlveTro.ClassLibraries.ExcelImporter.Views.ExcelViewParts
{
    public partial class PostImportSqlView : UserControl
    {
        public PostImportSqlView()
        {
            InitializeComponent();
        }
    }
}
