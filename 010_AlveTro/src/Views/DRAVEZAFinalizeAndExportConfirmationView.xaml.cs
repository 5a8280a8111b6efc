using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The DRAVEZAFinalizeAndExportConfirmationViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class DRAVEZAFinalizeAndExportConfirmationView : UserControl
{
    public DRAVEZAFinalizeAndExportConfirmationView()
    {
        InitializeComponent();
    }
}
