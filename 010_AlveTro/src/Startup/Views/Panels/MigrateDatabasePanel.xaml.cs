using System.Windows.Controls;

namespace AlveTro.Startup.Views.Panels;

public partial class MigrateDatabasePanel : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML; the markup holds only an empty grid.
    /// </summary>
    public MigrateDatabasePanel() => InitializeComponent();
}
