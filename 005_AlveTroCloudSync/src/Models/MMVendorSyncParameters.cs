namespace AlveTro.CloudSync.Models;

/// <summary>
/// Parameters needed to query max RowVersion from MMVendorData
/// </summary>
public class MMVendorSyncParameters
{
    /// <summary>
    /// This holds the inputs for the max-RowVersion lookup. A null MaxRowVersion means no value has
    /// been set.
    /// </summary>
    public int VendorId { get; set; }
    public List<string> RSCs { get; set; } = new();
    public byte[]? MaxRowVersion { get; set; }
}
