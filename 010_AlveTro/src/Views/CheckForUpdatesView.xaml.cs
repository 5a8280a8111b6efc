using System.Windows.Controls;

namespace AlveTro.Views;

/// <summary>
/// Interaction logic for CheckForUpdatesView.xaml
/// </summary>
public partial class CheckForUpdatesView : UserControl
{
    /// <summary>
    /// Loads the markup for this view; the constructor holds no other logic.
    /// </summary>
    public CheckForUpdatesView()
    {
        InitializeComponent();
    }
}
