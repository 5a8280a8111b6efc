using AlveTro.Common.Enums;

namespace AlveTro.CloudSync.Models;

/// <summary>
/// TorlaTec-specific sync request with strongly-typed parameters.
/// Supports filtering by RSC numbers.
/// </summary>
public class TorlaTecSyncRequest : VendorSyncRequest
{
    public TorlaTecSyncRequest()
    {
        Vendor = VendorTypeEnum.TorlaTec;
    }
    
    /// <summary>
    /// RSC numbers to sync.
    /// If null/empty, syncs all RSC numbers.
    /// </summary>
    public string[]? RSCNums
    {
        get => Parameters.TryGetValue("RSCNums", out var value) 
            ? value as string[] 
            : null;
        init => Parameters["RSCNums"] = value ?? Array.Empty<string>();
    }
    
    /// <summary>
    /// Create a new TorlaTec request for specific RSC number(s).
    /// </summary>
    public static TorlaTecSyncRequest WithRSCNums(params string[] rscNums) =>
        new() { RSCNums = rscNums };
    
    /// <summary>
    /// Create a new TorlaTec request that syncs all RSC numbers.
    /// </summary>
    public static TorlaTecSyncRequest All() =>
        new();
}
