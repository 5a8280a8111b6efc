/*
 * Code-behind for a WPF user control; the constructor only calls InitializeComponent for its
 * markup.
 */
using System.Windows.Controls;

namespace AlveTro.ClassLibraries.ExcelImporter.Views.ExcelViewParts
{
    public partial class ExcelColumnConfigView : UserControl
    {
        public ExcelColumnConfigView()
        {
            InitializeComponent();
        }
    }
}
