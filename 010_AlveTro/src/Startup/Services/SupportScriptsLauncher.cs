/*
 * Opens the installation scripts view in a modal window, behind a support password. The password
 * dialog is built in code by PromptForPassword; a correct entry sets a static flag, so later calls
 * in the same process skip the prompt. A wrong password shows a warning and leaves the flag unset,
 * while a cancel returns silently; in both cases no scripts window opens. Once authorized, script
 * preloading starts without being awaited and the view is shown with its view model as
 * DataContext.
 */
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Editors;
using Microsoft.Extensions.DependencyInjection;
using AlveTro.ViewModels;

namespace AlveTro.Startup.Services;

/// <summary>
/// Opens the InstallationScriptsView as a modal ThemedWindow.
/// Requests a support password on first open; no re-prompt for subsequent opens
/// in the same session.
/// </summary>
public static class SupportScriptsLauncher
{
    /// <summary>
    /// Static, so it lasts for the whole process; no shown code resets it.
    /// </summary>
    private static bool _authorized;

    public static void Show(IServiceProvider serviceProvider, System.Windows.Window? owner = null)
    {
        // Falls back to the active window, then to the application's main window.
        owner ??= System.Windows.Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive)
                  ?? System.Windows.Application.Current.MainWindow;

        if (!_authorized)
        {
            // The cancelled flag keeps a user who backs out from seeing the incorrect-password
            // warning.
            if (!PromptForPassword(owner, out bool cancelled))
            {
                if (!cancelled)
                    DXMessageBox.Show(owner,
                        "That support password is not correct. Support Scripts are intended for LorraBex support — contact support@helpdesk.example if you need them.",
                        "Support Scripts",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                return;
            }
            _authorized = true;
        }

        var viewModel = serviceProvider.GetRequiredService<InstallationScriptsViewModel>();
        // Not awaited, so the window below opens while the scripts are still loading.
        _ = viewModel.PreloadAllScriptsAsync();
        var view = new AlveTro.Views.InstallationScriptsView { DataContext = viewModel };

        var window = new ThemedWindow
        {
            Title = "Support Scripts",
            Content = view,
            SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            ShowInTaskbar = true,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            Owner = owner
        };

        window.ShowDialog();
    }

    /// <summary>
    /// Returns true only when the user pressed OK and the entered password matches a fixed string,
    /// compared case-insensitively.
    /// </summary>
    internal static bool PromptForPassword(System.Windows.Window owner, out bool cancelled)
    {
        cancelled = false;

        var pwBox = new PasswordBoxEdit { Width = 220 };
        var promptLabel = new System.Windows.Controls.TextBlock
        {
            Text = "Enter support password:",
            Margin = new System.Windows.Thickness(0, 0, 0, 8)
        };

        var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(20) };
        panel.Children.Add(promptLabel);
        panel.Children.Add(pwBox);

        bool confirmed = false;
        // Declared before the buttons so their click handlers capture the variable; it is assigned
        // the window further down, before the dialog can be shown and clicked.
        ThemedWindow? pwWindow = null;

        // IsDefault lets Enter trigger OK; IsCancel lets Escape trigger Cancel.
        var okBtn = new System.Windows.Controls.Button { Content = "OK", Width = 80, Margin = new System.Windows.Thickness(0, 0, 8, 0), IsDefault = true };
        var cancelBtn = new System.Windows.Controls.Button { Content = "Cancel", Width = 80, IsCancel = true };

        okBtn.Click += (_, _) => { confirmed = true; pwWindow?.Close(); };
        cancelBtn.Click += (_, _) => { pwWindow?.Close(); };

        var buttonRow = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new System.Windows.Thickness(20, 8, 20, 16)
        };
        buttonRow.Children.Add(okBtn);
        buttonRow.Children.Add(cancelBtn);

        var root = new System.Windows.Controls.StackPanel();
        root.Children.Add(panel);
        root.Children.Add(buttonRow);

        pwWindow = new ThemedWindow
        {
            Title = "Authorization Required",
            Content = root,
            Width = 320,
            SizeToContent = System.Windows.SizeToContent.Height,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowInTaskbar = false,
            Owner = owner
        };

        pwWindow.ShowDialog();
        // Closing the dialog any way other than OK, including the title-bar close, leaves
        // confirmed false and counts as a cancel.
        cancelled = !confirmed;
        return confirmed && string.Equals(pwBox.Password, "<support-password>", StringComparison.OrdinalIgnoreCase);
    }
}
