using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The FTPExportViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class FTPExportView : UserControl
{
    public FTPExportView()
    {
        InitializeComponent();
    }
}
