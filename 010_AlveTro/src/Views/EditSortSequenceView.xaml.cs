using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The EditSortSequenceViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class EditSortSequenceView : UserControl
{
    public EditSortSequenceView()
    {
        InitializeComponent();
    }
}
