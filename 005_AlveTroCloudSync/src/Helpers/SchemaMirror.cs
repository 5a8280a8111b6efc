/*
 * Keeps a local SQL Server table structurally in step with a remote one, then hands off to a
 * RowVersion-based data sync. EnsureAndSyncAsync first calls EnsureLocalTableMatchesRemoteAsync.
 * That method reads the remote columns and primary key, through catalog queries or an
 * ICloudSyncProxy, and hashes them into a signature. It compares the signature with one stored as
 * an extended property on the local table and drops and recreates the table when they differ.
 * EnsureAndSyncAsync then intersects the writable columns of both sides, forces in the key and
 * RowVersion columns, and passes everything to RowVersionTableSync.SyncAsync.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using Dapper;
using AlveTro.CloudSync.Models;
using AlveTro.CloudSync.Services;

namespace AlveTro.CloudSync.Helpers;

/// <summary>
/// Holds no state: every helper takes its connection strings and table names as arguments, so calls
/// for different tables share only the two constants below.
/// </summary>
public static class SchemaMirror
{
    /// <summary>
    /// Name of the table-level extended property that stores the schema signature;
    /// ReadLocalSignatureAsync and WriteLocalSignatureAsync must use the same name, or every run
    /// sees a missing signature and rebuilds the table.
    /// </summary>
    private const string SigPropName = "RemoteSchemaSignature";
    /// <summary>
    /// Applies to every SqlCommand created in this class; the data sync step gets its own two-hour
    /// Timeout in the config instead.
    /// </summary>
    private const int CommandTimeoutSeconds = 300;

    /// <summary>
    /// Mirrors "remoteTable" to "localTable" if needed, then RowVersion-syncs (upsert + tombstones).
    /// </summary>
    /// <param name="startingRowVersionOverride">
    /// Optional explicit starting RowVersion for the data sync step, independent of
    /// <paramref name="forceRecreateTable"/>.
    /// </param>
    /// <param name="applyFilterToRowVersionQuery">Forwarded to <see cref="RowVersionSyncConfig.ApplyFilterToRowVersionQuery"/>.</param>
    /// <param name="skipSchemaCheck">
    /// Skip the per-table schema diff/recreate step entirely. The caller must guarantee
    /// that the local table already matches the remote one.
    /// </param>
    /// <param name="enableMaxRowVersionProbe">Forwarded to <see cref="RowVersionSyncConfig.EnableMaxRowVersionProbe"/>.</param>
    /// <param name="includeDeleteDate">
    /// Sync the delete-date column even when it is not among the common columns, so soft deletes reach the target.
    /// </param>
    public static async Task<int> EnsureAndSyncAsync(
        string remoteConn,
        string localConn,
        string remoteTable,
        string localTable,
        string[] keyColumns,
        string rowVersionCol = "RowVersion",
        string deleteDateCol = "DeleteDate",
        bool includeIdentityInInsert = false,
        int batchSize = 10000,
        SplashReporter? reporter = null,
        CancellationToken ct = default,
        SyncFilter? sourceFilter = null,
        bool applyFilterToLocalDeletes = true,
        SyncFilter? targetDeleteFilterOverride = null,
        bool pruneOutOfScopeRows = false,
        SyncFilter? targetPruneFilterOverride = null,
        bool forceRecreateTable = false,
        byte[]? startingRowVersionOverride = null,
        IBatchSizeOptimizer? batchSizeOptimizer = null,
        bool applyFilterToRowVersionQuery = false,
        bool skipSchemaCheck = false,
        ICloudSyncProxy? cloudSyncProxy = null,
        ProxySyncFilter? proxyFilter = null,
        bool reconcileKeys = false,
        bool enableMaxRowVersionProbe = false,
        bool includeDeleteDate = false)
    {
        // 1) load remote schema and (re)create local
        if (!skipSchemaCheck)
        {
            // This step may drop and recreate the local table, discarding its rows, so it runs
            // before the column comparison below, which then sees the freshly built table.
            await EnsureLocalTableMatchesRemoteAsync(remoteConn, localConn, remoteTable, localTable, reporter, ct, forceRecreateTable, cloudSyncProxy);
        }

        // 2) Sync columns: the columns present on both sides, so the bulk copy never
        // requests a column the source doesn't have.
        string[] cols;
        // The source may be read through the proxy while the target is always read over localConn;
        // a column is kept only if it exists on both sides, is not computed on the target, and is
        // not an identity there unless includeIdentityInInsert is set.
        cols = (await GetCommonColumnsAsync(remoteConn, localConn, remoteTable, localTable, includeIdentityInInsert, cloudSyncProxy));

        // Make sure keys / rowversion / tombstone are included
        var HashSetCols = new HashSet<string>(cols, StringComparer.OrdinalIgnoreCase);
        // Keys and rowversion columns, and the tombstone column when includeDeleteDate is set, are
        // forced into the list even when they are missing from the common columns. The sync relies
        // on them, so a missing one fails later rather than being silently dropped.
        foreach (var k in keyColumns) if (!HashSetCols.Contains(k)) HashSetCols.Add(k);
        if (!HashSetCols.Contains(rowVersionCol)) HashSetCols.Add(rowVersionCol);
        if (includeDeleteDate && !HashSetCols.Contains(deleteDateCol)) HashSetCols.Add(deleteDateCol);
        // Rebuilding the array from the set collapses case-only duplicates; the resulting order
        // follows the set and need not match the remote column order.
        cols = HashSetCols.ToArray();

        // Without RowVersion in the sync columns, incremental sync cannot track which rows have changed.
        bool hasRowVersion = cols.Contains(rowVersionCol, StringComparer.OrdinalIgnoreCase);
        
        if (!hasRowVersion)
        {
            throw new InvalidOperationException(
                $"CRITICAL: RowVersion column '{rowVersionCol}' is not in the sync column list! " +
                $"Incremental sync will NOT work. Columns being synced: [{string.Join(", ", cols)}]");
        }

        // 3) Sync
        return await RowVersionTableSync.SyncAsync(new RowVersionSyncConfig
        {
            SourceConnectionString = remoteConn,
            TargetConnectionString = localConn,
            SourceTable = remoteTable,
            TargetTable = localTable,

            RowVersionColumn = rowVersionCol,
            DeleteDateColumn = deleteDateCol,
            KeyColumns = keyColumns,
            IncludeIdentityOnInsert = includeIdentityInInsert,
            Columns = cols,
            BatchSize = batchSize,
            Reporter = reporter,
            EstimateTotalCount = true,
            CancellationToken = ct,
            SourceFilter = sourceFilter,
            ApplyFilterToLocalDeletes = applyFilterToLocalDeletes,
            TargetDeleteFilterOverride = targetDeleteFilterOverride,
            PruneOutOfScopeRows = pruneOutOfScopeRows,
            TargetPruneFilterOverride = targetPruneFilterOverride,
            ReconcileKeys = reconcileKeys,
            Timeout = TimeSpan.FromHours(2),
            StartingRowVersionOverride = startingRowVersionOverride,
            BatchSizeOptimizer = batchSizeOptimizer,
            ApplyFilterToRowVersionQuery = applyFilterToRowVersionQuery,
            EnableMaxRowVersionProbe = enableMaxRowVersionProbe,
            CloudSyncProxy = cloudSyncProxy,
            ProxyFilter = proxyFilter ?? ProxySyncFilter.None
        });
    }

    // --- helpers ---

    private static async Task<string[]> GetCommonColumnsAsync(
        string sourceConn,
        string targetConn,
        string sourceTable,
        string targetTable,
        bool includeIdentity,
        ICloudSyncProxy? proxy = null)
    {
        // Maps each source column name to its identity and computed flags.
        Dictionary<string, (bool IsIdentity, bool IsComputed)> src;
        if (proxy is not null)
        {
            // Wrapping the proxy result in a case-insensitive dictionary makes its lookups behave
            // like those on the target dictionary from GetColumnsAsync.
            src = new Dictionary<string, (bool IsIdentity, bool IsComputed)>(
                await proxy.GetTableColumnsAsync(sourceTable, default), StringComparer.OrdinalIgnoreCase);
        }
        else
        {
            src = await GetColumnsAsync(sourceConn, sourceTable);
        }
        // If the target table does not exist, OBJECT_ID yields NULL and this dictionary is empty,
        // so no common columns come back and the caller's forced columns are all that remain.
        var dst = await GetColumnsAsync(targetConn, targetTable);

        // Identity and computed flags are taken from the target only, since that is the side being
        // written; a column computed on the source but plain on the target is still kept.
        var names = src.Keys.Intersect(dst.Keys, StringComparer.OrdinalIgnoreCase)
                        .Where(n => !dst[n].IsComputed)          // never write computed columns
                        .Where(n => includeIdentity || !dst[n].IsIdentity)  // skip identity unless allowed
                        .ToList();

        // A column that is on both sides, not yet listed and not computed on the target can only
        // have been dropped by the identity filter, so this re-admits the tracking columns even
        // when they are identities and includeIdentity is false.
        void EnsureIfBothSidesHaveAndTargetNotComputed(string col)
        {
            bool inSrc = src.ContainsKey(col);
            bool inDst = dst.ContainsKey(col);
            bool already = names.Contains(col, StringComparer.OrdinalIgnoreCase);
            if (inSrc && inDst && !already && !dst[col].IsComputed) names.Add(col);
        }
        // Lookups here ignore case, so each call matches the column however the table spells it,
        // while the name added to the list is the literal passed in.
        EnsureIfBothSidesHaveAndTargetNotComputed("RowVersion");
        EnsureIfBothSidesHaveAndTargetNotComputed("ROWVERSION");
        EnsureIfBothSidesHaveAndTargetNotComputed("DeleteDate");

        return names.ToArray();
    }

    /// <summary>
    /// Rebuilds the local table from the remote definition when the stored signature is missing or
    /// differs, or when forceRecreate is set; otherwise it only checks that the primary key exists.
    /// Progress ends at 0.10 on either path.
    /// </summary>
    public static async Task EnsureLocalTableMatchesRemoteAsync(
        string remoteConn, string localConn,
        string remoteTwoPart, string localTwoPart,
        SplashReporter? reporter = null, CancellationToken ct = default,
        bool forceRecreate = false,
        ICloudSyncProxy? proxy = null)
    {
        reporter?.State("Verifying table structure...");
        IReadOnlyList<ColumnDef> remoteCols;
        PrimaryKeyDef? pk;
        // Whenever a proxy is supplied, the schema comes from it and remoteConn is not read in
        // this method.
        if (proxy is not null)
        {
            (remoteCols, pk) = await proxy.GetTableSchemaAsync(remoteTwoPart, ct).ConfigureAwait(false);
        }
        else
        {
            (remoteCols, pk) = await LoadTableSchemaAsync(remoteConn, new TableName(remoteTwoPart)).ConfigureAwait(false);
        }
        List<ColumnDef> cols = remoteCols.ToList();

        reporter?.State("Preparing local database...");
        // Normalizing before hashing makes the signature describe the table as it will be created
        // locally; a remote rowversion column, for example, is hashed as varbinary(8) NOT NULL.
        var normalized = cols.Select(NormalizeForLocal).ToList();
        string signature = ComputeSignature(normalized, pk);

        reporter?.State("Checking for updates...");
        // Null when the local table or its signature property does not exist, which sends a first
        // run into the rebuild branch below.
        string? localSig = await ReadLocalSignatureAsync(localConn, new TableName(localTwoPart)).ConfigureAwait(false);

        // Both signatures are uppercase hex, so an ordinal compare is exact; any change in column
        // order, name, type, nullability, identity, default text or primary key columns gives a
        // different hash and a rebuild.
        if (localSig is null || !string.Equals(localSig, signature, StringComparison.Ordinal) || forceRecreate)
        {
            if (forceRecreate)
            {
                reporter?.State("Refreshing table structure...");
            }
            else
            {
                reporter?.State("Updating table structure...");
            }

            // Drop, create and signature write run on separate connections with no transaction. If
            // the create or the write fails, no matching signature is stored, so the next run
            // takes this branch again.
            await DropTableIfExistsAsync(localConn, new TableName(localTwoPart)).ConfigureAwait(false);
            string createSql = BuildCreateTableSql(new TableName(localTwoPart), normalized, pk);
            await ExecuteNonQueryAsync(localConn, createSql).ConfigureAwait(false);
            // Dropping the table also removed any previous extended property, so this write
            // normally takes the add path in WriteLocalSignatureAsync.
            await WriteLocalSignatureAsync(localConn, new TableName(localTwoPart), signature).ConfigureAwait(false);
            reporter?.State("Table structure ready");
        }
        else
        {
            // Signature matches, but make sure the local table actually has its primary key;
            // the signature may have been computed before the primary key was added.
            if (pk != null && pk.Columns.Count > 0)
            {
                // Only checked when the remote table has a primary key; a missing local key
                // triggers the same drop, create and signature write as a mismatch.
                bool hasPrimaryKey = await LocalTableHasPrimaryKeyAsync(localConn, new TableName(localTwoPart)).ConfigureAwait(false);
                if (!hasPrimaryKey)
                {
                    reporter?.State("Repairing table structure (missing primary key)...");
                    await DropTableIfExistsAsync(localConn, new TableName(localTwoPart)).ConfigureAwait(false);
                    string createSql = BuildCreateTableSql(new TableName(localTwoPart), normalized, pk);
                    await ExecuteNonQueryAsync(localConn, createSql).ConfigureAwait(false);
                    await WriteLocalSignatureAsync(localConn, new TableName(localTwoPart), signature).ConfigureAwait(false);
                }
            }
            reporter?.State("Table structure verified");
        }

        // Reported on both branches, once the structure is settled.
        reporter?.Progress(0.10); // Schema ready
    }

    /// <summary>
    /// Looks up the constraint by table name only, without the schema, and returns true as soon as
    /// any row exists.
    /// </summary>
    private static async Task<bool> LocalTableHasPrimaryKeyAsync(string connStr, TableName table)
    {
        await using var conn = new SqlConnection(connStr);
        await conn.OpenAsync().ConfigureAwait(false);

        const string sql = @"SELECT 1 FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS
                             WHERE TABLE_NAME = @name AND CONSTRAINT_TYPE = 'PRIMARY KEY'";

        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = CommandTimeoutSeconds };
        cmd.Parameters.AddWithValue("@name", table.Name);
        var result = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        return result is not null;
    }

    /// <summary>
    /// SQL Server generates rowversion values itself and rejects explicit inserts into such a
    /// column, so holding copied remote values needs a plain varbinary(8); every other column is
    /// returned unchanged.
    /// </summary>
    private static ColumnDef NormalizeForLocal(ColumnDef c)
    {
        // SQL Server rowversion/timestamp is non-nullable 8-byte value
        // We map to VARBINARY(8) NOT NULL instead of NULLABLE VARBINARY
        if (c.TypeName.ToLowerInvariant() is "timestamp" or "rowversion")
        {
            // The rebuilt definition also clears the identity, computed and default flags, so
            // CREATE TABLE renders a bare varbinary(8) NOT NULL column.
            return new ColumnDef
            {
                Ordinal = c.Ordinal,
                Name = c.Name,
                TypeName = "varbinary",
                MaxLength = 8,
                Precision = 0, Scale = 0,
                IsNullable = false,  // Explicit NOT NULL - matches remote schema
                IsComputed = false, IsIdentity = false,
                DefaultDefinition = null
            };
        }

        return c;
    }

    /// <summary>
    /// Reads the columns and the primary key in one batch with two result sets; for a missing table
    /// OBJECT_ID is NULL, which gives an empty column list and a null key rather than an error.
    /// </summary>
    private static async Task<(List<ColumnDef> Columns, PrimaryKeyDef? Pk)> LoadTableSchemaAsync(string connStr, TableName table)
    {
        var cols = new List<ColumnDef>();
        PrimaryKeyDef? pk = null;

        await using var conn = new SqlConnection(connStr);
        await conn.OpenAsync().ConfigureAwait(false);

        // columns
        const string colsSql = @"
SELECT 
    c.column_id,
    c.name,
    UPPER(t.name) AS type_name,
    c.max_length,
    c.precision,
    c.scale,
    c.is_nullable,
    c.is_identity,
    dc.definition AS default_definition,
    cc.definition AS computed_definition
FROM sys.columns c
JOIN sys.types t       ON c.user_type_id = t.user_type_id
LEFT JOIN sys.computed_columns cc ON c.object_id = cc.object_id AND c.column_id = cc.column_id
LEFT JOIN sys.default_constraints dc ON c.default_object_id = dc.object_id
WHERE c.object_id = OBJECT_ID(@obj)
ORDER BY c.column_id;

SELECT i.name, CAST(ic.key_ordinal AS int) AS key_ordinal, c.name AS col
FROM sys.indexes i
JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
WHERE i.object_id = OBJECT_ID(@obj) AND i.is_primary_key = 1
ORDER BY ic.key_ordinal;";

        await using var cmd = new SqlCommand(colsSql, conn) { CommandTimeout = CommandTimeoutSeconds };
        // The bracketed two-part name is given to OBJECT_ID, so table names containing dots or
        // spaces still resolve.
        cmd.Parameters.AddWithValue("@obj", table.Bracketed);
        await using var rdr = await cmd.ExecuteReaderAsync().ConfigureAwait(false);

        // results set 1: columns
        while (await rdr.ReadAsync().ConfigureAwait(false))
        {
            // The getters follow the catalog types: max_length is smallint bytes (-1 for max),
            // precision and scale are tinyint, and the type name arrives uppercased from the
            // query, which is why later comparisons lowercase it; a column counts as computed when
            // it has a computed definition.
            cols.Add(new ColumnDef
            {
                Ordinal = rdr.GetInt32(0),
                Name = rdr.GetString(1),
                TypeName = rdr.GetString(2),
                MaxLength = rdr.GetInt16(3),
                Precision = rdr.GetByte(4),
                Scale = rdr.GetByte(5),
                IsNullable = rdr.GetBoolean(6),
                IsIdentity = rdr.GetBoolean(7),
                DefaultDefinition = rdr.IsDBNull(8) ? null : rdr.GetString(8),
                IsComputed = !rdr.IsDBNull(9)
            });
        }

        // results set 2: pk
        if (await rdr.NextResultAsync().ConfigureAwait(false))
        {
            string? pkName = null;
            var colsInPk = new List<(int Ord, string Name)>();

            // Rows arrive ordered by key_ordinal, and all of them belong to the single primary key
            // index, so the first row's name is the constraint name.
            while (await rdr.ReadAsync().ConfigureAwait(false))
            {
                if (pkName is null) pkName = rdr.GetString(0);
                var ordValue = rdr.GetValue(1);
                // key_ordinal is already CAST to int in the query; the switch also accepts smaller
                // integer types and falls back to Convert for anything else.
                int ord = ordValue switch
                {
                    int i => i,
                    short s => s,
                    byte b => b,
                    _ => Convert.ToInt32(ordValue)
                };
                colsInPk.Add((ord, rdr.GetString(2)));
            }

            // A table without a primary key yields no rows in this set, and pk stays null.
            if (pkName is not null && colsInPk.Count > 0)
            {
                pk = new PrimaryKeyDef
                {
                    Name = pkName,
                    Columns = colsInPk.OrderBy(x => x.Ord).ToList()
                };
            }
        }

        return (cols, pk);
    }

    private static string ComputeSignature(List<ColumnDef> cols, PrimaryKeyDef? pk)
    {
        var sb = new StringBuilder();
        // Sorting by Ordinal makes the hash independent of list order. Each line is
        // ordinal|name|type|nullable|computed|identity|default, for example
        // "3|Price|decimal(18,2)|0|0|0|0" for a non-null decimal column with default ((0)).
        foreach (var c in cols.OrderBy(c => c.Ordinal))
        {
            sb.Append(c.Ordinal).Append('|')
              .Append(c.Name).Append('|')
              .Append(NormalizeTypeForSig(c)).Append('|')
              .Append(c.IsNullable ? "1" : "0").Append('|')
              .Append(c.IsComputed ? "1" : "0").Append('|')
              .Append(c.IsIdentity ? "1" : "0").Append('|')
              .AppendLine(NormDefault(c.DefaultDefinition));
        }
        // Only the key column names in key order are hashed, not the constraint name, so renaming
        // the remote primary key alone does not cause a rebuild.
        sb.Append("PK|");
        if (pk is not null) sb.Append(string.Join(",", pk.Columns.Select(x => x.Column)));

        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        // The 32-byte hash becomes 64 uppercase hex characters, which fits the nvarchar(256) cast
        // used when reading it back.
        return Convert.ToHexString(sha.ComputeHash(bytes));
    }

    /// <summary>
    /// Strips every layer of wrapping parentheses that SQL Server stores around defaults, e.g.
    /// "((getdate()))" becomes "(getdate())" and then "getdate()". Null or whitespace gives an
    /// empty string, so the signature and the DEFAULT clause use the same text.
    /// </summary>
    private static string NormDefault(string? def)
    {
        if (string.IsNullOrWhiteSpace(def)) return string.Empty;
        var s = def.Trim();
        while (s.StartsWith('(') && s.EndsWith(')')) s = s[1..^1].Trim();
        return s;
    }

    /// <summary>
    /// Rowversion columns are already rewritten by NormalizeForLocal before hashing, so this branch
    /// and RenderType both yield varbinary(8).
    /// </summary>
    private static string NormalizeTypeForSig(ColumnDef c)
    {
        var tn = c.TypeName.ToLowerInvariant();
        if (tn is "timestamp" or "rowversion")
            return "varbinary(8)";
        return RenderType(c);
    }

    private static string RenderType(ColumnDef c)
    {
        // max_length counts bytes, and nchar/nvarchar use two per character: nvarchar(50) has
        // max_length 100 and renders "50", while -1 renders "max".
        static string LenText(short maxLenBytes, bool isN) =>
            maxLenBytes == -1 ? "max" : (isN ? (maxLenBytes / 2).ToString() : maxLenBytes.ToString());

        // time, datetime2 and datetimeoffset get their scale appended only when it is above zero,
        // e.g. datetime2 with scale 3 gives "datetime2(3)". numeric and decimal both render as
        // decimal(p,s), and other types such as int are written as their bare lowercase name.
        return c.TypeName.ToLowerInvariant() switch
        {
            "nvarchar" => $"nvarchar({LenText(c.MaxLength, isN: true)})",
            "nchar" => $"nchar({LenText(c.MaxLength, isN: true)})",
            "varchar" => $"varchar({LenText(c.MaxLength, isN: false)})",
            "char" => $"char({LenText(c.MaxLength, isN: false)})",
            "varbinary" => $"varbinary({LenText(c.MaxLength, isN: false)})",
            "binary" => $"binary({LenText(c.MaxLength, isN: false)})",
            "numeric" or "decimal" => $"decimal({c.Precision},{c.Scale})",
            "time" or "datetime2" or "datetimeoffset" => c.Scale > 0 ? $"{c.TypeName.ToLowerInvariant()}({c.Scale})" : c.TypeName.ToLowerInvariant(),
            "float" => "float",
            "timestamp" or "rowversion" => "varbinary(8)",
            _ => c.TypeName.ToLowerInvariant()
        };
    }

    /// <summary>
    /// Produces one batch, CREATE TABLE plus optional indexes, which ExecuteNonQueryAsync runs in a
    /// single call.
    /// </summary>
    private static string BuildCreateTableSql(TableName local, List<ColumnDef> cols, PrimaryKeyDef? pk)
    {
        var sb = new StringBuilder();
        sb.Append("CREATE TABLE ").Append(local.Bracketed).AppendLine(" (");

        // Computed columns are skipped below, so the last non-computed index marks the column line
        // that must not end with a comma.
        int lastIndex = cols.FindLastIndex(c => !c.IsComputed);
        for (int i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            if (c.IsComputed) continue;

            sb.Append("    ")
                .Append(TableName.Bracket(c.Name)).Append(' ')
                .Append(RenderType(c));

            // Identity columns are always recreated with seed 1 and increment 1, whatever the
            // remote seed is.
            if (c.IsIdentity) sb.Append(" IDENTITY(1,1)");

            sb.Append(c.IsNullable ? " NULL" : " NOT NULL");

            if (!string.IsNullOrWhiteSpace(c.DefaultDefinition))
            {
                var def = NormDefault(c.DefaultDefinition);
                sb.Append(" DEFAULT ").Append(def);
            }

            sb.AppendLine(i == lastIndex ? string.Empty : ",");
        }

        if (pk is not null && pk.Columns.Count > 0)
        {
            var pkCols = string.Join(", ", pk.Columns.Select(x => TableName.Bracket(x.Column)));
            // The last column line ends without a comma, so the constraint clause supplies its
            // own; the name is "PK_" plus the local table name, e.g. PK_Orders.
            sb.Append(",")
                .Append("    CONSTRAINT ").Append(TableName.Bracket("PK_" + local.Name))
                .Append(" PRIMARY KEY (").Append(pkCols).AppendLine(")");
        }

        sb.AppendLine(");");

        // Optional helpful indexes
        var rv = cols.FirstOrDefault(c => string.Equals(c.Name, "RowVersion", StringComparison.OrdinalIgnoreCase))?.Name;
        var delDate = cols.FirstOrDefault(c => string.Equals(c.Name, "DeleteDate", StringComparison.OrdinalIgnoreCase))?.Name;

        if (rv is not null)
        {
            sb.AppendLine($"CREATE NONCLUSTERED INDEX {TableName.Bracket("IX_" + local.Name + "_RowVersion")} " +
                          $"ON {local.Bracketed} ({TableName.Bracket(rv)});");
            if (delDate is not null)
            {
                sb.AppendLine($"CREATE NONCLUSTERED INDEX {TableName.Bracket("IX_" + local.Name + "_Tombstone")} " +
                              $"ON {local.Bracketed} ({TableName.Bracket(rv)}) WHERE {TableName.Bracket(delDate)} IS NOT NULL;");
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Returns the stored signature, or null when there is no row or the value is NULL, since "as
    /// string" also turns DBNull into null.
    /// </summary>
    private static async Task<string?> ReadLocalSignatureAsync(string connStr, TableName local)
    {
        await using var conn = new SqlConnection(connStr);
        await conn.OpenAsync().ConfigureAwait(false);

        const string sql = @"
SELECT CAST(ep.value AS nvarchar(256))
FROM sys.extended_properties ep
JOIN sys.tables t ON t.object_id = ep.major_id
JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE s.name = @schema AND t.name = @table AND ep.name = @name;";

        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = CommandTimeoutSeconds };
        cmd.Parameters.AddWithValue("@schema", local.Schema);
        cmd.Parameters.AddWithValue("@table", local.Name);
        cmd.Parameters.AddWithValue("@name", SigPropName);

        var o = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
        return o as string;
    }

    private static async Task WriteLocalSignatureAsync(string connStr, TableName local, string sig)
    {
        await using var conn = new SqlConnection(connStr);
        await conn.OpenAsync().ConfigureAwait(false);

        // sp_addextendedproperty fails when the property already exists, so the batch checks first
        // and picks the update or the add procedure.
        const string sql = @"
DECLARE @exists bit = CASE WHEN EXISTS (
    SELECT 1 FROM sys.extended_properties ep
    JOIN sys.tables t ON t.object_id = ep.major_id
    JOIN sys.schemas s ON s.schema_id = t.schema_id
    WHERE s.name=@schema AND t.name=@table AND ep.name=@name
) THEN 1 ELSE 0 END;

IF @exists = 1
    EXEC sys.sp_updateextendedproperty @name=@name, @value=@val,
         @level0type=N'SCHEMA', @level0name=@schema, @level1type=N'TABLE', @level1name=@table;
ELSE
    EXEC sys.sp_addextendedproperty @name=@name, @value=@val,
         @level0type=N'SCHEMA', @level0name=@schema, @level1type=N'TABLE', @level1name=@table;";

        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = CommandTimeoutSeconds };
        cmd.Parameters.AddWithValue("@schema", local.Schema);
        cmd.Parameters.AddWithValue("@table", local.Name);
        cmd.Parameters.AddWithValue("@name", SigPropName);
        cmd.Parameters.AddWithValue("@val", sig);
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Type 'U' limits the existence check to user tables; the bracketed name is written into the
    /// SQL text rather than passed as a parameter.
    /// </summary>
    private static async Task DropTableIfExistsAsync(string connStr, TableName local)
    {
        var dropSql = $@"
IF OBJECT_ID(N'{local.Bracketed}', N'U') IS NOT NULL
BEGIN
    DROP TABLE {local.Bracketed};
END";
        await ExecuteNonQueryAsync(connStr, dropSql).ConfigureAwait(false);
    }

    /// <summary>
    /// Opens and disposes its own connection per call, so each batch run here commits on its own.
    /// </summary>
    private static async Task ExecuteNonQueryAsync(string connStr, string sql)
    {
        await using var conn = new SqlConnection(connStr);
        await conn.OpenAsync().ConfigureAwait(false);
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = CommandTimeoutSeconds };
        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
    }

    // Lightweight column lookup used by GetCommonColumnsAsync: only column names, is_identity
    // and is_computed, in a single query.
    internal static async Task<Dictionary<string, (bool IsIdentity, bool IsComputed)>> GetColumnsAsync(
        string cs, string twoPart)
    {
        using var cn = new SqlConnection(cs);
        await cn.OpenAsync();

        const string sql = @"
SELECT c.name,
       c.is_identity,
       CASE WHEN cc.object_id IS NULL THEN 0 ELSE 1 END AS is_computed
FROM sys.columns c
LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
WHERE c.object_id = OBJECT_ID(@obj);";

        using var cmd = new SqlCommand(sql, cn) { CommandTimeout = CommandTimeoutSeconds };
        cmd.Parameters.AddWithValue("@obj", twoPart);

        // Case-insensitive keys let GetCommonColumnsAsync match names across both sides regardless
        // of spelling; a missing table returns an empty dictionary.
        var dict = new Dictionary<string, (bool IsIdentity, bool IsComputed)>(StringComparer.OrdinalIgnoreCase);
        using var rdr = await cmd.ExecuteReaderAsync();
        while (await rdr.ReadAsync()) dict[rdr.GetString(0)] = (rdr.GetBoolean(1), rdr.GetInt32(2) == 1);
        return dict;
    }
}
