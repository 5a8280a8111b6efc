using System.Windows.Controls;

namespace AlveTro.Startup.Views.Panels;

public partial class SqlInstancesPanel : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML; the markup holds only an empty grid.
    /// </summary>
    public SqlInstancesPanel() => InitializeComponent();
}
