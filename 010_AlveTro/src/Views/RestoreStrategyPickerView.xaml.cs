/*
 * Code-behind for RestoreStrategyPickerView that only loads its XAML layout.
 */
using System.CodeDom.Compiler;
using System.Windows.Controls;

namespace AlveTro.Views
{
    public partial class RestoreStrategyPickerView : UserControl
    {
        public RestoreStrategyPickerView()
        {
            InitializeComponent();
        }
    }
}
