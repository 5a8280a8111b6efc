/*
 * Runs the Epicor import from the Compass MySQL source into the local SQL database, one store
 * after another. The main entry point checks the option setting, debugger state and server
 * reachability, then opens one Compass connection. Over that connection it refreshes the store
 * models, registers stores that have no Vendor Store Number and prunes the ImportProcessing table.
 * For each store it then runs up to three passes in order: deleted items when the application
 * setting enables them, discontinued items, and inventory items. The same raw-data export and open
 * connection are shared by every pass. A second, per-store routine keyed by StoreManagerInfo runs
 * the same three passes into tables named after the Vendor Store Number. A helper drops tables
 * whose names match a LIKE pattern, with progress shown on the splash screen.
 */
using DevExpress.Export;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.ServerMode;
using DevExpress.Xpf.Docking;
using DevExpress.XtraReports.UI;
using AlveTro.ClassLibraries.BlobService.ResponseModels;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.EpicorCompass;
using AlveTro.Common.Services;
using AlveTro.Data;
using AlveTro.Database;
using AlveTro.DataImport;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography.X509Certificates;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.TextFormatting;
using System.Xml.Linq;
using Velopack.Locators;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using Tuple = System.Tuple;
using IDbConnection = System.Data.IDbConnection;
using Serilog.Events;
using Velopack;
using System.ServiceProcess;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel:ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// Applies the Compass/MySql Epicor ETL.
        /// </summary>
        private async Task<bool> ImportEpicorDataMySqlCompassAsync(ModifierKeys? modifierKeys = null)
        {
            //---------------------------------------------------------------
            // use the MySql import manager when it is enabled
            if (databaseService.UseMySqlImportManager)
            {
                // When the import manager is enabled, the whole ETL goes to that routine and its
                // result is returned unchanged. None of the checks or steps below run in that
                // case.
                return await ImportEpicorDataUsingMySqlImportManagerAsync(modifierKeys);
            }
            //---------------------------------------------------------------

            bool importResult = false;
            logger.LogInformation("Beginning ImportEpicorDataMySqlCompassAsync");
            //******************************************
            //confirm mysql/compass connection settings
            if (!mySqlConnectionDetail.UseMySqlCompass)
            {

                // Returns false before any database work when the Compass import is switched off
                // in the options.
                ShowNotification("Import Not Enabled", "MySql/Compass Import is Disabled", "in Tools/Options.");
                return false;
            }

            //*******************************************
            //  Get the pending ImportProcessing rows
            //--------------------------------------------
            var newUpdateImportProcessingRows = (await databaseService.QueryAsync<ImportProcessing>("Select * FROM ImportProcessing")??new List<ImportProcessing>()).ToList();
            // The whole ImportProcessing table is loaded into a copy. That copy is later pruned
            // down to the rows that get deleted; a null query result becomes an empty list.
            List<ImportProcessing>? importProcessings = newUpdateImportProcessingRows.ToList();

            // With a debugger attached the method always returns false, so the import steps below
            // never run in a debug session.
            if (Debugger.IsAttached)
            {
                ShowNotification("Import Not Possible in Debugger Mode", "MySql/Compass Import is not Available", "");
                return false;
            }

            // The reachability check runs before the splash screen is shown or any connection is
            // opened, so an unreachable server just returns false.
            if (!await CompassServerIsReachableAsync())
            {
                return false;
            }

            #region Import Epicor MySQL Data for UML SKU List
            // The raw export is fetched once and passed to each store's deleted-items and
            // inventory passes. It may be null.
            ExportMySqlRawDataResponse? exportMySqlRawData = await this.GetExportMySqlRawData();

            #endregion


            using DbConnection compassConnection = connectionFactory.CreateConnection(mySqlConnectionDetail.MySqlConnectionString);
            {
                // The try covers everything from the splash screen onward. Failures not caught per
                // store land in the outer catch, and the finally block always closes the Compass
                // connection.
                try
                {
                    // Show the splash screen with a label
                    ShowSplashScreen();

                    // Open the connection
                    await compassConnection.OpenAsync();

                    // set progress
                    SetSplashScreenProgress(1.0, 2.0);

                    // Update the splash screen label
                    SetSplashScreenState("Connected to Compass Database Successfully");

                    #region Retrieve the POS to Compass mapping table
                    //Get the POSMapping table for POS Store/Label/Char etc. mapping: CONVERSION VALUE
                    List<MySqlStoreConversion> POSStoreConversionList = await mySqlCompassLocalDataService.GetPOSStoreConversionListAsync();

                    #endregion

                    // Get the list of stores to exclude from the database

                    _ = new List<string>();
                    // This list of stores to exclude is read here but not used again in this
                    // method.
                    List<string> storesToExclude = databaseService.StoresToExclude;


                    // Refresh the store models of the epicorStoreNumberService
                    var getStoreModelsResponse = await epicorStoreNumberService.RefreshStoreModelsAsync();
                    // If the store models cannot be refreshed, the splash screen is hidden, the
                    // first exception message is shown, and the method returns false. The finally
                    // block still closes the connection.
                    if (!getStoreModelsResponse.IsSuccess)
                    {
                        HideSplashScreen();
                        // Something happened!
                        MessageBoxService.ShowMessage(getStoreModelsResponse?.Exceptions?.FirstOrDefault()?.Message, "Connection Error", MessageButton.OK, MessageIcon.Warning);
                        return false;
                    }

                    // Register stores that have no Vendor Store Number so they import under their POS store number
                    if (databaseService.UseStoreManagerInfo)
                    {
                        // The count returned here is only logged; it does not change which stores
                        // are processed below.
                        int unexcludedCount = await StoreManagerInfoWriter.UnexcludeUnmappedStoresOnceAsync(databaseService, globalFileConfigService);
                        if (unexcludedCount > 0)
                        {
                            logger.LogInformation("MySql import: re-enabled {Count} store(s) previously auto-excluded for having no Vendor Store Number.", unexcludedCount);
                        }

                        // Unmapped stores are the refreshed models flagged IsUnmapped. StoreModels
                        // is assumed non-null once the refresh succeeds.
                        List<EpicorStoreFactoryStoreModel> unmappedStores = epicorStoreNumberService.StoreModels!.Where(x => x.IsUnmapped).ToList();
                        if (unmappedStores.Count > 0)
                        {
                            // Distinct ensures at most one StoreManagerInfo insert per ordinal,
                            // even when several models share it.
                            List<int> unmappedOrdinals = unmappedStores.Select(x => x.PosStoreCharOrdinal).Distinct().ToList();
                            List<StoreManagerInfo> existingStores = (await databaseService.QueryAsync<StoreManagerInfo>(
                                "SELECT * FROM StoreManagerInfo WHERE DeleteDate IS NULL AND PosStoreCharOrdinal IN @ordinals",
                                new { ordinals = unmappedOrdinals }) ?? new List<StoreManagerInfo>()).ToList();
                            // Null ordinals become -1 and are filtered out, so only real,
                            // non-deleted ordinals block a new insert.
                            HashSet<int> existingOrdinals = new HashSet<int>(existingStores.Select(x => x.PosStoreCharOrdinal ?? -1).Where(o => o >= 0));

                            // Ordinals are handled in ascending order, so inserts, log lines and
                            // warnings come out sorted.
                            foreach (int ordinal in unmappedOrdinals.OrderBy(o => o))
                            {
                                string label = PosStoreCharHelper.ToDisplayLabel(ordinal);
                                if (!existingOrdinals.Contains(ordinal))
                                {
                                    // PosStoreNumber is the decimal text for ordinals below 32 and
                                    // the character otherwise. For example, ordinal 5 gives "5"
                                    // and ordinal 65 gives "A".
                                    await databaseService.InsertAsync(new StoreManagerInfo
                                    {
                                        PosStoreCharOrdinal = ordinal,
                                        PosStoreNumber = ordinal < 32 ? ordinal.ToString() : ((char)ordinal).ToString(),
                                        Excluded = false,
                                        CreateDate = DateTime.Now,
                                        LastUpdate = DateTime.Now
                                    });
                                    logger.LogInformation("MySql import: registered store ordinal {Ordinal} ({Label}) with no Vendor Store Number — importing under its POS store number", ordinal, label);
                                }
                                // The warning is reported for every unmapped ordinal on every run,
                                // including ordinals registered on an earlier run.
                                storeConfigurationIssues.Report(label, StoreConfigSeverity.Warning, "no Vendor Store Number assigned", "imported under its POS store number; assign a Vendor Store Number in Store Manager");
                            }
                        }
                    }

                    // keep the pending ImportProcessing rows of the stores that are imported
                    using (var storeICounter = epicorStoreNumberService.StoreModels!.ToList().GetEnumerator())
                    {
                        // Rows removed from the list in this loop are the ones left in the table.
                        // These are ToDelete price-update rows whose description names a store
                        // that is not ignored.
                        while (storeICounter.MoveNext())
                        {
                            var es = storeICounter.Current;

                            if (!es.Ignore)
                            {
                                // ToList takes a snapshot of the matches, so removing items from
                                // importProcessings does not break the enumeration.
                                foreach (ImportProcessing ip in importProcessings.Where(x => x.Description.Contains(" Prices updated to Store ") && x.ToDelete && x.Description.Contains($" to Store {es.POSStoreNumber}")).ToList())
                                {
                                    importProcessings.Remove(ip);
                                }

                            }
                        }
                    }
                    // delete the ImportProcesses
                    foreach (ImportProcessing ip in importProcessings)
                    {
                        // Every row still in the list is deleted one at a time by its ID, which is
                        // formatted straight into the SQL text.
                        await databaseService.ExecuteAsync($"DELETE FROM ImportProcessing WHERE ID = {ip.ID}");
                    }

                    // Only non-ignored store models are processed. Their count and positions feed
                    // the "Store n of m" splash text.
                    var storesToProcess = epicorStoreNumberService.StoreModels!
                                              .Where(x => !x.Ignore)
                                              .ToList();

                    foreach (var storeSkuInfo in storesToProcess)
                    {
                        try
                        {
                            //    In Compass SQL Server database - Column 'POSconv' , lookup 'convCompassStoreBoth' 
                            string storeCompassTableName = GetCompassINTableName(storeSkuInfo, POSStoreConversionList, epicorStoreNumberService.HasBigLittle, out string convertedStoreNumber);

                            #region create Store Table if Not Exists & Update Store Table


                            //If store is not to be imported, skip it
                            if (storeSkuInfo.Ignore == true)
                            {
                                this.logger.LogInformation("Store " + convertedStoreNumber + " is EXCLUDED in MM Options and will not process.");
                                importResult = true;
                                continue;
                            }


                            // Next, the Store rows for the converted number are removed and
                            // replaced by a single placeholder SKU '9999999' row with
                            // OrderMultiple 0. Both statements run in one batch before any Compass
                            // data is read.
                            this.logger.LogInformation($"Store {convertedStoreNumber}[{storeSkuInfo.POSStoreNumber}] -  will be imported to {storeCompassTableName}");

                            // delete the store sku
                            await databaseService.ExecuteAsync(
                                "DELETE FROM Store WHERE StoreNumber = @StoreNumber; " +
                                "INSERT INTO [dbo].[Store] ([SKU],[StoreNumber],[OrderMultiple]) VALUES ('9999999', @StoreNumber, 0);",
                                new { StoreNumber = convertedStoreNumber });
                            #endregion

                            //***************************************
                            //get the epicor items     
                            SetSplashScreenState($"Finding Updates for Store {convertedStoreNumber} [Store {storesToProcess.IndexOf(storeSkuInfo) + 1} of {storesToProcess.Count}]");
                            //--------------------------------------




                            Stopwatch storeStopWatch = new Stopwatch();
                            // The stopwatch times all three passes for this store.
                            storeStopWatch.Start();

                            //***************************************
                            //deleted epicor items - Import to Compass_dw
                            #region Deleted Updates for Store

                            bool doDeleteProcessing = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.PostUpdateDeleteProcessingEnabled, false);
                            // The deleted-items table name is derived from the IN table name. For
                            // example, "Compass_IN_104" becomes "Compass_dw_item_104".
                            string compassDWTableName = storeCompassTableName.Replace("Compass_IN", "Compass_dw_item");
                            //IF ENABLED
                            if (doDeleteProcessing == true)
                            {
                                // check deleted items table for remove.

                                logger.LogInformation("  Processing Deleted Items for Store " + convertedStoreNumber + " to Table " + compassDWTableName);
                                SetSplashScreenState("  Processing Deleted Items for Store " + convertedStoreNumber);
                                // The deleted-items pass is keyed by the store's character number,
                                // not the converted number used for the Store table.
                                await ProcessDWINUpdates(compassConnection, storeSkuInfo.POSStoreNumber_char, compassDWTableName, convertedStoreNumber, false, exportMySqlRawData);
                            }
                            #endregion

                            //***************************************
                            //discontinued epicor items - must remove computed price & cust_computed_price==null from store table 
                            #region Discontinued (DWIN) Updates for Store
                            try
                            {
                                // For example, "Compass_IN_104" becomes "Compass_INX_104".
                                string compassINXTableName = storeCompassTableName.Replace("Compass_IN", "Compass_INX");// Table Name=for inx tables
                                logger.LogInformation("  Processing Discontinued Items for Store " + convertedStoreNumber + " to Table " + compassINXTableName);
                                SetSplashScreenState("  Processing Discontinued Items for Store " + convertedStoreNumber);
                                // A true result means this store had discontinued updates, which
                                // records one DiscontinuedUpdates step for the store. Any
                                // exception from this block is swallowed so the inventory pass
                                // still runs.
                                var updatedStore = await ProcessINXUpdatesAsync(compassConnection, storeSkuInfo.POSStoreNumber, compassINXTableName);
                                //post update processing step - record step 10
                                //If store was updated
                                if (updatedStore)
                                {
                                    //Updated one store, so record the update
                                    PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.DiscontinuedUpdates, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.ForStore));
                                }
                            }
                            catch (Exception)
                            {
                                //may be a store with no INX table yet, go on with the inventory updates
                            }


                            #endregion
                            //***************************************
                            //inventory epicor items 
                            #region Inventory Updates for Store


                            logger.LogInformation("  Processing Inventory Items for Store " + convertedStoreNumber + " to Table " + storeCompassTableName);
                            SetSplashScreenState("  Processing Inventory Items for Store " + convertedStoreNumber);


                            // The inventory pass reads from the store's IN table and writes under
                            // the converted store number.
                            await ProcessINUpdates(compassConnection, storeSkuInfo.POSStoreNumber, storeCompassTableName, convertedStoreNumber, false, exportMySqlRawData);


                            #endregion
                            storeStopWatch.Stop();

                            logger.LogInformation("  Processing Time for Store " + convertedStoreNumber + " was " + storeStopWatch.Elapsed.ToHumanReadableString());
                            // The elapsed time is rounded to one decimal place, so 12.345 seconds
                            // shows as 12.3 Seconds.
                            SetSplashScreenState($"  Processing Time for Store {convertedStoreNumber} was {Math.Round(storeStopWatch.Elapsed.TotalSeconds, 1)} Seconds");
                        }
                        catch (Exception ex)
                        {
                            // A failing store is logged, and the loop moves on to the next store.
                            this.logger.LogError(ex, "Error 2000 Processing Store " + storeSkuInfo.POSStoreNumber + " from MySql ");
                        }

                        // importResult becomes true after any store iteration, even one that
                        // failed. It stays false only when no store is processed or a failure
                        // happens before the loop.
                        importResult = true;
                    }

                    int importedStoreCount = storesToProcess.Count(x => !x.Ignore);
                    SetSplashScreenState($"Imported {importedStoreCount} store(s) — now rebuilding pricing tables (this can take several minutes)…");
                    // The 2.5 second pause keeps the summary message on the splash screen before
                    // the method returns.
                    await Task.Delay(2500);
                } // end try catch
                catch (Exception ex)
                {
                    // The user is notified and the error is logged. importResult is still
                    // returned, so it can be true if the failure came after at least one store.
                    NotifyImportError("Connection to Epicor Compass failed.\n\nCheck the connection, and contact support if the issue continues.",
                        "Connection Error", ex);
                    logger.LogError(ex, "Error 3000 from MySql ");
                }
                finally
                {
                    // The connection is closed here explicitly and disposed again when the using
                    // scope ends.
                    compassConnection.Close();
                }
            }

            return importResult;
        }

        /// <summary>
        /// Drops every base table whose name matches the given LIKE pattern, with a progress step
        /// and message per table on the splash screen.
        /// </summary>
        private async Task DropOldTablesIfLikeExistAsync(string tableName)
        {
            // Any exception is caught and ignored. A failure on one table also ends the loop, so
            // the tables after it are not dropped.
            try
            {

                // The ESCAPE '\' clause lets escaped underscores match literally instead of
                // standing for any single character.
                var getTablesSQL = @"
            SELECT TABLE_NAME
            FROM INFORMATION_SCHEMA.TABLES
            WHERE TABLE_NAME LIKE @TableNameLike ESCAPE '\'
            AND TABLE_TYPE = 'BASE TABLE'";

                // Underscores in the pattern are escaped before the query. For example,
                // "Compass_IN%" becomes "Compass\_IN%", which matches "Compass_IN12" but not
                // "CompassXIN12".
                var oldTableNames = (await databaseService.QueryAsync<string>(getTablesSQL, new { TableNameLike = tableName.Replace("_", "\\_") }))?.ToList() ?? new List<string>();


                foreach (var name in oldTableNames)
                {
                    // Progress uses the 1-based position of the table. The second of four tables
                    // shows as 2 of 4.
                    SetSplashScreenProgress(oldTableNames.IndexOf(name) + 1, oldTableNames.Count);
                    SetSplashScreenState("Dropping Old Table " + name);
                    // The drop statement text comes from MeltaNex.DropTableIfExistsSQL for each
                    // matched table name.
                    string sql = MeltaNex.DropTableIfExistsSQL(name);
                    await databaseService.ExecuteAsync(sql);
                }

            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Imports one store described by a StoreManagerInfo row into tables named after its Vendor
        /// Store Number. It runs deleted, discontinued and inventory passes in the same order as
        /// the main import. progress, storeIndex and totalStores only shape the splash text and the
        /// inventory pass.
        /// </summary>
        private async Task ImportMySqlMultiTable(List<StoreManagerInfo> mySqlStoreManagerInfoViewModels, ExportMySqlRawDataResponse exportMySqlRawData, DbConnection compassConnection, StoreManagerInfo storeManagerInfo, string progress, int storeIndex = 0, int totalStores = 1)
        {
            // Any exception for this store is logged, and the method returns normally so callers
            // can go on to the next store.
            try
            {            //    In Compass SQL Server database - Column 'POSconv' , lookup 'convCompassStoreBoth'
                // The Vendor Store Number is both the table suffix and the store number written to
                // the Store table. An empty value skips the store.
                var convertedStoreNumber = storeManagerInfo.VendorStoreNumber;
                //If VendorStoreNumber is null or empty, skip it
                if (string.IsNullOrEmpty(convertedStoreNumber))
                {
                    this.logger.LogInformation($"Store [{storeManagerInfo.EpicorStoreChar}]{convertedStoreNumber} has no vendor store number assigned in MM Options and will not process.");
                    return;
                }

                if (storeManagerInfo.Excluded == true)
                {
                    this.logger.LogInformation($"Store [{storeManagerInfo.EpicorStoreChar}]{convertedStoreNumber} is EXCLUDED in MM Options and will not process.");
                    return;
                }


                // For example, Vendor Store Number "104" with store char "A" gives the read table
                // "Compass_IN_104". The dropped per-char table is then "Compass_IN_A".
                string storeMySqlTableName = $"Compass_IN_{convertedStoreNumber}";
                string storeCharCompassTableName = $"Compass_IN_{storeManagerInfo.EpicorStoreChar}";

                // The per-char table and the unsuffixed shared Compass_dw_item and Compass_INX
                // tables are dropped before each store is processed.
                await databaseService.DropTableAsync(storeCharCompassTableName);
                await databaseService.DropTableAsync("Compass_dw_item");
                await databaseService.DropTableAsync("Compass_INX");


                // Store rows under both the vendor number and the store char are then removed. A
                // single '9999999' placeholder row is inserted under the vendor number only.
                logger.LogInformation($"Store {convertedStoreNumber}[{storeManagerInfo.EpicorStoreChar}] -  will be imported to {storeMySqlTableName}");
                // delete the store sku
                await databaseService.ExecuteAsync("DELETE FROM Store WHERE StoreNumber = @StoreNumber OR StoreNumber = @StoreChar; " + "INSERT INTO [dbo].[Store] ([SKU],[StoreNumber],[OrderMultiple]) VALUES ('9999999', @StoreNumber, 0);", new { StoreNumber = convertedStoreNumber, StoreChar = storeManagerInfo.EpicorStoreChar });

                //***************************************
                //get the epicor items     
                SetSplashScreenState("Finding Updates for Store " + convertedStoreNumber + ". " + progress);
                //--------------------------------------

                Stopwatch storeStopWatch = new Stopwatch();
                // The stopwatch times all three passes for this store.
                storeStopWatch.Start();

                //***************************************
                //deleted epicor items - Import to Compass_dw
                #region Deleted Updates for Store

                bool doDeleteProcessing = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.PostUpdateDeleteProcessingEnabled, false);
                // For example, "Compass_IN_104" becomes "Compass_dw_item_104". This pass runs only
                // when the application setting enables delete processing.
                string compassDWTableName = storeMySqlTableName.Replace("Compass_IN", "Compass_dw_item");


                //IF ENABLED
                if (doDeleteProcessing == true)
                {
                    // check deleted items table for remove.
                    logger.LogInformation("  Processing Deleted Items for Store " + convertedStoreNumber + " to Table " + compassDWTableName);
                    SetSplashScreenState("  Processing Deleted Items for Store " + convertedStoreNumber+ ". " + progress);
                    // This variant takes the whole StoreManagerInfo and the progress text, instead
                    // of a single store number.
                    await ProcessDWINUpdatesProg(compassConnection, storeManagerInfo, compassDWTableName, convertedStoreNumber, false, exportMySqlRawData, progress);
                }
                #endregion

                //***************************************
                //discontinued epicor items - must remove computed price & cust_computed_price==null from store table 
                #region Discontinued (DWIN) Updates for Store
                try
                {
                    // For example, "Compass_IN_104" becomes "Compass_INX_104".
                    string compassINXTableName = storeMySqlTableName.Replace("Compass_IN", "Compass_INX");// Table Name=for inx tables
                    logger.LogInformation("  Processing Discontinued Items for Store " + convertedStoreNumber + " to Table " + compassINXTableName);
                    SetSplashScreenState("  Processing Discontinued Items for Store " + convertedStoreNumber + ". " + progress);
                    // A true result records one DiscontinuedUpdates step for this store. Unlike
                    // the main import, a failure here is logged, and the inventory pass still
                    // runs.
                    var updatedStore = await ProcessINXUpdates(compassConnection, storeManagerInfo, compassINXTableName, progress);
                    //post update processing step - record step 10
                    //If store was updated
                    if (updatedStore)
                    {
                        //Updated one store, so record the update
                        PostUpdateProcessingStep(new PostUpdateProcessingAddRemoveEventArg(PostUpdateProcessingStepType.DiscontinuedUpdates, PostUpdateProcessingAddRemoveEventArg.AddRemoveType.ForStore));
                    }
                }
                catch (Exception ex)
                {
                    //may be a store with no INX table yet
                    logger.LogError(ex, $"  Processing Discontinued Items for Store {convertedStoreNumber}");
                }
                #endregion
                //***************************************
                //inventory epicor items 
                #region Inventory Updates for Store

                logger.LogInformation("  Processing Inventory Items for Store " + convertedStoreNumber + " to Table " + storeMySqlTableName);
                SetSplashScreenState("  Processing Inventory Items for Store " + convertedStoreNumber + ". " + progress);


                // The inventory pass writes into the single vendor-numbered table. storeIndex and
                // totalStores are passed through for progress.
                await ProcessINUpdatesWithSingleTable(compassConnection, storeManagerInfo, storeMySqlTableName, convertedStoreNumber, false, exportMySqlRawData, false, progress, storeIndex, totalStores);


                #endregion
                storeStopWatch.Stop();

                // Only the rounded elapsed seconds are shown here; unlike the main import, no
                // timing is logged.
                SetSplashScreenState($"  Processing Time for Store {convertedStoreNumber} was {Math.Round(storeStopWatch.Elapsed.TotalSeconds, 1)} Seconds");

            }
            catch (Exception ex)
            {
                // Errors are logged against the store char, because the vendor number may be what
                // failed.
                this.logger.LogError(ex, $"Error 2000 Processing Store {storeManagerInfo.EpicorStoreChar} from MySql ");
            }
        }
    }
}
