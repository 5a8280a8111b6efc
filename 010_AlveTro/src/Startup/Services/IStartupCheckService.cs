using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using AlveTro.Startup.ViewModels;

namespace AlveTro.Startup.Services;

/// <summary>
/// Runs the ordered startup checks once and remembers that they are done.
/// </summary>
public interface IStartupCheckService
{
    /// <summary>
    /// Gets whether startup checks have been completed.
    /// </summary>
    bool AppStartupChecksCompleted { get; }

    /// <summary>
    /// Resets the startup checks flag, forcing checks to run again on next window open.
    /// </summary>
    void ResetStartupChecksFlag();

    /// <summary>
    /// Runs all startup checks: SQL Server Services -> Server and Database -> Validate Schema -> Migrate Data -> License.
    /// Each check runs sequentially and performs its actions before moving to the next.
    /// </summary>
    /// <param name="progressCallback">Callback to report overall progress (0-100) and current status message</param>
    /// <param name="cancellationToken">Optional cancellation token</param>
    Task RunStartupChecksAsync(Action<StartupProgress> progressCallback, CancellationToken cancellationToken, bool headless = false);

    /// <summary>
    /// Sets the splash view model on the service.
    /// </summary>
    void SetSplashViewModel(SplashScreenNewViewModel splashViewModel);

    /// <summary>
    /// Sets the startup window reference on the service.
    /// </summary>
    void SetStartupWindow(Window window);
}
