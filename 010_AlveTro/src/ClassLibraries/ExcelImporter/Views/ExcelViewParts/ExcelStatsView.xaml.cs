/*
 * Code-behind for a WPF user control; its constructor simply loads the XAML-defined layout.
 */
using System.Windows.Controls;

namespace AlveTro.ClassLibraries.ExcelImporter.Views.ExcelViewParts
{
    public partial class ExcelStatsView : UserControl
    {
        public ExcelStatsView()
        {
            InitializeComponent();
        }
    }
}
