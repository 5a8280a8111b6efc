using AlveTro.Server.Operations;
using Dapper;

using AlveTro.Common;
using AlveTro.Common.Helper;
using AlveTro.Common.Services;
using AlveTro.Services;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;



/// <summary>
/// SQL Server optimization logic for AlveTro.
///
/// Pipeline:
///   1. Remove obsolete tables        - OPT-IN, runs only when the caller asks for it, and before
///                                        the shrink so the shrink reclaims what the drops free.
///                                        Tables with any other name are counted separately as
///                                        unrecognized and are never removed.
///   2. Shrink database + log.
///      Skipped for Azure SQL Database: the platform manages storage and a shrink is not run there.
///      Policy: Services/DatabaseOptimizationPolicy.
///   3. Rebuild fragmented indexes (ALTER INDEX ... REBUILD).
///   4. Refresh statistics.
///
/// Space savings are reported as the difference in total file size before and after the run.
/// </summary>
public class DatabaseCleanupService : IDatabaseCleanupService
{
    private readonly ILogger<DatabaseCleanupService> logger;
    private readonly DatabaseService databaseService;
    private readonly IProgressUpdaterService progressUpdater;
    /// <summary>
    /// Progress checkpoints on a 0 to 100 scale: shrink 10, log shrink 15, rebuild 15 to 80,
    /// statistics 95, done 100.
    /// </summary>
    private const int TotalProgress = 100;
    private const int ShrinkDatabaseProgress = 10;
    private const int ShrinkLogProgress = 15;
    private const int RebuildProgressSpan = 65;
    private const int UpdateStatsProgress = 95;

    public DatabaseCleanupService(
        ILogger<DatabaseCleanupService> logger,
        DatabaseService databaseService,
        IProgressService progressService)
    {
        this.logger = logger;
        this.databaseService = databaseService;
        (IProgressUpdaterService? progressUpdater, _) =
            progressService.GetProgressUpdaterConfiguration(nameof(DatabaseCleanupService));
        this.progressUpdater = progressUpdater;
    }

    /// <summary>
    /// True when this server is not Azure SQL Database, so DBCC SHRINKDATABASE is run.
    /// </summary>
    public bool ShrinkAllowed => DatabaseOptimizationPolicy.ShrinkAllowed(databaseService.SQLServerVersionDetails);

    /// <summary>
    /// Reads the user tables and splits them by the table cleanup policy: tables with a known
    /// obsolete name are removable, everything else is reported as unrecognized. Split out so the
    /// scan can be run without executing a destructive drop.
    /// </summary>
    public async Task<DatabaseTableScan> ScanTablesAsync()
    {
        try
        {
            List<string>? tables = await databaseService
                .QueryAsync<string>("SELECT name FROM sys.tables WHERE is_ms_shipped = 0 ORDER BY name",
                    commandTimeout: 600);

            // An empty database and a null result give the same empty scan, and the drop step then
            // returns 0.
            if (tables is null || tables.Count == 0)
            {
                logger.LogWarning("No user tables found in the current database.");
                return new DatabaseTableScan(Array.Empty<string>(), Array.Empty<string>());
            }

            List<string> removable = new();
            List<string> unrecognized = new();
            foreach (string table in tables)
            {
                // A disposition other than Removable or Unrecognized matches no case, so that
                // table appears in neither list and is only counted in the total.
                switch (DatabaseTableCleanupPolicy.Classify(table))
                {
                    case TableDisposition.Removable:
                        removable.Add(table);
                        break;
                    case TableDisposition.Unrecognized:
                        unrecognized.Add(table);
                        break;
                }
            }

            logger.LogInformation(
                "Table scan: {Total} tables, {Removable} obsolete, {Unrecognized} unrecognized. " +
                "Unrecognized tables are reported only and will never be removed.",
                tables.Count, removable.Count, unrecognized.Count);
            // Only the removable list goes through OrderForDrop. Unrecognized names keep the
            // alphabetical order from the query.
            return new DatabaseTableScan(DatabaseTableCleanupPolicy.OrderForDrop(removable), unrecognized);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error while scanning tables. Reporting nothing to remove.");
            return new DatabaseTableScan(Array.Empty<string>(), Array.Empty<string>());
        }
    }

    /// <summary>
    /// Drops tables that are on the obsolete list, and only those.
    /// </summary>
    /// <remarks>
    /// Unrecognized tables are reported by the scan and left untouched.
    ///
    /// Unreferenced targets are dropped first; a target referenced by a foreign key is parked and
    /// retried once the rest of the pass has run, because SQL Server refuses the drop until every
    /// referencing table is gone.
    /// </remarks>
    /// <returns>The number of tables actually removed.</returns>
    public async Task<int> DropRemovableTablesAsync()
    {
        DatabaseTableScan scan = await ScanTablesAsync();
        if (scan.Removable.Count == 0)
        {
            logger.LogInformation("No obsolete tables to remove.");
            return 0;
        }

        logger.LogInformation("Removing {Count} obsolete table(s).", scan.Removable.Count);

        int droppedCount = 0;
        List<string> blockedByForeignKey = new();

        // The splash screen is hidden only after both passes complete. An exception that escapes
        // TryDropAsync would leave it shown, because this method has no finally block.
        progressUpdater.ShowSplashScreen();

        for (int index = 0; index < scan.Removable.Count; index++)
        {
            string table = scan.Removable[index];
            progressUpdater.SetSplashScreenState($"Removing obsolete table {table}", "");
            progressUpdater.SetSplashScreenProgress(
                new SetSplashScreenProgressEventArgs(index + 1, scan.Removable.Count));

            droppedCount += await TryDropAsync(table, blockedByForeignKey);
        }

        // Runs after every other target has been tried, so tables that referenced these ones may
        // already be gone. Tables parked here are tried exactly once more.
        foreach (string table in blockedByForeignKey)
        {
            droppedCount += await TryDropAsync(table, parkedForRetry: null);
        }

        logger.LogInformation(
            "Cleanup complete. Removed {SuccessCount} of {Count} obsolete table(s).",
            droppedCount, scan.Removable.Count);

        progressUpdater.HideSplashScreen();

        return droppedCount;
    }

    /// <summary>
    /// Drops a single table, returning 1 when something was removed and 0 when there was nothing to do.
    /// </summary>
    /// <remarks>
    /// <paramref name="parkedForRetry"/> is null on the second pass so a still-referenced target the
    /// second time round is logged as a failure rather than queued again.
    /// </remarks>
    private async Task<int> TryDropAsync(string table, List<string>? parkedForRetry)
    {
        // This check runs even though the scan has already classified the name. Any name that is
        // not on the obsolete list is refused before it reaches the dynamic DROP statement.
        if (!DatabaseTableCleanupPolicy.IsRemovableTable(table))
        {
            // Belt and braces: DropRemovableTablesAsync is the only caller and it only passes
            // names the policy has already classified, but a later edit must not be able to turn
            // this into a dynamic-SQL sink by handing it anything else.
            logger.LogError("Refusing to drop table {Table}: it is not on the obsolete-table list.", table);
            return 0;
        }

        try
        {
            // Closing brackets are doubled so the name stays a single quoted identifier.
            await databaseService.ExecuteAsync($"DROP TABLE [{table.Replace("]", "]]")}]", commandTimeout: 300);
            logger.LogInformation("Dropped obsolete table: {Table}", table);
            return 1;
        }
        catch (SqlException ex) when (ex.Number == 3701)
        {
            logger.LogInformation("Obsolete table {Table} was already gone.", table);
            return 0;
        }
        catch (SqlException ex) when (ex.Number == 3726
                                      && parkedForRetry is not null)
        {
            logger.LogWarning("Obsolete table {Table} is referenced by a foreign key. Retrying after the rest of the pass.", table);
            parkedForRetry.Add(table);
            return 0;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error dropping obsolete table: {Table}", table);
            return 0;
        }
    }

    /// <summary>
    /// Shrinks the database and log (where allowed), rebuilds fragmented indexes and updates
    /// statistics, reporting progress and the space freed on the splash screen.
    /// </summary>
    public async Task<bool> OptimizeDatabaseAsync()
    {
        try
        {
            // STEP 1: Show splash screen and analyze database
            progressUpdater.ShowSplashScreen();
            progressUpdater.SetSplashScreenState("Analyzing database...", "");
            logger.LogInformation("Starting database optimization...");
            // Get total database size and usage before optimization
            DatabaseSpaceReport? totalDatabaseSpaceBefore = await GetDatabaseSpaceReportAsync();

            // If the baseline report fails, an empty report with all sizes at 0 takes its place.
            // The optimization still runs, but the reported savings come out as 0 or negative.
            if (totalDatabaseSpaceBefore == null)
            {
                logger.LogWarning("Unable to retrieve database space report before optimization. Continuing without baseline metrics.");
                totalDatabaseSpaceBefore = new DatabaseSpaceReport();
            }

            if (ShrinkAllowed)
            {
                // STEP 2: Shrink database to reclaim unused space
                progressUpdater.SetSplashScreenState("Shrinking database to reclaim space (this may take a moment)...", "");
                progressUpdater.SetSplashScreenProgress(
                       new SetSplashScreenProgressEventArgs(ShrinkDatabaseProgress, TotalProgress));

                logger.LogInformation("Shrinking database to reclaim space...");
                // Each shrink has its own try block, so a failed shrink is logged as a warning and
                // the rebuild and statistics steps still run.
                try
                {
                    // DBCC SHRINKDATABASE shrinks the database and all its files
                    await databaseService.ExecuteAsync("DBCC SHRINKDATABASE (0, 10)", commandTimeout: 600);

                    logger.LogInformation("Database shrink complete.");

                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Error shrinking database, continuing with optimization...");
                }

                // STEP 3: Shrink log file
                progressUpdater.SetSplashScreenState("Shrinking transaction log file...", "");
                progressUpdater.SetSplashScreenProgress(
                        new SetSplashScreenProgressEventArgs(ShrinkLogProgress, TotalProgress));

                logger.LogInformation("Shrinking log file...");

                try
                {
                    // Resolves the log file's logical name at run time, because DBCC SHRINKFILE
                    // needs a name or file id. 10 is the target size in MB.
                    await databaseService.ExecuteAsync(@"
                        DECLARE @logfile NVARCHAR(128);
                        SELECT @logfile = name FROM sys.database_files WHERE type_desc = 'LOG';
                        DBCC SHRINKFILE(@logfile, 10);
                    ", commandTimeout: 600);

                    logger.LogInformation("Log file shrink complete.");
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Error shrinking log file, continuing with optimization...");
                }
            }
            else
            {
                // Azure SQL Database: the shrink steps are skipped.
                progressUpdater.SetSplashScreenState("Azure SQL detected - skipping database shrink...", "");
                // The bar moves to the same point it would reach after both shrinks, so the
                // rebuild range starts at 15 on both paths.
                progressUpdater.SetSplashScreenProgress(
                        new SetSplashScreenProgressEventArgs(ShrinkLogProgress, TotalProgress));

                logger.LogInformation(
                    "Skipping database and log shrink: {Reason}",
                    "This database is hosted on Azure SQL, which manages its own storage. The shrink step is skipped.");
            }

            // STEP 4: Rebuild fragmented indexes.
            // Threshold >30% only: under 30% is cheap to ignore; the rebuild cost outweighs the read cost.
            // MAXDOP=1 throttles the rebuild so it doesn't lock CPU.

            progressUpdater.SetSplashScreenState("Scanning for fragmented indexes...", "");
            // A failed fragmentation query returns an empty list, so the rebuild phase is skipped
            // the same way as when nothing is fragmented.
            List<FragmentedIndex> fragmentedIndexes = await GetFragmentedIndexesAsync();
            int totalIndexes = fragmentedIndexes.Count;
            if (totalIndexes > 0)
            {
                logger.LogInformation("Found {Count} fragmented indexes to rebuild.", totalIndexes);

                progressUpdater.SetSplashScreenState($"Rebuilding {totalIndexes} fragmented indexes...", "");

                int rebuiltCount = 0;
                foreach (FragmentedIndex index in fragmentedIndexes)
                {
                    rebuiltCount++;
                    progressUpdater.SetSplashScreenState(
                        $"Rebuilding index {rebuiltCount} of {totalIndexes}: {index.IndexName}", "");
                    progressUpdater.SetSplashScreenProgress(
                            new SetSplashScreenProgressEventArgs(ShrinkLogProgress + (RebuildProgressSpan * rebuiltCount / totalIndexes), TotalProgress));

                    await RebuildIndexWithRetryAsync(index);
                }

                logger.LogInformation("Index rebuild phase complete. Rebuilt {Count} indexes.", rebuiltCount);
            }
            else
            {
                logger.LogInformation("No fragmented indexes found that need rebuilding.");
                progressUpdater.SetSplashScreenState("No fragmented indexes found.", "");
                // A short pause so the "no fragmented indexes" message is visible before the
                // statistics step replaces it.
                await Task.Delay(500);
            }

            // STEP 5: Update statistics
            progressUpdater.SetSplashScreenState("Updating database statistics (this may take a moment)...", "");
            progressUpdater.SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(UpdateStatsProgress, TotalProgress));

            logger.LogInformation("Updating all statistics...");
            try
            {
                // sp_updatestats refreshes only the statistics it considers out of date, across
                // the whole current database.
                await databaseService.ExecuteAsync("EXEC sp_updatestats", commandTimeout: 600);
                logger.LogInformation("Statistics update complete.");
            }
            catch (Exception exStats)
            {
                logger.LogWarning(exStats, "Error updating statistics, continuing with optimization...");
            }

            // STEP 6: Show results
            progressUpdater.SetSplashScreenState("Calculating space savings...", "");

            DatabaseSpaceReport? totalDatabaseSpaceAfter = await GetDatabaseSpaceReportAsync();
            if (totalDatabaseSpaceAfter == null)
            {
                logger.LogWarning("Unable to retrieve database space report after optimization.");
                totalDatabaseSpaceAfter = new DatabaseSpaceReport();
            }
            // Freed space is the total file size before minus after, so it is negative if the
            // files grew during the run. Example: 1,000 MB before and 750 MB after gives 250 MB
            // freed, a 25% reduction.
            decimal totalSpaceFreed = totalDatabaseSpaceBefore.TotalMB - totalDatabaseSpaceAfter.TotalMB;
            // If the baseline report failed, TotalMB is 0 here. The percentage is then forced to 0
            // instead of dividing by zero.
            decimal percentImproved = totalDatabaseSpaceBefore.TotalMB > 0
                ? (totalSpaceFreed / totalDatabaseSpaceBefore.TotalMB) * 100
                : 0;

            logger.LogInformation(
                    "Optimization complete. Freed {SavedMB:N2} MB ({PercentImproved:N1}% reduction). New total size: {NewTotal:N2} MB, used: {Used:N2} MB, unused: {Unused:N2} MB",
                    totalSpaceFreed,
                    percentImproved,
                    totalDatabaseSpaceAfter.TotalMB,
                    totalDatabaseSpaceAfter.UsedMB,
                    totalDatabaseSpaceAfter.UnusedMB);
            // A zero or negative difference, including the case where the "after" report failed,
            // is shown as "already well optimized".
            string message = totalSpaceFreed > 0
                    ? $"Optimization complete! Freed {totalSpaceFreed:N2} MB ({percentImproved:N1}% reduction)"
                    : "Optimization complete! Database is already well optimized.";


            progressUpdater.SetSplashScreenState(
                    message, "");
            progressUpdater.SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(TotalProgress, TotalProgress));
            await Task.Delay(2000);

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error optimizing database.");
            progressUpdater.SetSplashScreenState("Optimization encountered an error. Check logs for details.", "");
            await Task.Delay(2000);
            return false;
        }
        finally
        {
            progressUpdater.HideSplashScreen();
        }
    }

    /// <summary>
    /// The SQL filter finds the candidates; IndexMaintenancePolicy.SelectCandidates then makes the
    /// final choice. Changing the thresholds may mean editing both.
    /// </summary>
    private async Task<List<FragmentedIndex>> GetFragmentedIndexesAsync()
    {
        // Filter to indexes with >30% fragmentation and >1000 pages.
        // Exclude indexes on sys* tables (system tables we can't rebuild).
        const string query = @"
            SELECT
                OBJECT_SCHEMA_NAME(ips.object_id) + '.' + OBJECT_NAME(ips.object_id) AS TableName,
                i.name AS IndexName,
                ips.avg_fragmentation_in_percent AS FragmentationPercent,
                ips.page_count AS PageCount
            FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') ips
            JOIN sys.indexes i ON ips.object_id = i.object_id AND ips.index_id = i.index_id
            WHERE ips.index_id > 0
                AND ips.avg_fragmentation_in_percent > 30
                AND ips.page_count >= 1000
                AND i.name IS NOT NULL
                AND OBJECT_NAME(ips.object_id) NOT LIKE 'sys%'
            ORDER BY ips.avg_fragmentation_in_percent DESC";

        try
        {
            List<FragmentedIndex> candidates = await databaseService
                .QueryAsync<FragmentedIndex>(query, commandTimeout: 600);

            // Candidate selection lives in IndexMaintenancePolicy.
            return IndexMaintenancePolicy.SelectCandidates(candidates);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Error querying fragmented indexes. Will skip index rebuild phase.");
            return new List<FragmentedIndex>();
        }
    }

    private async Task RebuildIndexWithRetryAsync(FragmentedIndex index)
    {
        int retryCount = 0;

        // The index name is bracketed with closing brackets doubled, so a name holding "]" stays
        // one identifier. The table name goes in as the query built it, schema and object joined
        // by a dot.
        string sql = $"ALTER INDEX [{index.IndexName.Replace("]", "]]")}] ON {index.TableName} REBUILD WITH (FILLFACTOR = 90, ONLINE = OFF, MAXDOP = 1);";

        // Allows one first attempt plus up to three deadlock retries. Only the deadlock handler
        // loops back; success and every other error leave the loop.
        while (retryCount <= 3)
        {
            try
            {
                // Each attempt opens its own connection from the connection string, so a
                // connection chosen as a deadlock victim is discarded before the retry.
                using var connection = new SqlConnection(databaseService.ConnectionString);

                await connection.OpenAsync().ConfigureAwait(false);

                // MAXDOP=1 in the statement keeps the rebuild single-threaded.
                await connection.ExecuteAsync(sql, commandTimeout: 300).ConfigureAwait(false);

                logger.LogDebug(
                    "Rebuilt index {IndexName} on {TableName} ({Fragmentation:N1}% fragmented)",
                    index.IndexName, index.TableName, index.FragmentationPercent);
                break;
            }
            catch (SqlException ex) when (ex.Number == 4701 || ex.Number == 208)
            {
                // Invalid object name - table doesn't exist or we don't have permission
                // This is expected for internal SQL Server tables, so log at debug level
                logger.LogDebug(
                    "Skipping index rebuild for {IndexName} on {TableName} — table no longer accessible (error {ErrorNumber})",
                    index.IndexName, index.TableName, ex.Number);
                break;
            }
            catch (SqlException ex) when (ex.Number == 1205)
            {
                // Deadlock - retry with exponential backoff
                retryCount++;
                // retryCount has already been incremented, so the fourth deadlock ends here
                // instead of waiting a fourth time.
                if (retryCount > 3)
                {
                    logger.LogWarning(
                        "Failed to rebuild index {IndexName} after {MaxRetries} attempts due to deadlocks. Skipping.",
                        index.IndexName, 3);
                    return;
                }

                // The backoff doubles per attempt and is scaled by two: retry 1 waits 4s, retry 2
                // waits 8s, retry 3 waits 16s. That is at most 28 seconds of waiting per index
                // before it is skipped.
                int delaySeconds = (int)Math.Pow(2, retryCount) * 2;
                logger.LogWarning(
                    "Deadlock on index {IndexName}. Retry {Attempt}/{MaxAttempts} in {Seconds}s...",
                    index.IndexName, retryCount, 3, delaySeconds);

                progressUpdater.SetSplashScreenState(
                    $"Waiting {delaySeconds}s before retry (deadlock on {index.IndexName})...", "");

                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Error rebuilding index {IndexName} on {TableName}. Skipping.",
                    index.IndexName, index.TableName);
                break;
            }
        }
    }

    /// <summary>
    /// Optimizes the database only if free space exceeds the configured threshold.
    /// Call this on app startup if BackupConfiguration.OptimizeDatabaseOnStartup is true.
    /// </summary>
    public async Task<bool> OptimizeDatabaseIfNeededAsync(decimal thresholdPercent = 20, bool dropRemovableTables = false)
    {
        try
        {
            DatabaseSpaceReport? report = await GetDatabaseSpaceReportAsync();
            // A failed space report means no optimization at all here. OptimizeDatabaseAsync, by
            // contrast, goes on without a baseline.
            if (report == null)
            {
                logger.LogWarning("Unable to retrieve database space report. Skipping optimization check.");
                return false;
            }

            // Uses the rounded PercentUnused, so exactly the threshold counts as needing work, the
            // same as NeedsOptimization's >= rule. Example: 20.00% free with a threshold of 20
            // proceeds.
            if (report.PercentUnused < thresholdPercent)
            {
                logger.LogInformation(
                    "Database free space ({Percent:N1}%) is below threshold ({Threshold:N1}%). No optimization needed.",
                    report.PercentUnused, thresholdPercent);
                return false;
            }

            progressUpdater.ShowSplashScreen();
            logger.LogInformation(
                "Database free space ({Percent:N1}%) exceeds threshold ({Threshold:N1}%). Starting cleanup...",
                report.PercentUnused, thresholdPercent);

            // Obsolete-table removal runs first so the shrink reclaims the space the drops free.
            if (dropRemovableTables)
            {
                await DropRemovableTablesAsync();
            }

            // The bool result is not checked. This method returns true once optimization has been
            // attempted, even if that run reported failure.
            await OptimizeDatabaseAsync();
            progressUpdater.HideSplashScreen();
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Database optimization failed");
            return false;
        }
        finally
        {
            progressUpdater.HideSplashScreen();
        }
    }

    public async Task<DatabaseSpaceReport?> GetDatabaseSpaceReportAsync()
    {
        try
        {
            // size and FILEPROPERTY SpaceUsed count 8 KB pages, so multiplying by 8.0 and dividing
            // by 1024 gives MB. The 8.0 forces decimal arithmetic. Example: 12,800 pages = 100 MB.
            const string query = @"
        SELECT 
            SUM(size) * 8.0 / 1024 AS TotalMB,
            SUM(FILEPROPERTY(name, 'SpaceUsed')) * 8.0 / 1024 AS UsedMB,
            SUM(size - FILEPROPERTY(name, 'SpaceUsed')) * 8.0 / 1024 AS UnusedMB
        FROM sys.database_files";
            var report = await databaseService.QueryFirstOrDefaultAsync<DatabaseSpaceReport>(query, commandTimeout: 600);

            // QueryFirstOrDefault gives null when no row maps, and callers treat null as "no
            // report available".
            if (report == null)
            {
                logger.LogWarning("Database space query returned null. This may indicate insufficient permissions to query sys.database_files or a database connection issue. Returning null.");
                return null;
            }

            logger.LogInformation(
                "📊 Database Space Report — Total: {Total:N2} MB, Used: {Used:N2} MB, Unused: {Unused:N2} MB ({FreePercent:N1}% free)",
                report.TotalMB, report.UsedMB, report.UnusedMB, (report.UnusedMB / report.TotalMB) * 100);
            return report;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error retrieving database space usage report.");
            return null;
        }
    }
}

public class DatabaseSpaceReport
{
    public decimal TotalMB { get; set; }
    public decimal UsedMB { get; set; }
    public decimal UnusedMB { get; set; }

    /// <summary>
    /// Guards against a zero or negative total and rounds to two decimals. Example: 30 MB unused of
    /// 120 MB gives 25.00.
    /// </summary>
    public decimal PercentUnused => TotalMB <= 0 ? 0 : Math.Round((UnusedMB / TotalMB) * 100, 2);

    public bool NeedsOptimization(decimal thresholdPercent = 20) => PercentUnused >= thresholdPercent;
}


/// <summary>
/// Rows are mapped by Dapper from the fragmentation query's column aliases, so the property names
/// must match those aliases.
/// </summary>
public class FragmentedIndex
{
    public string TableName { get; set; } = string.Empty;
    public string IndexName { get; set; } = string.Empty;
    public decimal FragmentationPercent { get; set; }
    public long PageCount { get; set; }
}
