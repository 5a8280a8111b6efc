using AlveTro.Common.Enums;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;

namespace AlveTro.DataImport.Services;

/// <summary>
/// One open vendor store number, and one POS store that has data. With exactly one of each, and
/// a row for that POS store with no vendor number yet, the vendor number is unambiguous.
///
/// STOREMATCHUP is written only when the key is empty: a key set by hand is never overridden.
/// </summary>
public static class SingleStoreMatchPolicy
{
    public const string ApplySql = """
UPDATE StoreManagerInfo SET VendorStoreNumber = @Vendor, LastUpdate = GETDATE()
WHERE DeleteDate IS NULL AND PosStoreCharOrdinal IS NULL AND Excluded = 0
  AND LTRIM(RTRIM(PosStoreNumber)) = @Pos AND NULLIF(LTRIM(RTRIM(VendorStoreNumber)), '') IS NULL;
""";

    public static (string Pos, string Vendor)? Decide(
        IReadOnlyCollection<string> openOrgVendorStores,
        IReadOnlyCollection<string> posStoresWithData,
        IReadOnlyCollection<StoreManagerInfo> rows)
    {
        // Vendor numbers are normalized first, so "0123" and "123" count as one open store, not
        // two.
        var vendors = openOrgVendorStores.Select(StoreManagerDuplicates.Normalize).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var poses = posStoresWithData.Select(StoreManagerDuplicates.PosKey).Where(p => p.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        // A match is made only with exactly one distinct vendor and exactly one distinct POS
        // store, whether either side is empty or has several entries.
        if (vendors.Count != 1 || poses.Count != 1)
        {
            return null;
        }

        var vendor = vendors[0];
        var pos = poses[0];

        // The POS key is compared with the trimmed raw number, so a row written "00016" does not
        // match key "16". The SQL below uses the same exact comparison.
        var claimers = rows.Where(r => r.DeleteDate is null && r.PosStoreCharOrdinal is null && string.Equals((r.PosStoreNumber ?? string.Empty).Trim(), pos, StringComparison.Ordinal)).ToList();
        // The match fails if no row names this store, if any such row is excluded or already has a
        // vendor number, or if the vendor belongs to a different store.
        if (claimers.Count == 0
            || claimers.Any(r => r.Excluded || !string.IsNullOrWhiteSpace(r.VendorStoreNumber))
            || StoreManagerDuplicates.VendorOwnedElsewhere(rows, vendor, pos))
        {
            return null;
        }

        return (pos, vendor);
    }

    /// <summary>
    /// Writes the open vendor store number onto the single POS store's row when <see cref="Decide"/>
    /// finds a match, records the STOREMATCHUP key if it is empty, then merges duplicate rows.
    /// </summary>
    public static async Task<bool> ApplyAsync(IImportDatabaseService databaseService, IGlobalFileConfigService globalFileConfigService,
        PointOfSaleSystemTypeEnum posType, IReadOnlyCollection<string> openOrgVendorStores)
    {
        if (!StoreManagerDuplicates.AppliesTo(posType))
        {
            return false;
        }

        var rows = await databaseService.QueryAsync<StoreManagerInfo>("SELECT * FROM StoreManagerInfo") ?? [];
        // The Store table may not exist yet
        var alreadyInLiveSystem = await databaseService.ExecuteScalarAsync<int?>("SELECT OBJECT_ID('Store')") is null
            ? []
            : await databaseService.QueryAsync<string>("SELECT DISTINCT LTRIM(RTRIM(StoreNumber)) FROM [Store] WHERE NULLIF(LTRIM(RTRIM(StoreNumber)), '') IS NOT NULL") ?? [];

        var match = Decide(openOrgVendorStores, alreadyInLiveSystem, rows);
        if (match is null)
        {
            return false;
        }

        var updated = await databaseService.ExecuteAsync(ApplySql, new { Vendor = match.Value.Vendor, Pos = match.Value.Pos });
        // A row may have changed since it was read, and then nothing is written and the key is
        // left alone.
        if (updated <= 0)
        {
            return false;
        }

        // The key is written only when it is empty, so a value set by hand is kept.
        if (string.IsNullOrEmpty(await globalFileConfigService.GetValueAsync<string>("SETTINGS", "STOREMATCHUP", match.Value.Vendor)))
        {
            await globalFileConfigService.SetValueAsync("SETTINGS", "STOREMATCHUP", match.Value.Vendor, match.Value.Pos);
        }

        // Filling the vendor number can make a placeholder row with the same vendor number
        // mergeable, so the merge runs again after the write.
        await StoreManagerDuplicates.MergeAsync(databaseService, posType);
        return true;
    }
}
