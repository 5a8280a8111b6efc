/*
 * Code-behind for a WPF user control whose constructor just initializes its markup.
 */
using System.Windows.Controls;

namespace AlveTro.ClassLibraries.ExcelImporter.Views
{
    public partial class MapOptionsView : UserControl
    {
        public MapOptionsView()
        {
            InitializeComponent();
        }
    }
}
