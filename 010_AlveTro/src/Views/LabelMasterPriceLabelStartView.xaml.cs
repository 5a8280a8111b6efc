using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The LabelMasterPriceLabelStartViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class LabelMasterPriceLabelStartView : UserControl
{
    public LabelMasterPriceLabelStartView()
    {
        InitializeComponent();
    }
}
