using System.Windows.Controls;

namespace AlveTro.Startup.Views.Panels;

public partial class RenameDatabasePanel : UserControl
{
    /// <summary>
    /// InitializeComponent loads the XAML; the markup binds to the view model the host sets as DataContext.
    /// </summary>
    public RenameDatabasePanel() => InitializeComponent();
}
