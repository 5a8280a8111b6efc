namespace AlveTro.Common.Models.Diagnostics;

/// <summary>
/// Possible causes of a SQL Server resource failure.
/// </summary>
public enum SqlResourceCause
{
    /// <summary>
    /// Undetermined is the default when none of the listed causes can be identified.
    /// </summary>
    Undetermined,
    MaxServerMemoryTooLow,
    ComputerLowOnMemory,
    SmallComputer,
    ExpressMemoryCap,
    LogFull,
    DataFileFull,
    ExpressSizeLimit,
}
