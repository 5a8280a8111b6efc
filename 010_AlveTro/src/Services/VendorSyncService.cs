/*
 * Builds the list of pricing zones and store numbers that a Sybefen sync should cover, and returns
 * them as a SybefenSyncDetail. Store-department zone rows and store matchups come from the zone
 * pricing service. Unless the point-of-sale type is PACE Benchmarking, the organization's stores
 * from the API client fill in missing matchups and seed StoreManagerInfo before the zone rows are
 * read again. Zone strings and store numbers are then taken from those rows, store group names are
 * dropped and matchup keys are added. A failure in that stage is logged and the method goes on
 * with what it has gathered, and zone 99999 is always in the result.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Models;
using AlveTro.DataImport.Services;
using AlveTro.Helper;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace AlveTro.Services;

public class VendorSyncService : IVendorSyncService
{
    private readonly ILogger<VendorSyncService> logger;
    private readonly DatabaseService databaseService;
    private readonly IZonePricingService zonePricingService;
    private readonly IApiClientService apiClientService;
    private readonly ApplicationSettingsService applicationSettingsService;

    public VendorSyncService(ILogger<VendorSyncService> logger,
                             DatabaseService databaseService,
                             IZonePricingService zonePricingService,
                             IApiClientService apiClientService,
                             ApplicationSettingsService applicationSettingsService)
    {
        this.applicationSettingsService = applicationSettingsService;
        this.logger = logger;
        this.databaseService = databaseService;
        this.zonePricingService = zonePricingService;
        this.apiClientService = apiClientService;
    }

    public async Task<SybefenSyncDetail> SyncSybefenGetZones(
        Action ShowSplashScreen,
        Action<string> SetSplashScreenState,
        Action<SetSplashScreenProgressEventArgs> SetSplashScreenProgress)
    {
        ShowSplashScreen?.Invoke();
        SetSplashScreenState.Invoke("Get Zones to Update");
        var zoneStringList = new List<string>();
        // The list starts with 99999 so the result holds it even when loading fails; it is added
        // again as a string below, and Distinct removes the duplicate.
        List<int> zoneList = new List<int>() { 99999 };
        List<string> storeNumbersList = new List<string>();

        try
        {
            List<Sybefen_StoreDeptZone> Sybefen_StoreDeptZonesList = await zonePricingService.GetSybefen_StoreDepartmentZonesAsync();
            List<GlobalFileConfig> StoreMatchUpsList = await zonePricingService.GetStoreMatchUpsAsync();

            // For every system except PACE Benchmarking, add missing store matchups from the
            // organization's stores and seed StoreManagerInfo from them.
            if (applicationSettingsService.PointOfSaleSystemType is not PointOfSaleSystemTypeEnum.PaceBenchmarkingTool)
            {
                var apiStores = await apiClientService.GetOrganizationStoresAsync(
                    applicationSettingsService.StoreNumber,
                    applicationSettingsService.PrimaryVendorId);

                if (apiStores != null)
                {
                    foreach (var apiStore in apiStores)
                    {
                        // Add a StoreMatchUp entry for this store if one doesn't already exist
                        var storeMatchUp = StoreMatchUpsList.FirstOrDefault(x => x.Key == apiStore.StoreNumber);
                        // Key is compared to StoreNumber exactly, with no trimming or leading-zero
                        // handling, and no matchup rows are written when StoreManagerInfo is in
                        // use; new rows also go into the in-memory list, so later steps and
                        // repeated API stores see them.
                        if (storeMatchUp is null && !databaseService.UseStoreManagerInfo)
                        {
                            storeMatchUp = new GlobalFileConfig { Section = "SETTINGS", Name = "STOREMATCHUP", Key = apiStore.StoreNumber };
                            // A store without a POS store number is mapped to 99999, the same
                            // value the zone list always carries.
                            if (string.IsNullOrEmpty(apiStore.POSStoreNumber))
                                storeMatchUp.Value = "99999";
                            else
                                storeMatchUp.Value = apiStore.POSStoreNumber;

                            await databaseService.InsertAsync(storeMatchUp);
                            StoreMatchUpsList.Add(storeMatchUp);
                        }
                    } // end foreach

                    // Seed directly into StoreManagerInfo; seeding stays idempotent (only fills
                    // missing/placeholder rows). PDC is excluded.
                    if (applicationSettingsService.PointOfSaleSystemType is not PointOfSaleSystemTypeEnum.PDC)
                    {
                        // Runs whenever the API returned stores and the type is not PDC, whatever
                        // UseStoreManagerInfo is; the return value is logged as a count only when
                        // it is positive.
                        var seeded = await AlveTro.DataImport.Services.StoreManagerInfoWriter.SeedFromOrgStoresAsync(
                            (IImportDatabaseService)databaseService, apiStores);
                        if (seeded > 0)
                            logger.LogInformation("Seeded {Count} org store(s) directly into StoreManagerInfo", seeded);
                    }
                }
            }

            // Lastly, reload from DB so the list reflects exactly what was persisted
            Sybefen_StoreDeptZonesList = await zonePricingService.GetSybefen_StoreDepartmentZonesAsync();

            // Filter to the stores in the store matchups when StoreManagerInfo is in use
            // for PACE Benchmarking and Giving Reverse.
            if (databaseService.UseStoreManagerInfo &&
                applicationSettingsService.PointOfSaleSystemType is PointOfSaleSystemTypeEnum.PaceBenchmarkingTool or PointOfSaleSystemTypeEnum.GivingReverse)
            {
                if (StoreMatchUpsList.Count > 0)
                {
                    // Both sides are trimmed, stripped of leading zeros and compared ignoring
                    // case, so matchup key "042" keeps a row whose store number is " 42"; with no
                    // matchups, every row is kept.
                    var storeManagerStores = new HashSet<string>(
                        StoreMatchUpsList.Select(x => (x.Key ?? string.Empty).Trim().TrimStart('0')),
                        StringComparer.OrdinalIgnoreCase);

                    Sybefen_StoreDeptZonesList = Sybefen_StoreDeptZonesList
                        .Where(x => storeManagerStores.Contains((x.SybefenStoreNumber ?? string.Empty).Trim().TrimStart('0')))
                        .ToList();
                }
            }

            // A row with an override contributes only its override: rows (10, none), (10, override
            // 20) and ("x", none) give "10", "x", then "20". Each part is deduplicated on its own,
            // so a value can appear twice until the integer Distinct at the end.
            zoneStringList = Sybefen_StoreDeptZonesList.Where(x => !string.IsNullOrEmpty(x.Zone) && string.IsNullOrEmpty(x.Override)).Select(x => x.Zone!).Distinct().ToList();
            zoneStringList.AddRange(Sybefen_StoreDeptZonesList.Where(x => !string.IsNullOrEmpty(x.Override)).Select(x => x.Override!).Distinct().ToList());

            var stores = Sybefen_StoreDeptZonesList.Select(x => x.SybefenStoreNumber).Distinct().ToList();

            var storeGroups = (await databaseService.FindAsync<StoreGroup>()).ToList();

            if (storeGroups is not null && storeGroups.Count > 0)
            {
                // Store group names can appear as store numbers in the zone rows; they are removed
                // case-insensitively so groups are not returned as stores.
                foreach (var storeGroup in storeGroups)
                {
                    if (stores.Contains(storeGroup.GroupName, StringComparer.OrdinalIgnoreCase))
                        stores.RemoveAll(s => string.Equals(s, storeGroup.GroupName, StringComparison.OrdinalIgnoreCase));
                }
            }

            // Each matchup key is added if it is missing, so a store with a matchup but no zone
            // row is still returned.
            foreach (var store in StoreMatchUpsList.Select(x => x.Key).Distinct().ToList())
            {
                if (!stores.Contains(store, StringComparer.OrdinalIgnoreCase))
                    stores.Add(store);
            }

            storeNumbersList.AddRange(stores);
        }
        catch (Exception ex)
        {
            // Errors are swallowed; if the failure comes before the AddRange above, the store list
            // is empty, while the zone list keeps whatever was built.
            logger.LogError(ex, ex.Message);
        }

        if (!zoneStringList.Contains("99999"))
            zoneStringList.Add("99999");

        foreach (var zone in zoneStringList)
        {
            // Zone strings that do not parse as integers, such as "x" above, are dropped without a
            // log entry.
            if (int.TryParse(zone, out int result))
                zoneList.Add(result);
        }

        this.logger.LogInformation(
            "SyncSybefenGetZones returning {ZoneCount} zones and {StoreCount} stores",
            zoneList.Distinct().Count(),
            storeNumbersList.Distinct().Count());

        // Zones keep first-seen order with 99999 first; stores are deduplicated and sorted as
        // strings, so "100" comes before "20".
        return new SybefenSyncDetail(zoneList.Distinct().ToList(), storeNumbersList.Distinct().OrderBy(x => x).ToList());
    }
}
