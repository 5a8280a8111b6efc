/*
 * Removes rows from a target SQL Server table whose key columns no longer appear in the cloud
 * source. ReconcileAsync first compares active row counts and only continues when the target holds
 * more rows than the source. It then builds an empty session temp table from the key columns,
 * fills it through the proxy in rowversion-ordered pages or by bulk-copying a direct source query,
 * and deletes target rows with no matching staged key. The temp table exists only on the target
 * connection opened in ReconcileAsync, so staging and the delete must both use that connection.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace AlveTro.CloudSync.Helpers;

public static class KeySetReconciler
{
    /// <summary>
    /// A name beginning with # is a SQL Server session-local temp table, dropped when the
    /// connection that created it closes.
    /// </summary>
    private const string TempTable = "#CloudKeySet";

    /// <summary>
    /// Removes target rows whose key is no longer in the cloud source.
    /// Returns the number of rows removed, or 0 if the counts already match
    /// (the common case where nothing needs to happen).
    /// </summary>
    public static async Task<int> ReconcileAsync(RowVersionSyncConfig cfg)
    {
        if (!cfg.ReconcileKeys || cfg.KeyColumns.Length == 0) return 0;

        cfg.Reporter?.State("Checking for records removed by the vendor...");

        var (cloudCount, targetCount) = await ActiveRowCounter.GetAsync(
            cfg.SourceConnectionString,
            cfg.TargetConnectionString,
            cfg.SourceTable,
            cfg.TargetTable,
            cfg.SourceFilter,
            cfg.DeleteDateColumn,
            cfg.CommandTimeoutSeconds,
            cfg.CloudSyncProxy,
            cfg.ProxyFilter,
            cfg.CancellationToken).ConfigureAwait(false);

        // A negative cloud count means the count could not be read, so nothing is deleted.
        if (cloudCount < 0)
        {
            cfg.Reporter?.State("Skipped cleanup — cloud count unavailable");
            return 0;
        }

        // Only a target larger than the source goes on: cloud 1,000 with target 1,003 continues,
        // while 1,000 with 1,000 stops here.
        if (targetCount <= cloudCount)
        {
            cfg.Reporter?.State("No removed records to clean up");
            return 0;
        }

        await using var conn = new SqlConnection(cfg.TargetConnectionString);
        await conn.OpenAsync(cfg.CancellationToken).ConfigureAwait(false);

        var keyList = string.Join(", ", cfg.KeyColumns.Select(c => $"[{c}]"));
        // TOP 0 INTO copies the key columns' names and types from the target table without copying
        // rows, so bulk copy and the join see matching types.
        await ExecuteAsync(
            conn,
            $"SELECT TOP 0 {keyList} INTO {TempTable} FROM {cfg.TargetTable};",
            cfg).ConfigureAwait(false);

        // Stage keys - via the proxy if available, otherwise direct SQL
        var stagedCount = cfg.CloudSyncProxy != null
            ? await StageViaProxyAsync(cfg, conn).ConfigureAwait(false)
            : await StageViaDirectSqlAsync(cfg, conn).ConfigureAwait(false);

        // With no staged keys, NOT EXISTS would match every target row, so the delete is skipped.
        if (stagedCount == 0)
        {
            cfg.Reporter?.State("Skipped cleanup — no cloud records returned");
            return 0;
        }

        var joinPredicate = string.Join(" AND ", cfg.KeyColumns.Select(c => $"T.[{c}] = K.[{c}]"));
        // The source filter also limits the delete, so target rows outside the filtered subset are
        // kept even when their keys were not staged.
        var filterClause = (cfg.SourceFilter is { WhereSql: { } w } && !string.IsNullOrWhiteSpace(w))
            ? $" AND ({w})"
            : string.Empty;

        var deleteSql = $@"
DELETE T
FROM {cfg.TargetTable} AS T
WHERE NOT EXISTS (SELECT 1 FROM {TempTable} AS K WHERE {joinPredicate}){filterClause};";

        await using var cmd = new SqlCommand(deleteSql, conn)
        {
            CommandTimeout = cfg.CommandTimeoutSeconds
        };

        if (cfg.SourceFilter != null)
        {
            // Each parameter is cloned because one SqlParameter instance cannot belong to more
            // than one command's parameter collection.
            foreach (var p in cfg.SourceFilter.Parameters)
                cmd.Parameters.Add((SqlParameter)((ICloneable)p).Clone());
        }

        var removed = await cmd.ExecuteNonQueryAsync(cfg.CancellationToken).ConfigureAwait(false);
        if (removed > 0)
        {
            cfg.Reporter?.State($"Removed {removed:N0} no longer published by the vendor");
        }

        return removed;
    }

    private static async Task<int> StageViaDirectSqlAsync(RowVersionSyncConfig cfg, SqlConnection target)
    {
        var keyList = string.Join(", ", cfg.KeyColumns.Select(c => $"[{c}]"));
        var whereClause = cfg.SourceFilter is { WhereSql: { } w } && !string.IsNullOrWhiteSpace(w) 
            ? $" WHERE ({w})" 
            : string.Empty;

        await using var source = new SqlConnection(cfg.SourceConnectionString);
        await source.OpenAsync(cfg.CancellationToken).ConfigureAwait(false);

        await using var select = new SqlCommand(
            $"SELECT {keyList} FROM {cfg.SourceTable}{whereClause};", source)
        {
            CommandTimeout = cfg.CommandTimeoutSeconds
        };

        if (cfg.SourceFilter != null)
        {
            foreach (var p in cfg.SourceFilter.Parameters)
                select.Parameters.Add((SqlParameter)((ICloneable)p).Clone());
        }

        await using var reader = await select.ExecuteReaderAsync(cfg.CancellationToken).ConfigureAwait(false);

        // The reader streams straight into the temp table on the target connection, and the
        // name-based mappings copy only the key columns.
        using var bulk = new SqlBulkCopy(target, SqlBulkCopyOptions.KeepIdentity, null)
        {
            DestinationTableName = TempTable,
            BulkCopyTimeout = cfg.CommandTimeoutSeconds,
            BatchSize = 10_000
        };
        foreach (var col in cfg.KeyColumns)
            bulk.ColumnMappings.Add(col, col);

        await bulk.WriteToServerAsync(reader, cfg.CancellationToken).ConfigureAwait(false);
        return bulk.RowsCopied;
    }

    private static async Task<int> StageViaProxyAsync(RowVersionSyncConfig cfg, SqlConnection target)
    {
        const int batchSize = 10_000;

        // Only fetch what we need to delete with - keys + RowVersion for watermark
        var columnSubset = cfg.KeyColumns.Concat(new[] { cfg.RowVersionColumn }).ToArray();

        var sinceVersion = new byte[8];
        var totalStaged = 0;

        while (true)
        {
            var table = await cfg.CloudSyncProxy!.FetchBatchAsync(
                cfg.SourceTable,
                sinceVersion,
                batchSize,
                columnSubset,
                cfg.ProxyFilter,
                cfg.CancellationToken).ConfigureAwait(false);

            if (table.Rows.Count == 0) break;

            var maxVersion = GetMaxRowVersion(table, cfg.RowVersionColumn);
            // With no valid version in the batch, the watermark cannot advance, so the loop stops
            // instead of fetching the same page again.
            if (maxVersion == null) break;

            using var bulk = new SqlBulkCopy(target, SqlBulkCopyOptions.KeepIdentity, null)
            {
                DestinationTableName = TempTable,
                BulkCopyTimeout = cfg.CommandTimeoutSeconds,
                BatchSize = batchSize
            };
            foreach (var col in cfg.KeyColumns)
                bulk.ColumnMappings.Add(col, col);

            await bulk.WriteToServerAsync(table, cfg.CancellationToken).ConfigureAwait(false);

            totalStaged += table.Rows.Count;
            // The next fetch starts after this batch's highest rowversion.
            sinceVersion = maxVersion;

            // A short batch ends paging: pages of 10,000, 10,000 and 3,412 rows stage 23,412 keys
            // and then stop.
            if (table.Rows.Count < batchSize)
                break;
        }

        return totalStaged;
    }

    /// <summary>
    /// Returns the largest 8-byte rowversion in the table, or null when the column is missing or no
    /// row holds a valid value.
    /// </summary>
    private static byte[]? GetMaxRowVersion(DataTable dt, string rvCol)
    {
        if (!dt.Columns.Contains(rvCol)) return null;
        
        var max = new byte[8];
        var found = false;
        
        foreach (DataRow row in dt.Rows)
        {
            // Null values and arrays that are not 8 bytes long are ignored.
            if (row[rvCol] is not byte[] rv || rv.Length != 8) continue;
            found = true;
            // Bytes are compared from the first one onward and the first difference decides, so a
            // value ending 01 0A is higher than one ending 01 09.
            for (var i = 0; i < 8; i++)
            {
                var cmp = rv[i].CompareTo(max[i]);
                if (cmp > 0) { max = rv; break; }
                if (cmp < 0) break;
            }
        }
        
        return found ? max : null;
    }

    private static async Task ExecuteAsync(SqlConnection conn, string sql, RowVersionSyncConfig cfg)
    {
        await using var cmd = new SqlCommand(sql, conn)
        {
            CommandTimeout = cfg.CommandTimeoutSeconds
        };
        await cmd.ExecuteNonQueryAsync(cfg.CancellationToken).ConfigureAwait(false);
    }
}
