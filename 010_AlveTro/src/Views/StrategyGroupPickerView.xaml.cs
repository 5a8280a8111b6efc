using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for StrategyGroupPickerView.xaml
/// </summary>
public partial class StrategyGroupPickerView : UserControl
{
    public StrategyGroupPickerView()
    {
        InitializeComponent();
    }
}
