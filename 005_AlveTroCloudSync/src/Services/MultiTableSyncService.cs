using Dapper;
using AlveTro.CloudSync.Helpers;
using AlveTro.CloudSync.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace AlveTro.CloudSync.Services;

/// <summary>
/// Multi-table sync service using the localhost mirror (SchemaMirror + KeyReader)
/// </summary>
public class MultiTableSyncService : IMultiTableSyncService
{
    private readonly ILogger<MultiTableSyncService> _logger;
    private readonly IBatchSizeOptimizerFactory? _batchSizeOptimizerFactory;
    private readonly bool _enableStatisticsTracking;

    public MultiTableSyncService(
        ILogger<MultiTableSyncService> logger,
        IBatchSizeOptimizerFactory? batchSizeOptimizerFactory = null)
    {
        _logger = logger;
        _batchSizeOptimizerFactory = batchSizeOptimizerFactory;
        _enableStatisticsTracking = true;
    }

    public async Task<TableSyncResult> SyncSingleTableAsync(
        string cloudConnectionString,
        string localConnectionString,
        TableSyncRequest request,
        Action<string>? onStateChanged = null,
        Action<double>? onProgressChanged = null,
        CancellationToken cancellationToken = default,
        ICloudSyncProxy? cloudSyncProxy = null)
    {
        var stopwatch = Stopwatch.StartNew();

        // Which phase the sync is currently in, and the mirror's most recent progress
        // message. Both are reported on timeout/cancellation so the operator can see
        // whether the delay was server-side cost, an API/network stall, or the local
        // apply — instead of getting a bare "Operation timed out" with no context.
        string? failurePhase = null;
        string? lastReportedStep = null;

        // Statistics tracking variables
        long? syncStatisticsId = null;
        long totalRowsBefore = 0;
        long totalRowsAfter = 0;
        bool schemaRecreated = false;
        var optimizer = null as IBatchSizeOptimizer;

        // Once a statistics call fails we stop calling it for the rest of this table's
        // sync — but the sync itself always continues. Statistics are optional; the
        // data movement is not.
        var statisticsAvailable = _enableStatisticsTracking;
        var statisticsUnavailable = false;

        var friendlyTableName = GetFriendlyTableName(request.TableName);

        try
        {
            _logger.LogInformation("Starting sync for table {TableName}", request.TableName);
            
            // Initialize sync statistics tracking
            if (statisticsAvailable)
            {
                failurePhase = "Statistics";

                try
                {
                    // Ensure statistics tables exist
                    await SyncStatisticsManager.EnsureSyncStatisticsTableAsync(localConnectionString);

                    // Check whether this table is due its periodic full refresh (slowly changing
                    // tables are drift-scanned on a schedule). A table marked for a full refresh
                    // is re-read from the start and reconciled, then its schedule is advanced.
                    var requiresFullRefresh = await SyncStatisticsManager.RequiresFullRefreshAsync(
                        localConnectionString, request.TableName);
                    // A table due its scheduled full refresh is re-read from RowVersion 0, unless
                    // a forced recreate already rebuilds it from scratch anyway. In that case the
                    // override is not needed.
                    if (requiresFullRefresh && !request.ForceRecreateTable)
                    {
                        _logger.LogWarning("Table {TableName} is due its periodic full refresh - re-reading from RowVersion 0 and reconciling",
                            request.TableName);
                        onStateChanged?.Invoke($"Refreshing {friendlyTableName} (scheduled maintenance)...");

                        // Replace rather than mutate: a raw-key sync's request carries an
                        // empty filter (IncludeBasicFilters: false), and on a small table
                        // RowVersion 0 IS the whole table — so mutating in place would drop
                        // the filter from the pull and the per-key reconcile together.
                        request = new TableSyncRequest
                        {
                            Table = request.Table,
                            BatchSize = request.BatchSize,
                            PruneOutOfScopeRows = request.PruneOutOfScopeRows,
                            FilterParameters = request.FilterParameters,
                            ForceRecreateTable = false,
                            CustomKeyColumns = request.CustomKeyColumns,
                            StartingRowVersionOverride = new byte[8],
                            ApplyFilterToRowVersionQuery = request.ApplyFilterToRowVersionQuery,
                            SkipSchemaCheck = request.SkipSchemaCheck,
                            ValidateCountAfterSync = request.ValidateCountAfterSync,
                            ReconcileKeys = request.ReconcileKeys
                        };
                    }

                    // Read current count from local table before sync
                    try
                    {
                        await using var conn = new SqlConnection(localConnectionString);
                        await conn.OpenAsync(cancellationToken);
                        // Strips a "dbo." prefix and square brackets so the bare name can be
                        // matched against INFORMATION_SCHEMA.TABLES.TABLE_NAME and then
                        // re-bracketed for the COUNT query.
                        var cleanTableName = request.TableName.Replace("dbo.", "").Replace("[", "").Replace("]", "");

                        // Check if table exists first
                        using var tableExistsCmd = new SqlCommand(
                            "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @tableName",
                            conn);
                        tableExistsCmd.Parameters.AddWithValue("@tableName", cleanTableName);
                        // The existence check runs first so that a table the mirror has not
                        // created yet gives a before-count of 0 and not an invalid-object error.
                        var tableExists = (int)(await tableExistsCmd.ExecuteScalarAsync(cancellationToken) ?? 0);

                        if (tableExists > 0)
                        {
                            using var countCmd = new SqlCommand($"SELECT COUNT(*) FROM [{cleanTableName}]", conn);
                            var countResult = await countCmd.ExecuteScalarAsync(cancellationToken);
                            totalRowsBefore = Convert.ToInt64(countResult ?? 0);
                        }
                    }
                    catch
                    {
                        // If we can't read the count, just set it to 0
                    }

                    // Determine sync type
                    var filterApplied = request.FilterParameters != null
                        ? $"{request.FilterParameters.ColumnName} IN (...)"
                        : null;

                    // A run counts as "Full" when the table is recreated or when it starts from a
                    // RowVersion override, which includes the eight zero bytes set by the
                    // scheduled refresh above. Anything else is recorded as "Incremental".
                    syncStatisticsId = await SyncStatisticsManager.RecordSyncStartAsync(
                        localConnectionString,
                        request.TableName,
                        syncType: request.ForceRecreateTable || request.StartingRowVersionOverride != null ? "Full" : "Incremental",
                        forcedFullRefresh: request.ForceRecreateTable || requiresFullRefresh,
                        filterApplied: filterApplied);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // User cancellation must propagate — do not drag the sync out behind it.
                    throw;
                }
                catch (Exception ex)
                {
                    // Statistics bookkeeping is diagnostic. Losing it is invisible to the
                    // operator (the table still syncs), losing the sync is not — so the
                    // two are kept strictly separate from here down.
                    statisticsAvailable = false;
                    // Set so the result can report that statistics were skipped. The data sync
                    // below still runs.
                    statisticsUnavailable = true;
                    syncStatisticsId = null;
                    _logger.LogWarning(ex,
                        "Sync statistics bookkeeping failed for {TableName} on the local database — continuing without statistics for this table. The data sync is unaffected.",
                        request.TableName);
                }
            }

            // The mirror reports progress as 0–100. It is scaled here to the 0.0–1.0 range the
            // caller's callback expects, so a mirror value of 40 arrives as 0.4.
            var reporter = new SplashReporter
            {
                SetState = msg =>
                {
                    // Remember the mirror's raw step so a timeout/cancellation can say
                    // which phase was actually running (fetch vs apply vs delete pass).
                    lastReportedStep = msg;
                    onStateChanged?.Invoke(FormatProgressMessage(friendlyTableName, msg));
                },
                SetProgressPercent = onProgressChanged != null 
                    ? pct => onProgressChanged(pct / 100.0) 
                    : null
            };

            // Get best key from existing index
            failurePhase = "KeyDetection";
            onStateChanged?.Invoke($"Preparing {friendlyTableName}...");

            TableKeyDefinition? key;
            // With a proxy there is no direct cloud SQL access, so the key comes from the schema
            // the proxy returns. Without one, KeyReader queries the cloud database directly.
            if (cloudSyncProxy != null)
            {
                // v2 path: no cloud SQL credentials on the client. The schema comes from the
                // Manager API; the server-side pull in SchemaMirror.EnsureAndSyncAsync resolves
                // the key again from that same schema, keyed on request.TableName.
                var (schema, keyInfo) = await cloudSyncProxy.GetTableSchemaAsync(request.TableName, cancellationToken);
                if (keyInfo is { Columns.Count: > 0 })
                {
                    // Only the column names are kept from the key information. The first element
                    // of each tuple is not used here.
                    var keyColumns = keyInfo.Columns.Select(c => c.Item2).ToArray();
                    // The key is treated as identity-based when any of its columns is an identity
                    // column. Names are compared case-insensitively, as SQL Server identifiers
                    // usually are.
                    var anyIdentity = schema.Any(c =>
                        c.IsIdentity && keyColumns.Contains(c.Name, StringComparer.OrdinalIgnoreCase));
                    key = new TableKeyDefinition(
                        keyInfo.Name,
                        true,
                        keyColumns,
                        anyIdentity);
                }
                else
                {
                    key = null;
                }
            }
            else
            {
                key = await KeyReader.GetBestKeyAsync(cloudConnectionString, request.TableName);
            }
            
            // Without a primary or unique key the mirror cannot match cloud rows to local rows, so
            // the table fails here before any data is moved.
            if (key == null)
            {
                throw new InvalidOperationException(
                    $"Unable to sync {friendlyTableName}: missing required index information");
            }

            _logger.LogInformation(
                "Found {KeyType} key for {TableName}: {KeyColumns}",
                key.IsPrimaryKey ? "primary" : "unique",
                request.TableName,
                string.Join(", ", key.Columns));

            // Build filter if specified
            failurePhase = "FilterBuild";
            SyncFilter? filter = null;
            if (request.FilterParameters != null)
            {
                filter = request.FilterParameters.BuildFilter();
                _logger.LogInformation("Applying filter: {FilterSql}", filter.WhereSql);
            }

            // Sync using mirror service
            failurePhase = "DataSync";
            onStateChanged?.Invoke($"Synchronizing {friendlyTableName}...");

            // Log RowVersion override if provided (for infrastructure tables)
            if (request.StartingRowVersionOverride != null && request.StartingRowVersionOverride.Length > 0)
            {
                _logger.LogInformation(
                    "Using starting RowVersion override for {TableName}: 0x{RowVersion}",
                    request.TableName,
                    BitConverter.ToUInt64(request.StartingRowVersionOverride, 0).ToString("X16"));
            }

            // Create batch size optimizer if factory is available
            if (_batchSizeOptimizerFactory != null)
            {
                // 10000 is the fallback batch size wherever the request leaves BatchSize unset. It
                // is repeated in the mirror call and in the statistics and timeout logs, so change
                // all of them together.
                var baseBatchSize = request.BatchSize ?? 10000;
                optimizer = await _batchSizeOptimizerFactory.CreateAsync(request.TableName, baseBatchSize);
                _logger.LogInformation(
                    "Batch size optimizer created for {TableName}, starting at {BatchSize}",
                    request.TableName, optimizer.CurrentBatchSize);
            }

            // v2 path: translate the SQL-string filter into the manager's structured filter.
            // Null for sync-everything tables and for basic filters that DO carry a SQL
            // string — those decline the server-side apply (FilterMatchesSql) and pull every
            // row in-process, which is the only path that ran this logic before v2.
            var proxyFilter = ProxySyncFilter.FromFilterParameters(request.FilterParameters);

            // Returns the number of records the mirror synced. That number is what the statistics
            // split and the final status message are built from.
            var recordsSynced = await SchemaMirror.EnsureAndSyncAsync(
                cloudConnectionString,
                localConnectionString,
                request.TableName,       // cloud source object
                request.TableName,       // local destination table
                key.Columns,
                batchSize: request.BatchSize ?? 10000,
                reporter: reporter,
                ct: cancellationToken,
                sourceFilter: filter,
                enableMaxRowVersionProbe: true,
                deleteDateCol: "DeleteDate",                                   // soft-delete timestamp
                includeDeleteDate: key.AnyIdentity,                            // only {id} payload tables can carry orphan deletes
                pruneOutOfScopeRows: request.PruneOutOfScopeRows,              // remove local rows that left the cloud scope (default: off)
                forceRecreateTable: request.ForceRecreateTable,                // Recreate table when TableSyncRequest.ForceRecreateTable=true
                startingRowVersionOverride: request.StartingRowVersionOverride, // Start from row version 0 to rebuild infrastructure tables
                batchSizeOptimizer: optimizer,                                  // Adaptive batch sizing based on query duration
                applyFilterToRowVersionQuery: request.ApplyFilterToRowVersionQuery, // Scope cutoff probe + RowVersion queries by filter (prune scoping)
                skipSchemaCheck: request.SkipSchemaCheck,                      // Skip per-sync drift/signature check for immutable Utility tables
                cloudSyncProxy: cloudSyncProxy,                                // Use cloud proxy when cloud creds are not configured
                proxyFilter: proxyFilter,                                      // Structured filter for the server-side v2 pull
                reconcileKeys: request.ReconcileKeys);                         // Drift-scan mode: per-key visibility reconcile before the pull

            // The reported duration covers only the mirror sync. Statistics writes and count
            // validation run after the stopwatch has stopped.
            stopwatch.Stop();

            // Persist optimal batch size learned during this sync
            optimizer?.PersistOptimalBatchSize();

            // Update sync statistics with success
            int? tombstonesKept = null;
            string? maxRowVersionHex = null;
            // Statistics are written only when the start record was created. If it failed,
            // syncStatisticsId stays null and this whole block is skipped.
            if (statisticsAvailable && syncStatisticsId.HasValue)
            {
                try
                {
                    // Read after-count from local table
                    try
                    {
                        await using var conn = new SqlConnection(localConnectionString);
                        await conn.OpenAsync(cancellationToken);
                        // Uses the same name stripping as the before-count, so before and after
                        // are read from the same table.
                        var cleanTableName = request.TableName.Replace("dbo.", "").Replace("[", "").Replace("]", "");
                        
                        using var countCmd = new SqlCommand($"SELECT COUNT(*) FROM [{cleanTableName}]", conn);
                        var countResult = await countCmd.ExecuteScalarAsync(cancellationToken);
                        totalRowsAfter = Convert.ToInt64(countResult ?? 0);

                        // Tombstone health and RowVersion high-water in one read. DeleteDate is
                        // added by the mirror for every payload-keyed table, so the column is
                        // guaranteed here. Both figures are diagnostic only: a NULL (no deletes)
                        // comes back as TombstonesKept 0 / MaxRowVersionHex NULL, and any failure
                        // of the statement stays inside the bookkeeping try so the sync still
                        // counts as successful — same rule as every other statistics call.
                        using var healthCmd = new SqlCommand($@"
SELECT COUNT(CASE WHEN [DeleteDate] IS NOT NULL THEN 1 END) AS TombstonesKept,
       CONVERT(varchar(18), MAX([RowVersion]), 1)          AS MaxRowVersionHex
FROM [{cleanTableName}]", conn);
                        using (var rdr = await healthCmd.ExecuteReaderAsync(cancellationToken))
                        {
                            if (await rdr.ReadAsync(cancellationToken))
                            {
                                // COUNT returns int, so GetInt32 matches. MAX(RowVersion) over an
                                // empty table comes back as DBNull, which maps to a null hex
                                // value.
                                tombstonesKept = rdr.GetInt32(0);
                                maxRowVersionHex = rdr.IsDBNull(1) ? null : rdr.GetString(1);
                            }
                        }
                    }
                    catch
                    {
                        // If we can't read the count, just use 0
                    }

                    // Calculate rows inserted/updated/deleted
                    // Note: This is an approximation - actual breakdown would require
                    // tracking in the mirror service itself
                    var inserted = (int)(totalRowsAfter - totalRowsBefore);

                    // The net row change alone decides the insert/delete split. For example,
                    // before 100, after 90 and 30 records synced gives 0 inserted, 10 deleted and
                    // 20 updated.
                    await SyncStatisticsManager.RecordSyncSuccessAsync(
                        localConnectionString,
                        syncStatisticsId.Value,
                        recordsInserted: inserted > 0 ? inserted : 0,
                        recordsUpdated: Math.Max(0, recordsSynced - Math.Abs(inserted)),
                        recordsDeleted: inserted < 0 ? Math.Abs(inserted) : 0,
                        recordsProcessed: recordsSynced,
                        totalRowsBefore,
                        totalRowsAfter,
                        maxRowVersionHex: maxRowVersionHex,
                        batchSize: optimizer?.CurrentBatchSize ?? request.BatchSize ?? 10000,
                        schemaRecreated: schemaRecreated || request.ForceRecreateTable,
                        tombstonesKept: tombstonesKept);
                }
                catch (Exception statsEx)
                {
                    statisticsUnavailable = true;
                    _logger.LogWarning(statsEx,
                        "Could not record sync statistics for {TableName} — the sync itself succeeded.",
                        request.TableName);
                }

                // Warn loudly if a non-trivial number of rows disappeared. This is
                // the safety net for "vendor purged the cloud, local kept the
                // residue" — operator should know about it.
                if (totalRowsBefore > 0 && totalRowsAfter < totalRowsBefore * 0.80)
                {
                    _logger.LogWarning(
                        "{TableName} shrank sharply during sync: {Before:N0} -> {After:N0} rows ({Percent:P0} lost). " +
                        "Expected only after a deliberate scope change or vendor purge — verify the table is still complete.",
                        request.TableName,
                        totalRowsBefore,
                        totalRowsAfter,
                        (double)(totalRowsBefore - totalRowsAfter) / totalRowsBefore);
                }
            }

            _logger.LogInformation(
                "Successfully synced {TableName}: {RecordCount} records in {Duration}",
                request.TableName,
                recordsSynced,
                stopwatch.Elapsed);

            // Post-sync count validation: compare filtered counts between cloud and local
            var resyncTriggered = false;
            long? cloudActiveCount = null;
            long? localActiveCount = null;

            // Count validation runs only for filtered syncs that ask for it. Unfiltered tables are
            // never re-counted here.
            if (request.ValidateCountAfterSync && filter != null)
            {
                try
                {
                    failurePhase = "CountValidation";
                    var cleanTableName = request.TableName.Replace("dbo.", "").Replace("[", "").Replace("]", "");

                    (cloudActiveCount, localActiveCount) = await GetActiveRecordCountsAsync(
                        cloudConnectionString,
                        localConnectionString,
                        cleanTableName,
                        filter,
                        cancellationToken,
                        cloudSyncProxy,
                        proxyFilter);

                    _logger.LogInformation(
                        "Count validation for {TableName} [{Filter}]: cloud={CloudCount}, local={LocalCount}",
                        request.TableName,
                        filter.WhereSql,
                        cloudActiveCount,
                        localActiveCount);

                    // Only re-sync when local count is LESS than cloud.
                    // Local > cloud is normal for filtered tables (branch scoping) —
                    // local has pruned rows that cloud never had.
                    if (cloudActiveCount >= 0 && localActiveCount < cloudActiveCount)
                    {
                        _logger.LogWarning(
                            "Count mismatch for {TableName} [{Filter}]: local ({LocalCount}) < cloud ({CloudCount}). Re-syncing partition from RowVersion 0",
                            request.TableName,
                            filter.WhereSql,
                            localActiveCount,
                            cloudActiveCount);

                        onStateChanged?.Invoke($"Count mismatch in {friendlyTableName} — re-syncing partition...");

                        // The re-sync request starts from RowVersion 0 and keeps the same filter.
                        // ForceRecreateTable is left at its default, so the existing local rows
                        // are reconciled rather than rebuilt.
                        var resyncRequest = new TableSyncRequest
                        {
                            Table = request.Table,
                            BatchSize = request.BatchSize,
                            FilterParameters = request.FilterParameters,
                            ApplyFilterToRowVersionQuery = request.ApplyFilterToRowVersionQuery,
                            SkipSchemaCheck = true, // Schema already verified in the first pass
                            PruneOutOfScopeRows = request.PruneOutOfScopeRows,
                            StartingRowVersionOverride = new byte[8],
                            ValidateCountAfterSync = false, // Prevent infinite recursion
                            ReconcileKeys = request.ReconcileKeys // A mismatch detected in drift-scan mode must be re-checked the same way
                        };

                        // Recursion depth is at most one, because the inner request turns off
                        // ValidateCountAfterSync. If the inner call fails, its result is added
                        // here anyway, and that result carries zero records.
                        var resyncResult = await SyncSingleTableAsync(
                            cloudConnectionString,
                            localConnectionString,
                            resyncRequest,
                            onStateChanged,
                            onProgressChanged,
                            cancellationToken,
                            cloudSyncProxy);

                        resyncTriggered = true;
                        // The reported total adds the first pass and the re-sync pass together, so
                        // rows re-read in the second pass are counted again.
                        recordsSynced += resyncResult.RecordsSynced;

                        // Re-count after resync
                        (cloudActiveCount, localActiveCount) = await GetActiveRecordCountsAsync(
                            cloudConnectionString,
                            localConnectionString,
                            cleanTableName,
                            filter,
                            cancellationToken,
                            cloudSyncProxy,
                            proxyFilter);

                        _logger.LogInformation(
                            "Post-resync count validation for {TableName} [{Filter}]: cloud={CloudCount}, local={LocalCount}",
                            request.TableName,
                            filter.WhereSql,
                            cloudActiveCount,
                            localActiveCount);

                        // Only one re-sync is attempted. A second mismatch is logged and the table
                        // still returns Success = true.
                        if (cloudActiveCount >= 0 && localActiveCount < cloudActiveCount)
                        {
                            _logger.LogWarning(
                                "Count still mismatched after re-sync for {TableName} [{Filter}]: local ({LocalCount}) < cloud ({CloudCount}). Continuing without further retries",
                                request.TableName,
                                filter.WhereSql,
                                localActiveCount,
                                cloudActiveCount);
                        }
                    }
                }
                catch (Exception countEx)
                {
                    _logger.LogWarning(countEx,
                        "Count validation failed for {TableName} [{Filter}] — skipping validation",
                        request.TableName, filter?.WhereSql);
                }
            }

            onStateChanged?.Invoke($"✓ {friendlyTableName} synchronized ({FormatRecordCount(recordsSynced)})");

            return new TableSyncResult
            {
                TableName = request.TableName,
                Success = true,
                RecordsSynced = recordsSynced,
                Duration = stopwatch.Elapsed,
                KeyColumns = key.Columns,
                IsIdentityKey = key.AnyIdentity,
                SchemaRecreated = schemaRecreated || request.ForceRecreateTable,
                ResyncTriggered = resyncTriggered,
                CloudActiveCount = cloudActiveCount,
                LocalActiveCount = localActiveCount,
                StatisticsUnavailable = statisticsUnavailable
            };
        }
        catch (Exception ex)
        {
            stopwatch.Stop();

            // Persist whatever batch size the optimizer had reached, so a partial run's
            // effort is not lost just because the sync ultimately failed.
            optimizer?.PersistOptimalBatchSize();

            // Update sync statistics with failure (diagnostic; never masks the original error)
            if (statisticsAvailable && syncStatisticsId.HasValue)
            {
                try
                {
                    await SyncStatisticsManager.RecordSyncFailureAsync(
                        localConnectionString,
                        syncStatisticsId.Value,
                        errorMessage: ex.Message,
                        errorDetails: ex.ToString());
                }
                catch (Exception statsEx)
                {
                    _logger.LogWarning(statsEx,
                        "Could not record the sync failure for {TableName} in statistics.",
                        request.TableName);
                }
            }

            // A connectivity failure is an expected, transient condition — the Manager
            // API / network being unreachable — not a sync defect. Log it as a calm
            // warning instead of an error (which the splash surfaces as a scary red
            // banner for what is simply "the WAN is down; we'll retry later").
            var connectivity = IsConnectivityException(ex);

            // Connectivity is checked before the SQL timeout case, so an HTTP or socket failure
            // wrapped inside another exception is still logged as a warning.
            if (connectivity)
            {
                _logger.LogWarning(
                    "Cloud sync unavailable for {TableName} during phase {Phase}: {Reason}. The Manager API/network is unreachable — sync will be retried on the next run.",
                    request.TableName,
                    failurePhase ?? "Unknown",
                    ex.Message);
            }
            else if (ex is SqlException {Number: -2} sqlTimeoutEx)
            {
                // SQL timeout - include full diagnostics
                var isStructureStep = IsTableStructureStep(lastReportedStep);
                _logger.LogError(
                    "Cloud sync timeout for {TableName} during phase {Phase} (last step: {LastStep}) after {Duration}. SQL Error: {ErrorNumber}, BatchSize: {BatchSize}, ForceRecreate: {ForceRecreate}. {Advice}",
                    request.TableName,
                    failurePhase ?? "Unknown",
                    lastReportedStep ?? "unknown",
                    stopwatch.Elapsed,
                    sqlTimeoutEx.Number,
                    optimizer?.CurrentBatchSize ?? request.BatchSize ?? 10000,
                    request.ForceRecreateTable,
                    isStructureStep
                        ? "This is the local table structure step (DROP/CREATE), not the data transfer, so batch size does not apply. Dropping a large local table on slow storage is the usual cause."
                        : "This may indicate the query needs server-side index optimization or the batch size should be reduced.");
            }
            else
            {
                _logger.LogError(
                    ex,
                    "Failed to sync table {TableName} during phase {Phase} after {Duration}",
                    request.TableName,
                    failurePhase ?? "Unknown",
                    stopwatch.Elapsed);
            }

            onStateChanged?.Invoke($"? Failed to sync {friendlyTableName}: {GetUserFriendlyError(ex)}");

            // A failed table reports zero records even when some batches were applied before the
            // failure.
            return new TableSyncResult
            {
                TableName = request.TableName,
                Success = false,
                RecordsSynced = 0,
                Duration = stopwatch.Elapsed,
                Error = ex,
                FailureTimestamp = DateTime.UtcNow,
                FailurePhase = failurePhase,
                IsConnectivityFailure = connectivity
            };
        }
    }

    /// <summary>
    /// True when the exception chain indicates a cloud-path connectivity failure:
    /// the Manager API base URL is unavailable or unreachable. These are expected,
    /// recoverable conditions on a vendor WAN link.
    ///
    /// Deliberately NOT matched from <c>SqlException</c>: a SQL failure here can mean
    /// the LOCAL database (connection lost, pool exhausted, lock timeout) — which is a
    /// real error and must stay visible. Likewise <c>SocketException</c> is a concrete
    /// request-time signal worth softening; bare <c>IOException</c>/<c>TimeoutException</c>
    /// are too broad to count here.
    /// </summary>
    private static bool IsConnectivityException(Exception ex)
    {
        // Walks the whole InnerException chain, so a connectivity error wrapped by the mirror or
        // the proxy is still recognised.
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is HttpRequestException)
                return true;

            if (current is System.Net.Sockets.SocketException)
                return true;

            // This matches on the message text, so the check depends on that exact wording staying
            // the same where the error is raised.
            if (current is InvalidOperationException &&
                current.Message.Contains("Manager API base URL is unavailable", StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    public async Task<List<TableSyncResult>> SyncVendorAsync(
        string cloudConnectionString,
        string localConnectionString,
        IVendorSyncRequest request,
        Action<string>? onStateChanged = null,
        Action<double>? onProgressChanged = null,
        CancellationToken cancellationToken = default,
        ICloudSyncProxy? cloudSyncProxy = null)
    {
        _logger.LogInformation("Starting {VendorName} sync", request.VendorName);

        var tableRequests = request.GetTableRequests();
        return await SyncMultipleTablesAsync(
            cloudConnectionString,
            localConnectionString,
            tableRequests,
            request.VendorName,
            onStateChanged,
            onProgressChanged,
            cancellationToken,
            cloudSyncProxy);
    }
    
    private async Task<List<TableSyncResult>> SyncMultipleTablesAsync(
        string cloudConnectionString,
        string localConnectionString,
        TableSyncRequest[] requests,
        string vendorName,
        Action<string>? onStateChanged = null,
        Action<double>? onProgressChanged = null,
        CancellationToken cancellationToken = default,
        ICloudSyncProxy? cloudSyncProxy = null)
    {
        var results = new List<TableSyncResult>();

        if (requests.Length == 0)
        {
            _logger.LogWarning("No tables to sync for {VendorName}", vendorName);
            onStateChanged?.Invoke($"{vendorName}: No tables configured for synchronization");
            return results;
        }

        _logger.LogInformation("Starting sync for {VendorName} with {Count} tables", vendorName, requests.Length);
        onStateChanged?.Invoke($"Starting {vendorName} synchronization ({requests.Length} tables)...");

        for (int i = 0; i < requests.Length; i++)
        {
            var request = requests[i];
            var tableNumber = i + 1;
            var friendlyTableName = GetFriendlyTableName(request.TableName);

            try
            {
                onStateChanged?.Invoke($"{vendorName} - Table {tableNumber} of {requests.Length}: {friendlyTableName}");

                // A table's failure normally comes back as Success = false rather than an
                // exception. The catch below handles anything that escapes SyncSingleTableAsync
                // itself.
                var result = await SyncSingleTableAsync(
                    cloudConnectionString,
                    localConnectionString,
                    request,
                    onStateChanged: state => onStateChanged?.Invoke($"{vendorName} - {state}"),
                    onProgressChanged: progress =>
                    {
                        // Each table gets an equal share of the overall bar. With 4 tables and
                        // table 2 at 50%, that gives (1 + 0.5) / 4 = 0.375.
                        var overallProgress = ((double)(tableNumber - 1) + progress) / requests.Length;
                        onProgressChanged?.Invoke(overallProgress);
                    },
                    cancellationToken: cancellationToken,
                    cloudSyncProxy: cloudSyncProxy);

                results.Add(result);

                if (result.Success)
                {
                    _logger.LogInformation(
                        "[{Vendor}] Successfully synced {TableName}: {Records} records in {Duration}",
                        vendorName, result.TableName, result.RecordsSynced, result.Duration);
                }
                else if (result.IsConnectivityFailure)
                {
                    // Cloud/Manager API can't be reached. Every remaining table would fail the same way,
                    // so skip them — they're a no-op until the WAN link is healthy again. The next sync cycle retries.
                    _logger.LogWarning("[{Vendor}] Cloud sync unavailable ({TableName}: {Error}). Skipping remaining tables for this vendor.",
                        vendorName, result.TableName, result.ErrorMessage);
                    onStateChanged?.Invoke($"{vendorName} - Cloud sync unavailable — Manager API unreachable; remaining tables skipped");
                    // Stops the vendor loop. The skipped tables get no result entry, so
                    // results.Count can be lower than requests.Length.
                    break;
                }
                else
                {
                    _logger.LogError("[{Vendor}] Failed to sync {TableName}: {Error}",
                        vendorName, result.TableName, result.ErrorMessage);
                }
            }
            catch (Exception ex)
            {
                var connectivity = IsConnectivityException(ex);
                results.Add(new TableSyncResult
                {
                    TableName = request.TableName,
                    Success = false,
                    RecordsSynced = 0,
                    Duration = TimeSpan.Zero,
                    Error = ex,
                    IsConnectivityFailure = connectivity
                });

                if (connectivity)
                {
                    _logger.LogWarning("[{Vendor}] Cloud sync unavailable ({TableName}: {Error}). Skipping remaining tables for this vendor.",
                        vendorName, request.TableName, ex.Message);
                    onStateChanged?.Invoke($"{vendorName} - Cloud sync unavailable — Manager API unreachable; remaining tables skipped");
                    break;
                }

                _logger.LogError(ex, "[{Vendor}] Error syncing table {TableName}", vendorName, request.TableName);
                onStateChanged?.Invoke($"{vendorName} - ? Error syncing {friendlyTableName}");
            }
        }

        onProgressChanged?.Invoke(1.0);

        var successfulTables = results.Count(r => r.Success);
        var totalRecords = results.Sum(r => r.RecordsSynced);

        // Compared against the number of requested tables, so a run cut short by a connectivity
        // break reports "completed with issues".
        if (successfulTables == requests.Length)
        {
            onStateChanged?.Invoke($"? {vendorName} complete: {totalRecords:N0} records synchronized across {requests.Length} tables");
        }
        else
        {
            onStateChanged?.Invoke($"? {vendorName} completed with issues: {successfulTables}/{requests.Length} tables successful");
        }

        return results;
    }

    public async Task<List<TableSyncResult>> SyncVelleRexAsync(
        string cloudConnectionString,
        string localConnectionString,
        VelleRexSyncRequest request,
        Action<string>? onStateChanged = null,
        Action<double>? onProgressChanged = null,
        CancellationToken cancellationToken = default,
        ICloudSyncProxy? cloudSyncProxy = null)
    {
        return await SyncVendorAsync(
            cloudConnectionString,
            localConnectionString,
            request,
            onStateChanged,
            onProgressChanged,
            cancellationToken,
            cloudSyncProxy);
    }

    public async Task<List<TableSyncResult>> SyncTorlaTecAsync(
        string cloudConnectionString,
        string localConnectionString,
        TorlaTecSyncRequest request,
        Action<string>? onStateChanged = null,
        Action<double>? onProgressChanged = null,
        CancellationToken cancellationToken = default,
        ICloudSyncProxy? cloudSyncProxy = null)
    {
        return await SyncVendorAsync(
            cloudConnectionString,
            localConnectionString,
            request,
            onStateChanged,
            onProgressChanged,
            cancellationToken,
            cloudSyncProxy);
    }

    public async Task<MultiVendorSyncResult> SyncMultipleVendorsAsync(
        string cloudConnectionString,
        string localConnectionString,
        MultiVendorSyncRequest request,
        Action<string>? onStateChanged = null,
        Action<double>? onProgressChanged = null,
        CancellationToken cancellationToken = default,
        ICloudSyncProxy? cloudSyncProxy = null)
    {
        var stopwatch = Stopwatch.StartNew();
        var results = new Dictionary<string, List<TableSyncResult>>();
        var vendors = request.VendorRequests;

        _logger.LogInformation("Starting multi-vendor sync for {VendorCount} vendors: {VendorNames}",
            vendors.Length, string.Join(", ", request.GetVendorNames()));

        onStateChanged?.Invoke($"Starting synchronization for {vendors.Length} vendors: {string.Join(", ", request.GetVendorNames())}");

        for (int i = 0; i < vendors.Length; i++)
        {
            var vendor = vendors[i];
            var vendorNumber = i + 1;

            try
            {
                onStateChanged?.Invoke($"[{vendorNumber}/{vendors.Length}] Starting {vendor.VendorName} synchronization...");

                var vendorResults = await SyncVendorAsync(
                    cloudConnectionString,
                    localConnectionString,
                    vendor,
                    onStateChanged: state => onStateChanged?.Invoke($"[{vendorNumber}/{vendors.Length}] {state}"),
                    onProgressChanged: progress =>
                    {
                        // The same equal-share scaling as for tables, one level up. With 3 vendors
                        // and vendor 3 at 20%, that gives (2 + 0.2) / 3 ≈ 0.733.
                        var overallProgress = ((double)(vendorNumber - 1) + progress) / vendors.Length;
                        onProgressChanged?.Invoke(overallProgress);
                    },
                    cancellationToken: cancellationToken,
                    cloudSyncProxy: cloudSyncProxy);

                results[vendor.VendorName] = vendorResults;

                var successCount = vendorResults.Count(r => r.Success);
                var totalRecords = vendorResults.Sum(r => r.RecordsSynced);

                _logger.LogInformation(
                    "[{Vendor}] Completed: {SuccessCount}/{TotalCount} tables, {Records} records",
                    vendor.VendorName, successCount, vendorResults.Count, totalRecords);

                // A connectivity (cloud/WAN) failure is transient — no point pounding the
                // same unreachable endpoint for every remaining vendor. The next sync
                // cycle retries from where this one got to.
                if (vendorResults.Any(r => r.IsConnectivityFailure))
                {
                    _logger.LogWarning(
                        "Cloud sync unavailable — skipping remaining vendors ({Remaining} of {Total})",
                        vendors.Length - vendorNumber, vendors.Length);
                    onStateChanged?.Invoke("Cloud sync unavailable — Manager API unreachable; remaining vendors skipped");
                    break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error syncing vendor {VendorName}", vendor.VendorName);
                onStateChanged?.Invoke($"[{vendorNumber}/{vendors.Length}] ? {vendor.VendorName} synchronization failed");

                // Keyed by VendorName, so two vendor requests with the same name overwrite each
                // other's results.
                results[vendor.VendorName] = new List<TableSyncResult>
                {
                    new()
                    {
                        TableName = $"{vendor.VendorName} (vendor sync failed)",
                        Success = false,
                        RecordsSynced = 0,
                        Duration = TimeSpan.Zero,
                        Error = ex
                    }
                };
            }
        }

        stopwatch.Stop();
        onProgressChanged?.Invoke(1.0);

        var result = new MultiVendorSyncResult
        {
            VendorResults = results,
            TotalDuration = stopwatch.Elapsed
        };

        if (result.AllSuccessful)
        {
            onStateChanged?.Invoke($"? All synchronizations complete: {result.TotalRecordsSynced:N0} records across {result.TotalTableCount} tables in {FormatDuration(result.TotalDuration)}");
        }
        else
        {
            onStateChanged?.Invoke($"? Synchronization complete with issues: {result.SuccessfulTableCount}/{result.TotalTableCount} tables successful");
        }

        _logger.LogInformation("Multi-vendor sync completed: {TotalRecords} records across {TotalTables} tables in {Duration}",
            result.TotalRecordsSynced, result.TotalTableCount, result.TotalDuration);

        return result;
    }

    /// <summary>
    /// Returns (cloudFilteredCount, localFilteredCount) — the two numbers to
    /// compare after a filtered sync. Without a filter, both counts cover the
    /// whole table.
    /// </summary>
    /// <remarks>The counting rules (live rows only, DeleteDate IS NULL) live in
    /// ActiveRowCounter.</remarks>
    private static Task<(long cloudCount, long localCount)> GetActiveRecordCountsAsync(
        string cloudConnectionString,
        string localConnectionString,
        string tableName,
        SyncFilter filter,
        CancellationToken cancellationToken,
        ICloudSyncProxy? cloudSyncProxy = null,
        ProxySyncFilter? proxyFilter = null)
        => ActiveRowCounter.GetAsync(
            cloudConnectionString, localConnectionString, tableName, tableName,
            filter, "DeleteDate",
            commandTimeoutSeconds: 300,
            cloudSyncProxy, proxyFilter, cancellationToken);

    /// <summary>
    /// Get friendly display name for table (removes schema prefix)
    /// </summary>
    private static string GetFriendlyTableName(string tableName)
    {
        // Strips only the "dbo." prefix and brackets. Other schema names stay in the display name.
        return tableName.Replace("dbo.", "").Replace("[", "").Replace("]", "").Trim();
    }

    /// <summary>
    /// Whether the mirror's current step is a LOCAL table structure operation
    /// (drop / create / reset) rather than the cloud fetch or the local apply.
    ///
    /// Used to attribute a timeout correctly: a busy database can make
    /// DROP TABLE take minutes while the cloud fetch and the apply are fast, and
    /// the generic "may need optimization" wording would point the operator at
    /// the wrong cost.
    /// </summary>
    private static bool IsTableStructureStep(string? step)
    {
        // These substrings must match the wording of the mirror's progress messages. A null step,
        // meaning no progress was ever reported, counts as not a structure step.
        return step != null && (
            step.Contains("structure", StringComparison.OrdinalIgnoreCase) ||
            step.Contains("Preparing local database", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Format technical progress messages into operator-friendly messages
    /// </summary>
    private static string FormatProgressMessage(string tableName, string message)
    {
        // Remove technical details and make it user-friendly
        var friendly = message;

        // Schema checks
        if (message.Contains("Reading remote schema"))
            return $"Checking {tableName} structure...";
        // Checks run in order and the first match wins, so a message that contains more than one
        // phrase maps to the earliest rule.
        if (message.Contains("Normalizing schema"))
            return $"Preparing {tableName}...";
        if (message.Contains("Checking local table signature"))
            return $"Verifying {tableName}...";
        if (message.Contains("Schema mismatch"))
            return $"Updating {tableName} structure...";
        if (message.Contains("Recreating local table"))
            return $"Rebuilding {tableName}...";
        if (message.Contains("Schema verified"))
            return $"{tableName} ready";

        // Change detection
        if (message.Contains("Reading last local RowVersion"))
            return $"Checking {tableName} status...";
        if (message.Contains("Estimating total changes"))
            return $"Analyzing {tableName} changes...";
        if (message.Contains("No changes detected"))
            return $"{tableName} is up to date";
        if (message.Contains("Found ~"))
            return ExtractFoundMessage(message, tableName);

        // Data transfer
        if (message.Contains("Fetching batch from cloud"))
            return $"Downloading {tableName} data...";
        if (message.Contains("Upserting"))
            return ExtractUpsertMessage(message, tableName);

        // Delete pass (out-of-scope rows are only removed when pruning is enabled)
        if (message.Contains("Applying deletes locally"))
            return $"Cleaning up {tableName}...";
        if (message.Contains("Pruning out-of-scope rows"))
            return $"Removing old {tableName} records...";

        // Completion
        if (message.Contains("Sync complete"))
            return $"{tableName} synchronized";

        // Cancellation
        if (message.Contains("Cancellation detected"))
            return "Synchronization cancelled";

        // Unrecognised messages are passed through unchanged.
        return friendly;
    }

    /// <summary>
    /// Extract estimated change count from message
    /// </summary>
    private static string ExtractFoundMessage(string message, string tableName)
    {
        // The count text is kept exactly as the mirror formatted it, commas included, with no
        // parsing.
        var match = System.Text.RegularExpressions.Regex.Match(message, @"Found ~([\d,]+)");
        if (match.Success)
        {
            var count = match.Groups[1].Value;
            return $"Found {count} changes in {tableName}";
        }
        return $"Analyzing {tableName}...";
    }

    /// <summary>
    /// Extract upsert count from message
    /// </summary>
    private static string ExtractUpsertMessage(string message, string tableName)
    {
        var match = System.Text.RegularExpressions.Regex.Match(message, @"Upserting ([\d,]+) rows");
        if (match.Success)
        {
            var count = match.Groups[1].Value;
            return $"Processing {count} {tableName} records...";
        }
        return $"Processing {tableName}...";
    }

    /// <summary>
    /// Format record count for display
    /// </summary>
    private static string FormatRecordCount(int count)
    {
        // Zero records is shown as "no changes".
        return count switch
        {
            0 => "no changes",
            1 => "1 record",
            _ => $"{count:N0} records"
        };
    }

    /// <summary>
    /// Format duration for display
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        // Below one hour, whole minutes plus the seconds part are shown. For example, 125 s is "2
        // minutes, 5 seconds". From one hour up, seconds are dropped.
        if (duration.TotalSeconds < 1)
            return "less than 1 second";
        if (duration.TotalMinutes < 1)
            return $"{(int)duration.TotalSeconds} seconds";
        if (duration.TotalHours < 1)
            return $"{(int)duration.TotalMinutes} minutes, {duration.Seconds} seconds";
        return $"{(int)duration.TotalHours} hours, {duration.Minutes} minutes";
    }

    /// <summary>
    /// Convert exceptions to user-friendly messages
    /// </summary>
    private static string GetUserFriendlyError(Exception ex)
    {
        // Order matters here, because the Number patterns must come before the plain SqlException
        // arm or they would never be reached.
        return ex switch
        {
            OperationCanceledException => "Operation was cancelled",
            TimeoutException => "Operation timed out",
            SqlException {Number: -2} => 
                "Cloud database query timed out. This may indicate a slow network connection or a large data sync in progress. " +
                "The operation will retry automatically with a smaller batch size on the next attempt.",
            SqlException { Number: 53 or 258 or -1 } => 
                "Unable to connect to the cloud database server. Your network or firewall may be blocking " +
                "outbound traffic on port 1433. AlveTro will automatically retry via the secure API.",
            SqlException => ex.Message,
            _ => ex.Message
        };
    }
}
