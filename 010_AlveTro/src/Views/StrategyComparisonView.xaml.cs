/*
 * WPF user control code-behind that commits edits to the IsSelected grid column as soon as the
 * cell value changes.
 */
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Grid;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for StrategyComparisonView.xaml
    /// </summary>
    public partial class StrategyComparisonView : UserControl
    {
        public StrategyComparisonView()
        {
            InitializeComponent();
        }

        private void PickerView_CellValueChanging(object sender, CellValueChangedEventArgs e)
        {
            if (e.Column.FieldName == "IsSelected")
            {
                if (sender is TableView view)
                {
                    // PostEditor pushes the editor's pending value to the bound row immediately
                    // rather than when the cell loses focus.
                    view.PostEditor();
                }
            }
        }
    }
}
