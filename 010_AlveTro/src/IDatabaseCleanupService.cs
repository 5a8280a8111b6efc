/*
 * Asynchronous contract for scanning tables, dropping removable ones, optimizing past a default
 * threshold of 20 percent and reporting database space.
 */
using AlveTro.Server.Operations;
public interface IDatabaseCleanupService
{
    Task<DatabaseTableScan> ScanTablesAsync();

    Task<int> DropRemovableTablesAsync();

    Task<bool> OptimizeDatabaseIfNeededAsync(decimal thresholdPercent = 20m, bool dropRemovableTables = false);

    Task<DatabaseSpaceReport> GetDatabaseSpaceReportAsync();

    bool ShrinkAllowed { get; }
}
