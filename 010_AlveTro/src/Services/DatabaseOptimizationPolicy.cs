using AlveTro.Common.Models;

namespace AlveTro.Services;

/// <summary>
/// Pure decision helpers for the scheduled database optimization, kept free of database access
/// so the Azure SQL rule can be unit-tested without a live database.
/// Azure SQL manages its own storage, so the shrink step is skipped there.
/// </summary>
public static class DatabaseOptimizationPolicy
{
    public const string AzureSkipReason =
        "This database is hosted on Azure SQL, which manages its own storage. The shrink step is skipped.";

    /// <summary>
    /// False only when the server positively identified itself as Azure SQL. A failed or
    /// inconclusive version check keeps the full-optimization behavior.
    /// </summary>
    public static bool ShrinkAllowed(SQLServerVersionResult? version) => version?.IsAzureSql != true;

    /// <summary>
    /// False only when the server positively identified itself as Azure SQL. A failed or
    /// inconclusive version check keeps the run-everything behavior, as with ShrinkAllowed above.
    /// </summary>
    public static bool AutomaticMaintenanceAllowed(SQLServerVersionResult? version) => version?.IsAzureSql != true;
}
