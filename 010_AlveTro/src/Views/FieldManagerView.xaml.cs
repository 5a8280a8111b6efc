using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The FieldManagerViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class FieldManagerView : UserControl
{
    public FieldManagerView()
    {
        InitializeComponent();
    }
}
