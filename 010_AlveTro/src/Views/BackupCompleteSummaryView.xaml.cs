using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for BackupCompleteSummaryView.xaml
/// </summary>
public partial class BackupCompleteSummaryView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML layout; this view has no code-behind logic.
    /// </summary>
    public BackupCompleteSummaryView()
    {
        InitializeComponent();
    }
}
