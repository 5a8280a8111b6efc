/*
 * Runs maintenance tasks on the store database through the injected DatabaseService: removing a
 * stale setting, pruning MMVendorData and orphaned strategy references, dropping other POS
 * systems' tables, syncing zone and STOREMATCHUP config rows, seeding one store's POS mappings,
 * and deploying SQL functions. Each public method can be called on its own. Their shared state is
 * the ApplicationSettingsService, whose RSC, store number, POS system and keyed flags decide which
 * branches run, plus the SETTINGS rows in GlobalFileConfig that several methods read and write.
 * The store-specific table rename and the store-mapping run are guarded by boolean settings that
 * are saved only after the work gets through, so an interrupted run repeats on the next call.
 * CleanMMVendorData, ConfirmSkuAndGroupStrategyExist and UpdateSqlFunctionsAsync rethrow from
 * their outer catch, while the other methods only log.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.Services;

/// <summary>
/// Runs database update and cleanup tasks.
/// </summary>
public partial class DatabaseUpdateService : IDatabaseUpdateService
{
    private readonly ILogger<DatabaseUpdateService> logger;
    private readonly IGlobalFileConfigService globalFileConfigService;
    /// <summary>
    /// All SQL, inserts and updates go through this service. Its UseStoreManagerInfo flag also
    /// decides whether SyncStandardZonesAsync may insert missing matchups.
    /// </summary>
    private readonly DatabaseService databaseService;
    private readonly IZonePricingService zonePricingService;
    /// <summary>
    /// Its RSC, StoreNumber, PointOfSaleSystem and keyed flag values select branches in most
    /// methods below. DropTablesFromOtherPOSs and the RSCCode setter also write to it.
    /// </summary>
    private readonly ApplicationSettingsService applicationSettingsService;

    public DatabaseUpdateService(ILogger<DatabaseUpdateService> logger, IGlobalFileConfigService globalFileConfigService, DatabaseService databaseService, IZonePricingService zonePricingService, ApplicationSettingsService applicationSettingsService)
    {
        // Every dependency is required. A null argument fails construction with
        // ArgumentNullException naming that parameter.
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.globalFileConfigService = globalFileConfigService ?? throw new ArgumentNullException(nameof(globalFileConfigService));
        this.databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        this.zonePricingService = zonePricingService ?? throw new ArgumentNullException(nameof(zonePricingService));
        this.applicationSettingsService = applicationSettingsService ?? throw new ArgumentNullException(nameof(applicationSettingsService));
    }

    /// <summary>
    /// Removes obsolete application settings.
    /// </summary>
    public async Task RemoveObsoleteSettingsAsync()
    {
        // Once today is past the hard-coded cutoff, the cleanup is skipped entirely, so the DELETE
        // runs only within a limited window.
        if (DateTime.Today > new DateTime(2026, 6, 19))
        {
            return;
        }

        // Migration cleanup: remove the obsolete HasMultipleRSCs setting
        try
        {
            // Deleting a row that is already gone affects zero rows, so repeated calls within the
            // window are harmless.
            await databaseService.ExecuteAsync("DELETE FROM ApplicationSettings WHERE [Setting] = 'HasMultipleRSCs'");
        }
        catch (Exception obsoleteDeleteEx)
        {
            // The failure is downgraded to a warning and not rethrown, so the caller never sees an
            // exception from this cleanup.
            logger.LogWarning(obsoleteDeleteEx, "Failed to remove obsolete HasMultipleRSCs application setting");
        }
    }

    /// <summary>
    /// Cleans up duplicate data from MMVendorData based on RSC configuration
    /// </summary>
    public async Task CleanMMVendorData()
    {
        try
        {
            // The values of the STORERSC pairs are the RSC codes. The number of distinct values
            // chooses between multi-RSC and single-RSC cleanup, and a null result counts as zero.
            var globalFileConfigKeys = await globalFileConfigService.GetKeyValuePairListAsync("SETTINGS", "STORERSC");
            var distinctRscCodesFromGlobalFileConfig = globalFileConfigKeys?
                .Select(x => x.Value)
                .Distinct()
                .Count() ?? 0;

            // Example: values A, A, B give two distinct codes and take this branch. Values A, A,
            // or an empty or null list, give at most one and fall to the single RSC from
            // application settings.
            if (distinctRscCodesFromGlobalFileConfig > 1 && (globalFileConfigKeys?.Count ?? 0) > 0)
            {
                // Multi-RSC mode: delete rows where RSC is not one of the known RSC codes
                var allRSCCodes = globalFileConfigKeys
                    .Select(x => x.Value)
                    .Distinct()
                    .Select<object, object?>(x => x)
                    .ToList();

                if (allRSCCodes.Count == 0)
                {
                    logger.LogWarning("No RSCs found in STORERSC global values during MMVendorData cleanup");
                    return;
                }

                // Build WHERE clause: RSC <> @Rsc0 AND RSC <> @Rsc1 ...
                var whereClauseBuilder = new StringBuilder();
                var rscParameters = new Dictionary<string, object>();
                foreach (var rscCode in allRSCCodes)
                {
                    // Null codes are skipped without using up a parameter index, so the names stay
                    // contiguous: codes A, null, B produce @Rsc0 and @Rsc1.
                    if (rscCode != null)
                    {
                        if (whereClauseBuilder.Length > 0)
                            whereClauseBuilder.Append(" AND ");
                        // Parameter names are taken from the dictionary count. The codes travel as
                        // query parameters and are not spliced into the SQL text.
                        var parameterName = $"Rsc{rscParameters.Count}";
                        whereClauseBuilder.Append($"RSC <> @{parameterName}");
                        rscParameters[parameterName] = rscCode;
                    }
                }

                if (whereClauseBuilder.Length > 0)
                {
                    // For codes A and B this executes DELETE FROM MMVendorData WHERE RSC <> @Rsc0
                    // AND RSC <> @Rsc1, which removes rows matching none of the known codes. Rows
                    // with a NULL RSC evaluate as unknown under SQL and are kept.
                    var deleteQuery = $"DELETE FROM MMVendorData WHERE {whereClauseBuilder}";
                    var rowsAffected = await databaseService.ExecuteAsync(deleteQuery, rscParameters);
                    logger.LogInformation("Cleaned {RowsAffected} rows from MMVendorData (multiple RSCs)", rowsAffected);
                }
            }
            else
            {
                // Single-RSC mode: delete rows not matching the current RSC
                var rscCode = applicationSettingsService.RSC;
                // A blank or whitespace RSC skips the delete. Without this check, an empty
                // parameter would match no row and every row with a non-null RSC would be removed.
                if (!string.IsNullOrWhiteSpace(rscCode))
                {
                    // As in multi-RSC mode, rows with a NULL RSC survive, because RSC <> @RSC is
                    // unknown for them.
                    var deleteQuery = "DELETE FROM MMVendorData WHERE RSC <> @RSC";
                    var rowsAffected = await databaseService.ExecuteAsync(deleteQuery, new { RSC = rscCode });
                    logger.LogInformation("Cleaned {RowsAffected} rows from MMVendorData (single RSC: {RSC})", rowsAffected, rscCode);
                }
                else
                {
                    logger.LogWarning("No RSC code configured for this store, skipping MMVendorData cleanup");
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error cleaning MMVendorData");
            // The error is rethrown after logging, so the caller sees the failure.
            throw;
        }
    }

    /// <summary>
    /// Confirms SKU and Group strategies exist
    /// </summary>
    public async Task ConfirmSkuAndGroupStrategyExist()
    {
        try
        {
            // Find orphaned strategies in SkuExceptions and CustomGroups tables
            const string orphanedStrategiesQuery = @"
                SELECT DISTINCT SkuExceptions.StrategyName
                FROM SkuExceptions
                LEFT OUTER JOIN (
                    SELECT DISTINCT Name FROM GlobalFileConfig WHERE Section = 'STRATEGIES'
                ) AS strategies ON SkuExceptions.StrategyName = strategies.Name
                WHERE strategies.Name IS NULL
                UNION
                SELECT DISTINCT CustomGroups.StrategyName
                FROM CustomGroups
                LEFT OUTER JOIN (
                    SELECT DISTINCT Name FROM GlobalFileConfig WHERE Section = 'STRATEGIES'
                ) AS strategies ON CustomGroups.StrategyName = strategies.Name
                WHERE strategies.Name IS NULL";

            // UNION removes duplicates across both tables, so a name orphaned in both
            // SkuExceptions and CustomGroups comes back once and is cleaned once. A NULL
            // StrategyName never matches the join, so it also comes back as a row.
            var orphanedStrategies = await databaseService.QueryAsync<string>(orphanedStrategiesQuery);

            if (orphanedStrategies == null)
            {
                logger.LogError("Query for orphaned strategies returned null");
                return;
            }

            if (orphanedStrategies.Count > 0)
            {
                foreach (var strategyName in orphanedStrategies)
                {
                    // Blank names, including the NULL row noted above, are skipped. A delete with
                    // = @StrategyName on NULL would match nothing anyway.
                    if (!string.IsNullOrWhiteSpace(strategyName))
                    {
                        // Each name has its own try, so a failure is logged and the loop moves on
                        // to the next name. The two deletes are separate statements, so a failure
                        // after the first leaves SkuExceptions cleaned but CustomGroups untouched.
                        try
                        {
                            // Delete orphaned references from SkuExceptions and CustomGroups
                            var skuExceptionsDeleted = await databaseService.ExecuteAsync(
                                "DELETE FROM [SkuExceptions] WHERE [StrategyName] = @StrategyName",
                                new { StrategyName = strategyName });
                            var customGroupsDeleted = await databaseService.ExecuteAsync(
                                "DELETE FROM [CustomGroups] WHERE [StrategyName] = @StrategyName",
                                new { StrategyName = strategyName });
                            logger.LogInformation(
                                "Cleaned up orphaned strategy data for '{StrategyName}': {SkuCount} SkuExceptions, {GroupCount} CustomGroups deleted",
                                strategyName, skuExceptionsDeleted, customGroupsDeleted);
                        }
                        catch (Exception stratEx)
                        {
                            logger.LogError(stratEx, "Error cleaning up orphaned strategy data for: {StrategyName}", strategyName);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error confirming SKU and Group strategies");
            // Only failures outside the per-name loop, such as the orphan query itself, reach this
            // point and are rethrown.
            throw;
        }
    }

    /// <summary>
    /// Gets or sets the RSC code for the current store.
    /// </summary>
    public string? RSCCode
    {
        // Reads straight through to the settings service; nothing is cached here.
        get => applicationSettingsService.RSC;
        set
        {
            try
            {
                // A null assignment is written as an empty string.
                var safeValue = value ?? string.Empty;
                // The value is written and logged only when it changes under ordinal,
                // case-sensitive comparison, so setting "abc" over "ABC" counts as a change.
                if (!string.Equals(applicationSettingsService.RSC, safeValue, StringComparison.Ordinal))
                {
                    applicationSettingsService.RSC = safeValue;
                    logger.LogInformation("Updated RSCCode: {RSCCode}", safeValue);
                }
            }
            catch (Exception ex)
            {
                // The setter never throws. A failing write is only logged.
                logger.LogError(ex, "Error setting RSCCode to {RSCCode}", value);
            }
        }
    }

    /// <summary>
    /// Gets the current store number.
    /// </summary>
    public string? StoreNumber => applicationSettingsService.StoreNumber;

    /// <summary>
    /// Drops tables created by other Point of Sale systems.
    /// Only drops tables from POS systems other than the current POS type to avoid dropping the actual main tables.
    /// </summary>
    public async Task DropTablesFromOtherPOSs()
    {
        try
        {
            // NOTE: Paladin migration toggle must run before POS switch logic.
            if (StoreNumber?.Equals("4003", StringComparison.OrdinalIgnoreCase) == true)
            {
                // The flag defaults to false when absent. Once it is saved, the rename block does
                // not run again for this store.
                var hasPaladinTableRenameRan = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.HasPaladinTableRenameRan_B07A8C13_2F41_4C9E_A6D7_9E42F18C55B1, false);

                if (hasPaladinTableRenameRan == false)
                {
                    try
                    {
                        // Force POS to None while Paladin tables are renamed for this store.
                        applicationSettingsService.PointOfSaleSystem = PointOfSale.SystemType("None");

                        // Get all tables starting with "Paladin"
                        const string paladinTablesQuery = "SELECT name FROM sys.tables WHERE type = N'U' AND Name Like 'Paladin%'";
                        // Returns every user table whose name starts with the prefix in the LIKE
                        // pattern.
                        var paladinTables = await databaseService.QueryAsync<string>(paladinTablesQuery);

                        if (paladinTables != null)
                        {
                            foreach (var tableName in paladinTables)
                            {
                                if (!string.IsNullOrWhiteSpace(tableName))
                                {
                                    try
                                    {
                                        // Rename Paladin tables to None.
                                        var renameTableSql = "EXEC sp_rename @OldName, @NewName;";
                                        // sp_rename receives both names as parameters. Replace
                                        // changes every occurrence of the prefix text in the name,
                                        // not just the leading one.
                                        await databaseService.ExecuteAsync(renameTableSql, new { OldName = tableName, NewName = tableName.Replace("Paladin", "None") });
                                        logger.LogInformation("Renamed table {OldName} for store 4003", tableName);
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed rename is logged and the loop continues. The
                                        // completion flag below is still written, so that table is
                                        // not retried on later calls.
                                        logger.LogError(ex, "Error renaming table {TableName}", tableName);
                                    }
                                }
                            }
                        }

                        // Both tables are emptied after the renames and before the flag is saved.
                        // If either statement throws, the outer catch skips the flag, and the
                        // whole block runs again on the next call.
                        await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"));
                        await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("Store"));

                        // The flag is saved last, so only a run that got past the truncates is
                        // marked as done.
                        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.HasPaladinTableRenameRan_B07A8C13_2F41_4C9E_A6D7_9E42F18C55B1, "True");

                        if (applicationSettingsService.PointOfSaleSystem != null)
                        {
                            // When a POS system is present, it is set to None again with a new
                            // PointOfSaleSystem instance. The logic below then treats None as the
                            // current type.
                            applicationSettingsService.PointOfSaleSystem = new PointOfSaleSystem(PointOfSaleSystemTypeEnum.None);
                        }

                        logger.LogInformation("Completed Paladin table rename for store 4003");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error during Paladin table rename for store 4003");
                    }
                }
            }
            // From here on the logic applies to every store. Without a POS system there is no
            // current type to exclude, so nothing is dropped.
            if (applicationSettingsService?.PointOfSaleSystem == null)
            {
                logger.LogWarning("PointOfSaleSystem is null, cannot drop tables from other POS systems");
                return;
            }
            
            // Get the current POS type name to exclude its tables
            string currentPOSType = applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemTypeName + "%mainTable";
            // Get all POS type names other than the current one
            var otherPOSTypes = PointOfSale.SystemList.Select(x => x.PointOfSaleSystemTypeName);
            // Every known POS type name except the current one. These names serve as prefixes for
            // the tables to drop.
            var posTypeNames = otherPOSTypes
                .Where(x => x != applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemTypeName)
                .ToList();

            // Build query to find main tables from other POS systems
            // Get all tables that might be POS main tables
            const string mainTablesQuery = "SELECT name FROM sys.tables WHERE type = N'U' AND Name Like '%mainTable' AND Name NOT LIKE @CurrentPOSType";

            // Example: current type X gives the pattern X%mainTable, so the SQL excludes
            // XmainTable and XOrdersmainTable while returning YmainTable and ZItemsmainTable.
            var mainTables = await databaseService.QueryAsync<string>(mainTablesQuery, new { CurrentPOSType = currentPOSType });

            if (mainTables == null)
            {
                logger.LogWarning("Query for main tables returned null");
                return;
            }

            // Filter to tables that start with other POS type names
            var deleteTables = new List<string>();
            // A second filter runs in memory: a returned table is kept only if it starts with
            // another known POS type name, ignoring case, so a mainTable that belongs to no known
            // type is never dropped. In the example above, with other types Y and Z, both returned
            // tables are selected.
            foreach (var posTypeName in posTypeNames)
            {
                if (!string.IsNullOrWhiteSpace(posTypeName))
                {
                    var otherPOSTables = mainTables.Where(x => x.StartsWith(posTypeName, StringComparison.OrdinalIgnoreCase) || x.Equals(posTypeName, StringComparison.OrdinalIgnoreCase))
                                                  .ToList();
                    if (otherPOSTables.Count > 0)
                    {
                        deleteTables.AddRange(otherPOSTables);
                    }
                }
            }

            // Drop tables from other POS systems
            foreach (var tableName in deleteTables)
            {
                if (!string.IsNullOrWhiteSpace(tableName))
                {
                    try
                    {
                        // Nonclustered indexes are dropped before the table itself. Each table has
                        // its own try, so a failure leaves that table in place, is logged, and the
                        // next table is still processed.
                        var dropIndexesSQl = MeltaNex.DropAllNonClusteredIndexes(tableName);
                        await databaseService.ExecuteAsync(dropIndexesSQl);

                        var dropTableSql = MeltaNex.DropTableIfExistsSQL(tableName);
                        await databaseService.ExecuteAsync(dropTableSql);

                        logger.LogInformation("Dropped table from other POS: {TableName}", tableName);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error dropping table {TableName}", tableName);
                    }
                }
            }

            // The count covers the tables selected, including any whose drop failed.
            logger.LogInformation("Completed dropping {Count} tables from other POS systems", deleteTables.Count);
        }
        catch (Exception ex)
        {
            // Errors are logged and never rethrown from this method.
            logger.LogError(ex, "Error in DropTablesFromOtherPOSs");
        }
    }

    /// <summary>
    /// Synchronizes SYBEFEN zones and updates zone record.
    /// </summary>
    public async Task<List<string>> SyncSybefenGetZones(
        Action ShowSplashScreen,
        Action<object> SetSplashScreenState,
        Action<SetSplashScreenProgressEventArgs> SetSplashScreenProgress,
        IApiClientService apiClientService)
    {
        // A missing delegate returns only the default zone, without showing the splash screen.
        if (ShowSplashScreen == null || SetSplashScreenState == null || SetSplashScreenProgress == null)
        {
            logger.LogError("Required Action delegates are null in SyncSybefenGetZones");
            return ["99999"];
        }

        // A missing API client likewise returns only the default zone, before any splash screen is
        // shown.
        if (apiClientService == null)
        {
            logger.LogError("apiClientService is null in SyncSybefenGetZones");
            return ["99999"];
        }

        // The splash screen is shown and labelled before any data is fetched. The progress and
        // state delegates are then passed on to the standard sync.
        ShowSplashScreen();
        SetSplashScreenState("Get Zones to Update");
        // Starts as just the default zone. Every early return below hands back this list unless
        // the compile step has already replaced it.
        var returnZones = new List<string> { "99999" };

        try
        {
            // Zone rows and existing STOREMATCHUP rows are loaded once. The sync helpers add new
            // matchups to this list in place as they insert them.
            var zonesList = await zonePricingService.GetSybefen_StoreDepartmentZonesAsync();
            var storeMatchUps = await zonePricingService.GetStoreMatchUpsAsync();

            if (zonesList == null || storeMatchUps == null)
            {
                logger.LogError("Zone pricing service returned null data");
                return returnZones;
            }

            // The POS type picks the sync path. The type checked second returns only the default
            // zone and skips the compile step.
            if (applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SyreLin)
            {
                await SyncSyreLinZonesAsync(zonesList, storeMatchUps);
            }
            else if (applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9)
            {
                logger.LogInformation("Mi9 POS system - no zone sync required");
                return returnZones;
            }
            else
            {
                await SyncStandardZonesAsync(zonesList, storeMatchUps, apiClientService, SetSplashScreenProgress, SetSplashScreenState);
            }

            // Compile zone list
            returnZones = zonesList
                .Where(x => !string.IsNullOrEmpty(x.Zone) && string.IsNullOrEmpty(x.Override))
                .Select(x => x.Zone)
                .Distinct()
                .ToList();

            var zonesListToEnumerate = new List<string>();
            zonesListToEnumerate.AddRange(zonesList
                .Where(x => !string.IsNullOrEmpty(x.Override))
                .Select(x => x.Override)
                .Distinct());
            // A value can appear both as a plain zone and as an override. The Distinct at the
            // return removes such repeats.
            returnZones.AddRange(zonesListToEnumerate);

            // Add default zone
            if (!returnZones.Contains("99999"))
            {
                returnZones.Add("99999");
            }

            logger.LogInformation("Zone sync completed. Total zones: {ZoneCount}", returnZones.Count);
            return returnZones.Distinct().ToList();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in SyncSybefenGetZones");
            // On any exception the list built so far is returned instead of throwing. That list is
            // the default zone alone unless the failure came after the compile step replaced it.
            return returnZones;
        }
    }

    /// <summary>
    /// Syncs zones specifically for SyreLin POS system.
    /// </summary>
    private async Task SyncSyreLinZonesAsync(List<Sybefen_StoreDeptZone> zonesList, List<GlobalFileConfig> storeMatchUps)
    {
        try
        {
            // The query also groups by SybefenZoneNumber, so a store pair appearing with several zones
            // yields several identical mapping rows. After the first one, the in-memory list
            // already holds its matchup.
            var posStoreVendorStoreMaps = await databaseService.QueryAsync<POSStoreVendorStoreMapping>(@$"SELECT Store as POSStoreNumber, SybefenStoreNumber as VendorStoreNumber FROM [dbo].[Syrelin] GROUP BY Store, SybefenStoreNumber, SybefenZoneNumber");

            // A null mapping result ends the sync without changing any matchups.
            if (posStoreVendorStoreMaps == null)
            {
                logger.LogWarning("SyreLin store mapping query returned null");
                return;
            }

            foreach (var posStoreVendorStoreMap in posStoreVendorStoreMaps)
            {
                if (posStoreVendorStoreMap != null)
                {
                    // Matchups are keyed by the vendor store number, using ordinal, case-sensitive
                    // equality.
                    var storeMatchUp = storeMatchUps.FirstOrDefault(x => x.Key?.Equals(posStoreVendorStoreMap.VendorStoreNumber, StringComparison.Ordinal) == true);

                    // When no matchup exists, one is inserted mapping the vendor store to the POS
                    // store. It is also added to the in-memory list, so later duplicate mapping
                    // rows find it instead of inserting again.
                    if (storeMatchUp == null)
                    {
                        storeMatchUp = new GlobalFileConfig
                        {
                            Section = "SETTINGS",
                            Name = "STOREMATCHUP",
                            Key = posStoreVendorStoreMap.VendorStoreNumber,
                            Value = posStoreVendorStoreMap.POSStoreNumber
                        };
                        logger.LogInformation("Added SyreLin store matchup: {StoreMatchUp}", JsonConvert.SerializeObject(storeMatchUp));
                        await databaseService.InsertAsync(storeMatchUp);
                        storeMatchUps.Add(storeMatchUp);
                    }
                    else if (string.IsNullOrEmpty(storeMatchUp.Value))
                    {
                        // An existing matchup is filled in only when its Value is empty. A
                        // non-empty Value is left as it is, even if it differs from the POS store
                        // number here.
                        storeMatchUp.Value = posStoreVendorStoreMap.POSStoreNumber;
                        await databaseService.UpdateAsync(storeMatchUp);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failure stops the remaining mappings. It is logged and not rethrown, so
            // SyncSybefenGetZones still compiles its zone list.
            logger.LogError(ex, "Error syncing SyreLin zones");
        }
    }

    /// <summary>
    /// Syncs zones for standard POS systems (not SyreLin or Mi9).
    /// </summary>
    private async Task SyncStandardZonesAsync(
        List<Sybefen_StoreDeptZone> zonesList,
        List<GlobalFileConfig> storeMatchUps,
        IApiClientService apiClientService,
        Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress,
        Action<object> setSplashScreenState)
    {
        try
        {
            var storeNumber = applicationSettingsService.GetValue(ApplicationSettingKey.StoreNumber, applicationSettingsService.StoreNumber);
            // The organization's store list comes from the API, queried with the current store
            // number and the primary vendor ID.
            var apiStores = await apiClientService.GetOrganizationStoresAsync(applicationSettingsService.StoreNumber, applicationSettingsService.PrimaryVendorId, false);

            if (apiStores == null)
            {
                logger.LogWarning("GetOrganizationStoresAsync returned null");
                return;
            }

            // Find zones assigned to other stores
            foreach (var apiStore in apiStores)
            {
                if (apiStore != null && !string.IsNullOrWhiteSpace(apiStore.StoreNumber))
                {
                    var zonesFromDb = zonesList
                        .Where(x => x.SybefenStoreNumber == apiStore.StoreNumber)
                        .Select(x => x.MMStoreNumber)
                        .Distinct()
                        .ToList();

                    foreach (string zone in zonesFromDb)
                    {
                        if (!string.IsNullOrWhiteSpace(zone))
                        {
                            var zonesToRemove = zonesList
                                .Where(x => x.MMStoreNumber == zone && x.SybefenStoreNumber != apiStore.StoreNumber)
                                .ToList();
                        }
                    }
                }
            }

            // Sync store matchups
            foreach (var apiStore in apiStores)
            {
                // Matchups here are keyed by the API store number, and this loop never changes
                // existing ones.
                if (apiStore != null && !string.IsNullOrWhiteSpace(apiStore.StoreNumber))
                {
                    var storeMatchUp = storeMatchUps.FirstOrDefault(x => x.Key?.Equals(apiStore.StoreNumber, StringComparison.Ordinal) == true);

                    // A missing matchup is inserted only when the database service is not using
                    // store manager info; otherwise it stays missing.
                    if (storeMatchUp == null && !databaseService.UseStoreManagerInfo)
                    {
                        storeMatchUp = new GlobalFileConfig
                        {
                            Section = "SETTINGS",
                            Name = "STOREMATCHUP",
                            Key = apiStore.StoreNumber,
                            Value = string.IsNullOrEmpty(apiStore.POSStoreNumber) ? "99999" : apiStore.POSStoreNumber,
                        };
                        // The Value falls back to 99999 when the API gives no POS store number.
                        // The new row joins the in-memory list shared with the caller.
                        await databaseService.InsertAsync(storeMatchUp);
                        storeMatchUps.Add(storeMatchUp);
                    }
                }
            }

            // Seeding runs for every POS type except PassiveCaptureOnly, using the API list with
            // null entries removed. It runs whether or not any matchups were inserted.
            if (applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.PassiveCaptureOnly)
            {
                var storeManagerStores = apiStores
                    .Where(s => s != null)
                    .Select(s => s!)
                    .ToList();
                await StoreManagerInfoWriter.SeedFromOrgStoresAsync(databaseService, storeManagerStores);
            }
        }
        catch (Exception ex)
        {
            // Logged and not rethrown, so the caller continues to the zone compile step.
            logger.LogError(ex, "Error in SyncStandardZonesAsync");
        }
    }

    /// <summary>
    /// Updates Pridania POS store mappings if conditions are met.
    /// </summary>
    public async Task UpdatePridaniasPOSStoresAsync()
    {
        // The Pridania mapping runs only when the store number is "11116" or is null, and the
        // primary vendor is Pridania. A null store number makes the first test null rather than
        // false, so it does not cause an early return.
        if (applicationSettingsService.StoreNumber?.Equals("11116", StringComparison.OrdinalIgnoreCase) == false
            || applicationSettingsService?.PrimaryVendorType != VendorTypeEnum.Pridania)
        {
            return;
        }

        try
        {
            // One-time guard that defaults to false. It is saved only after every mapping below
            // has been processed without an exception.
            var hasUpdatedPridaniaPOS = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.HasUpdatedPridaniaPOS_7A288025_1176_42E1_8E79_3825EEB496F2, false);

            if (!hasUpdatedPridaniaPOS)
            {
                logger.LogInformation("Starting Pridania POS store updates");

                // Each entry is passed to the single-store update, with the key as storeNumber and
                // the value as posStoreNumber.
                var storeMappings = new Dictionary<string, string>
                {
                    { "5144", "1" }, { "7504", "2" }, { "3164", "3" }, { "6910", "4" }, { "11116", "6" },
                    { "12168", "7" }, { "11428", "8" }, { "11730", "9" }, { "14070", "A" }, { "14252", "B" },
                    { "14664", "E" }, { "14822", "F" }, { "14874", "G" }, { "15110", "I" }, { "15238", "J" },
                    { "15280", "K" }, { "15348", "L" }, { "15444", "M" }, { "15863", "O" }, { "15784", "P" },
                    { "15998", "Q" }, { "16038", "R" }, { "16147", "S" }, { "16324", "T" }, { "16354", "U" },
                    { "16476", "V" }, { "16660", "W" }, { "16661", "X" }, { "16663", "Y" }, { "16791", "a" },
                    { "17338", "b" }, { "13168", "z" }
                };

                foreach (var mapping in storeMappings)
                {
                    // The callee rethrows, so one failing store ends the loop and the flag is not
                    // saved. The next call then redoes every entry, which is harmless because an
                    // update does nothing when the row already matches.
                    await UpdatePridaniaPOSStoreAsync(mapping.Key, mapping.Value);
                }

                await applicationSettingsService.SetValueAsync(ApplicationSettingKey.HasUpdatedPridaniaPOS_7A288025_1176_42E1_8E79_3825EEB496F2, "true");

                logger.LogInformation("Completed Pridania POS store updates");
            }
        }
        catch (Exception ex)
        {
            // Logged only, so callers never see a failure from this method.
            logger.LogError(ex, "Error updating Pridania POS stores");
        }
    }

    /// <summary>
    /// Updates a single Pridania POS store mapping.
    /// </summary>
    private async Task UpdatePridaniaPOSStoreAsync(string storeNumber, string posStoreNumber)
    {
        // Blank arguments are logged and skipped without touching the database.
        if (string.IsNullOrWhiteSpace(storeNumber) || string.IsNullOrWhiteSpace(posStoreNumber))
        {
            logger.LogWarning("Invalid parameters passed to UpdatePridaniaPOSStoreAsync: StoreNumber={StoreNumber}, POSStoreNumber={POSStoreNumber}", storeNumber, posStoreNumber);
            return;
        }

        try
        {
            // Looks up the STOREMATCHUP rows under SETTINGS for this store number. The row count
            // decides whether to insert, update or leave the data alone.
            var storeMatchUp = await globalFileConfigService.GetGlobalFileConfigListAsync("SETTINGS", "STOREMATCHUP", storeNumber);

            if (storeMatchUp == null)
            {
                logger.LogError("GetGlobalFileConfigListAsync returned null for store {StoreNumber}", storeNumber);
                return;
            }

            if (storeMatchUp.Count == 0)
            {
                var newGlobalFileConfig = new GlobalFileConfig
                {
                    Section = "SETTINGS",
                    Name = "STOREMATCHUP",
                    Key = storeNumber,
                    Value = posStoreNumber,
                };

                // With no existing row, a new matchup is inserted.
                await databaseService.InsertAsync(newGlobalFileConfig);
                logger.LogInformation("Created new store matchup: {StoreNumber} -> {POSStoreNumber}", storeNumber, posStoreNumber);
            }
            else if (storeMatchUp.Count == 1)
            {
                var existingConfig = storeMatchUp.First();
                // A single row is written only when its value differs under ordinal comparison, so
                // reruns perform no writes.
                if (existingConfig.Value != posStoreNumber)
                {
                    existingConfig.Value = posStoreNumber;
                    await databaseService.UpdateAsync(existingConfig);
                    logger.LogInformation("Updated store matchup: {StoreNumber} -> {POSStoreNumber}", storeNumber, posStoreNumber);
                }
            }
            else
            {
                // More than one row is ambiguous, so none of them are changed and only a warning
                // is logged.
                logger.LogWarning("Multiple store matchup records found for store {StoreNumber}. Count: {Count}", storeNumber, storeMatchUp.Count);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating Pridania POS store mapping for {StoreNumber} -> {POSStoreNumber}", storeNumber, posStoreNumber);
            // Rethrown so that UpdatePridaniasPOSStoresAsync stops before saving its completion
            // flag.
            throw;
        }
    }

    /// <summary>
    /// Updates SQL functions in the database.
    /// </summary>
    public async Task UpdateSqlFunctionsAsync()
    {
        try
        {
            // Get all existing functions from the database
            var existingSqlFunctionInfos = await databaseService.QueryAsync<SqlFunctionInfo>(@"
SELECT 
    s.name AS SchemaName, 
    o.name AS FunctionName, 
    o.create_date AS CreateDate,
    o.modify_date AS ModifyDate,
    sm.definition AS Definition
FROM sys.objects o
JOIN sys.schemas s ON o.schema_id = s.schema_id
JOIN sys.sql_modules sm ON o.object_id = sm.object_id
WHERE o.type = 'FN' OR o.type = 'TF' OR o.type = 'IF'
ORDER BY o.create_date DESC;");

            // The query returns scalar (FN), table-valued (TF) and inline (IF) functions with
            // their definitions. A null result ends the method without deploying anything.
            if (existingSqlFunctionInfos == null)
            {
                logger.LogError("Query for SQL functions returned null");
                return;
            }

            // Each required function is matched against the existing ones by schema and name,
            // ignoring case. It is recreated when it is missing, too old, or different in text.
            foreach (var @required in SqlFunctions.SqlFunctionDetails)
            {
                if (@required == null || string.IsNullOrWhiteSpace(@required.FunctionName))
                {
                    logger.LogWarning("Skipping null or invalid SQL function detail");
                    continue;
                }

                var existing = existingSqlFunctionInfos.FirstOrDefault(f =>
                    f.SchemaName?.Equals(@required.SchemaName, StringComparison.OrdinalIgnoreCase) == true &&
                    f.FunctionName?.Equals(@required.FunctionName, StringComparison.OrdinalIgnoreCase) == true);

                bool needsUpdate = false;
                if (existing == null)
                {
                    needsUpdate = true;
                    logger.LogInformation("Function {Schema}.{Function} not found — creating.", @required.SchemaName, @required.FunctionName);
                }
                else
                {
                    // The age check applies only when MaxDaysAge is set. Example: MaxDaysAge 30
                    // and a function created 45 days ago give a cutoff 30 days back, and the
                    // earlier create date triggers recreation.
                    if (@required.MaxDaysAge is int maxDays)
                    {
                        var cutoff = DateTime.UtcNow.AddDays(-maxDays);
                        if (existing.CreateDate < cutoff)
                        {
                            needsUpdate = true;
                            logger.LogInformation("Function {Schema}.{Function} is older than {Days} days (Created {CreateDate}) — recreating.", @required.SchemaName, @required.FunctionName, maxDays, existing.CreateDate);
                        }
                    }

                    // The text comparison runs only when the age check has not already decided.
                    if (!needsUpdate)
                    {
                        // Compare definitions after normalization (normalize whitespace, uppercase)
                        if (!NormalizeSqlForCompare(existing.Definition)
                            .Equals(NormalizeSqlForCompare(@required.Script), StringComparison.OrdinalIgnoreCase))
                        {
                            needsUpdate = true;
                            logger.LogInformation("Function {Schema}.{Function} definition mismatch — recreating.", @required.SchemaName, @required.FunctionName);
                        }
                    }
                }

                if (needsUpdate)
                {
                    try
                    {
                        // Drop regardless of type (FN/TF/IF), then create
                        if (existing != null)
                        {
                            // A drop is emitted for all three function kinds, each guarded by
                            // OBJECT_ID with that type. Whichever kind exists is removed, the
                            // other two are no-ops, and the script then runs against a free name.
                            var dropSql = $@"
IF OBJECT_ID('{@required.SchemaName}.{@required.FunctionName}', 'FN') IS NOT NULL
    DROP FUNCTION [{@required.SchemaName}].[{@required.FunctionName}];
IF OBJECT_ID('{@required.SchemaName}.{@required.FunctionName}', 'TF') IS NOT NULL
    DROP FUNCTION [{@required.SchemaName}].[{@required.FunctionName}];
IF OBJECT_ID('{@required.SchemaName}.{@required.FunctionName}', 'IF') IS NOT NULL
    DROP FUNCTION [{@required.SchemaName}].[{@required.FunctionName}];";

                            await databaseService.ExecuteAsync(dropSql);
                        }

                        // For a missing function no drop is issued, and the script runs directly.
                        await databaseService.ExecuteAsync(@required.Script);
                        logger.LogInformation("Function {Schema}.{Function} deployed successfully.", @required.SchemaName, @required.FunctionName);
                    }
                    catch (Exception ex)
                    {
                        // A failed deployment is logged, and the next function is still processed.
                        logger.LogError(ex, "Error deploying function {Schema}.{Function}", @required.SchemaName, @required.FunctionName);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error in UpdateSqlFunctionsAsync");
            // Only failures outside the per-function try, such as the catalog query, are rethrown.
            throw;
        }
    }

    /// <summary>
    /// Source-generated pattern matching any run of whitespace, used to collapse each run to a
    /// single space.
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    /// <summary>
    /// Normalizes SQL text for comparison by replacing whitespace, newlines, tabs with a single space,
    /// and converting to uppercase.
    /// </summary>
    /// <param name="sql">The SQL text to normalize.</param>
    /// <returns>Normalized SQL text.</returns>
    internal static string NormalizeSqlForCompare(string? sql)
    {
        // Null and empty both normalize to empty, so a missing definition is equal only to an
        // empty script.
        if (string.IsNullOrEmpty(sql)) return string.Empty;

        // CR, LF and tab become spaces, the ends are trimmed and the text is uppercased, then each
        // whitespace run becomes one space. Example: "create  function\r\n\tdbo.f" becomes "CREATE
        // FUNCTION DBO.F".
        return WhitespaceRegex()
            .Replace(sql.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim().ToUpperInvariant(),
                     " ");
    }
}
