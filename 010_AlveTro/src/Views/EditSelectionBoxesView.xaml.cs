using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The EditSelectionBoxesViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class EditSelectionBoxesView : UserControl
{
    public EditSelectionBoxesView()
    {
        InitializeComponent();
    }
}
