using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for ConfirmIssueFixView.xaml
/// </summary>
public partial class ConfirmIssueFixView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public ConfirmIssueFixView()
    {
        InitializeComponent();
    }
}
