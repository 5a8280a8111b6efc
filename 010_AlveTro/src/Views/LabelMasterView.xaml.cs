using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The LabelMasterViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class LabelMasterView : UserControl
{
    public LabelMasterView()
    {
        InitializeComponent();
    }
}
