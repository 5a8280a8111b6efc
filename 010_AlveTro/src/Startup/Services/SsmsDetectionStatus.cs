namespace AlveTro.Startup.Services;

/// <summary>
/// Result of checking for an installed SSMS.
/// </summary>
public enum SsmsDetectionStatus
{
    /// <summary>Detection could not tell.</summary>
    Unknown,
    /// <summary>SSMS is not installed.</summary>
    NotInstalled,
    /// <summary>SSMS is installed but older than required.</summary>
    NeedsUpgrade,
    /// <summary>SSMS is installed and current.</summary>
    UpToDate
}
