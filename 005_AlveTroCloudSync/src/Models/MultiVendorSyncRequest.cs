namespace AlveTro.CloudSync.Models;

/// <summary>
/// Represents a request to sync multiple vendors in a single operation.
/// </summary>
public class MultiVendorSyncRequest
{
    /// <summary>
    /// Array of vendor definitions to sync. Each vendor specifies its own filter parameters.
    /// </summary>
    public required IVendorSyncRequest[] VendorRequests { get; init; }

    /// <summary>
    /// Optional batch size for data synchronization.
    /// </summary>
    public int? BatchSize { get; init; }

    /// <summary>
    /// Gets all vendor names from the requests.
    /// </summary>
    public string[] GetVendorNames()
    {
        // This returns one name per request, in the given order, and keeps duplicates.
        return VendorRequests.Select(v => v.VendorName).ToArray();
    }

    /// <summary>
    /// Gets total count of all tables across all vendors.
    /// </summary>
    public int GetTotalTableCount()
    {
        // GetTableRequests is called for every vendor each time this method runs.
        return VendorRequests.Sum(v => v.GetTableRequests().Length);
    }
}
