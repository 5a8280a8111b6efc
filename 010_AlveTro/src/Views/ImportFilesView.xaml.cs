using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The ImportFilesViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class ImportFilesView : UserControl
{
    public ImportFilesView()
    {
        InitializeComponent();
    }
}
