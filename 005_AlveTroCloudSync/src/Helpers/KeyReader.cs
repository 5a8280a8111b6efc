/*
 * Finds the preferred unique key of a SQL Server table. The name is split into schema and table,
 * the catalog views are queried for the key columns of its primary-key and unique indexes, and the
 * rows are grouped per index and ranked. A primary key wins; otherwise the index with the fewest
 * columns wins, and remaining ties keep the query's index_id order.
 */
using Microsoft.Data.SqlClient;

namespace AlveTro.CloudSync.Helpers;

public static class KeyReader
{
    public static async Task<TableKeyDefinition?> GetBestKeyAsync(
        string connStr, string twoPartName)
    {
        // For example, "[Sales].[Order]" gives ("Sales", "Order") and "Orders" gives ("dbo",
        // "Orders").
        var (schema, table) = Split(twoPartName);
        var rows = new List<(string IndexName, bool IsPk, bool IsUnique,
                             int Ordinal, string Column, bool IsIdentity)>();

        await using var cn = new SqlConnection(connStr);
        await cn.OpenAsync();

        // Included columns are excluded, so only real key columns form candidates.
        const string sql = @"
SELECT 
    i.name                AS IndexName,
    i.is_primary_key      AS IsPrimaryKey,
    i.is_unique           AS IsUnique,
    ic.key_ordinal        AS KeyOrdinal,     -- smallint
    c.name                AS ColumnName,
    c.is_identity         AS IsIdentity      -- bit
FROM sys.tables t
JOIN sys.schemas s         ON s.schema_id = t.schema_id
JOIN sys.indexes i         ON i.object_id = t.object_id
JOIN sys.index_columns ic  ON ic.object_id = i.object_id AND ic.index_id = i.index_id
JOIN sys.columns c         ON c.object_id = t.object_id AND c.column_id = ic.column_id
WHERE s.name = @schema AND t.name = @table
  AND (i.is_primary_key = 1 OR i.is_unique = 1)
  AND ic.is_included_column = 0
ORDER BY i.is_primary_key DESC, i.is_unique DESC, i.index_id, ic.key_ordinal;";

        await using var cmd = new SqlCommand(sql, cn);
        cmd.Parameters.AddWithValue("@schema", schema);
        cmd.Parameters.AddWithValue("@table", table);

        await using var rdr = await cmd.ExecuteReaderAsync();
        int iIndexName = rdr.GetOrdinal("IndexName");
        int iIsPk = rdr.GetOrdinal("IsPrimaryKey");
        int iIsUnique = rdr.GetOrdinal("IsUnique");
        int iKeyOrdinal = rdr.GetOrdinal("KeyOrdinal");
        int iColumnName = rdr.GetOrdinal("ColumnName");
        int iIsIdentity = rdr.GetOrdinal("IsIdentity");

        while (await rdr.ReadAsync())
        {
            // Coerce smallint → int safely
            object ordObj = rdr.GetValue(iKeyOrdinal);
            // The ordinal is accepted as short or byte, and any other type goes through Convert.
            int ordinal = ordObj is short s ? s : (ordObj is byte b ? b : Convert.ToInt32(ordObj));

            rows.Add((
                IndexName: rdr.GetString(iIndexName),
                IsPk: rdr.GetBoolean(iIsPk),
                IsUnique: rdr.GetBoolean(iIsUnique),
                Ordinal: ordinal,
                Column: rdr.GetString(iColumnName),
                IsIdentity: rdr.GetBoolean(iIsIdentity)
            ));
        }

        // This also covers a table that doesn't exist, because the query then returns no rows.
        if (rows.Count == 0)
            return null;

        // Group into candidate keys and score them
        var best = rows
            .GroupBy(r => r.IndexName)
            .Select(g => new
            {
                IndexName = g.Key,
                IsPk = g.Any(x => x.IsPk),
                IsUnique = g.Any(x => x.IsUnique),
                Cols = g.OrderBy(x => x.Ordinal).Select(x => x.Column).ToArray(),
                AnyIdentity = g.Any(x => x.IsIdentity)
            })
            .OrderByDescending(g => g.IsPk)            // prefer PK
            .ThenBy(g => g.Cols.Length)
            .First();

        // The identity flag is true when any key column is an identity column.
        return new TableKeyDefinition(best.IndexName, best.IsPk, best.Cols, best.AnyIdentity);
    }

    static (string schema, string table) Split(string twoPart)
    {
        // Accepts [schema].[table] or schema.table
        var parts = twoPart.Split('.', 2, StringSplitOptions.TrimEntries);
        // With no dot, the whole name is the table in dbo; with several dots, everything after the
        // first dot is the table.
        if (parts.Length != 2) return ("dbo", Unbracket(parts[0]));
        return (Unbracket(parts[0]), Unbracket(parts[1]));
    }

    /// <summary>
    /// Brackets are stripped only when present at both ends, and "]]" is unescaped, so "[a]]b]"
    /// becomes "a]b".
    /// </summary>
    static string Unbracket(string s) =>
        s.StartsWith('[') && s.EndsWith(']') ? s[1..^1].Replace("]]", "]") : s;
}
