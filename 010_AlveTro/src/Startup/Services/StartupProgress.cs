namespace AlveTro.Startup.Services;

/// <summary>
/// Represents progress information during application startup
/// </summary>
public class StartupProgress
{
    /// <summary>
    /// Overall percentage complete (0-100)
    /// </summary>
    public int PercentComplete { get; set; }

    /// <summary>
    /// Message describing current operation
    /// </summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>
    /// Number of completed steps
    /// </summary>
    public int CompletedSteps { get; set; }

    /// <summary>
    /// Total number of steps
    /// </summary>
    public int TotalSteps { get; set; }

    /// <summary>
    /// Indicates if a step was just completed
    /// </summary>
    public bool StepCompleted { get; set; }

    /// <summary>
    /// Indicates if there was an error
    /// </summary>
    public bool IsError { get; set; }

    /// <summary>
    /// Indicates if the license validation used offline mode (cached)
    /// </summary>
    public bool IsOfflineLicenseMode { get; set; }

    /// <summary>
    /// Days remaining in offline license grace period (if IsOfflineLicenseMode is true)
    /// </summary>
    public int OfflineLicenseDaysRemaining { get; set; }
}
