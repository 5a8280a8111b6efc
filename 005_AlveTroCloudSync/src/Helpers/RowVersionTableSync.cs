using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;
using Serilog;
using Z.BulkOperations;

namespace AlveTro.CloudSync.Helpers
{
    public static class RowVersionTableSync
    {
        // Extended-property name that records which sync scope last completed for
        // a target table. Comparing it across runs tells whether the scope changed.
        private const string ScopePropName = "SyncScopeSignature";

        public static async Task<int> SyncAsync(RowVersionSyncConfig cfg)
        {
            // Setup progress reporting.
            // Reporter may be null (non-UI callers), so every report is null-conditional.
            var reporter = cfg.Reporter;

            // The linked source lets the optional timeout cancel the run without touching the
            // caller's token. That is how the cancel branch later tells a timeout from a user
            // request.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cfg.CancellationToken);
            if (cfg.Timeout.HasValue)
            {
                cts.CancelAfter(cfg.Timeout.Value);
                reporter?.State($"Synchronization timeout: {cfg.Timeout.Value.TotalMinutes:N0} minutes");
            }
            var ct = cts.Token;
            reporter?.State($"Initial cancellation state: requested={ct.IsCancellationRequested}");
            reporter?.State("Checking synchronization status...");

            // Scope gate: compare a signature of the current sync scope against the
            // one recorded by the last completed sync. A mismatch forces a full
            // refresh — a plain rowversion cursor cannot see rows that left the scope.
            var scopeSignature = ComputeScopeSignature(cfg);
            var recordedScope = await ReadScopeSignatureAsync(cfg).ConfigureAwait(false);
            // With no recorded signature (first run, or a table never stamped), this is not a
            // scope change. The incremental cursor is used as read.
            var scopeChanged = recordedScope != null
                && !string.Equals(recordedScope, scopeSignature, StringComparison.Ordinal);

            var rowsPruned = 0;
            if (cfg.PruneOutOfScopeRows)
            {
                reporter?.State("Cleaning up old records...");
                // Pruning runs before the stored cursor is read, so a prune that removes rows is
                // known in time to reset the cursor below. Its count feeds the full-refresh
                // decision, not just the status text.
                rowsPruned = await PruneOutOfScopeAsync(cfg).ConfigureAwait(false);
                if (rowsPruned > 0)
                    reporter?.State($"Removed {FormatCount(rowsPruned)} no longer in scope");
            }

            // An override with a length of one or more bytes wins here. Otherwise this is the
            // target's own highest rowversion, so the cursor survives restarts without separate
            // state.
            var startRV = await GetLastRowVersionAsync(cfg).ConfigureAwait(false);
            if (startRV == null)
                startRV = MinRv;

            // A scope change, or a prune pass that removed rows, forces a full
            // refresh unless an explicit starting rowversion was configured.
            if (scopeChanged || rowsPruned > 0)
            {
                // An explicit override is honoured even when the scope changed, so the caller
                // keeps control of where the download starts.
                if (cfg.StartingRowVersionOverride == null)
                    startRV = MinRv;
            }

            // Show appropriate message based on whether this is a full refresh or incremental sync
            if (cfg.StartingRowVersionOverride != null)
            {
                reporter?.State("Performing full refresh...");
            }
            else if (scopeChanged || rowsPruned > 0)
            {
                reporter?.State("Sync scope changed — performing full refresh...");
            }
            else
            {
                reporter?.State("Checking for updates...");
            }

            reporter?.Progress(0.12);

            // We'll update status with counts later when we have them

            long estimatedTotal = 0;
            long totalProcessed = 0;
            if (cfg.EstimateTotalCount)
            {
                reporter?.State("Analyzing changes...");
                // The max-row-version probe reads one value; when the source holds nothing above the
                // cursor, the count is skipped.
                estimatedTotal = cfg.EnableMaxRowVersionProbe && !await SourceHasNewerRowVersionAsync(cfg, startRV).ConfigureAwait(false)
                    ? 0
                    : await CountPendingAsync(cfg, startRV).ConfigureAwait(false);
                // A zero count returns before any fetch, but the reconcile and scope stamp still
                // run. A scope change with nothing pending is still recorded.
                if (estimatedTotal == 0)
                {
                    // Nothing pending; still run the key-set reconcile and record
                    // the scope before reporting the table as up to date.
                    await TryReconcileAsync(cfg).ConfigureAwait(false);
                    await WriteScopeSignatureAsync(cfg, scopeSignature).ConfigureAwait(false);
                    reporter?.State("Already up to date");
                    reporter?.Progress(1);
                    return 0;
                }
                reporter?.State($"Preparing to sync {FormatCount(estimatedTotal)}...");
                
                // Initialize optimizer with total records estimate
                cfg.BatchSizeOptimizer?.SetTotalRecords(estimatedTotal);
            }

            // Check for cancellation
            reporter?.State($"Cancellation requested: {ct.IsCancellationRequested}");
            while (true)
            {

                // Check for cancellation
                if (ct.IsCancellationRequested)
                {
                    var reason = "user request";
                    // Only the linked source was cancelled while the caller's token was not, and a
                    // timeout was set, so the timer fired. Every other case is reported as a user
                    // request.
                    if (cfg.Timeout.HasValue && cts.IsCancellationRequested && !cfg.CancellationToken.IsCancellationRequested)
                    {
                        reason = "timeout";
                    }
                    reporter?.State($"Synchronization cancelled ({reason}) after processing {FormatCount(totalProcessed)}");
                    reporter?.State($"Total estimated to process: {estimatedTotal:N0}, processed so far: {totalProcessed:N0}");
                    reporter?.State($"Cancellation token source cancelled: {cts.IsCancellationRequested}");
                    reporter?.State($"Original token cancelled: {cfg.CancellationToken.IsCancellationRequested}");
                    ct.ThrowIfCancellationRequested();
                }

                // The optimizer's current size wins when present. The size actually used can still
                // shrink inside FetchBatchAsync after a timeout.
                var currentBatchSize = cfg.BatchSizeOptimizer?.CurrentBatchSize ?? cfg.BatchSize;

                reporter?.State("Downloading data...");
                var sw = Stopwatch.StartNew();
                var (dt, usedBatchSize) = await FetchBatchAsync(cfg, startRV, currentBatchSize).ConfigureAwait(false);

                if (dt.Rows.Count == 0) break;

                // The rows come back ordered by rowversion, so this maximum is the cursor for the
                // next batch. It is applied only after the upsert, so a failed save leaves the
                // cursor where it was.
                var max = GetMaxRowVersionFromData(dt, cfg.RowVersionColumn);
                if (max == null) break;

                reporter?.State($"Saving {FormatCount(dt.Rows.Count)}...");
                await UpsertBatchAsync(cfg, dt).ConfigureAwait(false);
                
                // Record metrics AFTER upsert completes
                sw.Stop();
                // The elapsed time covers both download and save, so the optimizer sizes batches
                // against the whole round trip.
                cfg.BatchSizeOptimizer?.RecordBatchResult(dt.Rows.Count, sw.Elapsed);

                totalProcessed += dt.Rows.Count;

                if (cfg.EstimateTotalCount && estimatedTotal > 0)
                {
                    // Progress is capped at 0.9 so the delete, reconcile and scope steps still
                    // have room before 1. The estimate can be below the real count.
                    var prog = Math.Min(0.9, (double)totalProcessed / estimatedTotal);
                    reporter?.Progress(prog);
                }

                startRV = max;

                // A short batch means the source had fewer pending rows than requested, so the
                // loop ends without an extra empty query. The comparison uses usedBatchSize, the
                // size after any timeout halving, not the size that was requested.
                if (dt.Rows.Count < usedBatchSize) break;

                // Explicit cleanup to help GC between batches
                sw = null;
                dt = null;
                max = null;
            }

            reporter?.State("Finalizing changes...");
            // Deleted-row cleanup runs once after all batches, so rows whose delete marker arrived
            // in any batch of this run are included.
            // Without the delete-date column in the sync there are no delete markers to act on.
            var deleted = cfg.Columns.Contains(cfg.DeleteDateColumn, StringComparer.OrdinalIgnoreCase)
                ? await DeleteLocallyMarkedDeletesAsync(cfg).ConfigureAwait(false)
                : 0;
            if (deleted > 0)
                reporter?.State($"Removed {FormatCount(deleted)} deleted by the vendor");

            await TryReconcileAsync(cfg).ConfigureAwait(false);
            // The scope is stamped only after a run that got this far. A cancelled or failed run
            // leaves the old signature, so the next run still sees the change.
            await WriteScopeSignatureAsync(cfg, scopeSignature).ConfigureAwait(false);
            reporter?.State("Synchronization complete");
            reporter?.Progress(1);
            return (int)totalProcessed;
        }

        /// <summary>
        /// Runs the key-set reconcile after a data sync, treating its failure as
        /// non-fatal: the upsert already committed, so a reconcile problem only
        /// means hard-deleted source rows linger in the target until the next
        /// reconcile that succeeds. That is logged and surfaced as "Skipped cleanup".
        /// </summary>
        private static async Task TryReconcileAsync(RowVersionSyncConfig cfg)
        {
            try
            {
                await KeySetReconciler.ReconcileAsync(cfg).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that stopping the run is not reported as a skipped
                // cleanup.
                throw; // user cancel out of the run is not a "cleanup skipped"
            }
            catch (Exception ex)
            {
                cfg.Reporter?.State("Skipped cleanup — continuing");
                Log.Warning(ex, "Key-set reconciliation failed for {Table}; the data sync itself succeeded and the run continues. Rows the vendor hard-deleted stay until the next successful reconcile.", cfg.TargetTable);
            }
        }

        // Human-friendly count for status text: "12 records", "1.2K records", "3.70M records"
        private static string FormatCount(long count) => count switch
        {
            < 1_000 => $"{count} record{(count == 1 ? "" : "s")}",
            < 1_000_000 => $"{count / 1_000.0:N1}K records",
            _ => $"{count / 1_000_000.0:N2}M records"
        };

        private static async Task<long> CountPendingAsync(RowVersionSyncConfig cfg, byte[] lastRv)
        {
            if (cfg.CloudSyncProxy != null)
                return await cfg.CloudSyncProxy.CountPendingAsync(cfg.SourceTable, lastRv, cfg.ProxyFilter, cfg.CancellationToken);

            string localSql;
            localSql = $@"
WHERE [{cfg.RowVersionColumn}] > @lastRv
  AND [{cfg.RowVersionColumn}] < MIN_ACTIVE_ROWVERSION()
" + (cfg.SourceFilter is { } f && !string.IsNullOrWhiteSpace(f.WhereSql) ? " AND (" + f.WhereSql + ")" : string.Empty);
            string sql = $"SELECT COUNT(*) FROM {cfg.SourceTable} {localSql};";

            using var conn = new SqlConnection(cfg.SourceConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(sql, conn) { CommandTimeout = cfg.CommandTimeoutSeconds };
            cmd.Parameters.Add(new SqlParameter("@lastRv", SqlDbType.VarBinary, 8) { Value = lastRv });
            // Parameters are cloned because a SqlParameter can belong to only one command's
            // collection. The filter's own instances are reused on every call.
            if (cfg.SourceFilter is { } filt)
                foreach (var p in filt.Parameters) cmd.Parameters.Add((SqlParameter)((ICloneable)p).Clone());
            var scalar = await cmd.ExecuteScalarAsync();
            return scalar is DBNull or null ? 0L : Convert.ToInt64(scalar);
        }

        /// <summary>
        /// The source's highest committed row version, within the source filter.
        /// </summary>
        public static string BuildMaxRowVersionProbeSql(RowVersionSyncConfig cfg) => $@"SELECT MAX(CAST([{cfg.RowVersionColumn}] AS varbinary(8)))
FROM {cfg.SourceTable}
WHERE [{cfg.RowVersionColumn}] < MIN_ACTIVE_ROWVERSION()"
            + (cfg.SourceFilter is { } f && !string.IsNullOrWhiteSpace(f.WhereSql) ? " AND (" + f.WhereSql + ")" : string.Empty) + ";";

        private static async Task<bool> SourceHasNewerRowVersionAsync(RowVersionSyncConfig cfg, byte[] lastRv)
        {
            // The proxy has no max lookup, so its count decides.
            if (cfg.CloudSyncProxy != null) return true;

            using var conn = new SqlConnection(cfg.SourceConnectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            using var cmd = new SqlCommand(BuildMaxRowVersionProbeSql(cfg), conn) { CommandTimeout = cfg.CommandTimeoutSeconds };
            if (cfg.SourceFilter is { } filt)
                foreach (var p in filt.Parameters) cmd.Parameters.Add((SqlParameter)((ICloneable)p).Clone());
            return await cmd.ExecuteScalarAsync().ConfigureAwait(false) is byte[] max && CompareRowVersion(max, lastRv) > 0;
        }

        private static async Task<byte[]?> GetLastRowVersionAsync(RowVersionSyncConfig cfg)
        {
            if (cfg.StartingRowVersionOverride != null && cfg.StartingRowVersionOverride.Length > 0)
                return cfg.StartingRowVersionOverride;

            // The source filter is applied to the local MAX only when
            // ApplyFilterToRowVersionQuery is set.
            string whereClause = string.Empty;
            SyncFilter? localFilter = null;
            // Without this flag the cursor is the whole table's maximum, even when the target
            // holds rows from other scopes.
            if (cfg.ApplyFilterToRowVersionQuery)
            {
                if (cfg.SourceFilter is { } f && !string.IsNullOrWhiteSpace(f.WhereSql))
                {
                    whereClause = " WHERE (" + f.WhereSql + ")";
                    localFilter = f;
                }
            }
            string sql = $@"    SELECT MAX(CAST([{cfg.RowVersionColumn}] AS varbinary(8)))
    FROM {cfg.TargetTable}{whereClause};";

            using var conn = new SqlConnection(cfg.TargetConnectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            using var cmd = new SqlCommand(sql, conn) { CommandTimeout = cfg.CommandTimeoutSeconds };
            if (localFilter is not null)
                foreach (var p in localFilter.Parameters) cmd.Parameters.Add((SqlParameter)((ICloneable)p).Clone());

            var scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            // The column is cast to varbinary(8), so a non-null result is a byte array. An empty
            // table yields NULL and the starting cursor.
            return scalar is DBNull or null ? MinRv : (byte[])scalar;
        }

        private static async Task<(DataTable data, int usedBatchSize)> FetchBatchAsync(RowVersionSyncConfig cfg, byte[] lastRv, int? batchSizeOverride = null)
        {
            var batchSize = batchSizeOverride ?? cfg.BatchSize;
            var attempt = 0;
            var maxRetries = 3;
            while (true)
            {
                attempt++;

                try
                {
                    var dt = await ExecuteFetchAsync(cfg, lastRv, batchSize);
                    return (dt, batchSize);
                }
                catch (SqlException ex) when (ex.Number == -2 && attempt < maxRetries)
                {
                    var oldBatchSize = batchSize;
                    batchSize = Math.Max(1000, batchSize / 2);
                    cfg.Reporter?.State($"Query timed out (attempt {attempt}/{maxRetries}). Reducing batch size from {FormatCount(oldBatchSize)} to {FormatCount(batchSize)} and retrying...");
                    await Task.Delay(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
                }
            }
        }

        private static async Task<DataTable> ExecuteFetchAsync(RowVersionSyncConfig cfg, byte[] lastRv, int batchSize)
        {
            // Proxy mode: delegate to CloudSync instead of direct DB access
            if (cfg.CloudSyncProxy != null)
                return await cfg.CloudSyncProxy.FetchBatchAsync(cfg.SourceTable, lastRv, batchSize, cfg.Columns, cfg.ProxyFilter, cfg.CancellationToken);

            // The select list follows cfg.Columns, so the DataTable's column
            // order is stable from run to run.
            var cols = string.Join(", ", cfg.Columns.Select(c => "[" + c + "]"));

            // Conditional sync-up
            string localSql;
            localSql = $@"
WHERE [{cfg.RowVersionColumn}] > @lastRv
  AND [{cfg.RowVersionColumn}] < MIN_ACTIVE_ROWVERSION()
" + (cfg.SourceFilter is { } f && !string.IsNullOrWhiteSpace(f.WhereSql) ? " AND (" + f.WhereSql + ")" : string.Empty);

            // Using TOP to limit rows from the source (pseudo streaming)
            string sql = $@"
SELECT TOP (@take) {cols}
FROM {cfg.SourceTable}
{localSql}
ORDER BY [{cfg.RowVersionColumn}]";


            using var conn = new SqlConnection(cfg.SourceConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(sql, conn) { CommandTimeout = cfg.CommandTimeoutSeconds };
            cmd.Parameters.Add(new SqlParameter("@take", SqlDbType.Int) { Value = batchSize });
            cmd.Parameters.Add(new SqlParameter("@lastRv", SqlDbType.VarBinary, 8) { Value = lastRv });
            if (cfg.SourceFilter is { } filt)
                foreach (var p in filt.Parameters) cmd.Parameters.Add((SqlParameter)((ICloneable)p).Clone());

            // SequentialAccess requires columns to be read in order. GetValues in LoadBatchAsync
            // reads them left to right, one row at a time.
            using var rdr = await cmd.ExecuteReaderAsync(CommandBehavior.SequentialAccess);
            return await LoadBatchAsync(rdr, cfg.CancellationToken);
        }

        // DataReader → DataTable sized to exactly the columns the query returned
        // and filled directly from the reader, so a batch is materialised ONCE.
        internal static async Task<DataTable> LoadBatchAsync(DbDataReader rdr, CancellationToken ct)
        {
            var dt = new DataTable();
            for (var i = 0; i < rdr.FieldCount; i++)
                dt.Columns.Add(rdr.GetName(i), rdr.GetFieldType(i));

            // BeginLoadData suspends notifications and constraint checks while rows are added, and
            // EndLoadData restores them.
            dt.BeginLoadData();
            // One buffer is reused for every row. Rows.Add copies its values into the row, so
            // overwriting the buffer on the next read is harmless.
            var values = new object[rdr.FieldCount];
            while (await rdr.ReadAsync(ct).ConfigureAwait(false))
            {
                rdr.GetValues(values);
                dt.Rows.Add(values);
            }
            dt.EndLoadData();
            return dt;
        }

        private static async Task<int> UpsertBatchAsync(RowVersionSyncConfig cfg, DataTable dt)
        {
            if (dt.Rows.Count == 0) return 0;

            // Transient SQL errors (deadlock victim, timeouts, dropped transport)
            // are retried a few times before the batch fails.
            var attempt = 0;
            const int maxRetries = 3;
            while (true)
            {
                attempt++;
                try
                {
                    return await UpsertBatchOnceAsync(cfg, dt).ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTransientUpsertError(ex) && attempt <= maxRetries)
                {
                    var delay = 500 * attempt;
                    cfg.Reporter?.State($"Upsert to {cfg.TargetTable} hit a transient SQL error (attempt {attempt}/{maxRetries + 1}); retrying in {delay}ms...");
                    await Task.Delay(delay).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// SQL error numbers that indicate a transient failure worth retrying. The
        /// exception chain and each <c>SqlException</c>'s error collection are checked.
        ///   1205 deadlock victim, 1204 lock resources, -2 cmd-timeout, 10054/10053/233/64 transport.
        /// </summary>
        private static readonly int[] TransientUpsertErrorNumbers = { 1205, 1204, -2, 10054, 10053, 233, 64 };

        private static bool IsTransientUpsertError(Exception ex)
        {
            // Wrapper exceptions are walked, and each SqlException's error list is also searched.
            // The transient number can sit on any error in that list, not only the first.
            for (var cur = ex; cur != null; cur = cur.InnerException)
            {
                if (cur is SqlException sqlEx)
                {
                    if (Array.IndexOf(TransientUpsertErrorNumbers, sqlEx.Number) >= 0) return true;
                    foreach (SqlError e in sqlEx.Errors)
                        if (Array.IndexOf(TransientUpsertErrorNumbers, e.Number) >= 0) return true;
                }
            }
            return false;
        }

        private static async Task<int> UpsertBatchOnceAsync(RowVersionSyncConfig cfg, DataTable dt)
        {
            using var conn = new SqlConnection(cfg.TargetConnectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            using var transaction = conn.BeginTransaction();

            try
            {
                using (var bulk = new BulkOperation(conn))
                {
                    bulk.Transaction = transaction;
                    // Disable temporary table clustered index for better performance
                    bulk.DisableTemporaryTableClusteredIndex = true;
                    // Increase batch timeout for large datasets (300 seconds)
                    bulk.BatchTimeout = 300;

                    // Use internal batches of at most 10K rows to reduce memory
                    // pressure and transaction log buildup.
                    var optimalInternalBatchSize = Math.Min(cfg.BatchSize, 10000);
                    bulk.BatchSize = optimalInternalBatchSize;

                    bulk.DestinationTableName = cfg.TargetTable;
                    bulk.AllowDuplicateKeys = true;

                    // Set AutoMapKeyName for MERGE operations (required for IDENTITY_INSERT)
                    // Only set when a single key (composite keys must use explicit column mappings)
                    if (cfg.KeyColumns.Length == 1)
                        bulk.AutoMapKeyName = cfg.KeyColumns[0];

                    foreach (var col in cfg.Columns)
                    {
                        // Configured columns that the fetched table lacks are skipped, so a proxy
                        // returning fewer columns does not fail the mapping.
                        if (dt.Columns.Contains(col))
                            bulk.ColumnMappings.Add(col, col);
                    }

                    if (cfg.IncludeIdentityOnInsert)
                    {
                        bulk.InsertKeepIdentity = true;
                        bulk.MergeKeepIdentity = true;
                    }

                    await bulk.BulkMergeAsync(dt).ConfigureAwait(false);
                    transaction.Commit();
                    return dt.Rows.Count;
                }
            }
            catch (Exception ex)
            {
                // A rollback failure is swallowed so the original upsert exception is the one
                // wrapped and thrown.
                try { transaction.Rollback(); } catch { }
                // When a framework assembly is missing, surface the damaged-runtime
                // cause instead, with the raw exception preserved as the inner.
                var missingFramework = FindMissingFrameworkAssembly(ex);
                if (missingFramework != null)
                {
                    throw new InvalidOperationException(
                        "Your .NET Desktop Runtime installation is damaged — '" + missingFramework + "' is missing. " +
                        "Repair or reinstall the .NET 10 Desktop Runtime (x64) and try again.", ex);
                }
                throw new InvalidOperationException($"Failed to upsert batch of {dt.Rows.Count} rows to {cfg.TargetTable}. " +
                    $"Transaction rolled back. See inner exception for details.", ex);
            }
        }

        private static byte[] GetMaxRowVersionFromData(DataTable dt, string rvCol)
        {
            if (!dt.Columns.Contains(rvCol) || dt.Rows.Count == 0)
                return null;
            var values = dt.AsEnumerable()
                .Select(r =>
                {
                    var rv = r[rvCol] as byte[];
                    // Rowversions must be exactly 8 bytes, because CompareRowVersion reads 8 bytes
                    // from each side. A NULL rowversion is treated as the starting cursor value
                    // and never wins the maximum.
                    if (rv != null && rv.Length != 8)
                    {
                        throw new InvalidOperationException(
                            $"Invalid RowVersion length: {rv.Length} bytes (expected 8). " +
                            $"RowVersion value: {BitConverter.ToString(rv)}");
                    }
                    return rv ?? MinRv;
                });
            var max = MinRv;
            foreach (var v in values)
                if (CompareRowVersion(v, max) > 0) max = v;
            return max;
        }

        private static int CompareRowVersion(byte[] a, byte[] b)
        {
            // The bytes are compared as unsigned values from the first byte on. That matches SQL
            // Server's ordering of binary(8), so this maximum agrees with the server's ORDER BY.
            for (var i = 0; i < 8; i++)
            {
                var c = a[i].CompareTo(b[i]);
                if (c != 0) return c;
            }
            return 0;
        }

        /// <summary>
        /// Public wrapper around the canonical FrameworkIntegrity implementation.
        /// Returns the simple name of a missing framework assembly found in the
        /// exception, or null when none was detected.
        /// </summary>
        public static string FindMissingFrameworkAssembly(Exception ex)
            => AlveTro.Common.Helper.FrameworkIntegrity.FindMissingFrameworkAssembly(ex);

        private static async Task<int> PruneOutOfScopeAsync(RowVersionSyncConfig cfg)
        {
            if (!cfg.PruneOutOfScopeRows) return 0;
            // Filter precedence is the prune override, then the delete override, then the source
            // filter. With none of them, or an empty WHERE, nothing is pruned.
            var filt = cfg.TargetPruneFilterOverride ?? cfg.TargetDeleteFilterOverride ?? cfg.SourceFilter;
            if (filt == null || string.IsNullOrWhiteSpace(filt.WhereSql)) return 0;

            // Every target row failing the filter is removed, whatever its rowversion. Rows where
            // the filter evaluates to UNKNOWN because of NULLs are not removed, since NOT UNKNOWN
            // is still UNKNOWN.
            string sql = $@"
DELETE T
FROM {cfg.TargetTable} AS T
WHERE NOT ({filt.WhereSql});";

            using var conn = new SqlConnection(cfg.TargetConnectionString);
            await conn.OpenAsync().ConfigureAwait(false);
            using var cmd = new SqlCommand(sql, conn) { CommandTimeout = cfg.CommandTimeoutSeconds };
            if (filt.Parameters is { Count: > 0 })
                foreach (var p in filt.Parameters) cmd.Parameters.Add((SqlParameter)((ICloneable)p).Clone());

            return await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        private static async Task<int> DeleteLocallyMarkedDeletesAsync(RowVersionSyncConfig cfg)
        {
            // The explicit delete override wins. The source filter applies only when
            // ApplyFilterToLocalDeletes is set, and otherwise the delete covers the whole target.
            var delFilter = cfg.TargetDeleteFilterOverride
                ?? (cfg.ApplyFilterToLocalDeletes ? cfg.SourceFilter : null);
            var delWhere = (delFilter != null && !string.IsNullOrWhiteSpace(delFilter.WhereSql))
                ? " AND (" + delFilter.WhereSql + ")"
                : string.Empty;

            // When the highest deleted rowversion is newer than every active row,
            // keep that row as a tombstone marker and delete the other deleted rows;
            // otherwise delete all deleted rows.
            string sql = $@"
SET NOCOUNT ON;
DECLARE @Removed int = 0;
DECLARE @MaxDeletedRV varbinary(8);
SELECT @MaxDeletedRV = MAX([{cfg.RowVersionColumn}])
FROM {cfg.TargetTable}
WHERE [{cfg.DeleteDateColumn}] IS NOT NULL{delWhere};

DECLARE @MaxActiveRV varbinary(8);
SELECT @MaxActiveRV = MAX([{cfg.RowVersionColumn}])
FROM {cfg.TargetTable}
WHERE [{cfg.DeleteDateColumn}] IS NULL{delWhere};

IF @MaxDeletedRV IS NOT NULL
BEGIN
    IF @MaxActiveRV IS NULL OR @MaxDeletedRV > @MaxActiveRV
    BEGIN
        -- Keep the highest deleted record as tombstone marker
        DELETE FROM {cfg.TargetTable}
        WHERE [{cfg.DeleteDateColumn}] IS NOT NULL
          AND [{cfg.RowVersionColumn}] < @MaxDeletedRV{delWhere};
        SET @Removed = @@ROWCOUNT;
    END
    ELSE
    BEGIN
        -- Safe to delete ALL deleted records
        DELETE FROM {cfg.TargetTable}
        WHERE [{cfg.DeleteDateColumn}] IS NOT NULL{delWhere};
        SET @Removed = @@ROWCOUNT;
    END
END
SELECT @Removed;";

            using var conn = new SqlConnection(cfg.TargetConnectionString);
            await conn.OpenAsync();
            using var cmd = new SqlCommand(sql, conn) { CommandTimeout = cfg.CommandTimeoutSeconds };
            if (delFilter != null)
                foreach (var p in delFilter.Parameters) cmd.Parameters.Add((SqlParameter)((ICloneable)p).Clone());

            var scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
            return scalar is DBNull or null ? 0 : Convert.ToInt32(scalar);
        }

        /// <summary>
        /// Deterministic fingerprint of the config's SourceFilter — WHERE text plus
        /// ordered parameter name/value pairs. Used to detect "sync scope changed"
        /// between runs: a rowversion cursor cannot see rows that left the scope, so
        /// any scope delta has to be processed as a full refresh.
        /// </summary>
        public static string ComputeScopeSignature(RowVersionSyncConfig cfg) => ComputeScopeSignature(cfg.SourceFilter);

        public static string ComputeScopeSignature(SyncFilter? filt)
        {
            // Any missing or blank filter maps to one constant, so switching between no filter and
            // a blank filter is not a scope change.
            if (filt == null || string.IsNullOrWhiteSpace(filt.WhereSql))
                return "unfiltered";

            var sb = new StringBuilder();
            sb.Append(filt.WhereSql);
            // Parameter order is part of the signature, so reordering the same parameters counts
            // as a scope change. Values are formatted with the invariant culture so the machine's
            // locale cannot change the hash.
            foreach (var p in filt.Parameters)
            {
                sb.Append('|').Append(p.ParameterName).Append('=')
                  .Append(Convert.ToString(p.Value, CultureInfo.InvariantCulture) ?? string.Empty);
            }

            using var sha = SHA256.Create();
            var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
            // The result is a 64-character hex string, which fits the nvarchar(256) read back by
            // ReadScopeSignatureAsync.
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Reads the sync-scope signature recorded by the last completed sync into
        /// the target table's extended properties. Returns null when nothing has
        /// been recorded yet (first sync, or a table never scope-stamped).
        /// </summary>
        private static async Task<string?> ReadScopeSignatureAsync(RowVersionSyncConfig cfg)
        {
            var target = new TableName(cfg.TargetTable);
            using var conn = new SqlConnection(cfg.TargetConnectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            using var cmd = new SqlCommand(@"
SELECT CAST(ep.value AS nvarchar(256))
FROM sys.extended_properties ep
JOIN sys.tables t ON t.object_id = ep.major_id
JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE s.name = @schema AND t.name = @table AND ep.name = @name;", conn)
            {
                CommandTimeout = cfg.CommandTimeoutSeconds
            };
            cmd.Parameters.AddWithValue("@schema", target.Schema);
            cmd.Parameters.AddWithValue("@table", target.Name);
            cmd.Parameters.AddWithValue("@name", ScopePropName);
            // No row, or a non-string value, gives null, which the caller treats as "nothing
            // recorded".
            return await cmd.ExecuteScalarAsync().ConfigureAwait(false) as string;
        }

        /// <summary>
        /// Records the sync-scope signature against the target table as an extended
        /// property. Best-effort: a caller without ALTER on the target (read-only
        /// service accounts) must not fail an otherwise-successful sync.
        /// </summary>
        private static async Task WriteScopeSignatureAsync(RowVersionSyncConfig cfg, string signature)
        {
            try
            {
                await WriteScopeSignatureCoreAsync(cfg, signature).ConfigureAwait(false);
            }
            catch (SqlException ex)
            {
                // Only SqlException is absorbed. Other failures, including cancellation, still
                // propagate.
                cfg.Reporter?.State($"Could not record sync scope for {cfg.TargetTable}: {ex.Message}");
            }
        }

        private static async Task WriteScopeSignatureCoreAsync(RowVersionSyncConfig cfg, string signature)
        {
            var target = new TableName(cfg.TargetTable);
            using var conn = new SqlConnection(cfg.TargetConnectionString);
            await conn.OpenAsync().ConfigureAwait(false);

            // sp_addextendedproperty fails if the property already exists, so the existing one is
            // updated instead.
            using var cmd = new SqlCommand(@"
IF EXISTS (
    SELECT 1 FROM sys.extended_properties ep
    JOIN sys.tables t ON t.object_id = ep.major_id
    JOIN sys.schemas s ON s.schema_id = t.schema_id
    WHERE s.name = @schema AND t.name = @table AND ep.name = @name
)
    EXEC sys.sp_updateextendedproperty @name=@name, @value=@val,
         @level0type=N'SCHEMA', @level0name=@schema, @level1type=N'TABLE', @level1name=@table;
ELSE
    EXEC sys.sp_addextendedproperty @name=@name, @value=@val,
         @level0type=N'SCHEMA', @level0name=@schema, @level1type=N'TABLE', @level1name=@table;", conn)
            {
                CommandTimeout = cfg.CommandTimeoutSeconds
            };
            cmd.Parameters.AddWithValue("@schema", target.Schema);
            cmd.Parameters.AddWithValue("@table", target.Name);
            cmd.Parameters.AddWithValue("@name", ScopePropName);
            cmd.Parameters.AddWithValue("@val", signature);
            await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
        }

        private static readonly byte[] MinRv = new byte[8];
    }
}
