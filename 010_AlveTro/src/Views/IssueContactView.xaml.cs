using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// The IssueContactViewModel dialog; everything it does goes through its bindings.
/// </summary>
public partial class IssueContactView : UserControl
{
    public IssueContactView()
    {
        InitializeComponent();
    }
}
