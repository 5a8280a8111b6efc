using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The GetHelpViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class GetHelpView : UserControl
{
    public GetHelpView()
    {
        InitializeComponent();
    }
}
