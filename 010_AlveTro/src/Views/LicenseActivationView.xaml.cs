using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The LicenseActivationViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class LicenseActivationView : UserControl
{
    public LicenseActivationView()
    {
        InitializeComponent();
    }
}
