using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The GetInputViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class GetInputView : UserControl
{
    public GetInputView()
    {
        InitializeComponent();
    }
}
