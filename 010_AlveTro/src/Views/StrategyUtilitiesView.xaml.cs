/*
 * A user control with no logic beyond initializing its XAML components.
 */
using System.Windows.Controls;

namespace AlveTro.Views;

public partial class StrategyUtilitiesView : UserControl
{
    public StrategyUtilitiesView()
    {
        InitializeComponent();
    }
}
