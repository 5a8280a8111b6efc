namespace AlveTro.Startup.Services;

/// <summary>
/// Reported in this order while a script runs.
/// </summary>
public enum ScriptRunnerState
{
    /// <summary>Elevation was requested and Windows is showing its administrator prompt.</summary>
    WaitingForElevation,

    /// <summary>The (possibly elevated) script is running.</summary>
    Running,

    /// <summary>The process has exited; final output is in the returned result.</summary>
    Finished
}
