namespace AlveTro.CloudSync.Models;

/// <summary>
/// Common interface for vendor sync requests. Used by extension methods in MVVM layer
/// to sync data without importing vendor-specific types (avoiding circular dependencies).
/// </summary>
public interface IVendorSyncRequest
{
    /// <summary>
    /// Gets the vendor name for logging and state display.
    /// </summary>
    string VendorName { get; }

    /// <summary>
    /// Returns the ordered list of table requests for this vendor.
    /// Order matters for dependent tables (e.g., GTIN data by PriceLevel depends on TVPriceLevels).
    /// </summary>
    TableSyncRequest[] GetTableRequests();
}
