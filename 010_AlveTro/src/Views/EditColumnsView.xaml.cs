using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The EditColumnsViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class EditColumnsView : UserControl
{
    public EditColumnsView()
    {
        InitializeComponent();
    }
}
