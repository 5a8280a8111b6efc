using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The FTPImportViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class FTPImportView : UserControl
{
    public FTPImportView()
    {
        InitializeComponent();
    }
}
