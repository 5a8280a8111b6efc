using System.Windows;
using DevExpress.Xpf.Core;
using AlveTro.Extensions;
using AlveTro.Services.AutoUpdate;
using AlveTro.Startup.Services;

namespace AlveTro.Startup.ViewModels;

/// <summary>
/// The Help-menu dialogs of the startup windows (update check and issue report), usable from
/// windows that have no view model of their own; services come from the application container.
/// </summary>
public static class LicenseDialogHelper
{
    /// <summary>Runs the update check for the given window without waiting for it.</summary>
    public static void ShowUpdateDialogViaMessenger(Window owner)
    {
        _ = ShowUpdateDialogAsync(DI.Get<IAutoUpdateService>(), owner);
    }

    /// <summary>Opens the Submit Issue dialog for the given window without waiting for it.</summary>
    public static void ShowSubmitIssueDialog(Window owner)
    {
        _ = StartupIssueLauncher.ShowAsync(DI.Get<IServiceProvider>(), owner);
    }

    /// <summary>
    /// Checks for a newer release; when there is one and the user agrees, downloads it, applies it
    /// and restarts. Every outcome is told to the user.
    /// </summary>
    public static async Task ShowUpdateDialogAsync(IAutoUpdateService autoUpdateService, Window? owner)
    {
        const string caption = "Check for Updates";
        try
        {
            var check = await autoUpdateService.CheckForUpdatesAsync();
            if (!check.IsSuccess)
            {
                DXMessageBox.Show(owner, "Could not check for updates: " + check.ErrorMessage, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!check.Value.IsUpdateAvailable)
            {
                DXMessageBox.Show(owner, "AlveTro is up to date.", caption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var answer = DXMessageBox.Show(owner,
                $"AlveTro {check.Value.TargetFullRelease} is available.\n\nDownload and install it now? AlveTro restarts when the update is applied.",
                caption, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            var download = await autoUpdateService.DownloadUpdatesAsync();
            if (!download.IsSuccess)
            {
                DXMessageBox.Show(owner, "The update could not be downloaded: " + download.ErrorMessage, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var apply = autoUpdateService.ApplyUpdatesAndRestart();
            if (!apply.IsSuccess)
            {
                DXMessageBox.Show(owner, "The update could not be applied: " + apply.ErrorMessage, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            DXMessageBox.Show(owner, "Could not check for updates: " + ex.Message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
