using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for BackupDatabaseOptionsView.xaml
/// </summary>
public partial class BackupDatabaseOptionsView : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML layout; this view has no code-behind logic.
    /// </summary>
    public BackupDatabaseOptionsView()
    {
        InitializeComponent();
    }


}
