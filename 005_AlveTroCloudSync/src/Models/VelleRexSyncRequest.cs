using AlveTro.Common.Enums;

namespace AlveTro.CloudSync.Models;

/// <summary>
/// VelleRex-specific sync request with strongly-typed parameters.
/// Supports filtering by store numbers and zones.
/// </summary>
public class VelleRexSyncRequest : VendorSyncRequest
{
    public VelleRexSyncRequest()
    {
        // The vendor is fixed here so that the factory methods and object initializers never need
        // to set it.
        Vendor = VendorTypeEnum.Sybefen;
    }
    
    /// <summary>
    /// Store numbers to filter Sybefen retailers (e.g., "6123", "7000").
    /// If null/empty, syncs all stores.
    /// </summary>
    public string[]? StoreNumbers
    {
        // The typed properties read and write the shared Parameters dictionary, so whatever
        // consumes the base request sees the same values under the keys "StoreNumbers" and
        // "Zones".
        get => Parameters.TryGetValue("StoreNumbers", out var value) 
            ? value as string[] 
            : null;
        // Assigning null stores an empty array, so the getter returns an empty array, not null,
        // once the property has been set. When it was never set, the getter returns null.
        init => Parameters["StoreNumbers"] = value ?? Array.Empty<string>();
    }
    
    /// <summary>
    /// Zones to filter pricing streams (e.g., 1, 4, 5).
    /// If null/empty, syncs all zones.
    /// </summary>
    public int[]? Zones
    {
        // If the "Zones" entry holds some type other than int[], the "as" cast makes this return
        // null.
        get => Parameters.TryGetValue("Zones", out var value) 
            ? value as int[] 
            : null;
        init => Parameters["Zones"] = value ?? Array.Empty<int>();
    }
    
    /// <summary>
    /// Create a new Sybefen request for a specific store(s).
    /// </summary>
    public static VelleRexSyncRequest WithStores(params string[] storeNumbers) =>
        new() { StoreNumbers = storeNumbers };
    
    /// <summary>
    /// Create a new Sybefen request for specific zone(s).
    /// </summary>
    public static VelleRexSyncRequest WithZones(params int[] zones) =>
        new() { Zones = zones };
    
    /// <summary>
    /// Create a new Sybefen request for specific store(s) and zone(s).
    /// </summary>
    public static VelleRexSyncRequest WithStoresAndZones(string[] storeNumbers, int[] zones) =>
        new() { StoreNumbers = storeNumbers, Zones = zones };
}
