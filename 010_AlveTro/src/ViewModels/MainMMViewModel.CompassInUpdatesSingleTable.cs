/*
 * Imports one store's inventory rows from the Compass MySQL `IN` table into a local SQL table.
 * That table is either shared by many stores and filtered by store character, or belongs to the
 * store alone. ProcessINUpdatesWithSingleTable first compares row counts and clears the local rows
 * if they are below half of MySQL's. It then pulls rows changed since the last local update, or
 * every row when no date is recorded, in LIMIT-paged blocks, passing each block to the bulk insert
 * service with retry and connection recovery. Afterwards it counts again and, below 95%, clears
 * the store's rows and calls RunFullCompassImportAsync to page every matching row with no date
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Utils;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Dialogs;
using DevExpress.Xpf.Grid;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using AlveTro.ClassLibraries.BlobService;
using AlveTro.ClassLibraries.BlobService.ResponseModels;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.EpicorCompass;
using AlveTro.Common.Services;
using AlveTro.ComponentLicensing;
using AlveTro.Data;
using AlveTro.Data.Services;
using AlveTro.DataImport.Models;
using AlveTro.DataImport.Services;
using FileHelpers;
using AlveTro.Ftp;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Views;
using AlveTro.Views.Popups;
using Dapper;
using DevExpress.XtraReports.UI;
using System.Data.Common;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : DevExpress.Mvvm.ViewModelBase, IDisposable, IWhatsNewUi
{
    /// <summary>
    /// storeIndex and totalStores only feed the splash progress bar, and progress is text appended
    /// to each status message. When singleTable is true, storeTableName holds many stores and every
    /// local count and delete is narrowed by ASCII([in_store]); otherwise the whole table belongs
    /// to this store. Exceptions raised before the first try block, such as from the settings,
    /// script or where-clause calls, are not caught here.
    /// </summary>
    private async Task ProcessINUpdatesWithSingleTable(DbConnection compassConnection, StoreManagerInfo mySqlStoreManagerInfoViewModel,
        string storeTableName, string convertedStoreNumber, bool dropIfTableExists, ExportMySqlRawDataResponse exportMySqlRawData, bool singleTable,
        string progress, int storeIndex = 0, int totalStores = 1)
    {
        // Rows per page for every MySQL LIMIT query and every bulk insert; 10000 is the default
        // passed to the settings lookup.
        int blockSize = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.ImportFromMySQLBatchSize, 10000);
        // Page index shared by the debug file path and the MySQL path; each LIMIT offset is block
        // * blockSize.
        var block = 0;

        // Creates or validates the Compass_IN table; a false result is only logged and the import
        // carries on.
        var txtResult = await databaseService.ExecuteDatabaseScriptAsync(SQLScripts.DatabaseScripts.CreateScript_Compass_IN("Compass_IN"));
        if (txtResult) { logger.LogInformation("Confirmed Compass_IN exists and is valid"); }
        else { logger.LogError(new Exception($"Possible Table Creation Error in Compass_IN"), "Error"); }

        // One anonymous parameter object supplies @EpicorStoreCharOrdinal to both the MySQL
        // queries and the local database service, so both sides filter by the same character code.
        var epicorStoreNumberParams = new
        {
            EpicorStoreCharOrdinal = mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal
        };
        // This text is appended right after the store condition in every MySQL query here and in
        // RunFullCompassImportAsync, so it must read as a continuation of the WHERE clause; the
        // first argument passed is "AND".
        var whereSql = await epicorStoreNumberService.GetMySqlPipedVendorWhereSqlAsync("AND", "in");
        logger.LogInformation("WhereSql = " + whereSql);

        // Pre-sync reality check: how many SKUs does MySQL have right now for this store?
        var mySqlStoreSkuCount = 0;
        try
        {
            // MySQL compares ORD(in_store) while the local queries use ASCII([in_store]), both
            // against the same ordinal.
            string mySqlCountSql = "SELECT COUNT(*) FROM `IN` " +
                "WHERE ORD(in_store) = @EpicorStoreCharOrdinal " + whereSql + ";";
            // Kept for the post-sync check; if this MySQL count fails it stays 0, which later
            // skips that check entirely.
            mySqlStoreSkuCount = await compassConnection.QueryFirstOrDefaultAsync<int>(mySqlCountSql, epicorStoreNumberParams);

            string localCountSql = singleTable
                ? $"SELECT COUNT(*) FROM [{storeTableName}] WHERE ASCII([in_store]) = @EpicorStoreCharOrdinal"
                : $"SELECT COUNT(*) FROM [{storeTableName}]";
            int preLocalCount = singleTable
                ? await databaseService.ExecuteScalarAsync<int>(localCountSql, epicorStoreNumberParams)
                : await databaseService.ExecuteScalarAsync<int>(localCountSql);

            logger.LogInformation(
                "Pre-sync reality check for store {Store}: MySQL has {MySql:N0} SKUs, local {Table} has {Local:N0} rows.",
                mySqlStoreManagerInfoViewModel.VendorStoreNumber, mySqlStoreSkuCount, storeTableName, preLocalCount);

            // The cast truncates: 20,001 MySQL rows give a threshold of 10,000, so a local count
            // of 9,999 triggers the clear and 10,000 does not.
            int preThreshold = (int)(mySqlStoreSkuCount * 0.50);
            // Skipped when MySQL reports no rows, so an empty source never empties the local table
            // here.
            if (mySqlStoreSkuCount > 0 && preLocalCount < preThreshold)
            {
                logger.LogWarning(
                    "Local {Table} ({Local:N0} rows) is below 50% of MySQL count ({MySql:N0}, threshold: {Threshold:N0}). Truncating to force full reimport.",
                    storeTableName, preLocalCount, mySqlStoreSkuCount, preThreshold);
                // A shared table loses only this store's rows, while a per-store table is
                // truncated whole. This runs before the last-update date is read below, so that
                // lookup sees the emptied table.
                if (singleTable)
                    await databaseService.ExecuteAsync(
                        $"DELETE FROM [{storeTableName}] WHERE ASCII([in_store]) = @EpicorStoreCharOrdinal", epicorStoreNumberParams);
                else
                    await databaseService.ExecuteAsync($"TRUNCATE TABLE [{storeTableName}]");
            }
        }
        catch (Exception postCheckEx)
        {
            // A failed check does not stop the import; mySqlStoreSkuCount keeps whatever value it
            // had reached.
            logger.LogWarning(postCheckEx, "Pre-sync reality check failed — proceeding with normal import logic.");
        }

        // The store character is passed only for a shared table, scoping the lookup to this
        // store's rows.
        var last_sql_db_update_datetime = await mySqlCompassLocalDataService.Getlast_sql_db_update_datetime(storeTableName, singleTable
        ? mySqlStoreManagerInfoViewModel.EpicorStoreChar
        : null);

        // A null result becomes the 1970-01-01 sentinel, which hasValidDate below treats as having
        // no date, turning the query into an unfiltered one.
        last_sql_db_update_datetime ??= new DateTime(1970, 1, 1);


        // Command timeout for each paged SELECT, 600 by default; the COUNT queries pass none.
        int timeout = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.ImportFromMySQLCommandTimeout, 600);

        logger.LogInformation($"ProcessINUpdatesWithSingleTable VendorStoreNumber: {mySqlStoreManagerInfoViewModel.VendorStoreNumber} -> PosStoreCharOrdinal: {mySqlStoreManagerInfoViewModel.PosStoreCharOrdinal}");

        // Dump file named from the store character and vendor store number; it is read only when a
        // debugger is attached.
        var diskFileName = Path.Combine(exportMySqlRawData.Path, $"MySql_{mySqlStoreManagerInfoViewModel.EpicorStoreChar}_{mySqlStoreManagerInfoViewModel.VendorStoreNumber}.txt");

        var rootErrorFolder = Path.Combine(applicationSettingsService.GetDefaultExportPath(), "MySqlImportErrors");
        Directory.CreateDirectory(rootErrorFolder);

        // Any earlier error file for this table is deleted at the start of each store's import.
        var errorFileName = Path.Combine(rootErrorFolder, "ImportErrors_" + storeTableName + ".txt");
        if (File.Exists(errorFileName)) File.Delete(errorFileName);

        try
        {
            logger.LogInformation($"Retrieving Store List from MySql ");

            // With a debugger attached and the dump present, rows come from the file instead of
            // MySQL. The method then returns before the connection check, databaseService.Update
            // and the post-sync check.
            if (Debugger.IsAttached && File.Exists(diskFileName))
            {
                try
                {
                    // SaveAndContinue makes FileHelpers record lines it cannot parse and keep
                    // reading instead of throwing, so items holds only the lines that parsed.
                    var engine = new DelimitedFileEngine<IN_Model_mySql>(System.Text.Encoding.UTF8)
                    {
                        ErrorManager =
                        {
                            ErrorMode = ErrorMode.SaveAndContinue
                        }
                    };

                    IN_Model_mySql[] items = engine.ReadFile(diskFileName);

                    // Block count used only for the percentage: 25,000 items with blockSize 10,000
                    // give 25000/10000 + 1 = 3, so the first block shows 33%.
                    var blocks = items.Length / blockSize + 1;
                    var blockitems = items.Skip(block * blockSize).Take(blockSize).ToList();

                    while (blockitems.Count > 0)
                    {
                        try
                        {
                            var pct = (block + 1d) / blocks;
                            SetSplashScreenState($"Updating Inventory for Store {mySqlStoreManagerInfoViewModel.VendorStoreNumber} - {pct:P0} {progress}");
                            SetSplashScreenProgress(storeIndex + pct, totalStores);

                            await mySqlCompassLocalDataService.BulkInsertMySqlINDataAsync(blockitems, dropIfTableExists, storeTableName);
                            // Only the first insert may drop and recreate the table; later blocks
                            // append.
                            dropIfTableExists = false;

                            block++;
                            blockitems = items.Skip(block * blockSize).Take(blockSize).ToList();

                            logger.LogInformation("Pull next block of Skus for " + mySqlStoreManagerInfoViewModel.VendorStoreNumber);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "Error 2000 - " + ex.Message);
                        }
                    }

                    mySqlStoreManagerInfoViewModel.LastCheckSkuCount = items.Length;
                    mySqlStoreManagerInfoViewModel.LastCheckSkuDate = DateTime.Now;
                    // Ends the method here, so the MySQL import below does not run for this store.
                    return;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, ex.Message);
                }
            }

            // Use date filter only when we have a genuine date (not MinValue/1970-01-01)
            var hasValidDate = last_sql_db_update_datetime.Value > new DateTime(1970, 1, 1);
            // Formatted as a MySQL datetime literal and written into the SQL text rather than
            // bound as a parameter.
            var dateFilter = $"{last_sql_db_update_datetime.Value:yyyy-MM-dd HH:mm:ss}";

            // When date filter would return 0, also include rows with NULL in_db_update_datetime
            // This handles cases where MySQL's in_db_update_datetime column may have NULL values
            string dateClause = hasValidDate
                ? $"(in_db_update_datetime >= '{dateFilter}' OR in_db_update_datetime IS NULL)"
                : "1=1";  // No date filter - get all SKUs

            // Counts the rows the paged SELECTs below will return, using the same date clause and
            // vendor filter.
            var updateSql = $"SELECT COUNT(*) as SkuCount FROM `IN` " +
                            $"WHERE ORD(in_store) = @EpicorStoreCharOrdinal AND {dateClause} {whereSql};";

            logger.LogInformation(updateSql + $"\nEpicorStoreNumber = {mySqlStoreManagerInfoViewModel.EpicorStoreChar}");

            // If MySQL connection died (e.g. server momentarily busy), recover it up-front - the
            // stores above have already imported successfully, so this store can still proceed.
            if (!await TryRecoverCompassConnectionAsync(compassConnection))
            {
                // Returns without updating the store info and without running the post-sync check.
                NotifyImportError($"The connection to the Compass server was lost before importing inventory for store {mySqlStoreManagerInfoViewModel.VendorStoreNumber}.\n\nNo items were imported for this store. Check that the Compass server is reachable, then import again.", "Epicor Import");
                return;
            }

            var updateCount = await compassConnection.QueryFirstOrDefaultAsync<int>(updateSql, epicorStoreNumberParams);
            logger.LogInformation($"MySQL update count for store {mySqlStoreManagerInfoViewModel.VendorStoreNumber} [{mySqlStoreManagerInfoViewModel.EpicorStoreChar}]: {updateCount} (date filter: >= {dateFilter})");

            // Zero takes the else branch, which records a zero count without touching the local
            // table.
            if (updateCount > 0)
            {
                logger.LogInformation($"Processing {updateCount} Sku Updates for Store {mySqlStoreManagerInfoViewModel.VendorStoreNumber} from MySql");
                // The ORDER BY gives LIMIT paging a stable sequence, the item number breaking
                // ties on in_db_update_datetime. Rows that change during the import can still
                // shift between pages.
                var sql = $"SELECT * FROM `IN` " +
                          $"WHERE ORD(in_store) = @EpicorStoreCharOrdinal AND {dateClause} {whereSql} " +
                          $"ORDER BY in_db_update_datetime, in_item_number " +
                          $"LIMIT {block * blockSize},{blockSize};";

                logger.LogInformation(sql + $"\nEpicorStoreNumber = {mySqlStoreManagerInfoViewModel.EpicorStoreChar}");

                var mysql_user = await compassConnection.QueryAsync<IN_Model_mySql>(
                    sql, epicorStoreNumberParams,
                    commandTimeout: timeout);

                var blockitems = mysql_user.ToList();

                logger.LogInformation("Retrieving Store List from MySql ");
                // With updateCount 25,000 and blockSize 10,000, pages start at offsets 0, 10,000
                // and 20,000, and the query at 30,000 returns nothing, which ends the loop.
                var blocks = updateCount / blockSize + 1;

                // How many times in a row we've failed on the *same* block. Reopening the connection
                // fixes a *transient* failure (and below blockAttempts is reset once a block succeeds),
                // but a block that keeps failing on a live connection - e.g. SKUs whose packcase_plu
                // overflows SQL's numeric(7,4) - would otherwise make this loop spin forever, re-running
                // the same import for hours.
                // Cap the retries and give up on the store instead.
                const int MaxBlockAttempts = 3;
                var blockAttempts = 0;
                // Set once the current block is inserted, so a failed fetch of the next block
                // retries only the fetch.
                var blockInserted = false;

                // The loop ends when a fetched page is empty or when the catch gives up on the
                // store.
                while (blockitems.Count > 0)
                {
                    logger.LogInformation($"\tFound {blockitems.Count} Skus for Store {mySqlStoreManagerInfoViewModel.VendorStoreNumber} in MySql ");
                    try
                    {
                        var pct = (block + 1d) / blocks;

                        SetSplashScreenState($"Updating Inventory for Store {mySqlStoreManagerInfoViewModel.VendorStoreNumber} - {pct:P0} {progress}");
                        SetSplashScreenProgress(storeIndex + pct, totalStores);

                        // Skipped when the previous pass inserted this block but failed to fetch
                        // the next one, so a retry does not insert the same rows twice.
                        if (!blockInserted)
                        {
                            await mySqlCompassLocalDataService.BulkInsertMySqlINDataAsync(blockitems, dropIfTableExists, storeTableName);
                            dropIfTableExists = false;
                            // A successful insert resets the failure count; failures on the
                            // following fetch count toward the same limit until that fetch
                            // succeeds.
                            blockAttempts = 0;

                            // Advancing block moves the next LIMIT offset forward by one page.
                            block++;
                            blockInserted = true;
                        }
                        sql = $"SELECT * FROM `IN` " +
                              $"WHERE ORD(in_store) = @EpicorStoreCharOrdinal AND {dateClause} {whereSql} " +
                              $"ORDER BY in_db_update_datetime, in_item_number " +
                              $"LIMIT {block * blockSize},{blockSize};";

                        logger.LogInformation("Pull next block of Skus for " + mySqlStoreManagerInfoViewModel.VendorStoreNumber);
                        logger.LogInformation(sql + $"\nEpicorStoreNumber = {mySqlStoreManagerInfoViewModel.EpicorStoreChar}");

                        mysql_user = await compassConnection.QueryAsync<IN_Model_mySql>(
                            sql, epicorStoreNumberParams,
                            commandTimeout: timeout);
                        blockitems = mysql_user.ToList();
                        // Cleared only after the fetch succeeds, so the new page is inserted on
                        // the next pass.
                        blockInserted = false;
                    }
                    catch (Exception ex1)
                    {
                        // With MaxBlockAttempts 3 and a connection that keeps reopening, the first
                        // and second failures loop again and the third breaks out.
                        blockAttempts++;
                        logger.LogError(ex1, ex1.Message);

                        // Both paths give up on the store - keep whatever blocks already imported
                        // instead of throwing the exception out of this method (which kills the whole
                        // import deep inside a sub-transaction): a connection that can't be reopened is
                        // almost certainly the server still being busy, so retrying isn't going to help.
                        var connectionLost = !await TryRecoverCompassConnectionAsync(compassConnection);
                        // Breaking keeps the blocks already inserted in the local table; later
                        // pages are not imported.
                        if (connectionLost || blockAttempts >= MaxBlockAttempts)
                        {
                            var detail = connectionLost
                                ? $"The connection to the Compass server was lost while importing inventory for store {mySqlStoreManagerInfoViewModel.VendorStoreNumber}."
                                : $"Importing inventory for store {mySqlStoreManagerInfoViewModel.VendorStoreNumber} failed {MaxBlockAttempts} times on the same block of items.";
                            NotifyImportError(detail + "\n\n" + ex1.Message + "\n\nNo further items were imported for this store.", "Epicor Import", ex1);
                            break;
                        }
                    }
                }

                // Records the count MySQL reported, even when the loop stopped early, not the
                // number of rows actually inserted.
                mySqlStoreManagerInfoViewModel.LastCheckSkuCount = updateCount;
                mySqlStoreManagerInfoViewModel.LastCheckSkuDate = DateTime.Now;
            }
            else
            {
                logger.LogWarning($"MySQL returned 0 updated SKUs for store {convertedStoreNumber} [{mySqlStoreManagerInfoViewModel.EpicorStoreChar}]. " +
                    $"Date filter: >= {dateFilter}. This may indicate the in_db_update_datetime column has unexpected values in MySQL.");
                // Zero and the current time are recorded so the store info still shows when the
                // check ran.
                mySqlStoreManagerInfoViewModel.LastCheckSkuCount = 0;
                mySqlStoreManagerInfoViewModel.LastCheckSkuDate = DateTime.Now;

                SetSplashScreenState($"No Skus were found for Store {convertedStoreNumber} {progress}");
                await Task.Delay(200);
            }

            // Persists LastCheckSkuCount and LastCheckSkuDate from whichever branch ran.
            databaseService.Update(mySqlStoreManagerInfoViewModel);
        }
        catch (Exception ex)
        {
            // Errors are logged and control falls through to the post-sync check.
            logger.LogError(ex, ex.Message);
        }

        // Post-sync reality check: did we actually import enough SKUs?
        // mySqlStoreSkuCount was fetched from MySQL right at the top of this method
        // (before any import time passed). If local row count is still way below that
        // number, something went wrong mid-import — truncate and force a full reimport.
        if (mySqlStoreSkuCount > 0)
        {
            // Runs whenever the pre-sync MySQL count was positive, including after an import error
            // was caught and logged above.
            try
            {
                string localCountAfterSql = singleTable
                    ? $"SELECT COUNT(*) FROM [{storeTableName}] WHERE ASCII([in_store]) = @EpicorStoreCharOrdinal"
                    : $"SELECT COUNT(*) FROM [{storeTableName}]";
                int localCountAfter = singleTable
                    ? await databaseService.ExecuteScalarAsync<int>(localCountAfterSql, epicorStoreNumberParams)
                    : await databaseService.ExecuteScalarAsync<int>(localCountAfterSql);

                // With 20,000 MySQL rows the threshold is 19,000; with 333 it is (int)316.35 =
                // 316. The base is the pre-import count, so rows added to MySQL during the import
                // do not raise it.
                int threshold = (int)(mySqlStoreSkuCount * 0.95);
                if (localCountAfter >= threshold)
                {
                    logger.LogInformation(
                        "Post-sync reality check PASSED for store {Store}: local {Table} has {Local:N0} rows ({Pct:P1} of MySQL {MySql:N0}).",
                        mySqlStoreManagerInfoViewModel.VendorStoreNumber, storeTableName, localCountAfter,
                        (double)localCountAfter / mySqlStoreSkuCount, mySqlStoreSkuCount);
                }
                else
                {
                    logger.LogWarning(
                        "Post-sync reality check FAILED for store {Store}: local {Table} has {Local:N0} rows but MySQL has {MySql:N0} (expected at least {Threshold:N0} = 95%). Forcing full re-import.",
                        mySqlStoreManagerInfoViewModel.VendorStoreNumber, storeTableName, localCountAfter, mySqlStoreSkuCount, threshold);

                    // The delete, reimport and recheck share one catch, so a failed delete skips
                    // the reimport and is only logged.
                    try
                    {
                        // Truncate the local table completely.
                        if (singleTable)
                            await databaseService.ExecuteAsync(
                                $"DELETE FROM [{storeTableName}] WHERE ASCII([in_store]) = @EpicorStoreCharOrdinal", epicorStoreNumberParams);
                        else
                            await databaseService.ExecuteAsync($"TRUNCATE TABLE [{storeTableName}]");

                        // Re-run the full import (no date filter — all SKUs from MySQL).
                        await RunFullCompassImportAsync(compassConnection, storeTableName, epicorStoreNumberParams,
                            whereSql, mySqlStoreManagerInfoViewModel, blockSize, timeout, progress, storeIndex, totalStores);

                        // Re-check.
                        int reCheckCount = singleTable
                            ? await databaseService.ExecuteScalarAsync<int>(localCountAfterSql, epicorStoreNumberParams)
                            : await databaseService.ExecuteScalarAsync<int>(localCountAfterSql);
                        // Compared against the same 95% threshold; falling short again is only
                        // logged, with no further attempt.
                        if (reCheckCount >= threshold)
                        {
                            logger.LogInformation(
                                "Post-sync reality check PASSED after full re-import for store {Store}: local {Table} has {Local:N0} rows ({Pct:P1} of MySQL {MySql:N0}).",
                                mySqlStoreManagerInfoViewModel.VendorStoreNumber, storeTableName, reCheckCount,
                                (double)reCheckCount / mySqlStoreSkuCount, mySqlStoreSkuCount);
                        }
                        else
                        {
                            logger.LogError(
                                "Post-sync reality check STILL FAILED after full re-import for store {Store}: local {Table} has {Local:N0} rows but MySQL has {MySql:N0} (expected at least {Threshold:N0} = 95%). Data may be incomplete.",
                                mySqlStoreManagerInfoViewModel.VendorStoreNumber, storeTableName, reCheckCount, mySqlStoreSkuCount, threshold);
                        }
                    }
                    catch (Exception forceEx)
                    {
                        logger.LogError(forceEx, "Auto-remediation failed for store {Store}.", mySqlStoreManagerInfoViewModel.VendorStoreNumber);
                    }
                }
            }
            catch (Exception postCheckEx)
            {
                logger.LogWarning(postCheckEx, "Post-sync reality check query failed.");
            }
        }
    }

    /// <summary>
    /// Paginates the complete (unfiltered) Compass <c>[IN]</c> table into the local store table.
    /// Called by the post-sync reality check when the date-filtered import resulted in too little data.
    /// </summary>
    private async Task RunFullCompassImportAsync(DbConnection compassConnection, string storeTableName,
        object epicorStoreNumberParams, string whereSql, StoreManagerInfo mySqlStoreManagerInfoViewModel,
        int blockSize, int timeout, string progress, int storeIndex, int totalStores)
    {
        // Paging restarts from offset 0, independent of the block counter in the caller.
        var block = 0;

        // Fetch total count — no date filter, get everything MySQL has.
        string countSql = "SELECT COUNT(*) as SkuCount FROM `IN` " +
            "WHERE ORD(in_store) = @EpicorStoreCharOrdinal " + whereSql + ";";
        // Same filter as the main import but without the date clause, so every matching row for
        // the store is counted.
        var totalCount = await compassConnection.QueryFirstOrDefaultAsync<int>(countSql, epicorStoreNumberParams);

        logger.LogInformation(
            "Full re-import for store {Store}: MySQL has {Count:N0} SKUs to import.",
            mySqlStoreManagerInfoViewModel.VendorStoreNumber, totalCount);

        // On zero the method returns, leaving the rows the caller already deleted gone.
        if (totalCount <= 0)
        {
            logger.LogWarning("Full re-import: MySQL returned 0 SKUs for store {Store}.", mySqlStoreManagerInfoViewModel.VendorStoreNumber);
            return;
        }

        // Same block formula as the main import, used only for the percentage shown on the splash
        // screen.
        var blocks = totalCount / blockSize + 1;

        // Each page query keeps the store filter, whereSql and the stable ORDER BY, but has no
        // date clause.
        string sql = $"SELECT * FROM `IN` " +
            $"WHERE ORD(in_store) = @EpicorStoreCharOrdinal {whereSql} " +
            $"ORDER BY in_db_update_datetime, in_item_number " +
            $"LIMIT {block * blockSize},{blockSize};";

        var mysql_user = await compassConnection.QueryAsync<IN_Model_mySql>(
            sql, epicorStoreNumberParams, commandTimeout: timeout);

        var blockitems = mysql_user.ToList();

        while (blockitems.Count > 0)
        {
            try
            {
                var pct = (block + 1d) / blocks;

                SetSplashScreenState($"Full re-import for Store {mySqlStoreManagerInfoViewModel.VendorStoreNumber} - {pct:P0} {progress}");
                SetSplashScreenProgress(storeIndex + pct, totalStores);

                // dropTableIfExists is false, so every block appends to the table the caller has
                // just cleared.
                await mySqlCompassLocalDataService.BulkInsertMySqlINDataAsync(blockitems, dropTableIfExists: false, iN_tableName: storeTableName);

                block++;
                sql = $"SELECT * FROM `IN` " +
                    $"WHERE ORD(in_store) = @EpicorStoreCharOrdinal {whereSql} " +
                    $"ORDER BY in_db_update_datetime, in_item_number " +
                    $"LIMIT {block * blockSize},{blockSize};";

                mysql_user = await compassConnection.QueryAsync<IN_Model_mySql>(
                    sql, epicorStoreNumberParams, commandTimeout: timeout);
                blockitems = mysql_user.ToList();
            }
            catch (Exception fullEx)
            {
                // There is no retry or reconnect here: any failure stops paging and keeps the
                // blocks inserted so far, and the caller's recheck judges whether that was enough.
                logger.LogError(fullEx, "Error during full re-import block {Block} for store {Store}.", block, mySqlStoreManagerInfoViewModel.VendorStoreNumber);
                break;
            }
        }
    }
}
