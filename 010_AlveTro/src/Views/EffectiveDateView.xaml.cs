using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The EffectiveDateViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class EffectiveDateView : UserControl
{
    public EffectiveDateView()
    {
        InitializeComponent();
    }
}
