using AlveTro.Common.Enums;

namespace AlveTro.CloudSync.Models;

/// <summary>
/// Runs the ObriTo vendor sync.
///
/// Vendor is fixed to <see cref="VendorTypeEnum.ObriTo"/> (2) — the caller MUST NOT pick the
/// GTIN vendor, because that is exactly what Sync Data (ObriTo) got wrong. Since ObriTo
/// goes live on TVsoft 22 on 2026-05-19 ("Best Buy GTIN", DRAVEZA Vendor 3), the live feed is 3; the
/// 2026-04-19 test was the last TVsoft 21 one. Pulling 2 then merged a stale pre-migration image
/// into 3's partition on the cloud, and TV_VendorGTIN_Assign resolves UPC collisions by taking the
/// BIGGER GTIN — so the worse identifier won and 2,090 TVGTIN rows poisoned sybefen.gtin's best-GTIN
/// MAX. Two guards prevent that recurring: the vendor is forced to 2, and the dialog refuses to run
/// while sybefen.gtin's best GTIN is shorter than sybefen.upc.
/// </summary>
public class ObriToSyncRequest : VendorSyncRequest
{
    /// <summary>
    /// Vendor is init-only, so an object initializer can still replace the vendor set here.
    /// </summary>
    public ObriToSyncRequest()
    {
        Vendor = VendorTypeEnum.ObriTo;
    }

    /// <summary>
    /// RSC numbers to scope DRAVEZA catalog and sales queries.
    /// Always contains the store's own RSC. Additionally contains all sister store RSCs when
    /// OllyAllStores = false. Windows service mode leaves this null.
    /// </summary>
    public string[] RSCNums
    {
        // Returns null when the key is missing or holds anything other than a string array.
        get => Parameters.TryGetValue("RSCNums", out var v) ? v as string[] : null;
        // Setting null stores an empty array, so a null init reads back as empty and the catalog
        // filter is skipped.
        init => Parameters["RSCNums"] = value ?? Array.Empty<string>();
    }
}
