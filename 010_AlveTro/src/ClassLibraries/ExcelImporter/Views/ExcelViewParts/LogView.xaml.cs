/*
 * Code-behind for a WPF user control whose constructor only builds its XAML.
 */
using System.Windows.Controls;

namespace AlveTro.ClassLibraries.ExcelImporter.Views.ExcelViewParts
{
    public partial class LogView : UserControl
    {
        public LogView()
        {
            InitializeComponent();
        }
    }
}
