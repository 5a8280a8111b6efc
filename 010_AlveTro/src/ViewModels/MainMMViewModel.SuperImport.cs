/*
 * Rebuilds the per-store main-table data after an import, with one store at a time shown on the
 * splash screen. It builds a store list from the store table and adds store or group names taken
 * from existing main-table names. It then makes sure an import-processing record exists for each
 * store matchup. Each store is filled either into its own `<base>_<store>_mainTable` (the POS
 * main-table path) or into the shared `mainTable` from a loaded SQL script. An RSC gate decides
 * per store whether it may be built and which RSC it is filtered to. Main-table names claimed by a
 * store are removed from `mainTableNames`, and the names left over get a final pass only if no
 * store threw.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.Native;
using DevExpress.Xpf.Core.ServerMode;
using DevExpress.Xpf.Grid;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Import;
using AlveTro.Data;
using AlveTro.Database;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Views;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using Velopack;
using Path = System.IO.Path;


namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Import data.
        /// </summary>
        /// <returns>Task.</returns>
        private async Task ProcessImport_SuperAsync(string sqlFileName)
        {
            // For a single-store POS, prune stores left over from a previous multi-store setup.
            if (applicationSettingsService.PointOfSaleSystem.IsSingleStorePOS || await StoreTableIsSingleStoreZeroAsync())
                await PruneOrphanedStoresForSingleStorePOSAsync();

            // Get the list of stores
            List<string> storeList = new();
            // A null store number becomes an empty string. The skip check runs first, and the
            // empty-string test then keeps empty numbers out of the list.
            foreach (object sn in await uniqueListService.CreateUniqueStoreNumberListStoreTableAsync())
            {
                var s = sn?.ToString() ?? string.Empty;
                if (!SkipProcessingThisEpicorStoreNumber(s) && !string.IsNullOrEmpty(s))
                    storeList.Add(s);
            }

            // Padding to five characters with zeros sorts numeric store numbers by value: "7"
            // becomes "00007" and sorts before "12" ("00012"), where a plain string sort would put
            // "12" first. Strings of five or more characters are compared unchanged.
            if (storeList.Count > 0)
                storeList = storeList.OrderBy(x => x.PadLeft(5, '0')).ToList();

            // The splash screen is shown here and again for each store before its work starts.
            ShowSplashScreen();

            // Get the import processing records
            List<ImportProcessing> importProcessings = (await databaseService.FindAsync<ImportProcessing>()).ToList();

            // Only the splash text changes here; progress is set later, inside the store loop.
            SetSplashScreenState("Preparing Store Data...");

            // Get the stores not to process
            List<string> excludeStores = databaseService.StoresToExclude;

            logger.LogInformation("Processing Import using SuperAsync:");

            // Get the list of mainTables to search
            List<string> mainTableNames = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());

            await UseMySqlCompassImportAsync();

            // Add any mainTable stores to the storeList
            foreach (var tableName in mainTableNames)
            {
                // Names taken from main tables are appended after the sort, so they come after the
                // store-table stores, in `mainTableNames` order. A name is added only when no
                // case-insensitive match is already in the list.
                var storeName = databaseService.GetStoreOrGroupNameFromTableName(tableName);
                if (!storeList.Contains(storeName, StringComparer.OrdinalIgnoreCase) && !string.IsNullOrEmpty(storeName))
                    storeList.Add(storeName);
            }

            // The `?? []` turns a null query result into an empty sequence, so the matchup loops
            // below and the XPOSPRO filter still run.
            var globalStoreMatchUps = await databaseService.QueryAsync<GlobalFileConfig>("SELECT * FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='STOREMATCHUP'") ?? [];
            var storeRscMatches = (await databaseService.QueryAsync<GlobalFileConfig>("SELECT * FROM GlobalFileConfig WHERE Section='SETTINGS' AND Name='STORERSC'") ?? []).ToList();

            // Each matchup with a non-null Value needs an `ImportProcessing` row for that POS
            // store number and the current POS type name. A missing row is inserted with an empty
            // DLL name and zero records. It is also added to `importProcessings`, so the store
            // loop below finds it and takes its base name from it.
            foreach (var globalStoreMatchUp in globalStoreMatchUps.Where(x => x.Value != null))
            {
                var importProcessing = importProcessings.Where(x => x.POSStoreNumber.Equals(globalStoreMatchUp.Value, StringComparison.OrdinalIgnoreCase)
                && x.POSName == applicationSettingsService.PointOfSaleSystemTypeName).FirstOrDefault();
                if (importProcessing == null)
                {
                    importProcessing = new()
                    {
                        POSName = applicationSettingsService.PointOfSaleSystemTypeName,
                        BaseImportFileName = applicationSettingsService.PointOfSaleSystemTypeName,
                        CreateDate = DateTime.Now,
                        DLLName = string.Empty,
                        POSStoreNumber = globalStoreMatchUp.Value,
                        RecordsImported = 0
                    };

                    await databaseService.InsertAsync(importProcessing);
                    importProcessings.Add(importProcessing);
                }
            }
            // Any exception caught in the store loop sets this flag, which later blocks the pass
            // over unclaimed main tables.
            bool hasError = false;

            // Remove Store data for stores that have no store matchup
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.XPOSPRO)
            {
                // For XPOSPRO, a store whose number is not the Value of any STOREMATCHUP row is
                // dropped from this run. Its `SpruceWareNet_<store>_mainTable` is dropped, it is
                // removed from `storeList`, and its rows are deleted from the shared `mainTable`.
                // This comparison uses `==`, so it is case-sensitive.
                var notFoundInMatchup = storeList.Where(x => !globalStoreMatchUps.Any(v => v.Value == x)).ToList();
                foreach (var notFOund in notFoundInMatchup)
                {
                    string storeTable = "SpruceWareNet_" + notFOund + "_mainTable";
                    await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(storeTable));

                    storeList.Remove(notFOund);
                }
                string sql = "DELETE FROM mainTable WHERE StoreNumber IN @StoreNumberList;";
                await databaseService.ExecuteAsync(sql, new { StoreNumberList = notFoundInMatchup });
            }

            // Loop thru the stores and update the mainTable
            foreach (var storeNumber in storeList)
            {
                // The loop awaits 10 ms before each store.
                await Task.Delay(10);
                // Excluded stores are matched ordinally and skipped with no work, so they get no
                // splash update and no log line.
                if (!excludeStores.Contains(storeNumber, StringComparer.Ordinal))
                {
                    try
                    {
                        ShowSplashScreen();
                        // Progress uses Count + 1 as its maximum, so with three stores it shows
                        // 1/4, 2/4, 3/4 and never fills. The state text and the log use the plain
                        // Count (1/3 to 3/3). IndexOf finds the first occurrence of the store
                        // number in the list.
                        SetSplashScreenProgress(storeList.IndexOf(storeNumber) + 1, storeList.Count + 1);
                        SetSplashScreenState($"Updating Store Data {storeNumber} [{storeList.IndexOf(storeNumber) + 1}/{storeList.Count}]");
                        logger.LogInformation($"  Process Store Data {storeNumber} [{storeList.IndexOf(storeNumber) + 1}/{storeList.Count}]");
                        // Find the import processing record for the store
                        var importProcessing = importProcessings.Where(x => x.POSStoreNumber.Equals(storeNumber, StringComparison.OrdinalIgnoreCase)
                                                && x.POSName == applicationSettingsService.PointOfSaleSystemTypeName).FirstOrDefault();

                        string baseName = string.Empty;
                        // With no processing record, the code looks for a matchup whose Key equals
                        // the store number ordinally. If none is found, it inserts one with the
                        // fixed key "99999" and the store number as its Value. The new
                        // `ImportProcessing` here is built in memory only; it is not inserted and
                        // not added to `importProcessings`.
                        if (importProcessing == null)
                        {
                            var storeMatchup = globalStoreMatchUps.Where(x => x.Key.Equals(storeNumber, StringComparison.Ordinal)).FirstOrDefault();
                            if (storeMatchup == null)
                            {
                                storeMatchup = new GlobalFileConfig()
                                {
                                    Section = "SETTINGS",
                                    Name = "STOREMATCHUP",
                                    Key = "99999",
                                    Value = storeNumber
                                };
                                await databaseService.InsertAsync(storeMatchup);
                            }
                            baseName = applicationSettingsService.PointOfSaleSystemTypeName;
                            importProcessing = new()
                            {
                                POSName = applicationSettingsService.PointOfSaleSystemTypeName,
                                BaseImportFileName = baseName,
                                CreateDate = DateTime.Now,
                                DLLName = string.Empty,
                                POSStoreNumber = storeNumber.Trim(),
                                RecordsImported = 0
                            };
                        }
                        else if (!string.IsNullOrEmpty(importProcessing.DLLName))
                            baseName = importProcessing.DLLName;
                        else if (!string.IsNullOrEmpty(importProcessing.BaseImportFileName))
                            baseName = importProcessing.BaseImportFileName;
                        else if (!string.IsNullOrEmpty(importProcessing.POSName))
                            baseName = importProcessing.POSName;
                        else
                            baseName = applicationSettingsService.PointOfSaleSystemTypeName;

                        // The base name comes from the first non-empty of DLLName,
                        // BaseImportFileName and POSName, falling back to the current POS type
                        // name. For example, base "X" and store "12" give "X_12_mainTable".
                        string storeMainTableName = baseName + "_" + storeNumber + "_mainTable";

                        // Every case-insensitive match is removed, so this table is treated as
                        // claimed. After the loop, `mainTableNames` holds only tables that no
                        // listed store used, and those feed the final pass.
                        if (mainTableNames.Contains(storeMainTableName, StringComparer.OrdinalIgnoreCase))
                        {
                            mainTableNames.RemoveAll(x => string.Equals(x, storeMainTableName, StringComparison.OrdinalIgnoreCase));
                            logger.LogInformation("    mainTable Name " + storeMainTableName + " found.");
                        }
                        else
                        {
                            logger.LogInformation("    mainTable Name " + storeMainTableName + " DOES NOT EXIST.");
                        }

                        // Whether the table exists is checked directly in
                        // `INFORMATION_SCHEMA.TABLES` by name, apart from `mainTableNames`. Any
                        // returned row counts as existing.
                        var tableResult = await databaseService.QueryAsync<object>("SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = @TableName", new { TableName = storeMainTableName }) ?? [];
                        var doesStoreTableExist = tableResult.FirstOrDefault();
                        bool storeMainTableExisits = doesStoreTableExist != null;

                        //Build the Skus
                        if (excludeStores.Contains(storeNumber, StringComparer.Ordinal))
                        {
                            if (storeMainTableExisits)
                            {
                                await databaseService.ExecuteAsync(FenteBexQLHelper.GetSQL(SQLOperationEnum.Delete,
                                    MM2TableEnum.mainTable, storeMainTableName));
                            }
                        }
                        else
                        {
                            ShowSplashScreen();
                            // On the POS main-table path each store gets its own table. Otherwise
                            // rows go into the shared `mainTable`, keyed by StoreNumber.
                            if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                            {
                                logger.LogInformation("    mainTable updating using UsePOSMainTable = True");

                                // This exception is caught by the catch below, so it marks the run
                                // as failed rather than stopping the other stores.
                                if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor && await UseMySqlCompassImportAsync())
                                    throw new Exception("UseMySqlCompassImportAsync is not supported for Epicor using Super_Async");

                                // When `posIngestBuiltMainTables` is set, the tables come already
                                // built. A store without one is skipped with no error. A store
                                // that has one skips the rebuild and goes straight to the
                                // description updates.
                                if (posIngestBuiltMainTables && !storeMainTableExisits)
                                {
                                    logger.LogInformation("    {Table} was not built by the ingest; skipping.", storeMainTableName);
                                    continue;
                                }

                                if (!posIngestBuiltMainTables)
                                {
                                    // The table named with a double underscore, that is with an
                                    // empty store segment, is dropped before the RenameTable SQL
                                    // generated for this store's table runs.
                                    var sqlStatement = baseName + "__mainTable";
                                    await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(sqlStatement));
                                    var sqlStatement2 = FenteBexQLHelper.GetSQL(SQLOperationEnum.RenameTable, MM2TableEnum.mainTable, storeMainTableName);
                                    await databaseService.ExecuteAsync(sqlStatement2);
                                    // There are three ways to fill the table: the Propello service
                                    // for PROPELLOCloud, a Sybefen insert followed by MAP pricing
                                    // when the primary vendor is Sybefen, and otherwise a generic
                                    // insert from the Store table.
                                    if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.PROPELLOCloud)
                                    {
                                        await _propelloImportService.BuildStoreMainTableFromPropello(storeNumber, storeMainTableName,
                                            SetSplashScreenState, SetSplashScreenProgress);
                                    }
                                    else if (applicationSettingsService.PrimaryVendorType == VendorTypeEnum.Sybefen)
                                    {
                                        // Sybefen stores take their rows from Store and Sybefen data, then
                                        // get MAP pricing applied on top.
                                        var insertInto2 = await sqlScriptService.SybefenInsertIntoMainTableFromStoreAndSybefenCurrentAsync(storeNumber, "Store", storeMainTableName, "");
                                        await databaseService.ExecuteAsync(insertInto2);
                                        SetSplashScreenState($"Updating Sybefen MAP Pricing for Store {storeNumber}");
                                        await databaseService.ExecuteAsync(MeltaNex.UpdateSybefenMapPricing(storeMainTableName, ""));
                                    }
                                    else
                                    {
                                        // RSC columns are included only for XPOSPRO and only when
                                        // the ShowRscs setting is true, which defaults to false.
                                        bool showRscs = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.XPOSPRO
                                            && applicationSettingsService.GetValue<bool>(ApplicationSettingKey.ShowRscs, false);
                                        var insertInto = MeltaNex.InsertStoreTempToMainTableSQL("Store", storeMainTableName, showRscs);
                                        // Only move the Skus with the RSC of THIS store.
                                        var rscResult = Common.Services.Import.RscGate.Evaluate(await databaseService.GetSpecificRSCAsync(storeNumber));
                                        int count = 0;
                                        // A store that fails the RSC gate has its freshly renamed
                                        // table dropped and a configuration error reported. It is
                                        // then skipped with `continue` before the description
                                        // updates, and `hasError` is not set.
                                        if (!rscResult.CanBuild)
                                        {
                                            logger.LogWarning("Store {Store}: {Detail} Main table not built.", storeNumber, rscResult.Detail);
                                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(storeMainTableName));
                                            storeConfigurationIssues.Report(storeNumber, StoreConfigSeverity.Error, rscResult.Issue!, rscResult.Detail!);
                                            continue;
                                        }
                                        else if (rscResult.FilterRsc != null)
                                        {
                                            // The RSC filter works by text replacement and needs
                                            // the exact substring ".[StoreNumber] = @StoreNumber"
                                            // in the generated SQL. When the substring is present,
                                            // the AND condition on `MMVendorData.RSC` is added to
                                            // the WHERE clause, so rows with another RSC are not
                                            // inserted.
                                            var whereClause = ".[StoreNumber] = @StoreNumber";
                                            insertInto = insertInto.Replace(whereClause, whereClause + " AND [MMVendorData].[RSC] = @RSC ");
                                            // A command timeout of 0 is passed, which for ADO.NET
                                            // commands means no time limit. The returned count is
                                            // the number of affected rows.
                                            count = await databaseService.ExecuteAsync(insertInto,
                                                new { StoreNumber = storeNumber, RSC = rscResult.FilterRsc }, commandTimeout: 0);
                                        }
                                        else
                                            count = await databaseService.ExecuteAsync(insertInto, new { StoreNumber = storeNumber }, commandTimeout: 0);

                                        // The splash message is shown only when at least one row
                                        // moved.
                                        if (count > 0)
                                            SetSplashScreenState($"Moved {count} Skus to {storeMainTableName}");
                                        // Duplicates are removed after each insert, with a
                                        // 600-second timeout.
                                        await databaseService.ExecuteAsync(MeltaNex.RemoveDuplicatesFromMainTable(storeMainTableName), commandTimeout: 600);
                                    }
                                }

                                // Update Sku Exception table
                                SetSplashScreenState($"Updating Sku Exception/Custom Group Sku Descriptions");
                                // The description updates run for every store that reaches this
                                // point on the POS path, including tables the ingest built.
                                var sql2 = MeltaNex.UpdateSkuExceptionsDescriptions(storeMainTableName);
                                await databaseService.ExecuteAsync(sql2);
                                // Update Custom Group Skus table
                                var sql3 = MeltaNex.UpdateCustomGroupSkuDescriptions(storeMainTableName);
                                await databaseService.ExecuteAsync(sql3);
                                // These two statements cover the whole SkuExceptions and
                                // CustomGroupSkus tables, not just this store. Any description
                                // still null after the updates above becomes 'Not in Database'.
                                var sql4 = "UPDATE SkuExceptions SET Description = N'Not in Database' WHERE Description IS NULL";
                                await databaseService.ExecuteAsync(sql4);
                                var sql5 = "UPDATE CustomGroupSkus SET Description = N'Not in Database' WHERE Description IS NULL";
                                await databaseService.ExecuteAsync(sql5);
                            }
                            else
                            {
                                // On this path, the store's rows in the shared `mainTable` are
                                // deleted before the RSC gate runs. A store that then fails the
                                // gate is left with no rows.
                                var tableName = "mainTable";
                                var storeTableName = "Store";

                                // Remove any previous RecordMaster records for this store
                                await databaseService.ExecuteAsync($"DELETE FROM [{tableName}] WHERE StoreNumber = @StoreNumber", new { StoreNumber = storeNumber });

                                // These placeholders are replaced in the loaded script: the store
                                // number, the source table `Store`, and the target `mainTable`.
                                var scriptVariables = new List<ScriptVariable>(3)
                                {
                                    new ScriptVariable { Variable="{StoreNumber}", Value = storeNumber },
                                    new ScriptVariable { Variable="{storeTable}", Value = storeTableName },
                                    new ScriptVariable { Variable="{mainTable}", Value = tableName }
                                };

                                // Load the import script for this store
                                var sqlFileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(sqlFileName);
                                // The script is loaded by file name without extension, so
                                // "Import.sql" is loaded as "Import".
                                string mmudSql = await sqlScriptService.LoadScriptAsync(sqlFileNameWithoutExtension, "", scriptVariables);
                                var rscResult = Common.Services.Import.RscGate.Evaluate(await databaseService.GetSpecificRSCAsync(storeNumber));
                                if (!rscResult.CanBuild)
                                {
                                    logger.LogWarning("Store {Store}: {Detail} Not added to the main table.", storeNumber, rscResult.Detail);
                                    storeConfigurationIssues.Report(storeNumber, StoreConfigSeverity.Error, rscResult.Issue!, rscResult.Detail!);
                                    continue;
                                }
                                else if (rscResult.FilterRsc != null)
                                    mmudSql = mmudSql.Replace($"LEFT OUTER JOIN MMVendorData ON MMVendorData.SKU = [{storeTableName}].SKU",
                                        $"LEFT OUTER JOIN MMVendorData ON MMVendorData.SKU = [{storeTableName}].SKU AND MMVendorData.RSC = @RSC");

                                // `RSC` is passed even when it is null, and in that case the
                                // unchanged script does not refer to it. No command timeout is
                                // given here.
                                await databaseService.ExecuteAsync(mmudSql, new { StoreNumber = storeNumber, RSC = rscResult.FilterRsc });
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure is logged and marks the run as failed; the loop goes on with
                        // the remaining stores and the orphan-table pass is skipped.
                        logger.LogError(e, e.Message);
                        hasError = true;
                        continue;
                    }
                }
            }



            // hasError is set when a store fails, so this pass only runs after a clean store loop
            // with unclaimed tables left.
            if (!hasError && mainTableNames.Count > 0)
            {
                // This pass handles main tables that no store in `storeList` claimed. Each table's
                // store or group name is taken from its table name.
                foreach (var mainTableName in mainTableNames)
                {
                    string storeMainTableName = mainTableName;
                    string storeNumber = databaseService.GetStoreOrGroupNameFromTableName(storeMainTableName);
                    if (!SkipProcessingThisEpicorStoreNumber(storeNumber))
                    {
                        // Unlike the store loop, the progress maximum here is the plain Count, so
                        // the last table fills the bar.
                        SetSplashScreenProgress(mainTableNames.IndexOf(storeMainTableName) + 1, mainTableNames.Count);
                        SetSplashScreenState($"Updating Store/Vendor Data {storeNumber} [{mainTableNames.IndexOf(storeMainTableName) + 1}/{mainTableNames.Count}]");


                        // Remove any RecordMaster_<Store> records for this store
                        await databaseService.ExecuteAsync($"DELETE FROM [{storeMainTableName}] WHERE StoreNumber = @StoreNumber", new { StoreNumber = storeNumber });

                        // Here `{mainTable}` is the leftover table's own name rather than the
                        // shared `mainTable`.
                        var scriptVariables = new List<ScriptVariable>(3)
                        {
                            new ScriptVariable { Variable="{StoreNumber}", Value = storeNumber },
                            new ScriptVariable { Variable="{storeTable}", Value = "Store" },
                            new ScriptVariable { Variable="{mainTable}", Value = storeMainTableName }
                        };
                        // Unclaimed tables are only refilled for DRAVEZA catalog users on the POS main
                        // table path; otherwise their rows were already deleted and stay empty.
                        if (applicationSettingsService.UsesDravezaCatalog() && applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                        {
                            var sqlFileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(sqlFileName);
                            string sql1 = await sqlScriptService.LoadScriptAsync(sqlFileNameWithoutExtension, "", scriptVariables);
                            // A failed RSC gate only reports the issue. The table keeps the empty
                            // state left by the delete above.
                            var rscResult = Common.Services.Import.RscGate.Evaluate(await databaseService.GetSpecificRSCAsync(storeNumber));
                            if (!rscResult.CanBuild)
                            {
                                logger.LogWarning("Store {Store}: {Detail} Not added to {Table}.", storeNumber, rscResult.Detail, storeMainTableName);
                                storeConfigurationIssues.Report(storeNumber, StoreConfigSeverity.Error, rscResult.Issue!, rscResult.Detail!);
                            }
                            else
                            {
                                // As in the store loop, the RSC condition goes into the LEFT OUTER
                                // JOIN, so rows are kept and only their vendor columns are
                                // limited.
                                if (rscResult.FilterRsc != null)
                                    sql1 = sql1.Replace($"LEFT OUTER JOIN MMVendorData ON MMVendorData.SKU = [Store].SKU",
                                        $"LEFT OUTER JOIN MMVendorData ON MMVendorData.SKU = [Store].SKU AND MMVendorData.RSC = @RSC");

                                // The refill runs with a 600-second timeout, using the same script
                                // and parameters as the shared-table path.
                                await databaseService.ExecuteAsync(sql1, new { StoreNumber = storeNumber, RSC = rscResult.FilterRsc }, commandTimeout: 600);
                            }
                        }
                    }
                }
            }
        }

    }
}
