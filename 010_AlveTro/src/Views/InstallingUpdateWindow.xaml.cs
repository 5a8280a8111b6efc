using System.Windows;

namespace AlveTro.Views;

/// <summary>
/// Shown modeless while Velopack applies a downloaded update and restarts the app; the caller
/// closes it if the apply fails.
/// </summary>
public partial class InstallingUpdateWindow : Window
{
    public InstallingUpdateWindow(string version)
    {
        InitializeComponent();
        MessageText.Text = $"Installing AlveTro {version}…";
    }
}
