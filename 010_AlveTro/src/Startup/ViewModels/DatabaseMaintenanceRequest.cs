namespace AlveTro.Startup.ViewModels;

/// <summary>
/// Reason the maintenance screen was opened, per business logic 1.3.23. Each value
/// scopes which work the screen runs after the user confirms.
/// </summary>
public enum DatabaseMaintenanceRequest
{
    /// <summary>
    /// Open only the optimize/shrink half: reindex, update statistics, and the
    /// runtime-guarded shrink. Reset is not offered and is never triggered.
    /// </summary>
    OptimizeShrink,

    /// <summary>
    /// Open only the Reset section: drop & re-import store-specific data after a fresh
    /// MasterData import. The optimize/shrink half is not run from here.
    /// </summary>
    ResetDatabase,

    /// <summary>
    /// Open in maintenance-scripts mode (bus 1.4.96): optimize/shrink, table rebuild,
    /// library refresh, then backup of the selected targets.
    /// </summary>
    RunMaintenanceScripts,
}
