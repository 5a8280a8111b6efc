/*
 * Pulls changed dw_item rows for one store from the Compass MySQL connection in fixed-size pages
 * and bulk-inserts them into a local store table. It also rebuilds mainTable for the DRAVEZA
 * no-POS import: it fills nulls, overlays MMVendorData, applies a staged CSV price file and
 * removes duplicate SKUs. Both long jobs report through the splash screen and the log rather than
 * throwing; the paging loop counts consecutive failures per step, and the rebuild hands any
 * exception to NotifyImportError. The remaining helpers reopen a dropped MySQL connection and use
 * ProcessMySqlStoreManagerInfoViewModels to decide whether an Epicor store number is skipped or
 * reset. When that list is null or the MySQL import manager is off, the skip and reset helpers
 * never skip or reset anything.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.XtraReports.UI;
using AlveTro.ClassLibraries.BlobService;
using AlveTro.ClassLibraries.BlobService.ResponseModels;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Models;
using AlveTro.DataImport.Services;
using AlveTro.Ftp;
using FileHelpers;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.StartupServices;
using AlveTro.Common.Models.EpicorCompass;
using AlveTro.Data;
using AlveTro.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using System.Text.Json;

#pragma warning disable 1591

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {

        /// <summary>
        /// The store is selected by the character ordinal of its dwin_store code, and only rows
        /// updated at or after the table's last recorded update time are read; progress is a suffix
        /// appended to each splash message.
        /// </summary>
        private async Task ProcessDWINUpdatesProg(DbConnection compassConnection, StoreManagerInfo mySqlStoreManagerInfoViewModel, string storeTableName, string convertedStoreNumber, bool dropIfTableExists, ExportMySqlRawDataResponse exportMySqlRawData, string progress)
        {
            // Page size and command timeout come from application settings, defaulting to 10000
            // rows and 600 seconds.
            var blockSize = await applicationSettingsService.GetValueAsync<int>(ApplicationSettingKey.MySqlBlockSize, 10000);
            // Zero-based index of the next page to insert; it also fixes the LIMIT offset, so it
            // only advances after a successful insert.
            var block = 0;

            // Watermark for the incremental pull; .Value below requires it to be set, and a
            // missing value throws into the outer catch, which logs it and leaves the store
            // unprocessed.
            var last_sql_db_update_datetime = await mySqlCompassLocalDataService.Getlast_sql_db_update_dw_item_datetime(storeTableName);
            var timeout = await applicationSettingsService.GetValueAsync<int>(ApplicationSettingKey.MySqlConnectionTimeOut, 600); ;

            // The raw export goes to one file per store table inside the export folder chosen by
            // the caller.
            var exportMySqlRawDataFileName = Path.Combine(exportMySqlRawData.Path, $"MySql_{storeTableName}.txt");

            // CreateDirectory does nothing when the folder already exists; the old error file for
            // this table is then deleted so it only holds this run's errors.
            var ResultsPath = Path.Combine(applicationSettingsService.GetDefaultExportPath(), "MySqlImportErrors");
            Directory.CreateDirectory(ResultsPath);
            var importErrorPath = Path.Combine(ResultsPath, $"ImportErrors_{storeTableName}.txt");

            if (File.Exists(importErrorPath))
            {
                File.Delete(importErrorPath);
            }

            try
            {
                // Tracks whether the raw export file has been started: the first page overwrites
                // it with a header, and later pages append.
                var exportedHeader = false;
                // ORD returns the code of the first character of dwin_store, so the store is
                // compared by its character ordinal rather than as text; the watermark is
                // formatted as a MySQL datetime literal.
                var epicorStoreNumberParams = new
                {
                    EpicorStoreCharOrdinal = mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal,
                    LastDbUpdateDateTime = last_sql_db_update_datetime.Value.ToString("yyyy-MM-dd HH:mm:ss")
                };

                logger.LogInformation($"ProcessDWINUpdatesProg VendorStoreNumber: {mySqlStoreManagerInfoViewModel.VendorStoreNumber} -> PosStoreCharOrdinal: {mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal}");

                logger.LogInformation("Retrieving Store List from MySql ");
                // Counts every matching raw row, including rows with a null update time; this
                // count only decides whether to page at all and sizes the progress estimate.
                var updateCount = await compassConnection.QueryFirstOrDefaultAsync<int>(
                                "SELECT COUNT(*) as SkuCount FROM `dw_item` WHERE ORD(dwin_store) = @EpicorStoreCharOrdinal AND " +
                                    "(dwin_db_update_datetime >= @LastDbUpdateDateTime OR dwin_db_update_datetime IS NULL);"
                               , epicorStoreNumberParams);

                logger.LogInformation($"ProcessDWINUpdatesProg update count for store {mySqlStoreManagerInfoViewModel.VendorStoreNumber}: {updateCount}");

                if (updateCount > 0)
                {
                    // Extra vendor filter text from epicorStoreNumberService, spliced into the
                    // WHERE clause of every page query.
                    var whereSql = await epicorStoreNumberService.GetMySqlPipedVendorWhereSqlAsync("AND", "dwin");

                    // Rows are grouped on the trimmed store and item number, so each item appears
                    // once per page with its latest update time, and LIMIT offset,count pages
                    // through them; with block 0 and blockSize 10000 the query reads LIMIT
                    // 0,10000.
                    var sqlCmd =
                                    $"SELECT MAX(TRIM(`dw_item`.`dwin_store`)) as 'store', MAX(TRIM(`dw_item`.`dwin_display_item_number`)) as 'item_number', MAX(`dw_item`.`dwin_db_update_datetime`) as 'db_update_datetime' FROM dw_item " +
                                        $"WHERE ORD(`dw_item`.`dwin_store`) = @EpicorStoreCharOrdinal and TRIM(`dw_item`.`dwin_display_item_number`) is not null AND `dw_item`.`dwin_db_update_datetime` is not null AND " +
                                            $"(dwin_db_update_datetime >= @LastDbUpdateDateTime OR dwin_db_update_datetime IS NULL) {whereSql} " +
                                        $"GROUP BY TRIM(`dw_item`.`dwin_store`), TRIM(`dw_item`.`dwin_display_item_number`) " +
                                        $"ORDER BY `dw_item`.`dwin_db_update_datetime` LIMIT {block * blockSize},{blockSize};";

                    var itemList = (await compassConnection.QueryAsync<DW_Item_Model_mySql>(sqlCmd, epicorStoreNumberParams,commandTimeout: timeout)).ToList();
                    logger.LogInformation("Retrieving DELETED ITEM List from MySql ");

                    // Estimated page count, used only for progress: 25000 changed rows at 10000
                    // per page gives 3, and an exact multiple such as 20000 also gives 3, so the
                    // last percentage can stop short of 100.
                    var blocks = (updateCount / blockSize) + 1;
                    var blockAttempts = 0;
                    // Set once the current block is inserted, so a failed fetch of the next block
                    // retries only the fetch.
                    var blockInserted = false;
                    // An empty page ends the loop, which is the normal finish; three consecutive
                    // failures on the same step also end it.
                    while (itemList.Count > 0)
                    {
                        logger.LogInformation($"\tFound {itemList.Count} Skus for Store {mySqlStoreManagerInfoViewModel.VendorStoreNumber} in MySql ");

                        if (exportMySqlRawData.ExportMySqlRawData)
                        {
                            logger.LogInformation("Exporting MySqlRawData is ENABLED in Tools/Options/MySql (Default is Disabled)\n" + "Exporting MySqlRawData to File: " + exportMySqlRawDataFileName);
                            try
                            {
                                // The FileHelpers engine writes the page as delimited UTF-8 text
                                // using the DW_Item_Model_mySql record layout; export errors are
                                // logged and do not stop the import.
                                var fileHelper = new DelimitedFileEngine<AlveTro.Common.Models.EpicorCompass.DW_Item_Model_mySql>(Encoding.UTF8);
                                if (!exportedHeader)
                                {
                                    exportedHeader = true;
                                    fileHelper.HeaderText = fileHelper.GetFileHeader();
                                    fileHelper.WriteFile(exportMySqlRawDataFileName, itemList);
                                }
                                else
                                {
                                    fileHelper.AppendToFile(exportMySqlRawDataFileName, itemList);
                                }
                            }
                            catch (Exception ex)
                            {
                                logger.LogError(ex, "Error 500 - " + ex.Message + " from ");
                            }
                        }
                        else
                        {
                            logger.LogInformation("Exporting MySqlRawData is NOT ENABLED in Tools/Options/MySql (Default is Disabled)");
                        }

                        try
                        {
                            // Percentage for the page about to be inserted; for example, block 1
                            // of an estimated 3 shows 67%.
                            var pct = ((block + 1) / (double)blocks);
                            SetSplashScreenState($"Updating Deleted Items for Store {mySqlStoreManagerInfoViewModel.VendorStoreNumber} - {pct:P0} {progress}");
                            
                            // After a failed fetch the loop comes back here with the page already
                            // inserted, so the insert is skipped and the same rows are not
                            // inserted twice.
                            if (!blockInserted)
                            {
                                // A successful insert resets the failure count and moves the
                                // offset on; with block 1 and blockSize 10000, the next query
                                // reads LIMIT 10000,10000.
                                await mySqlCompassLocalDataService.BulkInsertMySqlDWItemDataAsync(itemList, dropIfTableExists, storeTableName);
                                blockAttempts = 0;
                                block += 1;
                                blockInserted = true;
                            }

                            // The query is rebuilt because the offset is baked into the string
                            // from the just-updated block value.
                            sqlCmd =
                                    $"SELECT MAX(TRIM(`dw_item`.`dwin_store`)) as 'store', MAX(TRIM(`dw_item`.`dwin_display_item_number`)) as 'item_number', MAX(`dw_item`.`dwin_db_update_datetime`) as 'db_update_datetime' FROM dw_item " +
                                        $"WHERE ORD(`dw_item`.`dwin_store`) = @EpicorStoreCharOrdinal and TRIM(`dw_item`.`dwin_display_item_number`) is not null AND `dw_item`.`dwin_db_update_datetime` is not null AND " +
                                            $"(dwin_db_update_datetime >= @LastDbUpdateDateTime OR dwin_db_update_datetime IS NULL) {whereSql} " +
                                        $"GROUP BY TRIM(`dw_item`.`dwin_store`), TRIM(`dw_item`.`dwin_display_item_number`) " +
                                        $"ORDER BY `dw_item`.`dwin_db_update_datetime` LIMIT {block * blockSize},{blockSize};";

                            logger.LogInformation("Pull next block of Deleted Skus for " + mySqlStoreManagerInfoViewModel.VendorStoreNumber);
                            itemList = (await compassConnection.QueryAsync<DW_Item_Model_mySql>(sqlCmd, epicorStoreNumberParams, commandTimeout: timeout)).ToList();
                            // Cleared only after the next page has arrived, so that page is
                            // inserted on the next pass.
                            blockInserted = false;
                        }
                        catch (Exception ex)
                        {
                            // Any failure in the insert or the fetch lands here and the loop runs
                            // again; blockInserted decides which of the two steps is repeated.
                            logger.LogError(ex, "Error 2000 - " + ex.Message + " from ");
                            // Three failures in a row on the same block end this store's update
                            // rather than retrying it forever.
                            if (++blockAttempts >= 3) break;
                        }
                    }
                }
                else
                {
                    // The no-data message stays on screen for 200 ms before the method returns.
                    SetSplashScreenState($"No Skus were found for Store {convertedStoreNumber}. {progress}");
                    await Task.Delay(200);
                }
            }
            catch (System.Exception ex)
            {
                // Errors outside the page loop, including failures in setup and the count query,
                // are logged and swallowed, so the method returns normally.
                logger.LogError(ex, "Error 1000 from ");
            }
        }
        
        /// <summary>
        /// Rebuilds mainTable in a fixed SQL order under a splash screen: fill nulls, overlay
        /// vendor data, apply any staged CSV retails, remove duplicate SKUs, then recompute
        /// variances and vendor ownership. Any failure stops the remaining steps and is reported
        /// once through NotifyImportError.
        /// </summary>
        private async Task ProcessImport_DRAVEZA_NOPOS_Async()
        {
            try
            {
                ShowSplashScreen();
                var sw = new Stopwatch();
                sw.Start();
                SetSplashScreenState("Verifying Data");

                // Replaces nulls so later steps see zeros and empty strings; secondary columns
                // fall back to their primary twins, so a null Dept2 takes the value of Dept.
                string updateQuery = @"UPDATE [mainTable] SET 
	History0 = ISNULL(History0,0),
	History1 = ISNULL(History1,0),
	History2 = ISNULL(History2,0),
	History3 = ISNULL(History3,0),
	History4 = ISNULL(History4,0),
	History5 = ISNULL(History5,0),
	History6 = ISNULL(History6,0),
	History7 = ISNULL(History7,0),
	History8 = ISNULL(History8,0),
	History9 = ISNULL(History9,0),
	History10 = ISNULL(History10,0),
	History11 = ISNULL(History11,0),
	History12 = ISNULL(History12,0),
	Last12 = ISNULL(Last12,0),
	Impact = ISNULL(Impact,0),
	OnHand = ISNULL(OnHand,0),
	Dept2 = ISNULL(Dept2,Dept),
	ProductGroup2 = ISNULL(ProductGroup2,ProductGroup),
	Description2 = ISNULL(Description2,Description),
	Class = ISNULL(Class,''),
	Class2 = ISNULL(Class2,ISNULL(Class,'')),
	[Location] = ISNULL([Location],'')";
                
                await databaseService.ExecuteAsync(updateQuery,
                    commandTimeout: 300);

                // Overlays vendor data on each mainTable row whose SKU matches MMVendorData; rows
                // without a match keep the values filled in above. CurrentPrice keeps its value
                // unless it is null or 0, in which case it takes DRAVEZA_SuggestedRetail. Dates
                // outside 1753-01-01 (the lower bound of SQL Server datetime) through 9999-12-31,
                // or through 2100-12-31 for the MSU change date, become NULL. Comp5 is set only
                // for Vendor 3. OrderMultipleSKU joins Mult3, Mult2 and Mult1 in that order, so
                // values 12, 6 and 1 give 12|6|1.
                string updateCurrentPrice = @"
UPDATE [dbo].[mainTable]
SET 
    [CurrentPrice] = CASE WHEN ISNULL(m.CurrentPrice,0) = 0 
                         THEN MMVendorData.DRAVEZA_SuggestedRetail 
                         ELSE m.CurrentPrice END,
    [Dept2] = MMVendorData.Dept,
    [Class2] = MMVendorData.Class,
    [ProductGroup2] = MMVendorData.ProductGroup,
    [Description] = MMVendorData.Description,
    [Description2] = MMVendorData.Description,
    [Retail] = MMVendorData.Retail,
    [Level1] = MMVendorData.Level1,
    [Level2] = MMVendorData.Level2,
    [Level3] = MMVendorData.Level3,
    [Level4] = MMVendorData.Level4,
    [Level5] = MMVendorData.Level5,
    [Sybefen_MSUChangeDate] = CASE 
        WHEN MMVendorData.Sybefen_MSUChangeDate >= '1753-01-01' 
        AND MMVendorData.Sybefen_MSUChangeDate <= '2100-12-31' 
        THEN MMVendorData.Sybefen_MSUChangeDate 
        ELSE NULL END,
    [Sybefen_MSURetail] = MMVendorData.Sybefen_MSURetail,
    [Sybefen_MSURetailPrior] = MMVendorData.Sybefen_MSURetailPrior,
    [Sybefen_SybefenRetailNew] = MMVendorData.Sybefen_SybefenRetailNew,
    [Sybefen_KVISku] = MMVendorData.Sybefen_KVISku,
    [Sybefen_KVCSku] = MMVendorData.Sybefen_KVCSku,
    [Sybefen_Conv] = MMVendorData.Sybefen_Conv,
    [Sybefen_Nbr] = MMVendorData.Sybefen_Nbr,
    [Sybefen_Sup] = MMVendorData.Sybefen_Sup,
    [Sybefen_Ult] = MMVendorData.Sybefen_Ult,
    [DRAVEZA_Vision1Cost] = MMVendorData.DRAVEZA_Vision1Cost,
    [DRAVEZA_Classic3Cost] = MMVendorData.DRAVEZA_Classic3Cost,
    [DRAVEZA_PAR1Cost] = MMVendorData.DRAVEZA_PAR1Cost,
    [DRAVEZA_SuggestedRetail] = MMVendorData.DRAVEZA_SuggestedRetail,
    [DRAVEZA_SuggClassicMargin] = MMVendorData.DRAVEZA_SuggClassicMargin,
    [DRAVEZA_SuggVisionMargin] = MMVendorData.DRAVEZA_SuggVisionMargin,
    [DRAVEZA_SuggPARMargin] = MMVendorData.DRAVEZA_SuggPARMargin,
    [DRAVEZA_SubstituteItem] = MMVendorData.DRAVEZA_SubstituteItem,
    [DRAVEZA_SubstituteItem2] = MMVendorData.DRAVEZA_SubstituteItem2,
    [DRAVEZA_StatusCode] = MMVendorData.DRAVEZA_StatusCode,
    [DRAVEZA_Taxonomy1] = MMVendorData.DRAVEZA_Taxonomy1,
    [DRAVEZA_Taxonomy2] = MMVendorData.DRAVEZA_Taxonomy2,
    [DRAVEZA_Taxonomy3] = MMVendorData.DRAVEZA_Taxonomy3,
    [DRAVEZA_Taxonomy4] = MMVendorData.DRAVEZA_Taxonomy4,
    [DRAVEZA_Taxonomy1Desc] = MMVendorData.DRAVEZA_Taxonomy1Desc,
    [DRAVEZA_Taxonomy2Desc] = MMVendorData.DRAVEZA_Taxonomy2Desc,
    [DRAVEZA_Taxonomy3Desc] = MMVendorData.DRAVEZA_Taxonomy3Desc,
    [DRAVEZA_Taxonomy4Desc] = MMVendorData.DRAVEZA_Taxonomy4Desc,
    [CreateDate] = CASE 
        WHEN MMVendorData.CreateDate >= '1753-01-01' 
        AND MMVendorData.CreateDate <= '9999-12-31' 
        THEN MMVendorData.CreateDate 
        ELSE NULL END,
    [LastUpdate] = CASE 
        WHEN MMVendorData.LastUpdate >= '1753-01-01' 
        AND MMVendorData.LastUpdate <= '9999-12-31' 
        THEN MMVendorData.LastUpdate 
        ELSE NULL END,
    [LastPriceChange] = CASE 
        WHEN MMVendorData.LastPriceChange >= '1753-01-01' 
        AND MMVendorData.LastPriceChange <= '9999-12-31' 
        THEN MMVendorData.LastPriceChange 
        ELSE NULL END,
    [StoreCost] = MMVendorData.Cost,
    [Cost] = MMVendorData.Cost,
    [Cost2] = MMVendorData.Cost,
    [sVelocity] = MMVendorData.VelocityCode,
    [VelocityCode] = MMVendorData.VelocityCode,
    [PricingStrategy] = ISNULL(MMVendorData.PricingStrategy, 'Z'),
    [PrimeVendor] = MMVendorData.VendorNumber,
    [VendorNumber] = MMVendorData.VendorNumber,
    [VendorName] = MMVendorData.VendorName,
    [MfgNumber] = MMVendorData.MfgNumber,
    [PrivateLabel] = MMVendorData.PrivateLabel,
    [Comp5] = CASE WHEN MMVendorData.Vendor = 3 THEN ISNULL(MMVendorData.Sybefen_MSURetail,0) ELSE NULL END,
    [DOM] = MMVendorData.DOM,
    [RDOM] = MMVendorData.RDOM,
    [OrderMultipleSKU] = CONVERT(nvarchar, ISNULL(MMVendorData.DRAVEZA_Mult3, '')) + '|' + CONVERT(nvarchar, ISNULL(MMVendorData.DRAVEZA_Mult2, '')) + '|' + CONVERT(nvarchar, ISNULL(MMVendorData.DRAVEZA_Mult1, '')),
    [RetailZone] = MMVendorData.Retail,
    [Level1Zone] = MMVendorData.Level1,
    [Level2Zone] = MMVendorData.Level2,
    [Level3Zone] = MMVendorData.Level3,
    [Level4Zone] = MMVendorData.Level4,
    [Level5Zone] = MMVendorData.Level5,
    [VendorOwned] = CASE WHEN MMVendorData.SKU IS NULL THEN 'NON' ELSE 'VEND' END
FROM [dbo].[mainTable] m
INNER JOIN MMVendorData ON MMVendorData.SKU = m.SKU
";
                SetSplashScreenState("Updating missing Current Pricing");

                await databaseService.ExecuteAsync(updateCurrentPrice,
                    commandTimeout: 300);

                // OBJECT_ID with type U tests for a user table, so a missing staging table yields
                // 0 rather than an error; any row count above zero triggers the CSV step.
                var checkExistsSql = @"IF OBJECT_ID('[dbo].[DRAVEZA_CSV_PriceFile]', 'U') IS NOT NULL 
                                            SELECT COUNT(*) FROM [dbo].[DRAVEZA_CSV_PriceFile];
                                                ELSE
                                            SELECT 0;";

                var exists = await databaseService.ExecuteScalarAsync<int>(checkExistsSql,
                    commandTimeout: 300) > 0;

                if (exists)
                {
                    SetSplashScreenState("Applying Retails from csv price file");

                    // CSV retails override the vendor overlay and are matched on both SKU and
                    // store number. Only rows whose price is null or different are changed, and
                    // those are stamped with the current time. The staging table is truncated in
                    // the same batch, so the next rebuild does not apply it again.
                    updateCurrentPrice = @"UPDATE mainTable
                                                SET CurrentPrice = p.MemberRetail,
                                                    DRAVEZA_SuggestedRetail = p.[SuggestedRetail],
                                                    DRAVEZA_SuggPARMargin = p.[Margin],
                                                    LastPriceChange = GetDate(),
                                                    LastUpdate = GetDate()
                                                FROM [DRAVEZA_CSV_PriceFile] p
                                                INNER JOIN mainTable m on m.SKU = p.SKU AND m.StoreNumber = p.MemberNumber
                                                WHERE m.CurrentPrice IS NULL OR m.CurrentPrice <> ISNULL(p.MemberRetail, 0); 
                                            TRUNCATE TABLE [DRAVEZA_CSV_PriceFile]";

                    await databaseService.ExecuteAsync(updateCurrentPrice,
                        commandTimeout: 300);
                }

                SetSplashScreenState("Calculating Margins/Variances");

                // Keeps the lowest-ID row for each SKU across the whole table, so IDs 5, 9 and 12
                // for one SKU leave only 5; the splash text set just above is replaced at once by
                // the next one.
                string sql = @"WITH Duplicates AS (SELECT *, ROW_NUMBER() OVER (PARTITION BY SKU ORDER BY ID) AS rn FROM [mainTable])
                                          DELETE FROM Duplicates WHERE rn > 1;";
                SetSplashScreenState("Removing any Duplicates");
                
                await databaseService.ExecuteAsync(sql,
                    commandTimeout: 300);

                // Variances and null VendorOwned values are recomputed after duplicates are
                // removed, using statements built by MeltaNex for the given table name.
                await databaseService.ExecuteAsync(MeltaNex.UpdateMainTableCurrentPriceVariances("mainTable"),
                    commandTimeout: 300);
                await databaseService.ExecuteAsync(MeltaNex.UpdateMainTableNullVendorOwned("mainTable"),
                    commandTimeout: 300);
                
                logger.LogInformation("Updated mainTable variances");

                sw.Stop();
                ShowSplashScreen();
                SetSplashScreenState("Rebuilt MainTable in " + sw.Elapsed.ToHumanReadableString());
                // Keeps the completion message up for at least five seconds in total; a rebuild
                // that took 1.8 seconds waits another 3.2 seconds.
                if (sw.Elapsed.TotalMilliseconds < 5000)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(5000).Subtract(sw.Elapsed));
                }
            }
            catch (Exception ex)
            {
                NotifyImportError("Rebuilding the main table failed.\n\n" + ex.Message, "Rebuild Main Table", ex);
            }
        }

        /// <summary>
        /// Returns true at once if the connection is open. Otherwise it closes the connection
        /// first, because a connection in the Broken state must be closed before it can be opened
        /// again. It then reopens it and reports whether the state is now Open; errors are logged
        /// and return false instead of throwing.
        /// </summary>
        private async Task<bool> TryRecoverCompassConnectionAsync(DbConnection compassConnection)
        {
            if (compassConnection.State == ConnectionState.Open)
            {
                return true;
            }

            try
            {
                logger.LogWarning(
                    "Compass MySQL connection is {State}; reopening it.",
                    compassConnection.State);

                await compassConnection.CloseAsync();
                await compassConnection.OpenAsync();
                return compassConnection.State == ConnectionState.Open;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not reopen the Compass MySQL connection: {Message}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Decides whether data for an Epicor store number is left out. A one-character number is
        /// kept when the char overload finds it by EpicorStoreChar. Otherwise, and for longer
        /// numbers, the number is skipped unless some entry has an equal VendorStoreNumber. For
        /// example, "7" is kept if any entry's EpicorStoreChar is '7' or any entry's
        /// VendorStoreNumber is "7".
        /// </summary>
        private bool SkipProcessingThisEpicorStoreNumber(string epicorStoreNumber)
        {
            if (ProcessMySqlStoreManagerInfoViewModels == null || !databaseService.UseMySqlImportManager)
            {
                return false;
            }

            try
            {
                if (epicorStoreNumber.Length == 1 && !SkipProcessingThisEpicorStoreNumber(epicorStoreNumber[0]))
                {
                    return false;
                }

                // Skip all data that DOESN'T exist in the Mysql StoreManager

                return !ProcessMySqlStoreManagerInfoViewModels.Any(x => x.VendorStoreNumber == epicorStoreNumber);
            }
            catch (Exception ex)
            {
                // A null number throws on Length and ends up here; the method then logs the error
                // and returns false, so the data is processed.
                logger.LogError(ex, "Error in SkipProcessingThisStoreNumber");
            }
            return false;
        }

        /// <summary>
        /// Looks the store up by EpicorStoreChar. Unlike the string overload, an exception here
        /// returns true (skip). When the call comes from the string overload, that result falls
        /// through to the VendorStoreNumber check.
        /// </summary>
        private bool SkipProcessingThisEpicorStoreNumber(char epicorStoreNumber)
        {
            if (ProcessMySqlStoreManagerInfoViewModels == null || !databaseService.UseMySqlImportManager)
            {
                return false;
            }

            try
            {
                // Skip all data that DOESN'T exist in the Mysql StoreManager
                return !ProcessMySqlStoreManagerInfoViewModels.Any(x => x.EpicorStoreChar == epicorStoreNumber);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in SkipProcessingThisStoreNumber");
                return true;
            }
        }

        /// <summary>
        /// True only when an entry with this EpicorStoreChar also has ResetOnImport set; a missing
        /// store, a null list, the import manager being off or an exception all give false.
        /// </summary>
        private bool ResetThisEpicorStoreNumber(char epicorStoreNumber)
        {
            if (ProcessMySqlStoreManagerInfoViewModels == null || !databaseService.UseMySqlImportManager)
            {
                return false;
            }

            try
            {
                // Reset all data that DOES exist in the Mysql StoreManager
                return ProcessMySqlStoreManagerInfoViewModels.Any(x => x.EpicorStoreChar == epicorStoreNumber && x.ResetOnImport);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error in SkipProcessingThisStoreNumber");
            }
            return false;
        }

    }
}
