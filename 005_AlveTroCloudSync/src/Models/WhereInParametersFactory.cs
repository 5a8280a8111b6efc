using System.Data;

namespace AlveTro.CloudSync.Models;

/// <summary>
/// Factory for creating strongly-typed WhereIn table filter parameters.
/// Provides a more concise API than using collection initializers directly.
/// </summary>
public static class WhereInParametersFactory
{
    /// <summary>
    /// Creates WhereIn parameters for integer columns.
    /// </summary>
    /// <param name="columnName">Column name to filter on (no wrapping brackets).</param>
    /// <param name="values">Integer values to match.</param>
    /// <returns>A TableFilterParameters instance for use with SyncService.</returns>
    /// <example>
    /// var filter = WhereInParametersFactory.ForInt("Zone", 1, 2, 3);
    /// </example>
    public static WhereInParameters<int> ForInt(string columnName, params int[] values)
    {
        return new WhereInParameters<int>
        {
            ColumnName = columnName,
            Values = values,
            SqlDbType = SqlDbType.Int
        };
    }

    /// <summary>
    /// Creates WhereIn parameters for string columns without transformation.
    /// </summary>
    /// <param name="columnName">Column name to filter on (no wrapping brackets).</param>
    /// <param name="values">String values to match.</param>
    /// <returns>A TableFilterParameters instance for use with SyncService.</returns>
    /// <example>
    /// var filter = WhereInParametersFactory.ForString("RSCNum", "12345", "67890");
    /// </example>
    public static WhereInParameters<string> ForString(string columnName, params string[] values)
    {
        return new WhereInParameters<string>
        {
            ColumnName = columnName,
            Values = values,
            SqlDbType = SqlDbType.NVarChar
        };
    }

    /// <summary>
    /// Creates WhereIn parameters for string columns WITH SQL transformation.
    /// Specifically used for stripping leading zeros from store numbers and similar fields.
    /// </summary>
    /// <param name="columnName">Column name to filter on (no wrapping brackets).</param>
    /// <param name="values">String values to match.</param>
    /// <returns>A TableFilterParameters instance for use with SyncService.</returns>
    /// <example>
    /// // Find records where StoreNumber column "06123" or "07000" matches filters
    /// // WITH leading zero stripping: CAST(CAST(StoreNumber AS INT) AS VARCHAR) = '6123' OR '7000'
    /// var filter = WhereInParametersFactory.ForStringWithLeadingZeroStrip(
    ///     "StoreNumber",
    ///     "6123", "7000", "7500");
    /// </example>
    public static WhereInParametersWithTransform<string> ForStringWithLeadingZeroStrip(string columnName, params string[] values)
    {
        return new WhereInParametersWithTransform<string>
        {
            ColumnName = columnName,
            Values = values,
            SqlDbType = SqlDbType.NVarChar,
            ColumnTransform = "CAST(CAST({0} AS INT) AS VARCHAR(20))" // Strips leading zeros
        };
    }

    /// <summary>
    /// Creates WhereIn parameters for Guid/UniqueIdentifier columns.
    /// </summary>
    /// <param name="columnName">Column name to filter on (no wrapping brackets).</param>
    /// <param name="values">Guid values to match.</param>
    /// <returns>A TableFilterParameters instance for use with SyncService.</returns>
    /// <example>
    /// var filter = WhereInParametersFactory.ForGuid("TransactionID", guid1, guid2, guid3);
    /// </example>
    public static WhereInParameters<Guid> ForGuid(string columnName, params Guid[] values)
    {
        return new WhereInParameters<Guid>
        {
            ColumnName = columnName,
            Values = values,
            SqlDbType = SqlDbType.UniqueIdentifier
        };
    }

    /// <summary>
    /// Creates WhereIn parameters for long/BigInt columns.
    /// </summary>
    /// <param name="columnName">Column name to filter on (no wrapping brackets).</param>
    /// <param name="values">Long values to match.</param>
    /// <returns>A TableFilterParameters instance for use with SyncService.</returns>
    /// <example>
    /// var filter = WhereInParametersFactory.ForLong("OrderID", 100000000L, 200000000L);
    /// </example>
    public static WhereInParameters<long> ForLong(string columnName, params long[] values)
    {
        return new WhereInParameters<long>
        {
            ColumnName = columnName,
            Values = values,
            SqlDbType = SqlDbType.BigInt
        };
    }

    /// <summary>
    /// Creates WhereIn parameters from a string array, converting to the appropriate type based on target SQL column.
    /// </summary>
    /// <param name="columnName">Column name to filter on (no wrapping brackets).</param>
    /// <param name="values">String values that will be converted to the target column type.</param>
    /// <param name="sqlDbType">The SQL Server data type of the target column.</param>
    /// <returns>A TableFilterParameters instance for use with SyncService.</returns>
    /// <example>
    /// // Converts string array to int values for SqlDbType.Int filters
    /// var filter = WhereInParametersFactory.FromStringArray("Zone", new[] { "1", "2", "3" }, SqlDbType.Int);
    /// </example>
    public static ITableFilterParameters FromStringArray(string columnName, string[] values, SqlDbType sqlDbType)
    {
        // The numeric and Guid branches parse every value, so a single malformed string throws
        // FormatException and no filter is built. Any other SqlDbType keeps the values as strings
        // with the given type.
        return sqlDbType switch
        {
            SqlDbType.Int =>
                new WhereInParameters<int>
                {
                    ColumnName = columnName,
                    Values = values.Select(int.Parse).ToArray(),
                    SqlDbType = SqlDbType.Int
                },
            SqlDbType.BigInt =>
                new WhereInParameters<long>
                {
                    ColumnName = columnName,
                    Values = values.Select(long.Parse).ToArray(),
                    SqlDbType = SqlDbType.BigInt
                },
            SqlDbType.UniqueIdentifier =>
                new WhereInParameters<Guid>
                {
                    ColumnName = columnName,
                    Values = values.Select(Guid.Parse).ToArray(),
                    SqlDbType = SqlDbType.UniqueIdentifier
                },
            _ =>
                new WhereInParameters<string>
                {
                    ColumnName = columnName,
                    Values = values,
                    SqlDbType = sqlDbType  // Use provided type for string (could be Varchar, NVarChar, etc.)
                }
        };
    }
}
