using AlveTro.Common.Enums;
using AlveTro.Common.Services.Sync;

namespace AlveTro.CloudSync.Models;

/// <summary>
/// Builds a <see cref="VendorSyncRequest"/> for an additional vendor catalog, lifting the
/// catalog family's knobs (Sybefen zones, DRAVEZA RSC numbers) and its table roster into the request.
/// </summary>
public static class AdditionalCatalogSyncRequestFactory
{
    public static VendorSyncRequest Create(AdditionalCatalogSync catalog)
    {
        // Enum.Parse throws on a table name that matches no SyncableTable member, so one bad entry
        // fails the whole request. Matching is case-insensitive.
        var tables = catalog.Tables.Select(t => Enum.Parse<SyncableTable>(t, ignoreCase: true)).ToList();

        // Each family sets its own vendor, the key for its filter parameter, and its batch size. A
        // family that is not listed throws, naming the vendor in the error.
        return catalog.Family switch
        {
            VendorCatalogFamily.MmVendorData => new VendorSyncRequest
            {
                Vendor = VendorTypeEnum.Sybefen,
                Parameters = { ["Zones"] = catalog.Zones.ToArray() },
                TablesToSync = tables,
                BatchSize = 20000,
            },
            VendorCatalogFamily.TorlaTecCatalog => new VendorSyncRequest
            {
                Vendor = VendorTypeEnum.TorlaTec,
                Parameters = { ["RSCNums"] = catalog.Rscs.ToArray() },
                TablesToSync = tables,
                BatchSize = 10000,
            },
            _ => throw new ArgumentException($"No catalog family for {catalog.Vendor}", nameof(catalog)),
        };
    }
}
