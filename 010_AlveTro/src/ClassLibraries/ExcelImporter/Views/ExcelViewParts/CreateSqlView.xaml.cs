/*
 * Code-behind for a WPF user control; construction just loads the XAML-defined content.
 */
using System.Windows.Controls;

namespace AlveTro.ClassLibraries.ExcelImporter.Views.ExcelViewParts
{
    public partial class CreateSqlView : UserControl
    {
        public CreateSqlView()
        {
            InitializeComponent();
        }
    }
}
