/*
 * Runs the one-time and per-launch database maintenance for the main view model. It migrates
 * legacy zone overrides and cleans up configuration rows, temporary tables and sync tables, and it
 * creates SQL logins. It also refreshes per-store retail and closeout values across the main
 * tables. Flags read and written through applicationSettingsService keep the one-time steps from
 * repeating, and most steps are timed through performanceMonitorService against a caller-supplied
 * slow threshold. The two refresh methods end by removing their own post-update processing step
 * and resetting the splash screen log type, whether or not they succeeded.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;
using System.Windows;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Ftp;
using AlveTro.Helper;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using AlveTro.DataImport.Services.SingleMainTable;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Xpf.Core;
using DevExpress.XtraPrinting.Native.WebClientUIControl;
using AlveTro.Common.Services.Import;
using AlveTro.Data;
using AlveTro.DataImport;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using System.Linq;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Import;
using AlveTro.Data;
using AlveTro.DataImport;
using AlveTro.DataImport.Services;
using AlveTro.DataImport.Services.SingleMainTable;


namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// One-time migration from per-store <c>Sybefen_StoreDeptZone.Override</c> rows into the
        /// <c>GlobalFileConfig ZONE_OVERRIDE</c> key/value store.
        /// Guarded by a settings flag so the SQL probe and read only execute once.
        /// Failures are logged and swallowed.
        /// </summary>
        private async Task MigrateStoreDeptZoneOverridesAsync()
        {
            try
            {
                // When the setting has never been stored, the default of false is used, so the
                // migration runs on first launch.
                var alreadyMigrated = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.CompassZoneOverridesMigrated, false);
                if (alreadyMigrated) return;

                // Probe for the legacy table.
                var probeSql = "SELECT CASE WHEN EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[Sybefen_StoreDeptZone]') AND type = 'U') THEN 1 ELSE 0 END";
                // The probe returns 1 only when a user table (type 'U') with that name exists in
                // dbo; any other result counts as absent.
                var tableExists = await databaseService.ExecuteScalarAsync<int>(probeSql) == 1;
                if (!tableExists)
                {
                    // With no legacy table there is nothing to migrate, so the flag is set at once
                    // and the sys.objects probe does not run on later launches.
                    await applicationSettingsService.SetValueAsync(ApplicationSettingKey.CompassZoneOverridesMigrated, true);
                    return;
                }

                // Rows with a NULL or empty Override are filtered out in SQL, and a null result
                // from the query is treated as an empty list.
                var rows = await databaseService.QueryAsync<dynamic>(
                    "SELECT SybefenStoreNumber, Department, [Override] FROM [Sybefen_StoreDeptZone] WHERE [Override] IS NOT NULL AND [Override] <> ''")
                    ?? new List<dynamic>();

                // Existing GlobalFileConfig rows in the new location must win — do not
                // clobber the operator's in-app edits on a re-run. Only migrate the rows
                // that aren't already present.
                foreach (var row in rows)
                {
                    // The key joins store number and department with an underscore, e.g. store 12
                    // and department 5 give "12_5".
                    string key = $"{row.SybefenStoreNumber}_{row.Department}";
                    string value = row.Override?.ToString() ?? "";
                    // This check still guards against values that become empty after conversion to
                    // string, even though the query already excludes NULL and ''.
                    if (string.IsNullOrEmpty(value)) continue;

                    var existing = await globalFileConfigService.GetGlobalFileConfigAsync("ZONES", "ZONE_OVERRIDE", key);
                    if (existing != null) continue;

                    await databaseService.InsertAsync(new GlobalFileConfig()
                    {
                        Section = "ZONES",
                        Name = "ZONE_OVERRIDE",
                        Key = key,
                        Value = value,
                    });
                }

                // The flag is set only after every row has been handled. An exception part way
                // through leaves some rows inserted, and the existence check above skips those on
                // the retry.
                await applicationSettingsService.SetValueAsync(ApplicationSettingKey.CompassZoneOverridesMigrated, true);
                logger.LogInformation("Migrated Sybefen_StoreDeptZone overrides to GlobalFileConfig ZONE_OVERRIDE");
            }
            catch (Exception ex)
            {
                // Leave the migrated flag unset so the next launch can retry.
                logger.LogWarning(ex, "Failed to migrate Sybefen_StoreDeptZone overrides (non-fatal, will retry next launch)");
            }
        }

        /// <summary>
        /// Queues a batch of repair statements and runs them as one block, then runs the remaining
        /// cleanup steps one at a time in a fixed order, each timed against slowThresholdMs.
        /// </summary>
        private async Task FinalCleanupAsync(long slowThresholdMs)
        {
            databaseService.AddToBlock(MeltaNex.CreateImportProcessingTable(), false);
            // In SQL '''' is a single apostrophe and '%''%' matches any value that contains one,
            // so a name such as "Men's" becomes "Mens". Only the VIEWS, FIELDVIEW and STRATEGIES
            // sections are touched.
            databaseService.AddToBlock("UPDATE GlobalFileConfig SET Name = REPLACE(Name, '''', '') WHERE [Name] Like '%''%' AND (Section = 'VIEWS' OR Section = 'FIELDVIEW' OR Section = 'STRATEGIES');", false);
            databaseService.AddToBlock("UPDATE GlobalFileConfig SET Value = REPLACE(Value, '''', '') WHERE Value Like '%''%' AND Section='SETTINGS';", false);
            databaseService.AddToBlock($"UPDATE CustomGroups SET StrategyName = REPLACE(StrategyName, '''', '') WHERE StrategyName Like '%''%';", false);
            databaseService.AddToBlock($"UPDATE SkuExceptions SET StrategyName = REPLACE(StrategyName, '''', '') WHERE StrategyName Like '%''%';", false);
            // Gives rounding scheme rows without an upper limit a value of 10000.
            databaseService.AddToBlock("UPDATE [RoundingScheme] SET [UpperLimit] = 10000 WHERE [UpperLimit] IS NULL;", false);

            // The statements queued above run here, before CleanupStarTablesAsync queues and runs
            // its own block on the same databaseService.
            await performanceMonitorService.MeasureAsync("ExecuteCleanupBlock",
                () => databaseService.ExecuteBlockAsync(),
                slowThresholdMs
            );

            await RemoveSkuFromSelectionBoxesAsync(slowThresholdMs);
            await CleanupStarTablesAsync(slowThresholdMs);
            await RemoveOldFtpSettingAsync(slowThresholdMs);
            await ConfirmStrategiesAsync(slowThresholdMs);
            await UpdateSyncTablesAsync(slowThresholdMs);
        }

        /// <summary>
        /// Deletes SKU field-view selection boxes. The full removal of every SKU box runs only
        /// until the flag is set. The narrower removal for four named views runs on every call.
        /// </summary>
        private async Task RemoveSkuFromSelectionBoxesAsync(long slowThresholdMs)
        {
            // The flag defaults to false when it is missing, so the full removal runs the first
            // time.
            bool alreadyRemoved = await performanceMonitorService.MeasureAsync("GetRemovedSkuFlag",
                () => applicationSettingsService.GetValueAsync(ApplicationSettingKey.EpicorSKURemoved, false),
                slowThresholdMs
            );

            if (!alreadyRemoved)
            {
                var skuBoxes = await performanceMonitorService.MeasureAsync("GetSkuSelectionBoxes",
                    () => databaseService.QueryAsync<GlobalFileConfig>("SELECT * FROM GlobalFileConfig WHERE Section='FIELDVIEW' AND [Key] = 'SKU'"),
                    slowThresholdMs
                ) ?? new List<GlobalFileConfig>();

                foreach (var box in skuBoxes)
                {
                    await performanceMonitorService.MeasureAsync($"DeleteBox_{box.Key}",
                        () => databaseService.DeleteAsync(box),
                        slowThresholdMs
                    );
                }

                // Because the flag is set after the delete loop, an exception during deletion
                // leaves it unset and the full removal runs again next time.
                await performanceMonitorService.MeasureAsync("SetRemovedSkuFlag",
                    () => applicationSettingsService.SetValueAsync(ApplicationSettingKey.EpicorSKURemoved, "True"),
                    slowThresholdMs
                );
            }

            // This query runs whether or not the flag was set, so SKU boxes in these four views
            // are removed again if they reappear.
            var badBoxes = await performanceMonitorService.MeasureAsync("GetBadSelectionBoxes",
                () => databaseService.QueryAsync<GlobalFileConfig>(@"SELECT * FROM GlobalFileConfig WHERE Section='FIELDVIEW' and [Key] = 'SKU' AND (Name='SYBEFEN-STANDARD' OR Name='DEFAULTMM' OR Name='MMVIEW' OR Name='DIBNOPOS')"),
                slowThresholdMs
            ) ?? new List<GlobalFileConfig>();

            foreach (var box in badBoxes)
            {
                await performanceMonitorService.MeasureAsync($"DeleteBadBox_{box.Key}",
                    () => databaseService.DeleteAsync(box),
                    slowThresholdMs
                );
            }
        }

        /// <summary>
        /// Drops every table whose name contains '*' and ends in "mainTable", then clears
        /// ImportProcessing rows whose store number contains '*'.
        /// </summary>
        private async Task CleanupStarTablesAsync(long slowThresholdMs)
        {
            var starTables = await performanceMonitorService.MeasureAsync("GetStarTables",
                () => databaseService.QueryAsync<string>("SELECT name FROM sys.tables WHERE name Like '%*%' AND name Like '%mainTable'"),
                slowThresholdMs
            ) ?? new List<string>();

            foreach (var table in starTables)
            {
                // The name is bracketed because '*' is not allowed in an unbracketed SQL
                // identifier.
                databaseService.AddToBlock($"DROP TABLE [dbo].[{table}]");
            }

            databaseService.AddToBlock("DELETE FROM ImportProcessing WHERE POSStoreNumber LIKE '%*%'");

            // The drops and the delete run together as one block.
            await performanceMonitorService.MeasureAsync("ExecuteStarCleanup",
                () => databaseService.ExecuteBlockAsync(),
                slowThresholdMs
            );
        }

        /// <summary>
        /// Deletes the USENEWDIBFTP row from the SETTINGS / STOREINFORMATION configuration if one
        /// exists.
        /// </summary>
        private async Task RemoveOldFtpSettingAsync(long slowThresholdMs)
        {
            var settings = await performanceMonitorService.MeasureAsync("GetUseNewDRAVEZAFtp",
                () => databaseService.FindAsync<GlobalFileConfig>(x =>
                    x.Where($"Section='SETTINGS' AND Name = 'STOREINFORMATION' AND [Key] = 'USENEWDIBFTP'")),
                slowThresholdMs
            );

            // Only the first matching row is deleted. With no match, nothing is done.
            var useNewDRAVEZAFtp = settings.FirstOrDefault();

            if (useNewDRAVEZAFtp != null)
            {
                await performanceMonitorService.MeasureAsync("DeleteUseNewDRAVEZAFtp",
                    () => databaseService.DeleteAsync(useNewDRAVEZAFtp),
                    slowThresholdMs
                );
            }
        }

        /// <summary>
        /// Wraps databaseUpdateService.ConfirmSkuAndGroupStrategyExist in a timed measurement.
        /// </summary>
        private async Task ConfirmStrategiesAsync(long slowThresholdMs)
        {
            await performanceMonitorService.MeasureAsync("ConfirmStrategies",
                async () => await databaseUpdateService.ConfirmSkuAndGroupStrategyExist(),
                slowThresholdMs
            );
        }

        /// <summary>
        /// Runs the DropRecreateSyncTables script once, using a stored version number to record
        /// that it has run.
        /// </summary>
        private async Task UpdateSyncTablesAsync(long slowThresholdMs)
        {
            var syncVersion = await performanceMonitorService.MeasureAsync("GetSyncTableVersion",
                () => applicationSettingsService.GetValueAsync(ApplicationSettingKey.SyncTableVersion, 0),
                slowThresholdMs
            );

            // A missing setting reads as 0, so the script runs. After the version is stored as
            // "1", later calls skip it.
            if (syncVersion < 1)
            {
                await performanceMonitorService.MeasureAsync("DropRecreateSyncTables", () =>
                    databaseService.ExecuteAsync(sqlScriptService.LoadScript("DropRecreateSyncTables")),
                        slowThresholdMs
                );

                await performanceMonitorService.MeasureAsync("SetSyncTableVersion", () => applicationSettingsService.SetValueAsync(ApplicationSettingKey.SyncTableVersion, "1"),
                    slowThresholdMs
                );
            }

        }

        /// <summary>
        /// Creates or verifies the AlveTroDataExtractor login on the active connection. No setting
        /// guards this, so it is attempted on every call.
        /// </summary>
        private async Task CreateDatabaseUserAsync()
        {
            var result = await SqlUserCreator.CreateFenteBexqlUserAsync(
                connectionStringProvider.ActiveConnectionString,
                username: "AlveTroDataExtractor",
                password: "<DATA_EXTRACTOR_PASSWORD>");
            HandleSqlLoginResult(result, "AlveTroDataExtractor");
        }

        /// <summary>
        /// Logs the outcome of a login creation in one of three ways: success, lack of permission
        /// along with the saved remediation script path, or any other failure together with the
        /// result's error.
        /// </summary>
        private void HandleSqlLoginResult(AlveTro.Common.Models.Result<CreateSqlUserResult> result, string loginName)
        {
            if (result.IsSuccess)
            {
                // The `is true` test treats a null Value or a null PermissionDenied as false, so
                // such results fall through to the generic failure branch below.
                logger.LogInformation("Created/verified {Login} SQL login successfully", loginName);
            }
            else if (result.Value?.PermissionDenied is true)
            {
                logger.LogWarning(
                    "Insufficient SQL permission to create the {Login} login. " +
                    "A script for a DBA to run in SSMS (connected as a sysadmin) was saved to: {Path}",
                    loginName, result.Value.RemediationScriptPath);
            }
            else
            {
                logger.LogWarning(result.Error, "Creation of the {Login} SQL login was not successful", loginName);
            }
        }

        /// <summary>
        /// Creates the default AlveTro login until an attempt either succeeds or is refused for
        /// lack of permission.
        /// </summary>
        private async Task CreateDefaultSQLDatabaseUser()
        {

            var alreadCreatedDefaultLogin = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.DefaultSqlLoginCreationAttempted, false);

            if (!alreadCreatedDefaultLogin)
            {
                var result = await SqlUserCreator.CreateFenteBexqlUserAsync(connectionStringProvider.ActiveConnectionString);
                HandleSqlLoginResult(result, "AlveTro");
                // Stop retrying once it has either succeeded or been ruled out by permissions.
                if (result.IsSuccess || result.Value?.PermissionDenied is true)
                {
                    // Any other failure leaves the setting unset, so creation is tried again on
                    // the next call.
                    await applicationSettingsService.SetValueAsync(ApplicationSettingKey.DefaultSqlLoginCreationAttempted, true.ToString());
                }
            }
        }

        /// <summary>
        /// Returns the RSC to use for one store, or null when RscGate finds no usable RSC for that
        /// store. The store's own FilterRsc is preferred, and the application-wide RSC is the
        /// fallback.
        /// </summary>
        private async Task<string> ResolveDravezaStoreRscAsync(string storeNumber, bool storeNumberIsVendorNumber)
        {
            var gate = AlveTro.Common.Services.Import.RscGate.Evaluate(await databaseService.GetSpecificRSCAsync(storeNumber, storeNumberIsVendorNumber));
            if (!gate.CanBuild)
            {
                logger.LogWarning("MSU retail: store {Store} has no usable RSC ({Detail}); skipped.", storeNumber, gate.Detail);
                // Callers treat null as "skip this store", and the warning records the gate's
                // reason.
                return null;
            }
            return gate.FilterRsc ?? applicationSettingsService.RSC;
        }

        /// <summary>
        /// Refreshes MSU retail for DRAVEZA vendor setups. This happens once per store main table, per
        /// group main table, or per eligible store in a single main table. The result is true only
        /// when the loop finishes without an exception. Any other vendor type returns false.
        /// </summary>
        private async Task<bool> UpdateDIBMSURetail()
        {
            // Stays false for non-DRAVEZA vendors and when an exception ends the loop.
            var success = false;

            if (applicationSettingsService.SkuVendorType() == VendorTypeEnum.DRAVEZA)
            {
                try
                {
                    ShowSplashScreen();
                    this.LogSplashScreenToLogType = LogFileType.Undefined;

                    var dict = new Dictionary<string, List<string>>();
                    var mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(dict);

                    ShowSplashScreen();
                    foreach (var mainTableName in mainTableNamesToSearch)
                    {
                        // Group tables are recognised by the "StoreGroup" prefix, and every other
                        // table is labelled a store.
                        var storeOrGroupNumber = databaseService.GetStoreOrGroupNameFromTableName(mainTableName);
                        var storeGroupLabel = mainTableName.StartsWith("StoreGroup") ? "Group" : "Store";

                        if (!SkipProcessingThisEpicorStoreNumber(storeOrGroupNumber))
                        {
                            // The position is the table's index plus one, e.g. the third of five
                            // tables shows "[3 of 5]".
                            SetSplashScreenState($"Updating MSU Retail for {storeGroupLabel} {storeOrGroupNumber}.  [{mainTableNamesToSearch.IndexOf(mainTableName) + 1} of {mainTableNamesToSearch.Count}]");
                            SetSplashScreenProgress(mainTableNamesToSearch.IndexOf(mainTableName) + 1, mainTableNamesToSearch.Count);

                            // This value decides both the single-table branch and whether the
                            // store number passed to ResolveDravezaStoreRscAsync is a vendor
                            // number.
                            var pos = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor;

                            // A single main table is retailed in one pass with the base RSC, or per
                            // eligible store with each store's own RSC when grouping is off on Epicor.
                            if (AlveTro.Common.Constants.SingleMainTablePolicy.IsSingleMainTable(mainTableName))
                            {
                                if (databaseService.UseStoreGrouping || !pos)
                                {
                                    // A single pass with the base RSC, limited to the rows
                                    // selected by the GrainScopeSql condition, which is appended
                                    // after " AND ".
                                    await databaseService.ExecuteAsync(MeltaNex.UpdateDIBMSURetail(mainTableName, " AND " + databaseService.GrainScopeSql(mainTableName), applicationSettingsService.RSC), commandTimeout: 300);
                                }
                                else
                                {
                                    var eligible = await databaseService.QueryAsync<EpicorSingleMainTableBuilder.EligibleStore>(
                                        EpicorCompassSingleTableSql.EligibleStoresSql, commandTimeout: 600)
                                        ?? new List<EpicorSingleMainTableBuilder.EligibleStore>();
                                    foreach (var store in eligible)
                                    {
                                        // The vendor store number is preferred and the store key
                                        // is used when it is null. The lookup is always made as a
                                        // vendor number here.
                                        var rsc = await ResolveDravezaStoreRscAsync(store.VendorStoreNumber ?? store.StoreKey, true);
                                        if (rsc == null)
                                            continue;
                                        // Each eligible store is retailed with its own RSC and
                                        // limited to its rows. Single quotes in the key are
                                        // doubled so it forms a valid SQL literal, e.g. A'1
                                        // becomes 'A''1'.
                                        await databaseService.ExecuteAsync(MeltaNex.UpdateDIBMSURetail(mainTableName, $" AND [{mainTableName}].[StoreNumber] = '{store.StoreKey.Replace("'", "''")}'", rsc), commandTimeout: 300);
                                    }
                                }
                            }
                            else
                            {
                                // Group tables keep the base RSC, and only store tables resolve a
                                // per-store RSC.
                                var rsc = applicationSettingsService.RSC;

                                if (storeGroupLabel == "Store")
                                {
                                    rsc = await ResolveDravezaStoreRscAsync(storeOrGroupNumber, pos);
                                    if (rsc == null)
                                    {
                                        continue;
                                    }
                                }

                                // An empty filter applies the update to the whole table.
                                var sql = MeltaNex.UpdateDIBMSURetail(mainTableName, "", rsc);
                                await databaseService.ExecuteAsync(sql, commandTimeout: 300);
                            }
                        }
                    }
                    // Reached only when no exception left the loop. Stores skipped for lack of an
                    // RSC do not make this false.
                    success = true;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, ex.Message);
                }
            }

            // The post-update step is removed in every case, including non-DRAVEZA setups and
            // failures, so it is not run again.
            PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.UpdateDIBMSURetail, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));

            LogSplashScreenToLogType = LogFileType.Undefined;
            return success;
        }

        /// <summary>
        /// Marks each row of every store or group main table 'Y' or 'N' in UserE4, depending on
        /// whether its SKU appears in that store's Compass_INX table. This runs only for the
        /// configured point-of-sale type when UseMySqlCompass is on.
        /// </summary>
        private async Task<bool> UpdateEpicorINXDataAsync()
        {
            var success = false;

            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor && databaseService.UseMySqlCompass)
            {
                try
                {
                    ShowSplashScreen();
                    this.LogSplashScreenToLogType = LogFileType.Undefined;

                    var dict = new Dictionary<string, List<string>>();
                    var mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(dict);

                    ShowSplashScreen();
                    foreach (var mainTableName in mainTableNamesToSearch)
                    {
                        // Errors are caught per table, so one failing table is logged and the loop
                        // moves on to the next.
                        try
                        {
                            // Single main tables are not store-specific and are skipped here.
                            if (AlveTro.Common.Constants.SingleMainTablePolicy.IsSingleMainTable(mainTableName))
                                continue;

                            var storeOrGroupNumber = databaseService.GetStoreOrGroupNameFromTableName(mainTableName);
                            var storeGroupLabel = mainTableName.StartsWith("StoreGroup") ? "Group" : "Store";

                            if (!SkipProcessingThisEpicorStoreNumber(storeOrGroupNumber))
                            {
                                // For example, store 104 is checked against Compass_INX_104.
                                var inxTableName = $"Compass_INX_{storeOrGroupNumber}";

                                var sql = MeltaNex.TableExistsEquals1SQL(inxTableName);
                                // The existence query yields 1 when the table exists. Stores
                                // without an INX table are left unchanged.
                                var existTest = await databaseService.QueryFirstAsync<int>(sql, commandTimeout: 600);
                                if (existTest == 1)
                                {
                                    SetSplashScreenState($"Updating Store Closeouts for {storeGroupLabel} {storeOrGroupNumber}.  [{mainTableNamesToSearch.IndexOf(mainTableName) + 1} of {mainTableNamesToSearch.Count}]");
                                    SetSplashScreenProgress(mainTableNamesToSearch.IndexOf(mainTableName) + 1, mainTableNamesToSearch.Count);

                                    // The LEFT OUTER JOIN keeps every main table row, so rows with
                                    // no match after trimming the INX item number get 'N' instead
                                    // of being skipped.
                                    var innerSql =
                                        $@"UPDATE [{mainTableName}]
                                             SET UserE4 = CASE WHEN inx.inx_item_number IS NULL THEN 'N' ELSE 'Y' END
	                                            FROM [{mainTableName}] m 
	                                            LEFT OUTER JOIN [{inxTableName}] inx on TRIM(inx.inx_item_number) = m.SKU";

                                    await databaseService.ExecuteAsync(innerSql, commandTimeout: 300);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, ex.Message);
                        }

                    }

                    // Because errors are caught per table, this is true even when some tables
                    // failed, and only an error outside the loop leaves it false.
                    success = true;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, ex.Message);
                }
            }

            // As in UpdateDIBMSURetail, the step is removed whether or not the update ran or
            // succeeded.
            PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.UpdateEpicorINXData, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.Remove));
            LogSplashScreenToLogType = LogFileType.Undefined;
            return success;
        }

    }

}
