using AlveTro.CloudSync.Helpers;
using System.Data;

namespace AlveTro.CloudSync.Models;

/// <summary>
/// Represents a request to sync data from a single table.
/// </summary>
public class TableSyncRequest
{
    /// <summary>
    /// Strongly-typed table to sync (e.g., SyncableTable.Vendor).
    /// </summary>
    public required SyncableTable Table { get; init; }

    /// <summary>
    /// Full table name (e.g., "dbo.Vendor") - derived from Table property.
    /// </summary>
    public string TableName => Table.GetFullName();

    /// <summary>
    /// Optional batch size for this table. If not specified, uses the default batch size.
    /// </summary>
    public int? BatchSize { get; init; }

    /// <summary>
    /// Optional filter parameters for filtering source data.
    /// Filters are applied at SQL level BEFORE data retrieval for optimal performance.
    /// 
    /// Requirements:
    /// - Source MUST return consecutively numbered Column1, Column2, Column3, etc.
    /// - ColumnName parameters must match source query column aliases
    /// - TableFilterSyncManager automatically arranges columns in correct order for insertion
    /// 
    /// Example - Zone filtering with StoreNumber column alias:
    /// <code>
    /// // Source query (ApiFeedRepository) returns:
    /// // CAST(SybefenStoreRetailer AS varchar(20)) AS StoreNumber
    /// // ... other columns aliased as Column1, Column2, etc.
    /// 
    /// var request = new TableSyncRequest
    /// {
    ///     Table = SyncableTable.Vendor,
    ///     FilterParameters = WhereInParametersFactory.ForStringWithLeadingZeroStrip(
    ///         columnName: "StoreNumber",  // Must match source query alias
    ///         "6123", "7000", "7500")     // Will match "06123", "07000", "07500" after transformation
    /// };
    /// </code>
    /// 
    /// Example - TorlaTec RSC number filtering:
    /// <code>
    /// // Source query (ApiFeedRepository) returns:
    /// // RSCNum AS RSCNum
    /// // ... other columns aliased as Column1, Column2, etc.
    /// 
    /// var request = new TableSyncRequest
    /// {
    ///     Table = SyncableTable.VendorItem,
    ///     FilterParameters = WhereInParametersFactory.ForString(
    ///         columnName: "RSCNum",  // Must match source query alias
    ///         "12345", "67890", "11111")  // Simple string filtering, no transformation
    /// };
    /// </code>
    /// 
    /// For multi-vendor requests with different filters per vendor, use MultiVendorSyncRequest instead.
    /// </summary>
    public ITableFilterParameters? FilterParameters { get; init; }

    /// <summary>
    /// When true, forces table schema recreation before data sync.
    /// Use this when source data structure has changed and local table storage
    /// is in an invalid state. The table will be dropped and recreated.
    /// </summary>
    public bool ForceRecreateTable { get; init; } = false;

    /// <summary>
    /// Optional custom key columns for MERGE operations.
    /// Required for tables that don't have KeyColumns defined in SyncableTableMetadata (e.g., MMVendorData).
    /// For tables with pre-defined KeyColumns, this parameter is ignored.
    /// </summary>
    public string[]? CustomKeyColumns { get; init; }

    /// <summary>
    /// Optional starting RowVersion for incremental sync.
    /// When provided, skips the expensive ROW_NUMBER() query for finding the starting point.
    /// Use this when you have a cached RowVersion from a previous sync or specific filtered query.
    /// MUST be the maximum RowVersion for your filtered dataset to avoid duplicates.
    /// </summary>
    public byte[]? StartingRowVersionOverride { get; init; }

    /// <summary>
    /// When true, the filter will be applied to the RowVersion query as well.
    /// This finds the max RowVersion among FILTERED records, preventing duplicates but will rescan if no filtered records exist.
    /// When false (default), the filter is NOT applied to RowVersion query, avoiding rescans when filter returns 0 records.
    /// </summary>
    public bool ApplyFilterToRowVersionQuery { get; init; } = false;

    /// <summary>
    /// When true, bypasses schema validation/comparison and creates the local table directly
    /// from the cloud source via SELECT TOP 0 * INTO. Use only when local_storage.db is
    /// transient and safe to overwrite (e.g., fresh clone for demo). This removes any risk of
    /// schema mismatch (char vs nchar typing, trailing spaces, nullable drift) and matches the
    /// behavior in the legacy DeleteAll path.
    /// </summary>
    public bool SkipSchemaCheck { get; init; } = false;

    /// <summary>
    /// When true, after the incremental data sync the framework compares local table row count
    /// against cloud source row count, and against expected filtered count when a
    /// WhereInParameters filter was applied. Mismatches are logged but not fatal — a 0-record
    /// sync isn't a failure, it just means there was nothing to copy.
    /// </summary>
    public bool ValidateCountAfterSync { get; init; } = false;

    /// <summary>
    /// When true and <see cref="ReconcileKeys"/> is also true, after the filtered insert completes
    /// the executor deletes any SQLite rows whose key (the <c>KeyColumns</c> defined in
    /// <c>SyncableTableMetadata</c>) no longer exists in the cloud. This is how B&amp;F items
    /// retroactively discontinued or TorlaTec RSCs removed from the update feed get cleaned out
    /// on a routine daily sync; without it, stale key rows survive indefinitely.
    ///
    /// Default: true. The prompt-driven CLI reconciliation path (HandleWhereConditionCloudToLocalTable
    /// in AlveTro) already does the equivalent work on a per-RSC basis; pruning here makes the
    /// default routine-sync path do the same.
    /// </summary>
    public bool PruneOutOfScopeRows { get; init; } = true;

    /// <summary>
    /// When true (default), after the filtered SqlBulkCopy insert completes the executor runs a
    /// post-insert anti-join comparing cloud and local key sets and inserts any cloud keys that
    /// SqlBulkCopy missed. Works around a SqlBulkCopy partial-write defect (the affected-rows
    /// counter reports OK while tail rows are silently skipped over a remote connection); no-op
    /// when local already covers all cloud keys.
    /// </summary>
    public bool ReconcileKeys { get; init; } = true;
}

/// <summary>
/// Type-safe WhereIn filter parameters for any numeric type.
/// </summary>
/// <typeparam name="T">The underlying data type (int, long, Guid, etc.)</typeparam>
public class WhereInParameters<T> : ITableFilterParameters
{
    /// <summary>
    /// Column name (must be a valid column name in the target table, no wrapping brackets).
    /// </summary>
    public required string ColumnName { get; init; }

    /// <summary>
    /// Values to filter by. Must not be empty when used with SyncService.
    /// Values are converted directly to SQL parameters.
    /// </summary>
    public required T[] Values { get; init; }

    /// <summary>
    /// SQL Server data type for the column (int, bigint, uniqueidentifier, etc.)
    /// </summary>
    public required SqlDbType SqlDbType { get; init; }

    /// <summary>
    /// Converts strongly-typed parameters to SyncFilter.
    /// </summary>
    public SyncFilter BuildFilter()
    {
        // An empty filter is rejected instead of building an empty IN list. Callers that want "no
        // filter" should leave FilterParameters null.
        if (Values == null || Values.Length == 0)
            throw new InvalidOperationException("Values array cannot be null or empty");
        
        return SyncFilter.In(ColumnName, Values, SqlDbType);
    }
}

/// <summary>
/// Strongly-typed WhereIn parameters with SQL column transformation support.
/// </summary>
/// <typeparam name="T">The underlying data type</typeparam>
public class WhereInParametersWithTransform<T> : ITableFilterParameters
{
    /// <summary>
    /// Column name (must be a valid column name in the target table, no wrapping brackets).
    /// </summary>
    public required string ColumnName { get; init; }

    /// <summary>
    /// Values to filter by. Must not be empty when used with SyncService.
    /// </summary>
    public required T[] Values { get; init; }

    /// <summary>
    /// SQL Server data type for the column.
    /// </summary>
    public required SqlDbType SqlDbType { get; init; }

    /// <summary>
    /// SQL expression for column transformation before WHERE clause evaluation.
    /// Use {0} as a placeholder for the column name.
    /// Example: "CAST(CAST({0} AS INT) AS VARCHAR(20))"
    /// This strips leading zeros from a varchar column: "06123" becomes "6123"
    /// </summary>
    public required string ColumnTransform { get; init; }

    /// <summary>
    /// Converts strongly-typed parameters to SyncFilter with column transformation.
    /// </summary>
    public SyncFilter BuildFilter()
    {
        // This uses the same empty-values rule as WhereInParameters.
        if (Values == null || Values.Length == 0)
            throw new InvalidOperationException("Values array cannot be null or empty");
        
        return SyncFilter.InWithTransform(ColumnName, Values, SqlDbType, ColumnTransform);
    }
}
