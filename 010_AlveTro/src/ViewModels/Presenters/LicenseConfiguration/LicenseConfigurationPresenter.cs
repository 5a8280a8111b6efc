/*
 * Shows the license configuration dialog as a modal window on the UI dispatcher and returns
 * whether the user asked to retry validation. A view model resolved from the service provider is
 * initialized and awaited before the window is built, and its ShouldRetry flag becomes the result
 * when the window closes. A TaskCompletionSource links the window's Closed event to the awaiting
 * caller. If anything in the dispatcher work throws, the result is false.
 */
using System.Windows.Threading;
using AlveTro.Startup.Services;
using AlveTro.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Windows;

namespace AlveTro.ViewModels.Presenters.LicenseConfiguration;

public class LicenseConfigurationPresenter(
    ILogger<LicenseConfigurationPresenter> logger,
    IServiceProvider serviceProvider,
    Dispatcher dispatcher)
{
    public async Task<bool> ShowLicenseConfigurationAsync(string errorMessage, LicenseValidationResult validationResult)
    {
        logger.LogInformation("Showing license configuration dialog - Reason: {Reason}",
            validationResult.FailureReason);

        // The caller awaits this task rather than the dispatcher operation. Awaiting InvokeAsync
        // with an async lambda only waits until the lambda's first await, not until the dialog
        // closes. The task is completed by either the Closed handler or the catch block.
        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

        await dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // Get the ViewModel directly from DI
                LicenseConfigurationViewModel viewModel = serviceProvider.GetRequiredService<LicenseConfigurationViewModel>();
                await viewModel.InitializeAsync(errorMessage, validationResult);
                logger.LogDebug("ViewModel initialization completed");

                // Get main window if available
                Window? mainWindow = Application.Current.MainWindow;
                if (mainWindow == null)
                {
                    logger.LogWarning("MainWindow not yet available, waiting...");
                    // Only one 100 ms wait and re-read is made. If there is still no main window,
                    // the dialog is centered on the screen and has no owner.
                    await Task.Delay(100);
                    mainWindow = Application.Current.MainWindow;
                }

                // Create window manually with DataContext
                LicenseConfigurationWindow window = new()
                {
                    DataContext = viewModel
                };

                if (mainWindow != null)
                {
                    window.Owner = mainWindow;
                    window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    logger.LogDebug("License window owner set to MainWindow");
                }
                else
                {
                    // MainWindow not available at startup, center on screen
                    window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    logger.LogWarning("MainWindow not available, showing as standalone centered on screen");
                }

                // Subscribe to window closed event to get the result
                window.Closed += (s, e) =>
                {
                    // ShouldRetry is true only when SaveAndRetryAsync got past CanSaveAndRetry.
                    // Cancel, or closing the window another way, leaves it false.
                    bool shouldRetry = viewModel.ShouldRetry;
                    logger.LogInformation("License configuration dialog closed - Retry: {ShouldRetry}", shouldRetry);
                    tcs.SetResult(shouldRetry);
                };

                logger.LogDebug("Showing license configuration window as modal dialog");

                // ShowDialog blocks this dispatcher frame until the window closes. Closed
                // therefore fires, and the result is set, before the debug log below runs.
                window.ShowDialog();

                logger.LogDebug("License configuration window closed");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error showing license configuration dialog");
                // False tells the caller not to retry license validation.
                tcs.SetResult(false);
            }
        });

        return await tcs.Task;
    }
}
