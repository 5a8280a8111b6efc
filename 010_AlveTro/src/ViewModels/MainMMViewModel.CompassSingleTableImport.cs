using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Dapper;
using AlveTro.Extensions;
using AlveTro.ClassLibraries.BlobService.ResponseModels;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.EpicorCompass;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Services;
using FileHelpers;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Views;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel
{
    #region process mySqlUpdates With Single Table

    /// <summary>
    /// Runs one store's import into the shared Compass_IN table. Stores with no vendor store
    /// number, marked Excluded, or with a DeleteDate are skipped with only a log entry. Any
    /// exception is logged and not rethrown, so a caller looping over stores moves on to the next
    /// one. The run time is stored only when the whole body completes.
    /// </summary>
    private async Task ImportMySqlSingleTable(
        List<StoreManagerInfo> mySqlStoreManagerInfoViewModels,
        ExportMySqlRawDataResponse exportMySqlRawData,
        DbConnection compassConnection,
        StoreManagerInfo mySqlStoreManagerInfoViewModel,
        string progress,
        int storeIndex = 0,
        int totalStores = 1
    )
    {
        try
        {
            logger.LogInformation(
                $"Beginning {nameof(this.ImportMySqlSingleTable)} for Store {$"[{mySqlStoreManagerInfoViewModel.EpicorStoreChar}]{mySqlStoreManagerInfoViewModel.VendorStoreNumber}"}"
            );

            if (string.IsNullOrEmpty(mySqlStoreManagerInfoViewModel.VendorStoreNumber))
            {
                logger.LogInformation(
                    $"Store {$"[{mySqlStoreManagerInfoViewModel.EpicorStoreChar}]{mySqlStoreManagerInfoViewModel.VendorStoreNumber}"} has no vendor store number assigned in MM Options and will not process."
                );
                return;
            }

            if (mySqlStoreManagerInfoViewModel.Excluded == true)
            {
                logger.LogInformation(
                    $"Store {$"[{mySqlStoreManagerInfoViewModel.EpicorStoreChar}]{mySqlStoreManagerInfoViewModel.VendorStoreNumber}"} is EXCLUDED in MM Options and will not process."
                );
                return;
            }

            if (mySqlStoreManagerInfoViewModel.DeleteDate != null)
            {
                logger.LogInformation(
                    $"Store {$"[{mySqlStoreManagerInfoViewModel.EpicorStoreChar}]{mySqlStoreManagerInfoViewModel.VendorStoreNumber}"} is Deleted and will not process."
                );
                return;
            }

            // The vendor store number names the old per-store tables and the Store row. The Epicor
            // char falls back to '\0' when it is null.
            var convertedStoreNumber = mySqlStoreManagerInfoViewModel.VendorStoreNumber;
            var epicorStoreNumber = mySqlStoreManagerInfoViewModel.EpicorStoreChar ?? default;
            var Compass_IN_TableName = "Compass_IN";
            var oldmySqlTableName = $"Compass_IN_{convertedStoreNumber}";

            // Clears out the per-store tables named Compass_IN_<vendor number>,
            // Compass_dw_item_<vendor number> and Compass_INX_<vendor number>. Rows for this store
            // now go to the shared tables, filtered by store char.
            await databaseService.DropTableAsync(oldmySqlTableName, "dbo");
            await databaseService.DropTableAsync(
                oldmySqlTableName.Replace("Compass_IN", "Compass_dw_item"),
                "dbo"
            );
            await databaseService.DropTableAsync(
                oldmySqlTableName.Replace("Compass_IN", "Compass_INX"),
                "dbo"
            );

            logger.LogInformation(
                $"Store {convertedStoreNumber}[{mySqlStoreManagerInfoViewModel.EpicorStoreChar}] -  will be imported to {Compass_IN_TableName}"
            );

            // Both statements run as one batch. Store rows under either the vendor number or the
            // Epicor char are removed first. Then a single placeholder row with SKU 9999999 and
            // OrderMultiple 0 is added under the vendor number. When the Epicor char is null, an
            // empty string is bound, so only vendor-number rows can match.
            var resetStoreNumberSql = $"DELETE FROM Store WHERE StoreNumber = @ConvertedStoreNumber OR StoreNumber = @EpicorStoreChar; " +
                                      $"INSERT INTO [dbo].[Store] ([SKU],[StoreNumber],[OrderMultiple]) VALUES ('9999999', @ConvertedStoreNumber, 0);";
            await databaseService.ExecuteAsync(resetStoreNumberSql, new { ConvertedStoreNumber = convertedStoreNumber, EpicorStoreChar = mySqlStoreManagerInfoViewModel.EpicorStoreChar?.ToString() ?? string.Empty } );

            SetSplashScreenState($"Finding Updates for Store {convertedStoreNumber}. {progress}");

            // Timing starts after the table drops and the Store reset, so those are not counted in
            // the logged store time.
            var storeStopWatch = new Stopwatch();
            storeStopWatch.Start();

            // Deleted items are refreshed only when the setting is on and no debugger is attached.
            // With a debugger attached, the existing Compass_dw_item rows for the store are left
            // as they are.
            if (
                await applicationSettingsService.GetValueAsync(
                    ApplicationSettingKey.ClearMySqlDeletedItemsTable,
                    false
                ) && !Debugger.IsAttached // assume debugging
            )
            {
                // Compass_IN_TableName is always "Compass_IN" here, so this always yields
                // "Compass_dw_item".
                var deletedItemsTableName = Compass_IN_TableName.Replace(
                    "Compass_IN",
                    "Compass_dw_item"
                );

                // Rows are matched on the ASCII code of the store column against
                // PosStoreCharOrdinal, not on the char itself. This way the delete uses the same
                // ordinal rule as the MySql ORD() filter.
                await databaseService.ExecuteAsync("DELETE FROM [Compass_dw_item] WHERE ASCII(store) = @EpicorStoreCharOrdinal", new { EpicorStoreCharOrdinal = mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal } );

                logger.LogInformation(
                    $"  Processing Deleted Items for Store {convertedStoreNumber} to Table {deletedItemsTableName}"
                );

                SetSplashScreenState(
                    $"  Processing Deleted Items for Store {convertedStoreNumber}. {progress}"
                );

                //process deleted items first, as I found that when processing a large block of records at once, Dapper is lazy and doesn't retrieve the last block from the server until it is done and when we delete Compass_IN records it doesn't know there were issues retrieving the last block and therefor none of the records we import are correct or missing
                await ProcessDWINUpdatesProg(
                    compassConnection,
                    mySqlStoreManagerInfoViewModel,
                    deletedItemsTableName,
                    convertedStoreNumber,
                    false,
                    exportMySqlRawData,
                    progress
                );
            }

            //process discontinued items
            if (!Debugger.IsAttached)
            {
                // Discontinued items are skipped entirely while a debugger is attached.
                await ProcessINXItemsAsync(compassConnection, mySqlStoreManagerInfoViewModel, progress, convertedStoreNumber, epicorStoreNumber, Compass_IN_TableName);
            }

            //process POS items

            logger.LogInformation(
                $"  Processing Inventory Items for Store {convertedStoreNumber} to Table {Compass_IN_TableName}"
            );

            // determine last date store items were checked to determine if redundant checks are necessary
            var lastProcessedDate = mySqlStoreManagerInfoViewModel.LastCheckSkuDate ??
                                    DateTime.Now.AddDays(-30);

            // get last update setting so when it has been more than x days, we will drop old items from Compass_IN table to minimize memory issue processing data from large duplicated records caused by Vendor DB Items that were not removed by new POS system
            var daysToForceMmRedundantCheck =
                await applicationSettingsService.GetValueAsync(
                    ApplicationSettingKey.DaysToForceMmRedundantCheck,
                    15
                );

            //check if this store should be reset or page is to be deleted
            if (
                !Debugger.IsAttached &&
                (ResetThisEpicorStoreNumber(
                    mySqlStoreManagerInfoViewModel.EpicorStoreChar ?? default
                ) || DateTime.Now.Subtract(lastProcessedDate).TotalDays > daysToForceMmRedundantCheck)
            )
            {
                //DO NOT drop the tables or you'll lose work for stores in SR_Mgr that do not get skus from mySQL
                await databaseService.ExecuteAsync("DELETE FROM [Compass_IN] WHERE ASCII(in_store) = @EpicorStoreCharOrdinal;", new { EpicorStoreCharOrdinal = mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal } );
            }

            //process POS items

            SetSplashScreenState(
                $"  Processing Inventory Items for Store {convertedStoreNumber}. {progress}"
            );

            // The const false is passed through as the moveFile argument of the single-table
            // import.
            const bool moveFile = false; //for single-table import

            // The table is dropped and recreated only by the first block that the single-table
            // import writes.
            var dropIfTableExists = true;

            logger.LogInformation(
                $"  Processing Compass_IN for Store {convertedStoreNumber} using Single Table Import: {dropIfTableExists}"
            );

            await ProcessINUpdatesWithSingleTable(
                compassConnection,
                mySqlStoreManagerInfoViewModel,
                Compass_IN_TableName,
                convertedStoreNumber,
                moveFile,
                exportMySqlRawData,
                dropIfTableExists,
                progress,
                storeIndex,
                totalStores
            );

            // The elapsed time covers the deleted, discontinued and inventory passes for this
            // store.
            storeStopWatch.Stop();

            // Stored per vendor store number as local time text. An exception in an earlier step
            // skips this, so the last recorded run time stays as it was.
            await applicationSettingsService.SetDynamicValueAsync(
                DynamicSettingKey.ImportStoreLastRun,
                DateTime.Now.ToString(),
                convertedStoreNumber
            );

            logger.LogInformation(
                $"  Processing Time for Store {convertedStoreNumber} was {storeStopWatch.Elapsed.ToHumanReadableString()}"
            );
            SetSplashScreenState(
                $"  Processing Time for Store {convertedStoreNumber} was {Math.Round(storeStopWatch.Elapsed.TotalSeconds, 1)} Seconds"
            );
        }
        catch (Exception e)
        {
            logger.LogError(
                e,
                $"Error 2000 Processing Store {mySqlStoreManagerInfoViewModel.EpicorStoreChar} from MySql "
            );
        }
    }

    /// <summary>
    /// Clears the store's discontinued items, imports them again from MySql and, when that succeeds, removes discontinued items in post-update processing.
    /// </summary>
    /// <param name="compassConnection">The compass connection.</param>
    /// <param name="mySqlStoreManagerInfoViewModel">The my SQL store manager information view model.</param>
    /// <param name="progress">The progress.</param>
    /// <param name="convertedStoreNumber">The converted store number.</param>
    /// <param name="epicorStoreNumber">The epicor store number.</param>
    /// <param name="Compass_IN_TableName">Name of the compas in table.</param>
    private async Task ProcessINXItemsAsync(DbConnection compassConnection, StoreManagerInfo mySqlStoreManagerInfoViewModel, string progress, string convertedStoreNumber,
        char epicorStoreNumber, string Compass_IN_TableName)
    {
        try
        {
            // Always yields "Compass_INX", because the input is always "Compass_IN".
            var storeINXTableName = Compass_IN_TableName.Replace(
                    "Compass_IN",
                    "Compass_INX"
                );

            // bulk deletion version
            await databaseService.ExecuteAsync("DELETE FROM [Compass_INX] WHERE ASCII(inx_store) = @EpicorStoreCharOrdinal", new { EpicorStoreCharOrdinal = mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal } );

            logger.LogInformation(
                $"  Processing Discontinued Items for Store {convertedStoreNumber} to Table {storeINXTableName}"
            );

            SetSplashScreenState(
                $"  Processing Discontinued Items for Store {convertedStoreNumber}. {progress}"
            );
            //import INX items, update PostUpdateProcessing table after run so that newly added discontinued items can be removed from the report (Assume you don't want to see discontinued items)
            if (
                await ProcessINXUpdates(
                    compassConnection,
                    mySqlStoreManagerInfoViewModel,
                    storeINXTableName,
                    progress
                )
            )
            {
                // Discontinued-item removal is queued only when ProcessINXUpdates reports success.
                // A failed import leaves post-update processing unchanged.
                PostUpdateProcessingStep(
                    new PostUpdateProcessingAddRemoveEventArg(
                        PostUpdateProcessingStepType.StepRemove,
                        PostUpdateProcessingAddRemoveEventArg.AddRemoveType.SpoRemoveDiscontinuedItems
                    )
                );
            }
        }
        catch (Exception e)
        {
            // Errors are logged and swallowed, so the inventory pass for the store still runs.
            logger.LogError(e,$"Error processing INX items for store {convertedStoreNumber} [{epicorStoreNumber}]: {e.Message}");
        }
    }

    /// <summary>
    /// Imports the MySql dw_item rows of the store that changed since the last update into the given table, block by block.
    /// </summary>
    private async Task ProcessDWINUpdates(
        DbConnection compassConnection,
        char? storeNumber,
        string storeTableName, string convertedStoreNumber, bool dropIfTableExists,
        ExportMySqlRawDataResponse exportMySqlRawData
    )
    {
        // A null store char imports nothing and leaves the table untouched.
        if (storeNumber == null)
        {
            return;
        }

        // customized block sizing to keep executes from timing out and minimize memory useage
        var blockSize = await applicationSettingsService.GetValueAsync(
            ApplicationSettingKey.MySqlProcessingBlockSize,
            10000
        );
        // Zero-based block index that drives the LIMIT offset. For example, with block 2 and
        // blockSize 10000 the query uses LIMIT 20000,10000, which is rows 20001 to 30000.
        var block = 0;

        //get last update timestamp for this store
        var last_sql_db_update_datetime =
            await mySqlCompassLocalDataService.Getlast_sql_db_update_dw_item_datetime(
                storeTableName
            );

        //customized timeout
        var timeout = await applicationSettingsService.GetValueAsync(
            ApplicationSettingKey.MySqlProcessingTimeout,
            600
        );

        var exportMySqlRawDataFileName = Path.Combine(exportMySqlRawData.Path, $"MySql_{storeNumber}_{storeTableName}.txt");
        // The error file is deleted at the start of every call, so it only ever holds errors from
        // the current run.
        var ExportBasePathPlus = Path.Combine( applicationSettingsService.GetDefaultExportPath(), "MySqlImportErrors" );
        Directory.CreateDirectory(ExportBasePathPlus);
        var errorFileName = Path.Combine(ExportBasePathPlus, $"ImportErrors_{storeNumber}_{storeTableName}.txt" );
        if (File.Exists(errorFileName))
        {
            File.Delete(errorFileName);
        }

        // The char is converted to its Windows-1252 code so it can be compared with MySql
        // ORD(dwin_store). Characters above 127 would give different codes in other encodings.
        var epicorStoreNumberParams = new { EpicorStoreCharOrdinal = PosStoreCharHelper.CharToWin1252Ordinal(storeNumber.Value) };

        try
        {
            bool exportedHeader = false;

            logger.LogInformation(
                $"Retrieving Store List from MySql "
            );

            // took long time when updated items were ALL items in mySql and then cross joined to itself trying to find all the items in Compass_IN that did not exist

            //lets try and see if there are any records at all first
            var updateCount = await compassConnection.QueryFirstOrDefaultAsync<int>($"SELECT COUNT(*) as SkuCount FROM `dw_item` " +
                                                                                                $"WHERE ORD(dwin_store) = @EpicorStoreCharOrdinal " +
                                                                                                $"AND (dwin_db_update_datetime >= '{last_sql_db_update_datetime.Value:yyyy-MM-dd HH:mm:ss}' OR dwin_db_update_datetime IS NULL);",epicorStoreNumberParams);

            // The cheap COUNT runs before the grouped query, so stores with no changes since the
            // last timestamp never run the expensive GROUP BY.
            if (updateCount > 0)
            {
                //we have data, keep going
                var whereSql = await this.epicorStoreNumberService.GetMySqlPipedVendorWhereSqlAsync("AND", "dwin");
                //sql query with effective date, must be mySql syntax for new datetime functions
                var itemListSql = $"SELECT MAX(TRIM(`dw_item`.`dwin_store`)) as 'store', MAX(TRIM(`dw_item`.`dwin_display_item_number`)) as 'item_number', MAX(`dw_item`.`dwin_db_update_datetime`) as 'db_update_datetime' FROM dw_item\r\n" +
                                  $"                                        WHERE ORD(`dw_item`.`dwin_store`) = @EpicorStoreCharOrdinal and TRIM(`dw_item`.`dwin_display_item_number`) is not null AND `dw_item`.`dwin_db_update_datetime` is not null AND (dwin_db_update_datetime >= '{last_sql_db_update_datetime.Value:yyyy-MM-dd HH:mm:ss}' OR dwin_db_update_datetime IS NULL) {whereSql}\r\n                                        GROUP BY TRIM(`dw_item`.`dwin_store`), TRIM(`dw_item`.`dwin_display_item_number`)\r\n                                        ORDER BY `dw_item`.`dwin_db_update_datetime` LIMIT {block * blockSize},{blockSize};";

                // The ToList on the next line buffers the whole block before anything is written
                // locally.
                var itemsTask = await compassConnection.QueryAsync<DW_Item_Model_mySql>(itemListSql, epicorStoreNumberParams, commandTimeout: timeout);

                var itemList = itemsTask.ToList();
                logger.LogInformation(
                    $"Retrieving DELETED ITEM List from MySql "
                );

                //estimate the count of blocks needed for logging
                var blocks = (updateCount / blockSize) + 1;
                var blockAttempts = 0;
                // Set once the current block is inserted, so a failed fetch of the next block
                // retries only the fetch.
                var blockInserted = false;
                // The loop ends only when a block query returns no rows. The block count above is
                // used only for the splash text. For example, 25000 rows with blockSize 10000
                // gives blocks = 3. An exact 20000 also shows 3, although the data fits in two
                // blocks.
                while (itemList.Count > 0)
                {
                    logger.LogInformation(
                        $"\tFound {itemList.Count} Skus for Store {storeNumber} in MySql "
                    );

                    //write raw data out to file, so it can be later reviewed for problems
                    if (exportMySqlRawData.ExportMySqlRawData)
                    {
                        logger.LogInformation(
                            "Exporting MySqlRawData is ENABLED in Tools/Options/MySql (Default is Disabled)\n" +
                            $"Exporting MySqlRawData to File: {exportMySqlRawDataFileName}"
                        );

                        try
                        {

                            //write raw data out to file, so it can be later reviewed for problems
                            var engine = new DelimitedFileEngine<DW_Item_Model_mySql>(
                                Encoding.UTF8
                            );

                            // To File Header to Output
                            if (!exportedHeader)
                            {
                                // The first exported block overwrites any earlier file and writes
                                // the header. Later blocks append without a header.
                                exportedHeader = true;
                                engine.HeaderText = engine.GetFileHeader();
                                engine.WriteFile(exportMySqlRawDataFileName, itemList);
                            }
                            else
                            {
                                engine.AppendToFile(exportMySqlRawDataFileName, itemList);
                            }
                        }
                        catch (Exception export)
                        {
                            // A failed export is only logged. The block is still inserted into SQL
                            // Server.
                            logger.LogError(export, $"Error 500 - {export.Message} from ");
                        }
                    }
                    else
                    {
                        logger.LogInformation(
                            "Exporting MySqlRawData is NOT ENABLED in Tools/Options/MySql (Default is Disabled)"
                        );
                    }

                    //do a bulk insert of each block.
                    try
                    {
                        SetSplashScreenState(
                            $"Updating Deleted Items for Store {storeNumber} [Block {block + 1} of {blocks}]"
                        );

                        // Only the first block may drop and recreate the table. The flag is
                        // cleared right after, so later blocks append rather than wipe earlier
                        // ones.
                        if (!blockInserted)
                        {
                            await mySqlCompassLocalDataService.BulkInsertMySqlDWItemDataAsync(itemList, dropIfTableExists, storeTableName);
                            blockAttempts = 0;

                            //Last time the tables are recreated
                            dropIfTableExists = false;

                            //move up resultset block definition, using limit and offset 
                            block += 1;
                            blockInserted = true;
                        }
                        //sql query with effective date, must be mySql syntax for new datetime functions
                        itemListSql = $"SELECT MAX(TRIM(`dw_item`.`dwin_store`)) as 'store', MAX(TRIM(`dw_item`.`dwin_display_item_number`)) as 'item_number', MAX(`dw_item`.`dwin_db_update_datetime`) as 'db_update_datetime' FROM dw_item\r\n" +
                                      $"                                        WHERE ORD(`dw_item`.`dwin_store`) = @EpicorStoreCharOrdinal and TRIM(`dw_item`.`dwin_display_item_number`) is not null AND `dw_item`.`dwin_db_update_datetime` is not null AND (dwin_db_update_datetime >= '{last_sql_db_update_datetime.Value:yyyy-MM-dd HH:mm:ss}' OR dwin_db_update_datetime IS NULL) {whereSql}\r\n                                        GROUP BY TRIM(`dw_item`.`dwin_store`), TRIM(`dw_item`.`dwin_display_item_number`)\r\n                                        ORDER BY `dw_item`.`dwin_db_update_datetime` LIMIT {block * blockSize},{blockSize};";

                        logger.LogInformation(
                            $"Pull next block of Deleted Skus for {storeNumber}"
                        );
                        itemsTask = await compassConnection.QueryAsync<DW_Item_Model_mySql>(itemListSql, epicorStoreNumberParams, commandTimeout: timeout);

                        itemList = itemsTask.ToList();
                        blockInserted = false;
                    }
                    catch (Exception p)
                    {
                        logger.LogError(p, $"Error 2000 - {p.Message} from ");
                        // Three failures in a row on the same block end this store's update
                        // rather than retrying it forever.
                        if (++blockAttempts >= 3) break;
                    }
                }
            }
            else
            {
                SetSplashScreenState($"No Skus were found for Store {convertedStoreNumber}");
                // The short pause leaves the "no Skus" message on the splash screen long enough to
                // be read.
                await Task.Delay(200);
            }            
        }
        catch (Exception e)
        {
            logger.LogError(e, $"Error 1000 from ");
        }

    }

    /// <summary>
    /// Imports POS qraimport file
    /// </summary>
    /// <returns></returns>
    private async Task<bool> ProcessBCPImportedData()
    {
        // Returns true only when the import service itself reports success. Any exception is
        // logged and reported as false.
        try
        {
            SetSplashScreenState("Processing Data");
            var logoResult = DI.Get<ImportFileProcessingDetailService>();
            // A fresh detail service is taken from the container and initialized with an empty
            // name before each import.
            logoResult.Initialize(string.Empty, true);
            try
            {
                return await rsImportFileHelperService.ImportAsync( null, logoResult );
            }
            catch (Exception e)
            {
                logger.LogError(e,"ImportFileHelperFile Processing Exception in ProcessBCPImportedData");
                return false;
            }

        }
        catch (Exception e)
        {
            logger.LogError(e,"ImportFileHelperFile Exception in ProcessBCPImportedData");
        }
        return false;
    }

    /// <summary>
    /// Determines whether map files exists.
    /// </summary>
    /// <returns></returns>
    private bool MapFilesExist()
    {
        //check for map files
        var postProcess = applicationSettingsService.GetValue(
            ApplicationSettingKey.filepathexcelimportmap,
            applicationSettingsService.GetFenteBexubPath( "CustomExcelImportMaps" )
        );

        // The path comes from the filepathexcelimportmap setting and defaults to the
        // CustomExcelImportMaps subfolder. A missing directory counts as having no map files.
        if (!Directory.Exists(postProcess))
        {
            logger.LogInformation("Directory Not Found: " + postProcess +
                                       "\nCustom Excel Map Files do not exist");
            return false;
        }

        // Subdirectories are searched too, so maps kept in nested folders are counted.
        var mapFiles = Directory.GetFiles(
            postProcess,
            "*.xlmap",
            SearchOption.AllDirectories
        ).ToList();

        if (mapFiles.Count == 0)
        {
            logger.LogInformation("No Custom Excel Map Files found in Path: " + postProcess +
                                       "\nCustom Excel Map Files do not exist");
        }

        return mapFiles.Count > 0;
    }

    #endregion
}
