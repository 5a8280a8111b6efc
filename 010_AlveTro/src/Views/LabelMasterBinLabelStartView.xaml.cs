using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The LabelMasterBinLabelStartViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class LabelMasterBinLabelStartView : UserControl
{
    public LabelMasterBinLabelStartView()
    {
        InitializeComponent();
    }
}
