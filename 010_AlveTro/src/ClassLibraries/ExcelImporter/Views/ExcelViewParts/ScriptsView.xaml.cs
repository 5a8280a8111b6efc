/*
 * Code-behind for a WPF user control that only loads its XAML content.
 */
using System.Windows.Controls;

namespace AlveTro.ClassLibraries.ExcelImporter.Views.ExcelViewParts
{
    public partial class ScriptsView : UserControl
    {
        public ScriptsView()
        {
            InitializeComponent();
        }
    }
}
