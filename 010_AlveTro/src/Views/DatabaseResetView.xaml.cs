using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The DatabaseResetViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class DatabaseResetView : UserControl
{
    public DatabaseResetView()
    {
        InitializeComponent();
    }
}
