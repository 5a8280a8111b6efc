using AlveTro.CloudSync.Helpers;

namespace AlveTro.CloudSync.Models;

/// <summary>
/// Defines filter parameters for table-specific filtering during sync.
/// Each model (VendorGTIN, SYBEFEN Catalog, etc.) implements this interface
/// to specify how records should be filtered from the source database.
/// </summary>
public interface ITableFilterParameters
{
    /// <summary>
    /// Column name to filter on (e.g., "VendorKey", "VendorId").
    /// </summary>
    string ColumnName { get; }

    /// <summary>
    /// SQL type of the column (e.g., Int, NVarChar).
    /// </summary>
    System.Data.SqlDbType SqlDbType { get; }

    /// <summary>
    /// Builds the SyncFilter to apply for this table.
    /// </summary>
    SyncFilter BuildFilter();
}
