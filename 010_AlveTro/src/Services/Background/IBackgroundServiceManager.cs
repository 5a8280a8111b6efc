namespace AlveTro.Services.Background
{
    /// <summary>
    /// NotInstalled is kept apart from Stopped so callers do not try to start a missing service.
    /// </summary>
    public enum BackgroundServiceStatus
    {
        NotInstalled,
        Stopped,
        Running,
        Other
    }

    /// <summary>
    /// Outcome of an attempt to quiesce the install directory binaries before a FOD swap.
    /// Captures both whether the unlock was safe to proceed and diagnostics for the most
    /// recent attempt, which the boot fast-path writes to the settings DB after the user
    /// relaunches so diagnosis is possible without attaching a debugger or reproducing
    /// on a second machine.
    /// </summary>
    public enum InstallDirectoryUnlockOutcome
    {
        /// <summary>Service stopped (if running), no sibling AlveTro processes alive.</summary>
        Unlocked,

        /// <summary>Service free but one or more AlveTro.exe processes are still running outside the service — refused to swap.</summary>
        DeferredSiblingProcess,

        /// <summary>SCM stop did not reach Stopped within the wait budget.</summary>
        ServiceStopFailed,

        /// <summary>User cancelled the deferral prompt.</summary>
        DeferredByUser
    }
}
