// Stand-in for Z.BulkOperations (ZZZ Projects), not the real library: the SqlClient work behind
// BulkOperation. Insert = SqlBulkCopy into the destination; merge = SqlBulkCopy into a temp table
// (same columns as the destination) followed by one MERGE on the key columns. Identifiers are
// quoted with [ ]; the only value passed to SQL (the table name for OBJECT_ID) is a parameter.
using System.Data;
using System.Data.Common;
using Dapper;
using Microsoft.Data.SqlClient;

namespace Z.BulkOperations;

internal sealed class BulkWriter
{
    private const string RowIdColumn = "__ZBulkRowId";
    private const string RowNumberColumn = "__ZBulkRowNumber";

    private readonly BulkOperation op;

    public BulkWriter(BulkOperation op)
    {
        this.op = op;
    }

    private sealed record DestinationColumn(string Name, bool IsIdentity, bool IsReadOnly, int PkOrdinal, bool IsIndexable, int MaxLength);

    private sealed record Mapping(int SourceIndex, DestinationColumn Column);

    public async Task InsertAsync(BulkSource source)
    {
        if (!source.Rows.Any()) return;
        await WithOpenConnectionAsync(async (connection, transaction) =>
        {
            var table = QuoteTableName(op.DestinationTableName);
            var columns = await ReadDestinationColumnsAsync(connection, transaction, table).ConfigureAwait(false);
            var mappings = Map(source, columns)
                .Where(m => !m.Column.IsIdentity || op.InsertKeepIdentity)
                .ToList();
            var options = op.InsertKeepIdentity ? SqlBulkCopyOptions.KeepIdentity : SqlBulkCopyOptions.Default;
            await CopyAsync(connection, transaction, table, source, mappings, options).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    public async Task MergeAsync(BulkSource source, IReadOnlyList<string> keySourceNames)
    {
        if (!source.Rows.Any()) return;
        await WithOpenConnectionAsync(async (connection, transaction) =>
        {
            var table = QuoteTableName(op.DestinationTableName);
            var columns = await ReadDestinationColumnsAsync(connection, transaction, table).ConfigureAwait(false);
            var mappings = Map(source, columns);
            var keys = ResolveKeys(source, columns, mappings, keySourceNames);

            var mapped = mappings.Select(m => m.Column).ToList();
            var temp = "#ZBulk_" + Guid.NewGuid().ToString("N");
            var columnList = string.Join(", ", mapped.Select(c => Quote(c.Name)));

            // UNION ALL drops the IDENTITY property of the copied columns, so the temp table can
            // carry its own row counter that keeps the source order.
            await ExecuteAsync(connection, transaction,
                $"SELECT TOP 0 {columnList} INTO {temp} FROM {table} UNION ALL SELECT TOP 0 {columnList} FROM {table}; " +
                $"ALTER TABLE {temp} ADD {Quote(RowIdColumn)} bigint IDENTITY(1,1) NOT NULL;").ConfigureAwait(false);
            try
            {
                await CopyAsync(connection, transaction, temp, source, mappings, SqlBulkCopyOptions.KeepNulls).ConfigureAwait(false);

                var keyList = string.Join(", ", keys.Select(k => Quote(k.Name)));
                if (!op.AllowDuplicateKeys)
                {
                    await ExecuteAsync(connection, transaction,
                        $"IF EXISTS (SELECT 1 FROM {temp} GROUP BY {keyList} HAVING COUNT(*) > 1) " +
                        "RAISERROR(N'BulkMerge: the source holds the same key more than once (set AllowDuplicateKeys to let the last row win).', 16, 1);").ConfigureAwait(false);
                }
                // Keys of a type or size SQL Server cannot index are merged without the index.
                if (!op.DisableTemporaryTableClusteredIndex && keys.All(k => k.IsIndexable) && keys.Sum(k => k.MaxLength) <= 900)
                {
                    await ExecuteAsync(connection, transaction,
                        $"CREATE CLUSTERED INDEX [IX_ZBulk_Key] ON {temp} ({keyList});").ConfigureAwait(false);
                }

                await ExecuteAsync(connection, transaction, MergeSql(table, temp, mapped, keys, columns)).ConfigureAwait(false);
            }
            finally
            {
                await ExecuteAsync(connection, transaction, $"IF OBJECT_ID(N'tempdb..{temp}') IS NOT NULL DROP TABLE {temp};", swallow: true).ConfigureAwait(false);
            }
        }).ConfigureAwait(false);
    }

    private string MergeSql(string table, string temp, List<DestinationColumn> mapped, List<DestinationColumn> keys, List<DestinationColumn> allColumns)
    {
        var keyNames = new HashSet<string>(keys.Select(k => k.Name), StringComparer.OrdinalIgnoreCase);
        var columnList = string.Join(", ", mapped.Select(c => Quote(c.Name)));
        var keyList = string.Join(", ", keys.Select(k => Quote(k.Name)));
        var on = string.Join(" AND ", keys.Select(k =>
            $"(T.{Quote(k.Name)} = S.{Quote(k.Name)} OR (T.{Quote(k.Name)} IS NULL AND S.{Quote(k.Name)} IS NULL))"));

        var updates = mapped
            .Where(c => !keyNames.Contains(c.Name) && !c.IsIdentity && (op.AllowUpdatePrimaryKeys || c.PkOrdinal == 0))
            .Select(c => $"T.{Quote(c.Name)} = S.{Quote(c.Name)}")
            .ToList();
        var inserts = mapped.Where(c => !c.IsIdentity || op.MergeKeepIdentity).ToList();
        bool identityInsert = op.MergeKeepIdentity && inserts.Any(c => c.IsIdentity);
        if (updates.Count == 0 && inserts.Count == 0)
            throw new InvalidOperationException($"Bulk merge: the source supplies no column of {op.DestinationTableName} that can be inserted or updated.");

        var sql = new System.Text.StringBuilder();
        if (identityInsert) sql.Append($"SET IDENTITY_INSERT {table} ON; ");
        sql.Append($"MERGE INTO {table} WITH (HOLDLOCK) AS T ");
        // Only the last source row of each key takes part, so AllowDuplicateKeys means "last wins".
        sql.Append($"USING (SELECT {columnList} FROM (SELECT {columnList}, ROW_NUMBER() OVER (PARTITION BY {keyList} ORDER BY {Quote(RowIdColumn)} DESC) AS {Quote(RowNumberColumn)} FROM {temp}) AS D WHERE D.{Quote(RowNumberColumn)} = 1) AS S ");
        sql.Append($"ON {on} ");
        if (updates.Count > 0)
            sql.Append($"WHEN MATCHED THEN UPDATE SET {string.Join(", ", updates)} ");
        if (inserts.Count > 0)
            sql.Append($"WHEN NOT MATCHED BY TARGET THEN INSERT ({string.Join(", ", inserts.Select(c => Quote(c.Name)))}) VALUES ({string.Join(", ", inserts.Select(c => "S." + Quote(c.Name)))})");
        sql.Append(';');
        if (identityInsert) sql.Append($" SET IDENTITY_INSERT {table} OFF;");
        return sql.ToString();
    }

    private List<Mapping> Map(BulkSource source, List<DestinationColumn> columns)
    {
        var byName = columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        var mappings = new List<Mapping>();
        if (op.ColumnMappings.Items.Count > 0)
        {
            foreach (var (sourceName, destinationName) in op.ColumnMappings.Items)
            {
                int index = IndexOf(source.Names, sourceName);
                if (index < 0)
                    throw new InvalidOperationException($"Bulk operation: the source has no member or column '{sourceName}'.");
                if (!byName.TryGetValue(destinationName, out var column))
                    throw new InvalidOperationException($"Bulk operation: table {op.DestinationTableName} has no column '{destinationName}'.");
                if (!column.IsReadOnly)
                    mappings.Add(new Mapping(index, column));
            }
        }
        else
        {
            for (int i = 0; i < source.Names.Count; i++)
            {
                if (byName.TryGetValue(source.Names[i], out var column) && !column.IsReadOnly && mappings.All(m => m.Column != column))
                    mappings.Add(new Mapping(i, column));
            }
        }
        if (mappings.Count == 0)
            throw new InvalidOperationException($"Bulk operation: no source member matches a writable column of {op.DestinationTableName}.");
        return mappings;
    }

    private List<DestinationColumn> ResolveKeys(BulkSource source, List<DestinationColumn> columns, List<Mapping> mappings, IReadOnlyList<string> keySourceNames)
    {
        var byName = columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        List<DestinationColumn> keys;
        if (op.ColumnPrimaryKeyNames is { Count: > 0 } names)
        {
            keys = names.Select(n => byName.TryGetValue(n, out var c) ? c
                : throw new InvalidOperationException($"Bulk merge: table {op.DestinationTableName} has no key column '{n}'.")).ToList();
        }
        else if (keySourceNames.Count > 0)
        {
            keys = keySourceNames.Select(n =>
            {
                int index = IndexOf(source.Names, n);
                var mapping = mappings.FirstOrDefault(m => m.SourceIndex == index);
                if (mapping != null) return mapping.Column;
                return byName.TryGetValue(n, out var c) ? c
                    : throw new InvalidOperationException($"Bulk merge: key member '{n}' maps to no column of {op.DestinationTableName}.");
            }).ToList();
        }
        else
        {
            keys = columns.Where(c => c.PkOrdinal > 0).OrderBy(c => c.PkOrdinal).ToList();
        }

        if (keys.Count == 0)
            throw new InvalidOperationException($"Bulk merge: no key for {op.DestinationTableName} (no primary key and none given).");
        foreach (var key in keys)
        {
            if (mappings.All(m => m.Column != key))
                throw new InvalidOperationException($"Bulk merge: key column '{key.Name}' is not supplied by the source.");
        }
        return keys;
    }

    private async Task CopyAsync(SqlConnection connection, SqlTransaction? transaction, string table, BulkSource source, List<Mapping> mappings, SqlBulkCopyOptions options)
    {
        int batchSize = op.BatchSize > 0 ? op.BatchSize : int.MaxValue;
        bool first = true;
        foreach (var chunk in Chunk(source.Rows, batchSize))
        {
            if (!first && op.BatchDelayInterval > 0)
                await Task.Delay(op.BatchDelayInterval).ConfigureAwait(false);
            first = false;

            using var data = new DataTable();
            foreach (var mapping in mappings)
                data.Columns.Add(mapping.Column.Name, source.Types[mapping.SourceIndex]);
            foreach (var row in chunk)
            {
                var values = new object?[mappings.Count];
                for (int i = 0; i < mappings.Count; i++)
                    values[i] = row[mappings[i].SourceIndex] ?? DBNull.Value;
                data.Rows.Add(values);
            }

            using var copy = new SqlBulkCopy(connection, options, transaction)
            {
                DestinationTableName = table,
            };
            if (op.BatchTimeout > 0)
                copy.BulkCopyTimeout = op.BatchTimeout;
            foreach (var mapping in mappings)
                copy.ColumnMappings.Add(mapping.Column.Name, mapping.Column.Name);
            await copy.WriteToServerAsync(data).ConfigureAwait(false);
        }
    }

    private static IEnumerable<List<object?[]>> Chunk(IEnumerable<object?[]> rows, int size)
    {
        var chunk = new List<object?[]>();
        foreach (var row in rows)
        {
            chunk.Add(row);
            if (chunk.Count >= size)
            {
                yield return chunk;
                chunk = new List<object?[]>();
            }
        }
        if (chunk.Count > 0)
            yield return chunk;
    }

    private async Task<List<DestinationColumn>> ReadDestinationColumnsAsync(SqlConnection connection, SqlTransaction? transaction, string table)
    {
        const string sql =
            "SELECT c.name AS Name, c.is_identity AS IsIdentity, " +
            "CAST(CASE WHEN c.is_computed = 1 OR t.name IN ('timestamp', 'rowversion') THEN 1 ELSE 0 END AS bit) AS IsReadOnly, " +
            "CAST(ISNULL((SELECT ic.key_ordinal FROM sys.indexes i JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id " +
            "WHERE i.object_id = c.object_id AND i.is_primary_key = 1 AND ic.column_id = c.column_id), 0) AS int) AS PkOrdinal, " +
            "CAST(CASE WHEN c.max_length = -1 OR t.name IN ('text', 'ntext', 'image', 'xml', 'sql_variant', 'geography', 'geometry', 'hierarchyid') THEN 0 ELSE 1 END AS bit) AS IsIndexable, " +
            "CAST(c.max_length AS int) AS MaxLength " +
            "FROM sys.columns c JOIN sys.types t ON t.user_type_id = c.user_type_id " +
            "WHERE c.object_id = OBJECT_ID(@table) ORDER BY c.column_id";
        var rows = (await connection.QueryAsync<(string Name, bool IsIdentity, bool IsReadOnly, int PkOrdinal, bool IsIndexable, int MaxLength)>(
            new CommandDefinition(sql, new { table }, transaction, op.BatchTimeout > 0 ? op.BatchTimeout : null)).ConfigureAwait(false))
            .Select(r => new DestinationColumn(r.Name, r.IsIdentity, r.IsReadOnly, r.PkOrdinal, r.IsIndexable, r.MaxLength))
            .ToList();
        if (rows.Count == 0)
            throw new InvalidOperationException($"Bulk operation: destination table {op.DestinationTableName} was not found.");
        return rows;
    }

    private async Task ExecuteAsync(SqlConnection connection, SqlTransaction? transaction, string sql, bool swallow = false)
    {
        try
        {
            await connection.ExecuteAsync(new CommandDefinition(sql, null, transaction, op.BatchTimeout > 0 ? op.BatchTimeout : null)).ConfigureAwait(false);
        }
        catch (Exception) when (swallow)
        {
            // Clean-up only: a failed DROP (e.g. a transaction already doomed) must not hide the
            // error that got us here.
        }
    }

    private async Task WithOpenConnectionAsync(Func<SqlConnection, SqlTransaction?, Task> work)
    {
        if (string.IsNullOrWhiteSpace(op.DestinationTableName))
            throw new InvalidOperationException("Bulk operation: DestinationTableName is not set.");
        // Only a SqlConnection is accepted here, while the real Z.BulkOperations also works with
        // other providers such as MySQL, Oracle, PostgreSQL and SQLite.
        var connection = op.Connection as SqlConnection
            ?? throw new NotSupportedException("This bulk operation stand-in works on SqlConnection only.");
        var transaction = op.Transaction switch
        {
            null => null,
            SqlTransaction t => t,
            _ => throw new NotSupportedException("This bulk operation stand-in works with SqlTransaction only."),
        };

        bool opened = false;
        if (connection.State != ConnectionState.Open)
        {
            await connection.OpenAsync().ConfigureAwait(false);
            opened = true;
        }
        try
        {
            await work(connection, transaction).ConfigureAwait(false);
        }
        finally
        {
            if (opened)
                await connection.CloseAsync().ConfigureAwait(false);
        }
    }

    private static int IndexOf(IReadOnlyList<string> names, string name)
    {
        for (int i = 0; i < names.Count; i++)
            if (string.Equals(names[i], name, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    internal static string Quote(string identifier) => "[" + identifier.Replace("]", "]]") + "]";

    /// <summary>"dbo.T", "[dbo].[T]" or "T" become "[dbo].[T]" / "[T]".</summary>
    internal static string QuoteTableName(string name)
    {
        var parts = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inBrackets = false;
        for (int i = 0; i < name.Length; i++)
        {
            char ch = name[i];
            if (inBrackets)
            {
                if (ch == ']')
                {
                    if (i + 1 < name.Length && name[i + 1] == ']') { current.Append(']'); i++; }
                    else inBrackets = false;
                }
                else current.Append(ch);
            }
            else if (ch == '[') inBrackets = true;
            else if (ch == '.') { parts.Add(current.ToString()); current.Clear(); }
            else current.Append(ch);
        }
        parts.Add(current.ToString());
        return string.Join(".", parts.Select(p => Quote(p.Trim())));
    }
}
