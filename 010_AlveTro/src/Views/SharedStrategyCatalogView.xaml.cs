/*
 * Code-behind for SharedStrategyCatalogView that only loads its XAML layout.
 */
using System.CodeDom.Compiler;
using System.Windows.Controls;

namespace AlveTro.Views
{
    public partial class SharedStrategyCatalogView : UserControl
    {
        public SharedStrategyCatalogView()
        {
            InitializeComponent();
        }
    }
}
