namespace AlveTro.Services.Background;

/// <summary>
/// The outcome of trying to unlock the install folder, with a description of it.
/// </summary>
public readonly record struct InstallDirectoryUnlockResult(InstallDirectoryUnlockOutcome Outcome, string Detail)
{
    /// <summary>
    /// Only the Unlocked outcome permits the swap. Every other outcome means current\ may still be
    /// held.
    /// </summary>
    public bool IsUnlocked => Outcome == InstallDirectoryUnlockOutcome.Unlocked;

    /// <summary>
    /// True when the update was deferred rather than failed.
    /// Every caller needs "do not run the swap, ask again later" _as well_ as "do not stop the user's
    /// work", so this is the branch they all share; deciding it in one place is what keeps them agreeing.
    /// </summary>
    public bool IsDeferral => Outcome is
        InstallDirectoryUnlockOutcome.DeferredSiblingProcess or
        InstallDirectoryUnlockOutcome.DeferredByUser;

    /// <summary>
    /// True when the service would not stop and still holds the program folder open.
    /// </summary>
    public bool IsUserActionable => Outcome == InstallDirectoryUnlockOutcome.ServiceStopFailed;

    public static InstallDirectoryUnlockResult Unlocked() =>
        new(InstallDirectoryUnlockOutcome.Unlocked, "The install folder is free.");

    public static InstallDirectoryUnlockResult SiblingProcess(string holder) =>
        new(InstallDirectoryUnlockOutcome.DeferredSiblingProcess,
            $"A AlveTro import is running from the program folder, so the update was deferred. It will install once that finishes ({holder}).");

    /// <summary>
    /// Reported as DeferredSiblingProcess, so callers that branch on IsDeferral treat a running
    /// updater the same as a running sibling app.
    /// </summary>
    public static InstallDirectoryUnlockResult UpdaterStillRunning(string holder) =>
        new(InstallDirectoryUnlockOutcome.DeferredSiblingProcess,
            $"An earlier AlveTro update is still running, so this update was deferred. It will install once that finishes ({holder}).");

    /// <summary>
    /// Also counts as a deferral, even though clearing it needs a restart of the computer rather
    /// than a later launch.
    /// </summary>
    public static InstallDirectoryUnlockResult UpdaterStuck(string holder) =>
        new(InstallDirectoryUnlockOutcome.DeferredSiblingProcess,
            $"An earlier AlveTro update is stuck and Windows would not let it be ended. Restart the computer, then open AlveTro and the update will install ({holder}).");

    /// <summary>
    /// The only outcome that is user-actionable, since the elevated stop offered by
    /// TryStopWithElevation can still clear it.
    /// </summary>
    public static InstallDirectoryUnlockResult ServiceStopFailed() =>
        new(InstallDirectoryUnlockOutcome.ServiceStopFailed,
            "The AlveTro Background Service is running and Windows would not let it stop. It has the program folder open, so the update cannot be installed until it is stopped.");

    public static InstallDirectoryUnlockResult DeferredByUser() =>
        new(InstallDirectoryUnlockOutcome.DeferredByUser,
            "The update is waiting for the AlveTro Background Service to be stopped.");

}
