namespace AlveTro.Common;

/// <summary>
/// Identifies how the application was started.
/// </summary>
public enum AppLaunchSource
{
    /// <summary>Launched from the Windows Start menu or desktop shortcut.</summary>
    Desktop,
    /// <summary>Started by the background Windows service.</summary>
    Service,
    /// <summary>Launched manually.</summary>
    Manual,
    /// <summary>Relaunched after a restore.</summary>
    Restore,
    BackgroundService,
    Interactive,
}
