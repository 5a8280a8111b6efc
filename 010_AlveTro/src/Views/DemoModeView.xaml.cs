using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The DemoModeViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class DemoModeView : UserControl
{
    public DemoModeView()
    {
        InitializeComponent();
    }
}
