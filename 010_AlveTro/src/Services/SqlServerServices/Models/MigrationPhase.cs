namespace AlveTro.Services.SqlServerServices.Models;

/// <summary>
/// Coarse phase of the SQL Server migration flow.
/// </summary>
public enum MigrationPhase
{
    /// <summary>Migration has not been started.</summary>
    NotStarted,
    /// <summary>Migration is running.</summary>
    InProgress,
    /// <summary>Migration finished successfully.</summary>
    Completed,
    /// <summary>Migration failed.</summary>
    Failed,
    /// <summary>Migration was cancelled before it started making changes.</summary>
    Cancelled
}
