using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataImport.Services;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Startup.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

/// <summary>
/// The constructor and the members the other StoreManagerViewModel parts use but do not declare.
/// </summary>
public partial class StoreManagerViewModel : ViewModelBase, IDocumentContent
{
    public StoreManagerViewModel(
        ILogger<StoreManagerViewModel> logger,
        IApiClientService apiClient,
        IMySqlConnectionDetail mySqlConnectionDetail,
        DatabaseService databaseService,
        ApplicationSettingsService applicationSettings,
        IEpicorFTPFileExtractorService epicorFTPFileExtractorService,
        IDemoModeService demoModeService,
        IMySqlConnectionAvailabilityService mySqlConnectionAvailabilityService,
        ILorraBexKnownListService knownListService,
        ILicenseValidationService licenseValidationService,
        IStoreConfigurationIssueCollector storeConfigurationIssueCollector,
        IGlobalFileConfigService globalFileConfigService,
        IMySqlConnectionFactory connectionFactory)
    {
        _logger = logger;
        _apiClient = apiClient;
        _mySqlConnectionDetail = mySqlConnectionDetail;
        _databaseService = databaseService;
        _applicationSettings = applicationSettings;
        _epicorFTPFileExtractorService = epicorFTPFileExtractorService;
        _demoModeService = demoModeService;
        _mySqlConnectionAvailabilityService = mySqlConnectionAvailabilityService;
        _knownListService = knownListService;
        _licenseValidationService = licenseValidationService;
        _storeConfigurationIssueCollector = storeConfigurationIssueCollector;
        _globalFileConfigService = globalFileConfigService;
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// State of one projection of the store rows into GlobalFileConfig.
    /// </summary>
    private struct StoreManagerSaveContext
    {
        /// <summary>False fills only missing mappings; true also replaces differing ones.</summary>
        public bool overwriteExisting;
        /// <summary>Number of mappings written.</summary>
        public int written;
    }

    /// <summary>
    /// The key a store is saved under in the org's cloud store settings, or null when the row has
    /// neither a POS char ordinal nor a POS store number.
    /// </summary>
    private static string? CloudPosKey(StoreManagerInfo info) =>
        info == null ? null : StoreManagerSql.CloudPosKey(info.PosStoreCharOrdinal, info.PosStoreNumber);

    private Task EnsureStoreManagerTableAsync() => StoreManagerInfoWriter.EnsureTableAsync(_databaseService);

    /// <summary>
    /// One-time move of the legacy MySqlStoreManagerInfo rows into StoreManagerInfo, once the
    /// StoreManagerInfo table is in use. Rows whose store key already exists are not copied.
    /// The legacy table is dropped after the move.
    /// </summary>
    private async Task MigrateFromLegacySourcesAsync()
    {
        if (!_databaseService.UseStoreManagerInfo
            || _applicationSettings.GetValue(ApplicationSettingKey.StoreManagerInfoMigrated, false))
            return;

        try
        {
            bool legacyExists = (await _databaseService.ExecuteScalarAsync<int?>(
                "SELECT OBJECT_ID('MySqlStoreManagerInfo')", null, null)).HasValue;

            if (legacyExists)
            {
                var legacyRows = (await _databaseService.QueryAsync<StoreManagerInfo>(
                    "SELECT * FROM MySqlStoreManagerInfo WHERE DeleteDate IS NULL") ?? new List<StoreManagerInfo>()).ToList();
                var existingKeys = new HashSet<string>(
                    ((await _databaseService.QueryAsync<StoreManagerInfo>(
                        "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL") ?? new List<StoreManagerInfo>()))
                    .Select(CloudPosKey).OfType<string>(),
                    StringComparer.Ordinal);

                int copied = 0;
                foreach (var row in legacyRows)
                {
                    var key = CloudPosKey(row);
                    // A row without a store key, or one already present, is not copied.
                    if (key == null || !existingKeys.Add(key))
                        continue;

                    await _databaseService.InsertAsync(new StoreManagerInfo
                    {
                        PosStoreNumber = row.PosStoreNumber,
                        PosStoreCharOrdinal = row.PosStoreCharOrdinal,
                        VendorStoreNumber = row.VendorStoreNumber,
                        StoreName = row.StoreName,
                        RSCCode = row.RSCCode,
                        ZoneNumberAssigned = row.ZoneNumberAssigned,
                        ZoneNumberOverride = row.ZoneNumberOverride,
                        StoreGroupID = row.StoreGroupID,
                        IgnoreRetailForGroupPrice = row.IgnoreRetailForGroupPrice,
                        Excluded = row.Excluded,
                        CreateDate = DateTime.Now,
                        LastUpdate = DateTime.Now
                    });
                    copied++;
                }

                if (copied > 0)
                    _logger.LogInformation("MigrateFromLegacySources: copied {Count} MySqlStoreManagerInfo row(s) into StoreManagerInfo", copied);
            }

            _applicationSettings.SetValue(ApplicationSettingKey.StoreManagerInfoMigrated, true);

            if (legacyExists)
                await DropLegacyMySqlStoreManagerInfoTableAsync();
        }
        catch (Exception ex)
        {
            // The migration flag stays unset, so the move is tried again on the next open.
            _logger.LogWarning(ex, "MigrateFromLegacySources failed; it will be retried on the next open");
        }
    }

    /// <summary>
    /// Epicor char-based: adds a StoreManagerInfo row for each store of the legacy CompassStores
    /// table whose char ordinal has no active row yet, carrying its vendor store number, name and
    /// ignore flag.
    /// </summary>
    private async Task CarryOverLegacyCompassTablesAsync()
    {
        if (!_databaseService.UseStoreManagerInfo || !IsEpicorCharBased)
            return;

        try
        {
            bool tableExists = (await _databaseService.ExecuteScalarAsync<int?>(
                "SELECT OBJECT_ID('CompassStores')", null, null)).HasValue;
            if (!tableExists)
                return;

            var compassStores = (await _databaseService.QueryAsync<CompassStore>(
                "SELECT * FROM CompassStores") ?? new List<CompassStore>()).ToList();
            if (compassStores.Count == 0)
                return;

            var existingOrdinals = new HashSet<int>(
                ((await _databaseService.QueryAsync<StoreManagerInfo>(
                    "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL") ?? new List<StoreManagerInfo>()))
                .Where(r => r.PosStoreCharOrdinal.HasValue)
                .Select(r => r.PosStoreCharOrdinal!.Value));

            int added = 0;
            foreach (var store in compassStores)
            {
                int ordinal = PosStoreCharHelper.CharToWin1252Ordinal(store.Store_Number);
                // Only ordinals a stored value can hold are carried over, and each one once.
                if (ordinal <= 0 || ordinal > 255 || !existingOrdinals.Add(ordinal))
                    continue;

                string? vendorNumber = string.IsNullOrWhiteSpace(store.VendorStoreNumber) || store.VendorStoreNumber.Trim() == PosStoreCharHelper.Unmapped
                    ? null
                    : store.VendorStoreNumber.Trim();

                await _databaseService.InsertAsync(new StoreManagerInfo
                {
                    PosStoreNumber = PosStoreCharHelper.OrdinalToStoreNumber(ordinal),
                    PosStoreCharOrdinal = ordinal,
                    VendorStoreNumber = vendorNumber,
                    StoreName = string.IsNullOrWhiteSpace(store.StoreNameLong) ? store.Store_Number.ToString() : store.StoreNameLong,
                    Excluded = store.Ignore,
                    CreateDate = DateTime.Now,
                    LastUpdate = DateTime.Now
                });
                added++;
            }

            if (added > 0)
                _logger.LogInformation("CarryOverLegacyCompassTables: added {Count} store(s) from CompassStores", added);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "CarryOverLegacyCompassTables failed");
        }
    }

    /// <summary>
    /// Soft-deletes active rows whose char ordinal is a UTF-16 code point above 255 (a character
    /// stored without its Windows-1252 folding) when an active row already holds the folded
    /// ordinal, since both describe the same store.
    /// </summary>
    private async Task RemoveCodePointArtifactRowsAsync()
    {
        try
        {
            var rows = (await _databaseService.QueryAsync<StoreManagerInfo>(
                "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL AND PosStoreCharOrdinal IS NOT NULL")
                ?? new List<StoreManagerInfo>()).ToList();

            var liveOrdinals = new HashSet<int>(rows
                .Where(r => r.PosStoreCharOrdinal is > 0 and <= 255)
                .Select(r => r.PosStoreCharOrdinal!.Value));

            int removed = 0;
            foreach (var row in rows.Where(r => r.PosStoreCharOrdinal > 255))
            {
                int folded = PosStoreCharHelper.CharToWin1252Ordinal((char)row.PosStoreCharOrdinal!.Value);
                if (!liveOrdinals.Contains(folded))
                    continue;

                await _databaseService.ExecuteAsync(
                    "UPDATE StoreManagerInfo SET DeleteDate = GETDATE(), LastUpdate = GETDATE() WHERE StoreManagerInfoId = @Id",
                    new { Id = row.StoreManagerInfoId });
                removed++;
                _logger.LogInformation(
                    "RemoveCodePointArtifactRows: removed row {Id} with code point {CodePoint}, the store is held by ordinal {Ordinal}",
                    row.StoreManagerInfoId, row.PosStoreCharOrdinal, folded);
            }

            if (removed > 0)
                _logger.LogInformation("RemoveCodePointArtifactRows: removed {Count} row(s)", removed);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "RemoveCodePointArtifactRows failed");
        }
    }

    /// <summary>
    /// Soft-deletes the active rows that <see cref="StoreManagerInfoQuery"/> ranks below the
    /// winning row of the same trimmed PosStoreNumber, so only one live row per store remains.
    /// </summary>
    private async Task DeduplicateStoreManagerInfoAsync()
    {
        try
        {
            var removed = await _databaseService.ExecuteAsync(@"WITH Ranked AS (
    SELECT StoreManagerInfoId,
        ROW_NUMBER() OVER (
            PARTITION BY COALESCE(NULLIF(LTRIM(RTRIM(PosStoreNumber)), '') COLLATE Latin1_General_CS_AS,
                                  '#' + CAST(StoreManagerInfoId AS nvarchar(20)) COLLATE Latin1_General_CS_AS)
            ORDER BY
                (CASE WHEN NULLIF(LTRIM(RTRIM(VendorStoreNumber)), '') IS NULL THEN 0 ELSE 1 END
                 + CASE WHEN NULLIF(LTRIM(RTRIM(RSCCode)), '') IS NULL THEN 0 ELSE 1 END) DESC,
                LastUpdate DESC,
                StoreManagerInfoId DESC
        ) AS DedupRank
    FROM StoreManagerInfo
    WHERE DeleteDate IS NULL
)
UPDATE s SET DeleteDate = GETDATE(), LastUpdate = GETDATE()
FROM StoreManagerInfo s
INNER JOIN Ranked r ON r.StoreManagerInfoId = s.StoreManagerInfoId
WHERE r.DedupRank > 1");

            if (removed > 0)
                _logger.LogInformation("DeduplicateStoreManagerInfo: removed {Count} duplicate StoreManagerInfo row(s)", removed);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "DeduplicateStoreManagerInfo failed");
        }
    }

    /// <summary>
    /// Loads the org's cloud store settings and fills the blank vendor store numbers, RSC codes and
    /// zone overrides of the stores from them. Returns true when any store was changed.
    /// </summary>
    private async Task<bool> ApplyCloudStoreSettingsAsync(List<StoreManagerInfoViewModel> stores)
    {
        var orgId = _applicationSettings.OrganizationSettings?.OrganizationId;
        if (orgId is not > 0)
            return false;

        bool changed = false;
        try
        {
            var bundle = await _apiClient.GetOrgStoreSettingsAsync(orgId.Value);
            if (bundle == null)
                return false;

            _cloudSettingsByKey = new Dictionary<string, OrgPosStoreSettingDto>(StringComparer.OrdinalIgnoreCase);
            foreach (var setting in bundle.PosStoreSettings ?? new List<OrgPosStoreSettingDto>())
            {
                if (!string.IsNullOrWhiteSpace(setting.PosStoreKey))
                    _cloudSettingsByKey.TryAdd(setting.PosStoreKey.Trim(), setting);
            }

            _cloudRscByVendorStoreNumber = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in bundle.StoreRscMap ?? new Dictionary<string, string?>())
            {
                if (!string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
                    _cloudRscByVendorStoreNumber[pair.Key.Trim()] = pair.Value.Trim();
            }

            foreach (var store in stores.Where(s => !s.Deleted))
            {
                var key = CloudPosKey(store.StoreManagerInfo);
                if (key != null && _cloudSettingsByKey.TryGetValue(key, out var cloud))
                {
                    // A vendor number another store already holds is not given to a second store.
                    if (string.IsNullOrWhiteSpace(store.VendorStoreNumber)
                        && !string.IsNullOrWhiteSpace(cloud.VendorStoreNumber)
                        && !stores.Any(o => !o.Deleted && !ReferenceEquals(o, store)
                                            && string.Equals(o.VendorStoreNumber?.Trim(), cloud.VendorStoreNumber.Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        store.VendorStoreNumber = cloud.VendorStoreNumber.Trim();
                        changed = true;
                    }

                    if (string.IsNullOrWhiteSpace(store.RSCCode) && !string.IsNullOrWhiteSpace(cloud.RSCCode))
                    {
                        store.RSCCode = cloud.RSCCode.Trim();
                        changed = true;
                    }

                    if (store.ZoneNumberOverride == null && cloud.ZoneOverride is > 0)
                    {
                        store.ZoneNumberOverride = cloud.ZoneOverride;
                        changed = true;
                    }
                }

                if (string.IsNullOrWhiteSpace(store.RSCCode)
                    && !string.IsNullOrWhiteSpace(store.VendorStoreNumber)
                    && _cloudRscByVendorStoreNumber.TryGetValue(store.VendorStoreNumber.Trim(), out var rsc))
                {
                    store.RSCCode = rsc;
                    changed = true;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ApplyCloudStoreSettingsAsync failed for org {OrgId}", orgId);
        }

        return changed;
    }

    /// <summary>
    /// Where RSC codes are in use, gives every active store without one the RSC most of the other
    /// stores use. Returns true when any store was changed.
    /// </summary>
    private bool ApplyMajorityRscDefault(List<StoreManagerInfoViewModel> stores)
    {
        if (!RSCCodeVisible)
            return false;

        var active = stores.Where(s => !s.Deleted && !s.Excluded).ToList();
        var majority = StoreManagerRscHelper.ComputeMajorityRsc(active.Select(s => s.RSCCode));
        if (majority == null)
            return false;

        bool changed = false;
        foreach (var store in active.Where(s => string.IsNullOrWhiteSpace(s.RSCCode)))
        {
            store.RSCCode = majority;
            changed = true;
        }

        if (changed)
            _logger.LogInformation("ApplyMajorityRscDefault: stores without an RSC were given the majority RSC {Rsc}", majority);
        return changed;
    }

    /// <summary>
    /// Writes the store rows to the GlobalFileConfig mappings the imports read: STOREMATCHUP
    /// (vendor store # to POS ordinal or number), STORERSC (vendor store # to RSC) and the
    /// ZONE_OVERRIDE of each vendor store. Without <paramref name="overwriteExisting"/> only
    /// missing mappings are written.
    /// </summary>
    private async Task ProjectStoreMappingsToGlobalFileConfigAsync(bool overwriteExisting)
    {
        if (Stores == null)
            return;

        try
        {
            var ctx = new StoreManagerSaveContext { overwriteExisting = overwriteExisting };

            var matchups = await _globalFileConfigService.GetKeyValueListAsync<string>("SETTINGS", "STOREMATCHUP");
            var rscs = await _globalFileConfigService.GetKeyValueListAsync<string>("SETTINGS", "STORERSC");
            var zones = await _globalFileConfigService.GetKeyValueListAsync<string>("ZONES", "ZONE_OVERRIDE");
            var existingMatchups = matchups.ToDictionary(p => p.Key, p => p.Value ?? string.Empty);
            var existingRscs = rscs.ToDictionary(p => p.Key, p => p.Value ?? string.Empty);
            var existingZones = zones.ToDictionary(p => p.Key, p => p.Value ?? string.Empty);

            foreach (var store in Stores.Where(s => !s.Deleted))
            {
                var vendor = store.VendorStoreNumber?.Trim();
                if (string.IsNullOrEmpty(vendor) || vendor == PosStoreCharHelper.Unmapped)
                    continue;

                var info = store.StoreManagerInfo;
                string? pos = IsEpicorCharBased
                    ? info.PosStoreCharOrdinal?.ToString()
                    : info.PosStoreNumber?.Trim();

                if (ShouldWriteMapping(existingMatchups, vendor, pos, ref ctx))
                {
                    await _globalFileConfigService.SetValueAsync("SETTINGS", "STOREMATCHUP", vendor, pos!);
                    existingMatchups[vendor] = pos!;
                    ctx.written++;
                }

                var rsc = store.RSCCode?.Trim();
                if (ShouldWriteMapping(existingRscs, vendor, rsc, ref ctx))
                {
                    await _globalFileConfigService.SetValueAsync("SETTINGS", "STORERSC", vendor, rsc!);
                    existingRscs[vendor] = rsc!;
                    ctx.written++;
                }

                var zoneKey = vendor + "_1";
                var zone = info.ZoneNumberOverride is > 0 ? info.ZoneNumberOverride.Value.ToString() : null;
                if (ShouldWriteMapping(existingZones, zoneKey, zone, ref ctx))
                {
                    await _globalFileConfigService.SetValueAsync("ZONES", "ZONE_OVERRIDE", zoneKey, zone!);
                    existingZones[zoneKey] = zone!;
                    ctx.written++;
                }
            }

            if (ctx.written > 0)
                _logger.LogInformation("ProjectStoreMappingsToGlobalFileConfig: wrote {Count} mapping(s) (overwrite={Overwrite})", ctx.written, overwriteExisting);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ProjectStoreMappingsToGlobalFileConfig failed");
        }
    }

    /// <summary>
    /// A store's vendor store number was changed in the grid: refreshes the conflict notice,
    /// fills the store's blank RSC from the cloud map, looks up its Sybefen zone and marks the
    /// view dirty.
    /// </summary>
    private async void OnVendorStoreNumberChanged(object? sender, VendorStoreNumberChange change)
    {
        try
        {
            UpdateVendorConflictNotice();
            IsDirty = true;
            RaisePropertiesChanged(nameof(HasMissingRequiredInformation), nameof(ActiveStoresSummary));

            if (sender is not StoreManagerInfoViewModel store || string.IsNullOrWhiteSpace(change?.NewValue))
                return;

            if (string.IsNullOrWhiteSpace(store.RSCCode)
                && _cloudRscByVendorStoreNumber.TryGetValue(change.NewValue.Trim(), out var rsc))
            {
                store.RSCCode = rsc;
            }

            if (ZoneColumnVisible)
            {
                var zone = await LookupSybefenZoneAsync(change.NewValue, false);
                if (zone.HasValue)
                    store.SetZoneNumberAssigned(zone.Value);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "OnVendorStoreNumberChanged failed for {Old} -> {New}", change?.OldValue, change?.NewValue);
        }
    }

    /// <summary>
    /// An edit of a value that is saved to the cloud marks the view dirty and refreshes the
    /// summaries that depend on it.
    /// </summary>
    private void OnStorePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(StoreManagerInfoViewModel.VendorStoreNumber):
            case nameof(StoreManagerInfoViewModel.RSCCode):
            case nameof(StoreManagerInfoViewModel.ZoneNumberOverride):
            case nameof(StoreManagerInfoViewModel.Excluded):
                IsDirty = true;
                UpdateVendorConflictNotice();
                RaisePropertiesChanged(nameof(HasMissingRequiredInformation), nameof(HasNotFoundStores), nameof(ActiveStoresSummary));
                break;
            case nameof(StoreManagerInfoViewModel.Deleted):
                UpdateVendorConflictNotice();
                RaisePropertiesChanged(nameof(HasMissingRequiredInformation), nameof(HasNotFoundStores), nameof(ActiveStoresSummary));
                break;
        }
    }
}
