using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for DatabaseMaintenanceView.xaml
/// </summary>
public partial class DatabaseMaintenanceView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public DatabaseMaintenanceView()
    {
        InitializeComponent();
    }
}
