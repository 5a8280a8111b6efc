/*
 * Code-behind for a WPF user control. The constructor only calls InitializeComponent to build its
 * markup.
 */
using DevExpress.Xpf.Ribbon;
using System.Windows.Controls;

namespace AlveTro.ClassLibraries.ExcelImporter.Views
{
    public partial class ExcelImporterMainView : UserControl
    {
        public ExcelImporterMainView()
        {
            InitializeComponent();
        }
    }
}
