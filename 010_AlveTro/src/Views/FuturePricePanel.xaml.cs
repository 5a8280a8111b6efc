using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The FuturePricePanelViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class FuturePricePanel : UserControl
{
    public FuturePricePanel()
    {
        InitializeComponent();
    }
}
