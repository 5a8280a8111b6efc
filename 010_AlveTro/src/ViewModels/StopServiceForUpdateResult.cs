namespace AlveTro.ViewModels;

/// <summary>
/// Outcome of the pre-install dialog shown when the background PricingAPIHost service
/// is still running at install time. See business logic 1.7.37.4 for the full decision
/// tree. Also used by ShowCloseDialog (the "Stop Now" typed-confirmation retry path) and
/// SettingsViewModel ("Resume Running" restart-the-service retry path) regarding
/// DisableService's timing differences.
/// </summary>
public enum StopServiceForUpdateResult
{
    /// <summary>
    /// The user chose "Install After I Close the App" - nothing was stopped or
    /// disabled. The caller should reschedule the installer/runner via the usual
    /// deferred-install mechanism, exactly as has always happened when the service
    /// was still running at install time.
    /// </summary>
    Deferred,

    /// <summary>
    /// The user chose "Stop and Install Now" - the service was stopped (it had to be
    /// stopped for the installer to replace its files) but left set to manual-start,
    /// so it returns with no intervention if anything runs after. Set when the server
    /// runs in the app's own process (see ServerServiceService.IsRunningInApp): the
    /// service may be restoring a database, so it gets a chance to park safely before
    /// install - AskStopAndWaitAsync - and the dialog uses a stricter post-confirmation
    /// message about database safety.
    /// </summary>
    StopAndInstall,

    /// <summary>
    /// The user chose "Disable Service" (recommended) - the service was stopped and
    /// set to Disabled-start so nothing else can start it either. NOTE: unlike the
    /// first-ever runtime-server install path (Startup.cs's OnStartup), this does NOT
    /// also write the BackgroundServiceIsInstalled=true preference - see
    /// business logic 1.7.37.4's flow scope for why. The service has no UI/start
    /// affordance at all until a later, separately-triggered repair install runs
    /// (even with the app restarted in the meantime) because every app-side
    /// query path self-heals or refuses while that preference is false.
    /// </summary>
    DisableService
}
