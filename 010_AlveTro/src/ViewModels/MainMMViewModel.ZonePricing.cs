/*
 * Sets zone-based prices in each store or store-group main table, then fills default discount
 * flags. The zone pass first builds an in-memory list of store-to-zone rows from one of three
 * sources: the StoreManagerInfo SQL, the MySql store table, or zonePricingService. It then walks
 * each scope from GetZonePricingScopesAsync, resolves the scope's zone from that list, and runs a
 * fixed sequence of SQL updates filtered by the scope. The list is shared by all scopes and can
 * grow during the loop, because groups with no zone row get placeholder rows added. The flag pass
 * is independent and walks the main table names directly. Both passes drive the shared splash
 * screen, and a Remove event for the ZonePricing processing step is posted after both.
 */
#region Using Directives

using Dapper.FastCrud;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.XtraReports;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

#endregion

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
#region Zone Pricing Processing

/// <summary>
/// Runs up to two passes and returns true if either finishes. The zone pass runs only for Sybefen or
/// FoodPlus vendors. The flag pass runs only for the in-house point-of-sale setup without the MySql
/// import manager. A failure in the zone pass still lets the flag pass run and set success.
/// </summary>
private async Task<bool> UpdateMainTableZonePricing()
    {
        // Stays false unless a pass reaches its end. The zone pass sets it as the last step of its
        // try block; the flag pass sets it after its table loop.
        bool success = false;
        // Any other vendor type skips the whole zone pass and goes straight to the flag-pass
        // check.
        if (applicationSettingsService.PrimaryVendorType is VendorTypeEnum.Sybefen or VendorTypeEnum.FoodPlus)
        {
            // This one try covers the whole zone pass. An exception in a scope therefore abandons
            // all remaining scopes and leaves success false, except for per-zone errors, which the
            // inner loop catches and logs.
            try
            {
                // When store grouping is on, the zone rows are keyed by the store-group name (MMStoreNumber).
                List<AlveTro.Common.Models.DapperModels.Sybefen_StoreDeptZone> storesInStoreDeptZone = new();
                // Decides how a group scope finds its zone row later: by MMStoreNumber (the group
                // name) when true, or by SybefenStoreNumber when false.
                bool groupZonesKeyedByGroupName = false;
                // Picks the zone source in priority order: StoreManagerInfo, then the MySql import
                // manager, then zonePricingService. Only this first branch runs the repair,
                // override cleanup and zone backfill steps.
                if (databaseService.UseStoreManagerInfo)
                {
                    // Restore POS store numbers damaged by the legacy char-ordinal migration
                    bool posStoreMode = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.AlveTro;
                    // The same posStoreMode value is later passed to MainTableKeyExpr and
                    // EligiblePredicate, so the repair and the zone query below run under the same
                    // point-of-sale mode.
                    int posRepaired = await AlveTro.DataImport.Services.StoreManagerInfoWriter.RepairGenericPosOrdinalCorruptionAsync(databaseService, posStoreMode);
                    if (posRepaired > 0)
                    {
                        logger.LogInformation("UpdateMainTableZonePricing: repaired {Count} StoreManagerInfo POS store number(s) corrupted by the legacy char-ordinal migration", posRepaired);
                    }

                    // Clear any zone override that names a zone with no pricing data
                    List<(string StoreKey, int Zone)> invalidZoneOverrides = await AlveTro.DataImport.Services.StoreManagerInfoWriter.GetInvalidZoneOverridesAsync(databaseService);
                    // The invalid overrides are read before they are cleared, so the log line and
                    // the per-store warnings can name each store and zone. The count logged is
                    // whatever the clear call returns, not the length of this list.
                    if (invalidZoneOverrides.Count > 0)
                    {
                        int cleared = await AlveTro.DataImport.Services.StoreManagerInfoWriter.ClearInvalidZoneOverridesAsync(databaseService);
                        logger.LogInformation("UpdateMainTableZonePricing: cleared {Count} zone override(s) naming a zone with no pricing data: {Detail}", cleared, string.Join(", ", invalidZoneOverrides.Select(x => $"store {x.StoreKey} -> zone {x.Zone}")));
                        foreach (var o in invalidZoneOverrides)
                        {
                            // One warning per removed override is added to
                            // storeConfigurationIssues, keyed by the store key the query returned.
                            storeConfigurationIssues.Report(o.StoreKey, StoreConfigSeverity.Warning, $"had a zone override of {o.Zone}, which has no pricing data", "override removed — now priced at the Sybefen-assigned zone");
                        }
                    }

                    // Stamp the vendor-assigned zone on stores that have none yet
                    int zonesStamped = await AlveTro.DataImport.Services.StoreManagerInfoWriter.BackfillSybefenZonesFromVendorDataAsync(databaseService);
                    // The backfill runs before either zone query below, so stores stamped here
                    // already show their assigned zone in the rows read next.
                    if (zonesStamped > 0)
                    {
                        logger.LogInformation("UpdateMainTableZonePricing: stamped the vendor-assigned zone on {Count} store(s)", zonesStamped);
                    }

                    // Grouped deployments read one row per group from the shared StoreManagerSql
                    // text. Ungrouped ones read one row per eligible, non-excluded store.
                    if (databaseService.UseStoreGrouping)
                    {
                        // group-space zone analysis from the shared composable SQL
                        var groupZones = await databaseService.QueryAsync<AlveTro.Common.Models.DapperModels.Sybefen_StoreDeptZone>(AlveTro.Common.Helper.StoreManagerSql.GroupZonesSql, null, 600);
                        // A null query result becomes an empty list. Setting
                        // groupZonesKeyedByGroupName makes group scopes later match on
                        // MMStoreNumber instead of SybefenStoreNumber.
                        storesInStoreDeptZone = (groupZones ?? []).ToList();
                        groupZonesKeyedByGroupName = true;
                    }
                    else
                    {
                        // Single-store zone: COALESCE(Override, ZoneNumberAssigned), falling back to 99999
                        string storeZoneSql = $@"
SELECT VendorStoreNumber as SybefenStoreNumber, {AlveTro.Common.Helper.StoreManagerSql.MainTableKeyExpr(posStoreMode)} as MMStoreNumber,
       CAST(ISNULL(NULLIF(ZoneNumberOverride, 0), ISNULL(NULLIF(ZoneNumberAssigned, 0), 99999)) as varchar(10)) as Zone
FROM StoreManagerInfo
WHERE DeleteDate IS NULL AND Excluded = 0 AND {AlveTro.Common.Helper.StoreManagerSql.EligiblePredicate(posStoreMode)}
ORDER BY CASE WHEN ISNULL(NULLIF(ZoneNumberOverride, 0), NULLIF(ZoneNumberAssigned, 0)) IS NULL THEN 1 ELSE 0 END,
         CASE WHEN LEN(LTRIM(RTRIM(ISNULL(VendorStoreNumber,'')))) > 0 THEN 0 ELSE 1 END,
         StoreManagerInfoId;";
                        // NULLIF turns 0 into "missing", so Zone is the nonzero override, else the
                        // nonzero assigned zone, else 99999. The ORDER BY puts stores with a real
                        // zone first, then stores with a non-blank VendorStoreNumber, then lower
                        // ids. The FirstOrDefault lookups below therefore prefer those rows when
                        // two rows share a key. Example: override 0 and assigned 0 gives Zone
                        // "99999", and that row sorts after one with assigned zone 12.
                        var storeZones = await databaseService.QueryAsync<AlveTro.Common.Models.DapperModels.Sybefen_StoreDeptZone>(storeZoneSql, null, 600);
                        storesInStoreDeptZone = (storeZones ?? []).ToList();
                    }
                }
                else if (databaseService.UseMySqlImportManager)
                {
                    // read the zones from the active store table
                    string mySqlZoneTable = databaseService.UseStoreManagerInfo ? "StoreManagerInfo" : "MySqlStoreManagerInfo";
                    // Grouped MySql deployments get one row per StoreGroups.GroupName, joined
                    // through StoreGroupID.
                    if (databaseService.UseStoreGrouping)
                    {
                        // Group-space zone analysis keyed by the store group's GroupName
                        string mySqlGroupZoneSql = $@"
SELECT MAX(m.VendorStoreNumber) as SybefenStoreNumber, g.GroupName as MMStoreNumber,
       CAST(ISNULL(MAX(NULLIF(m.ZoneNumberOverride, 0)), 99999) as varchar(10)) as Zone
FROM [{mySqlZoneTable}] m
INNER JOIN StoreGroups g on g.ID = m.StoreGroupID
WHERE m.DeleteDate IS NULL AND m.Excluded = 0 AND {AlveTro.Common.Helper.StoreManagerSql.EligiblePredicate(true, "m")}
GROUP BY g.GroupName;";
                        // Each group's zone is the largest nonzero override among its member
                        // stores, or 99999 when none has one. Unlike the StoreManagerInfo query,
                        // the assigned zone is not consulted here. Example: overrides 0, 7 and 12
                        // give Zone "12".
                        var mySqlGroupZones = await databaseService.QueryAsync<AlveTro.Common.Models.DapperModels.Sybefen_StoreDeptZone>(mySqlGroupZoneSql, null, 600);
                        storesInStoreDeptZone = (mySqlGroupZones ?? []).ToList();
                        groupZonesKeyedByGroupName = true;
                    }
                    else
                    {
                        // Ungrouped MySql stores are read whole and mapped in memory. Stores with
                        // an empty EffectiveStoreKey are dropped. Zone comes from EffectiveZone,
                        // and a null VendorStoreNumber becomes an empty string.
                        var mySqlStores = await databaseService.QueryAsync<AlveTro.Common.Models.EntitiesOld.StoreManagerInfo>($"SELECT * FROM [{mySqlZoneTable}] WHERE DeleteDate IS NULL AND Excluded = 0") ?? [];
                        storesInStoreDeptZone = mySqlStores
                            .Where(x => x.EffectiveStoreKey.Length > 0)
                            .Select(x => new AlveTro.Common.Models.DapperModels.Sybefen_StoreDeptZone
                            {
                                SybefenStoreNumber = x.VendorStoreNumber ?? string.Empty,
                                MMStoreNumber = x.EffectiveStoreKey,
                                Zone = x.EffectiveZone.ToString(),
                            }).ToList();
                    }
                }
                else
                {
                    // Neither store table is in use, so the service supplies the zone rows.
                    storesInStoreDeptZone = await zonePricingService.GetSybefen_StoreDepartmentZonesAsync();
                }
                // The splash screen is shown before the index work, which can take a while on a
                // large SybefenZoneRecords table.
                ShowSplashScreen();
                LogSplashScreenToLogType = LogFileType.AlveTro;  


                // Both SybefenZoneRecords indexes are registered and rebuilt once, before any
                // scope runs. The per-scope zone check below filters this table by Zone.
                await queryStoreDiagnosticsService.AddManagedIndexDirectAsync(
                    "SybefenZoneRecords",
                    "RSIX_SybefenZoneRecords_SKU",
                    MeltaNex.CreateNonClusteredIndex("SybefenZoneRecords", "Sku", "RSIX_SybefenZoneRecords_SKU"));
                // Filtered covering index on (Zone, Sku); skipped when the table lacks either column
                await queryStoreDiagnosticsService.AddManagedIndexDirectAsync(
                    "SybefenZoneRecords",
                    "RSIX_SybefenZoneRecords_ZoneSku",
@"IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = 'RSIX_SybefenZoneRecords_ZoneSku' AND object_id = OBJECT_ID('[SybefenZoneRecords]'))
   AND EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'SybefenZoneRecords' AND COLUMN_NAME = 'Zone')
   AND EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'SybefenZoneRecords' AND COLUMN_NAME = 'Sku')
BEGIN
    CREATE NONCLUSTERED INDEX [RSIX_SybefenZoneRecords_ZoneSku] ON [SybefenZoneRecords] ([Zone], [Sku]) INCLUDE ([Retail], [Level1], [Level2], [MSURetail]) WHERE [DeleteDate] IS NULL
END");
                // Rebuilds every managed index on SybefenZoneRecords, including the two just
                // registered, using the online option.
                await queryStoreDiagnosticsService.RebuildManagedIndexesForTableAsync("SybefenZoneRecords", onlineRebuild: true);

                var where = new Dictionary<string, List<string>>();
                // The empty filter dictionary is passed in. The returned table names feed
                // GetZonePricingScopesAsync, whose scopes supply Table, Key, IsGroup, SingleTable,
                // Where and ScopeWhere for the loop below.
                var mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(where);

                // A "scope" is one per-store-or-group unit of zone work.
                var zoneScopes = await GetZonePricingScopesAsync(mainTableNamesToSearch);
                // Shown again so the splash stays up across the scope loop.
                ShowSplashScreen();  //---- Start SplashScreen
                foreach (var scope in zoneScopes)
                {
                    var mainTableName = scope.Table;
                    var storeOrGroupNumber = scope.Key;
                    // A skipped key gets none of the steps below, including MAP pricing, variances
                    // and the future-price reset.
                    if (SkipProcessingThisEpicorStoreNumber(storeOrGroupNumber))
                    {
                        continue;
                    }
                    var storeGroupLabel = scope.IsGroup ? "Group" : "Store";
                    // The position counts from the full scope list, so skipped scopes still use up
                    // numbers. Example: with five scopes and the first skipped, the second one
                    // shows "[2 of 5]".
                    var scopePosition = zoneScopes.IndexOf(scope) + 1;
                    SetSplashScreenState($"Updating Zone Pricing for {storeGroupLabel} {storeOrGroupNumber}.  [{scopePosition} of {zoneScopes.Count}]");
                    SetSplashScreenProgress(scopePosition, zoneScopes.Count);

                    // For RS Sybefen, ensure we use the Epicor SKU to match within the SybefenZonePricingDataFile
                    if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen && applicationSettingsService.GetValue<bool>(ApplicationSettingKey.RSSybefenApplyDeletionsAndAdditions))
                    {
                        // This block runs only when the setting is on and the vendor is Sybefen,
                        // not FoodPlus. A six- or eight-character AltSku ending in D, whose first
                        // five or seven characters are numeric, is first moved back into SKU, and
                        // AltSku and UserE1 are cleared. Restoring first makes the pair of updates
                        // rerunnable: a row stripped on an earlier run goes back to "12345D" and
                        // is stripped again, instead of keeping stale flags.
                        var sqlString = "UPDATE [" + mainTableName + "] SET SKU = AltSku, AltSku = NULL, UserE1 = NULL WHERE(AltSKU LIKE '_____D' OR AltSKU LIKE '_______D') AND(ISNUMERIC(SUBSTRING(AltSKU, 1, 5)) = 1 OR ISNUMERIC(SUBSTRING(AltSKU, 1, 7)) = 1)";
                        sqlString = sqlString + scope.Where("");
                        await databaseService.ExecuteAsync(sqlString);
                        //do SKU update (remove D)
                        sqlString = $"UPDATE [{mainTableName}] SET SKU = CASE WHEN LEN(SKU) = 6 THEN SUBSTRING(SKU,1,5) WHEN LEN(SKU) = 8 THEN SUBSTRING(SKU,1,7) END, " + $"AltSku = Sku, UserE1 = 'Y' " + $"WHERE(SKU LIKE '_____D' OR SKU LIKE '_______D') AND (ISNUMERIC(SUBSTRING(SKU, 1, 5)) = 1 OR ISNUMERIC(SUBSTRING(SKU, 1, 7)) = 1) ";
                        sqlString = sqlString + scope.Where("");
                        // This applies the strip just built. Example: SKU "12345D" becomes SKU
                        // "12345", AltSku "12345D" and UserE1 "Y". An eight-character "1234567D"
                        // keeps its first seven characters.
                        await databaseService.ExecuteAsync(sqlString);
                        // Vendor-owned rows not marked "Y" by the strip get "N", so every VEND row
                        // in scope ends with a UserE1 value.
                        sqlString = "UPDATE [" + mainTableName + "] SET UserE1 = 'N' WHERE VendorOwned = 'VEND' AND (UserE1 IS NULL OR UserE1 <> 'Y')" + scope.Where("");
                        await databaseService.ExecuteAsync(sqlString);
                    }

                    // A scope whose table is not SingleTable gets a SKU index on its own table,
                    // registered and rebuilt before the pricing updates run.
                    if (!scope.SingleTable)
                    {
                        await queryStoreDiagnosticsService.AddManagedIndexDirectAsync(
                            mainTableName,
                            "RSIX_" + mainTableName + "_SKU",
                            MeltaNex.CreateNonClusteredIndex(mainTableName, "SKU", "RSIX_" + mainTableName + "_SKU"));
                        await queryStoreDiagnosticsService.RebuildManagedIndexesForTableAsync(mainTableName, onlineRebuild: true);
                    }

                    // Resets every row in scope, including NULLs, to "N". No row keeps a flag from
                    // an earlier run unless a later step in this scope sets it again.
                    var storeZoneSql = "UPDATE [" + mainTableName + "] SET HasZonePricing = 'N' WHERE (HasZonePricing <> 'N' OR HasZonePricing IS NULL)" + scope.Where("");
                    await databaseService.ExecuteAsync(storeZoneSql);

                    //do zone pricing update(s)
                    AlveTro.Common.Models.DapperModels.Sybefen_StoreDeptZone zone;
                    // Group scopes match their key against MMStoreNumber when rows are keyed by
                    // group name. Otherwise they match against SybefenStoreNumber.
                    if (scope.IsGroup)
                    {
                        if (groupZonesKeyedByGroupName)
                        {
                            // Grouped deployments key the zone rows by the store-group name (MMStoreNumber)
                            zone = storesInStoreDeptZone.Where(x => x.MMStoreNumber == storeOrGroupNumber).FirstOrDefault();
                        }
                        else
                        {
                            // The ungrouped and zonePricingService sources key a group scope by
                            // the vendor store number.
                            zone = storesInStoreDeptZone.Where(x => x.SybefenStoreNumber == storeOrGroupNumber).FirstOrDefault();
                        }

                        // When a group has no zone row, a placeholder row for departments 1
                        // through 9 is added at zone 99999 with MMStoreNumber "G". A group that
                        // already has department rows gets no duplicates. The lookup below then
                        // finds a row by SybefenStoreNumber.
                        if (zone == null)
                        {
                            // seed a default zone row for each department of this group
                            for (var dept = 1; dept <= 9; dept++)
                            {
                                // For each department 1 to 9, a row is added only if none exists
                                // yet for this key with MMStoreNumber "G" and that department.
                                // Running the loop twice for the same key therefore adds nothing
                                // new.
                                var department = dept.ToString();
                                var deptZone = storesInStoreDeptZone.Where(x => x.SybefenStoreNumber == storeOrGroupNumber && x.MMStoreNumber == "G" && x.Department == department).FirstOrDefault();
                                if (deptZone == null)
                                {
                                    deptZone = new AlveTro.Common.Models.DapperModels.Sybefen_StoreDeptZone()
                                    {
                                        SybefenStoreNumber = storeOrGroupNumber,
                                        CreateDate = DateTime.Now,
                                        Department = department,
                                        MMStoreNumber = "G",
                                        Override = string.Empty,
                                        Zone = "99999",
                                    };
                                    // The row goes into the shared list, so later scopes and
                                    // ZonePricingScopeZones.Select can see it.
                                    storesInStoreDeptZone.Add(deptZone);
                                }
                            }
                            // At least one seeded row now has this key as its SybefenStoreNumber,
                            // so this lookup cannot return null. A group scope therefore never
                            // reaches the default-zone fallback below.
                            zone = storesInStoreDeptZone.Where(x => x.SybefenStoreNumber == storeOrGroupNumber).FirstOrDefault();
                        }
                    }
                    else
                    {
                        // A store scope is matched on MMStoreNumber first, then on
                        // SybefenStoreNumber. The row order set by the zone queries decides which
                        // row wins when several match.
                        zone = storesInStoreDeptZone.Where(x => x.MMStoreNumber == storeOrGroupNumber).FirstOrDefault();

                        // maybe this store is part of a Store Group
                        if (zone == null)
                        {
                            zone = storesInStoreDeptZone.Where(x => x.SybefenStoreNumber == storeOrGroupNumber).FirstOrDefault();
                        }
                    }

                    // Only an unmatched store scope gets here. It is priced at 41001 for FoodPlus
                    // or 99999 otherwise, and it is both logged and reported as a store
                    // configuration warning. Example: a FoodPlus store "105" with no zone row gets
                    // Zone "41001".
                    if (zone == null)
                    {
                        // not matched to a store: price at the national zone
                        var defaultZone = applicationSettingsService.PrimaryVendorType == VendorTypeEnum.FoodPlus ? "41001" : "99999";
                        zone = new AlveTro.Common.Models.DapperModels.Sybefen_StoreDeptZone()
                        {
                            SybefenStoreNumber = storeOrGroupNumber,
                            Zone = defaultZone,
                            CreateDate = DateTime.Now,
                        };
                        logger.LogInformation("UpdateMainTableZonePricing: {Store} is not matched to a store in Store Manager — pricing at the national zone {Zone}.", storeOrGroupNumber, defaultZone);
                        storeConfigurationIssues.Report(storeOrGroupNumber, StoreConfigSeverity.Warning, "not matched to a store in Store Manager", $"priced at the national zone {defaultZone}");
                    }

                    // By this point zone is always set. This branch needs a non-empty Zone or
                    // Override; a row with both empty goes to the error branch instead.
                    if (zone != null && (!string.IsNullOrEmpty(zone.Zone) || !string.IsNullOrEmpty(zone.Override)))
                    {
                        // ZONE PRICING
                        if (!string.IsNullOrEmpty(zone.Override))
                        {
                            // The override replaces Zone on the shared row itself. Any later scope
                            // that resolves the same row sees the override already applied.
                            // Example: Override "12" and Zone "99999" become Zone "12".
                            zone.Zone = zone.Override;
                        }
                        logger.LogInformation("UpdateMainTableZonePricing: {Table} -> zone {Zone}", mainTableName, zone.Zone);
                        // This is a synchronous TOP 1 existence check for live rows of the
                        // resolved zone. If none exist, the whole pricing block is skipped and a
                        // warning is reported, but the MAP, variance and future-price steps still
                        // run.
                        var sybefenZoneRecords = databaseService.Query<object>("SELECT TOP 1 * FROM [dbo].[SybefenZoneRecords] WHERE Zone = @Zone AND DeleteDate IS NULL", new { Zone = zone.Zone });
                        if ((sybefenZoneRecords ?? []).Any())
                        {
                            // The catalog fields are loaded and the no-pricing strategy is set
                            // before the zone prices are written. Sybefen pricing with no live catalog
                            // record is then cleared, so stale prices do not survive into the zone
                            // passes.
                            var sqlString = MeltaNex.UpdateMainTableFromSybefenCatalogRecords(mainTableName, scope.Where("m."), applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.AlveTro && databaseService.UseMySqlCompass);
                            // The last argument to the catalog update is true only when the point
                            // of sale is AlveTro and UseMySqlCompass is set.
                            await databaseService.ExecuteAsync(sqlString, null, null, 0);

                            // if the sku exists in the new zone, set that skus PricingStrategy to "Sybefen - No Pricing"
                            sqlString = MeltaNex.UpdateMainTableNoPricingStrategyFromSybefenCatalogRecords(mainTableName, scope.Where("[" + mainTableName + "]."));
                            await databaseService.ExecuteAsync(sqlString, null, null, 0);

                            // clear Sybefen pricing that has no live catalog record
                            sqlString = MeltaNex.ClearSybefenPricingWithoutLiveCatalog(mainTableName, scope.Where("m."));
                            await databaseService.ExecuteAsync(sqlString, null, null, 0);

                            // price from the 99999 zone first, then from each of the scope's zones
                            string sqlZoneString;
                            {
                                // The 99999 pass runs before the scope's own zones. Unlike them,
                                // it has no try of its own, so a failure here ends the whole zone
                                // pass.
                                sqlZoneString = await sqlScriptService.SybefenUpdateMaintableZonePricingAsync(mainTableName, "99999", scope.Where("main."));
                                await databaseService.ExecuteAsync(sqlZoneString, null, null, 0);

                                // Select receives the full shared list, the group flags, the scope
                                // key and the resolved row's MMStoreNumber. That value is "G" for
                                // seeded group rows and unset on the default-zone fallback row.
                                var qZoneList = AlveTro.Common.Helper.ZonePricingScopeZones.Select(storesInStoreDeptZone, scope.IsGroup, groupZonesKeyedByGroupName, storeOrGroupNumber, zone.MMStoreNumber);
                                foreach (var qZone in qZoneList)
                                {
                                    // Each zone has its own try, so one failing zone is logged and
                                    // the remaining zones are still applied.
                                    try
                                    {
                                        SetSplashScreenState($"Updating Zone Pricing for {storeGroupLabel} {storeOrGroupNumber} — Zone {qZone}.  [{scopePosition} of {zoneScopes.Count}]");
                                        sqlZoneString = await sqlScriptService.SybefenUpdateMaintableZonePricingAsync(mainTableName, qZone, scope.Where("main."));
                                        await databaseService.ExecuteAsync(sqlZoneString);
                                    }
                                    catch (Exception px)
                                    {
                                        logger.LogError(px, px.Message);
                                    }
                                }

                                // non-zone pricing
                                sqlZoneString = MeltaNex.UpdateSybefenNonZonePricing(mainTableName, scope.Where(""));
                                // Non-zone pricing runs once per scope, after all zone passes, and
                                // is not covered by the per-zone catch.
                                await databaseService.ExecuteAsync(sqlZoneString);
                            }
                        }
                        else
                        {
                            // A zone with no live rows is logged as a warning and also reported,
                            // so it shows up in the store configuration issues.
                            logger.LogWarning("UpdateMainTableZonePricing: {Table} resolved to zone {Zone}, which has no rows in SybefenZoneRecords — no zone pricing applied.", mainTableName, zone.Zone);
                            storeConfigurationIssues.Report(storeOrGroupNumber, StoreConfigSeverity.Warning, $"resolved to pricing zone {zone.Zone}, which has no pricing data", "no zone pricing applied");
                        }
                    }
                    else
                    {
                        // this store has no associated records in the chosen Zone
                        var ex = new Exception("Invalid ZONE Provided for " + mainTableName) { Source = "UpdateMainTableZonePricing" };
                        // zone cannot be null here, because the fallback above always assigns it.
                        // This branch is reached when both Zone and Override are empty, and it
                        // only logs an error.
                        if (zone == null)
                        {
                            logger.LogError(ex, "No Zone is NULL");
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(zone.Override))
                            {
                                zone.Zone = zone.Override;
                            }
                            logger.LogError(ex, "No Zone is assigned to " + zone.Zone);
                        }
                    }

                    // MAP Pricing  
                    SetSplashScreenState($"Updating MAP Pricing for {storeGroupLabel} {storeOrGroupNumber}.  [{scopePosition} of {zoneScopes.Count}]");
                    // MAP pricing runs for every scope that was not skipped, whether or not zone
                    // pricing was applied.
                    var sqlMapString = MeltaNex.UpdateSybefenMapPricing(mainTableName, scope.Where("main."));
                    await databaseService.ExecuteAsync(sqlMapString, null, null, 0);

                    // Variances
                    SetSplashScreenState($"Recalculating Variances for {storeGroupLabel} {storeOrGroupNumber}.  [{scopePosition} of {zoneScopes.Count}]");
                    // Variances are recalculated after the MAP update, so they reflect the prices
                    // set by every earlier step in this scope.
                    var sqlVarString = MeltaNex.UpdateMainTableCurrentPriceVariances(mainTableName, scope.Where(""));
                    await databaseService.ExecuteAsync(sqlVarString, null, null, 0);

                    // After this, the future-price reset runs using ScopeWhere instead of Where.
                    sqlVarString = MeltaNex.UpdateMainTableNullVendorOwned(mainTableName, scope.Where(""));
                    await databaseService.ExecuteAsync(sqlVarString, null, null, 0);

                    // reset future prices for this scope
                    await databaseService.ExecuteAsync(MeltaNex.ResetFuturePriceForStore(mainTableName, string.Empty, false, scope.ScopeWhere()), null, null, 0);
                }

                // Runs once, after every scope has finished. An exception in any scope skips it,
                // along with setting success.
                await databaseService.ExecuteAsync("DELETE FROM [SelectionLists] WHERE SelectionListName = 'HasZonePricing'");
                success = true;
                }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        // The flag pass depends only on the point-of-sale settings, not the vendor type. It runs
        // even when the zone pass was skipped or failed.
        if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.AlveTro && !databaseService.UseMySqlImportManager)
        {
            try
            {
                ShowSplashScreen();//---- Start SplashScreen
                LogSplashScreenToLogType = LogFileType.AlveTro;

                // =====================================================================================
                // UPDATE DISCOUNTABLE AND DISCONTINUED
                // =====================================================================================
                var where = new Dictionary<string, List<string>>();
                // The table list is fetched again here, independently of the zone pass, so this
                // pass works even when the zone pass never ran.
                var mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(where);
                ShowSplashScreen();
                foreach (var mainTable in mainTableNamesToSearch)
                {
                    var storeGroupNameFromTableName = mainTable;
                    // Each table has its own try, so one failing table is logged and the rest are
                    // still processed.
                    try
                    {
                        // A single main table gets only the DefaultExtendedFields SQL. It bypasses
                        // the skip check and the UserE2 and UserE3 updates below.
                        if (AlveTro.Common.Constants.SingleMainTablePolicy.IsSingleMainTable(storeGroupNameFromTableName))
                        {
                            SetSplashScreenState($"Updating Discountable and Discontinued for [{storeGroupNameFromTableName}]...");
                            await databaseService.ExecuteAsync(AlveTro.DataImport.Services.SingleMainTable.EpicorFtpSingleTableSql.DefaultExtendedFields(storeGroupNameFromTableName, databaseService.UseStoreGrouping));
                            continue;
                        }

                        // Despite its name, mainTableName holds the store or group name derived
                        // from the table name. It is used for the skip check and the labels, while
                        // the updates target the table name itself.
                        var mainTableName = databaseService.GetStoreOrGroupNameFromTableName(storeGroupNameFromTableName);

                        // A table name beginning with "StoreGroup" is labelled a group; every
                        // other table is labelled a store.
                        var storeGroupLabel = storeGroupNameFromTableName.StartsWith("StoreGroup") ? "Group" : "Store";
                        if (SkipProcessingThisEpicorStoreNumber(mainTableName))
                        {
                            continue;
                        }
                        SetSplashScreenState($"Updating Discountable for {storeGroupLabel} {mainTableName}.  [{mainTableNamesToSearch.IndexOf(storeGroupNameFromTableName) + 1} of {mainTableNamesToSearch.Count}]");
                        SetSplashScreenProgress(mainTableNamesToSearch.IndexOf(storeGroupNameFromTableName) + 1, mainTableNamesToSearch.Count);
                        // Only NULL values become "N". Existing values are kept, so rerunning the
                        // pass changes nothing already set.
                        await databaseService.ExecuteAsync("UPDATE [" + storeGroupNameFromTableName + "] SET UserE2 = 'N' WHERE UserE2 IS NULL ;");
                        SetSplashScreenState($"Updating Discontinued for {storeGroupLabel} {mainTableName}.  [{mainTableNamesToSearch.IndexOf(storeGroupNameFromTableName) + 1} of {mainTableNamesToSearch.Count}]");

                        // UserE3 is filled the same way as UserE2: only NULL values become "N".
                        await databaseService.ExecuteAsync("UPDATE [" + storeGroupNameFromTableName + "] SET UserE3 = 'N' WHERE UserE3 IS NULL ;");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, ex.Message);
                    }
                }
                // Success is set even if every table failed inside its own catch.
                success = true;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, ex.Message);
            }
        }

        //msg to Calling page(s) to Add/Remove Processing Icon
        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.ZonePricing, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
        // The Remove event above is posted after both passes, whatever they returned. The log type
        // stays AlveTro, the same value both passes set.
        LogSplashScreenToLogType = LogFileType.AlveTro;
        // True if either pass reached its end. A skipped pass leaves the value unchanged.
        return success;
    }

#endregion
}
