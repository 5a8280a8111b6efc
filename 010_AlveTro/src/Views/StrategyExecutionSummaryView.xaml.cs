/*
 * Code-behind for a WPF user control whose constructor only loads the layout from its XAML.
 */
using System.Windows.Controls;

namespace AlveTro.Views
{
    /// <summary>
    /// Interaction logic for StrategyExecutionSummaryView.xaml
    /// </summary>
    public partial class StrategyExecutionSummaryView : UserControl
    {
        public StrategyExecutionSummaryView()
        {
            InitializeComponent();
        }
    }
}
