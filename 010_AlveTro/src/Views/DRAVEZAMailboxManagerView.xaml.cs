using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The DRAVEZAMailboxManagerViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class DRAVEZAMailboxManagerView : UserControl
{
    public DRAVEZAMailboxManagerView()
    {
        InitializeComponent();
    }
}
