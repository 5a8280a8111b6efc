using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The DataDiagnosticsViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class DataDiagnosticsView : UserControl
{
    public DataDiagnosticsView()
    {
        InitializeComponent();
    }
}
