/*
 * Builds zone records per store and department for SYBEFEN vendors. It combines the zone rows with
 * store match-ups, which map vendor store numbers to POS store numbers, and with zone overrides.
 * For every matched store it then adds the departments 1–9 that have no zone row, using zone
 * "99999". Match-ups and overrides come from StoreManagerInfo when the database service's
 * UseStoreManagerInfo flag is set, and from GlobalFileConfig rows otherwise. In the
 * GlobalFileConfig path, loading the match-ups also deletes null-value and duplicate rows first.
 */
using Dapper.FastCrud;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Helpers;
using Microsoft.Extensions.Logging;

namespace AlveTro.DataImport.Services;

public class ZonePricingService : IZonePricingService
{
    private readonly ILogger<ZonePricingService> _logger;
    private readonly IImportDatabaseService _databaseService;
    private readonly IImportSettingsProvider _settingsProvider;

    public ZonePricingService(
        ILogger<ZonePricingService> logger,
        IImportDatabaseService databaseService,
        IImportSettingsProvider settingsProvider)
    {
        _logger = logger;
        _databaseService = databaseService;
        _settingsProvider = settingsProvider;
    }

    public async Task<List<Sybefen_StoreDeptZone>> GetSybefen_StoreDepartmentZonesAsync()
    {
        try
        {
            // Only SYBEFEN vendors have department zones. Any other vendor gets an empty list without
            // touching the database.
            if (_settingsProvider.PrimaryVendorType != VendorTypeEnum.SYBEFEN) return new List<Sybefen_StoreDeptZone>();

            var zoneRecords = (await _databaseService.QueryAsync<dynamic>(
                "SELECT StoreNumber, Department, Zone, CreateDate FROM SybefenStoreDepartmentZoneRecords WHERE DeleteDate IS NULL", null, 600)).ToList();

            var storeMatchUps = await GetStoreMatchUpsAsync();
            // Maps vendor store number (Key) to POS store number (Value). Rows with an empty Key
            // are dropped, the first row of a duplicate Key wins, and a null Value becomes
            // "99999".
            var matchUpDict = storeMatchUps
                .Where(x => !string.IsNullOrEmpty(x.Key))
                .GroupBy(x => x.Key)
                .ToDictionary(g => g.Key, g => g.First().Value ?? "99999");

            var importProcessingRecords = (await _databaseService.FindAsync<ImportProcessing>()).ToList();

            // This runs after matchUpDict is built, so these placeholders only feed the store list
            // used for default rows below. Two unmatched POS stores each add Key "99999", but
            // Distinct later reduces them to one store "99999" with nine default departments.
            if (_settingsProvider.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.Epicor)
                foreach (var importProcessing in importProcessingRecords)
                    if (storeMatchUps.FirstOrDefault(x => x.Value == importProcessing.POSStoreNumber) == null)
                        storeMatchUps.Add(new GlobalFileConfig
                        {
                            Section = "SETTINGS",
                            Name = "STOREMATCHUP",
                            Key = "99999",
                            Value = importProcessing.POSStoreNumber
                        });

            Dictionary<string, string> overrideDict;
            // The query admits only rows with ZoneNumberOverride > 0, so .Value is non-null here.
            // Each store gets the same override for departments 1–9 under keys like "12_3". A
            // later row for the same store overwrites earlier ones, and keys match
            // case-insensitively.
            if (_databaseService.UseStoreManagerInfo)
            {
                overrideDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var storeManagers = (await _databaseService.QueryAsync<StoreManagerInfo>(
                    "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL AND ZoneNumberOverride > 0 AND LEN(ISNULL(VendorStoreNumber,'')) > 0", null, 600)).ToList();
                foreach (var r in storeManagers)
                    for (var dept = 1; dept <= 9; dept++)
                        overrideDict[$"{r.VendorStoreNumber}_{dept}"] = r.ZoneNumberOverride.Value.ToString()!;
            }
            else
            {
                var gcOverrides = (await _databaseService.FindAsync<GlobalFileConfig>(x =>
                    x.Where($"Section = 'ZONES' AND Name = 'ZONE_OVERRIDE'"))).ToList();
                // In this branch the GlobalFileConfig Key is used as-is, so it must already be in
                // the "store_department" form used for lookups below. Matching is case-sensitive,
                // and the first row of a duplicate key wins.
                overrideDict = gcOverrides
                    .Where(x => !string.IsNullOrEmpty(x.Key) && !string.IsNullOrEmpty(x.Value))
                    .GroupBy(x => x.Key)
                    .ToDictionary(g => g.Key, g => g.First().Value!);
            }

            var records = new List<Sybefen_StoreDeptZone>();
            foreach (var r in zoneRecords)
            {
                // A null StoreNumber becomes "" and a null Zone becomes "99999". A CreateDate that
                // is not a DateTime falls back to the current time.
                string sybefenStoreNumber = r.StoreNumber?.ToString() ?? "";
                string department = r.Department?.ToString() ?? "";
                string zone = r.Zone?.ToString() ?? "99999";
                string deptZoneKey = $"{sybefenStoreNumber}_{department}";
                records.Add(new Sybefen_StoreDeptZone
                {
                    SybefenStoreNumber = sybefenStoreNumber,
                    Department = department,
                    Zone = zone,
                    MMStoreNumber = matchUpDict.GetValueOrDefault(sybefenStoreNumber, "99999"),
                    Override = overrideDict.GetValueOrDefault(deptZoneKey, string.Empty),
                    CreateDate = r.CreateDate is DateTime dt ? dt : DateTime.Now
                });
            }

            // Match-up keys are trimmed, and empty keys are dropped before defaults are generated.
            var storeNumbers = storeMatchUps.Select(x => x.Key?.Trim() ?? "")
                .Where(x => !string.IsNullOrEmpty(x)).Distinct().ToList();
            foreach (var storeNumber in storeNumbers)
            for (var deptNum = 1; deptNum <= 9; deptNum++)
            {
                var deptStr = deptNum.ToString();
                // Only store/department pairs in 1–9 are filled. Zone rows for other departments
                // are kept but never trigger defaults.
                if (records.Any(x => x.SybefenStoreNumber == storeNumber && x.Department == deptStr)) continue;
                var defaultKey = $"{storeNumber}_{deptStr}";
                records.Add(new Sybefen_StoreDeptZone
                {
                    SybefenStoreNumber = storeNumber,
                    Department = deptStr,
                    Zone = "99999",
                    MMStoreNumber = matchUpDict.GetValueOrDefault(storeNumber, "99999"),
                    Override = overrideDict.GetValueOrDefault(defaultKey, string.Empty),
                    CreateDate = DateTime.Now
                });
            }

            // The sort compares strings, not numbers, so department "10" or store "100" sorts
            // before "2".
            return records.OrderBy(x => x.SybefenStoreNumber).ThenBy(x => x.Department).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading store department zones from SybefenStoreDepartmentZoneRecords");
        }

        // This is reached only when an exception was logged above, so callers cannot tell a
        // failure from a non-SYBEFEN vendor.
        return new List<Sybefen_StoreDeptZone>();
    }

    public List<GlobalFileConfig> GetStoreMatchUps()
    {
        // Blocks the calling thread until the async load, including any deletions it performs,
        // completes.
        return SyncAsyncHelper.RunSync(async () => await GetStoreMatchUpsAsync());
    }

    public async Task<List<GlobalFileConfig>> GetStoreMatchUpsAsync()
    {
        if (_databaseService.UseStoreManagerInfo)
        {
            var storeManagers = (await _databaseService.QueryAsync<StoreManagerInfo>(
                "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL AND LEN(ISNULL(VendorStoreNumber,'')) > 0", null, 600)).ToList();
            // This path only reads and never deletes. An empty PosStoreNumber becomes "99999".
            // Keys are left-padded to five zeros only for ordering, so "7" ("00007") sorts before
            // "12" ("00012").
            return storeManagers.Select(r => new GlobalFileConfig
            {
                Section = "SETTINGS",
                Name = "STOREMATCHUP",
                Key = r.VendorStoreNumber,
                Value = string.IsNullOrEmpty(r.PosStoreNumber) ? "99999" : r.PosStoreNumber
            }).OrderBy(x => (x.Key ?? string.Empty).PadLeft(5, '0')).ToList();
        }

        var findConfigs = await _databaseService.FindAsync<GlobalFileConfig>(x =>
            x.Where($"Section = 'SETTINGS' AND Name = 'STOREMATCHUP' "));

        var storeMatchUpList = findConfigs.ToList();

        // A store appears here once per row, so a store with several rows is evaluated several
        // times against the same in-memory list.
        var storeMatchUpStores = storeMatchUpList.Select(x => x.Key).ToList();

        var deletedStoreMatchUps = false;
        foreach (var store in storeMatchUpStores)
        {
            var nullValueStoreMatchUps =
                storeMatchUpList.Where(x => x.Key == store && x.Value == null).ToList();

            // This deletes the null-value rows for a store only when there are some, and only when
            // their count is below that store's match-up count. A store handled this way skips the
            // duplicate removal below in this iteration.
            if (nullValueStoreMatchUps.Count < storeMatchUpList.Count(x => x.Key == store) && nullValueStoreMatchUps.Count > 0)
            {
                foreach (var nullStoreMatchUp in nullValueStoreMatchUps)
                {
                    await _databaseService.DeleteAsync(nullStoreMatchUp);
                    deletedStoreMatchUps = true;
                }

                continue;
            }

            // Every non-null row after the first is deleted, and the first kept is whichever
            // FindAsync returned first. Example: store "3" with values "5" and "6" keeps "5" and
            // deletes "6". If all rows are null, nothing is deleted, because the null count equals
            // the total.
            var validStoreMatchUps =
                storeMatchUpList.Where(x => x.Key == store && x.Value != null).Skip(1).ToList();
            foreach (var duplicateStoreMatchUp in validStoreMatchUps)
            {
                await _databaseService.DeleteAsync(duplicateStoreMatchUp);
                deletedStoreMatchUps = true;
            }
        }

        // Re-reads so that the returned list no longer contains rows deleted above.
        if (deletedStoreMatchUps)
        {
            findConfigs = await _databaseService.FindAsync<GlobalFileConfig>(x =>
                x.Where($"Section = 'SETTINGS' AND Name = 'STOREMATCHUP' "));

            storeMatchUpList = findConfigs.ToList();
        }

        // A null Key stays null under PadLeft and sorts first. Padded keys give a numeric-like
        // order for keys up to five characters.
        return storeMatchUpList.OrderBy(x => x.Key?.PadLeft(5, '0')).ToList();
    }
}
