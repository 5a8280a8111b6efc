using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Mvvm.UI;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EpicorCompass;
using AlveTro.Common.Services;
using AlveTro.DataImport.Services;
using AlveTro.Services;
using AlveTro.Data.Services;
using AlveTro.DataImport;
using AlveTro.Views;
using Dapper;
using Microsoft.Extensions.Logging;
using System.ServiceProcess;
using System.ComponentModel.DataAnnotations;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Common.Enums;

namespace AlveTro.ViewModels {
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi {

        async Task ProcessINUpdates( 
                DbConnection compassConnection, 
                string storeNumber,               // old format, eg "8009D"
                string storeTableName,            // maps to a MySql table name
                string convertedStoreNumber,      // new format, eg "008009D"
                bool dropIfTableExists, 
                AlveTro.ClassLibraries.BlobService.ResponseModels.ExportMySqlRawDataResponse exportMySqlRawData) {

            int blockSize = await applicationSettingsService.GetValueAsync( ApplicationSettingKey.MySqlInventoryListBlockSize, 10_000);
            int block = 0;

            /*-------------- #170225 - Retrieve Skus from Mysql IN table for each Store 
             * WHERE in_store = '@storeNumber AND >= in_last_sql_db_update_datetime up to @block * @blockSize + @blocksize*                            
                converstoreNumber - '8009D'  -> '008009D'
                storeNumber       - '8009D'
                
            *•Pull using in_last_sql_db_update_datetime <= to CPG how and storeNumber (Loop to grab block sizes)
            */

            var last_sql_db_update_datetime = await mySqlCompassLocalDataService.Getlast_sql_db_update_datetime( storeTableName );
            // With no previous update time, every row since 1970 qualifies, so the whole store is
            // imported.
            if (last_sql_db_update_datetime == null) {
                last_sql_db_update_datetime = new DateTime( 1970, 1, 1 );
            }

            // This timeout is applied to each block query. The count query above runs without it.
            int timeout = await applicationSettingsService.GetValueAsync( ApplicationSettingKey.MySqlInventoryListBlockSizeButTimeout, 600);

            string exportMySqlRawDataFileName = Path.Combine( exportMySqlRawData.Path, $"MySql_{storeNumber}_{storeTableName}.txt" );

            // clean out prior import error files from previous runs, remake dir if it doesn't exist
            string mySqlErrorsFolder = Path.Combine( applicationSettingsService.GetDefaultExportPath(), "MySqlImportErrors" );
            // CreateDirectory does nothing if the folder already exists, so this is safe to call
            // on every run.
            Directory.CreateDirectory( mySqlErrorsFolder );

            string epicorImportErrorsFileName = Path.Combine( mySqlErrorsFolder, $"ImportErrors_{storeNumber}_{storeTableName}.txt" );
            // The error file for this store and table is removed so that only this run's errors
            // are left in it.
            if (File.Exists( epicorImportErrorsFileName )) {
                File.Delete( epicorImportErrorsFileName );
            }

            // The store is matched by the ordinal of its first character only. An empty or null
            // storeNumber gives '\0'.
            var epicorStoreNumberParams = new {
                EpicorStoreCharOrdinal = PosStoreCharHelper.CharToWin1252Ordinal( string.IsNullOrEmpty( storeNumber ) ? '\0' : storeNumber[0] ),
                LastSqlDbUpdateDateTime = last_sql_db_update_datetime.Value
            };

            try {
                // only export RawMySql data once, rit?
                bool exported_header = false;

                logger.LogInformation( "Retrieving Store List from MySql ");
                // only get count of rleevant rows to stream over
                string skuCountSql =
                    $"SELECT COUNT(*) as SkuCount FROM `IN` " +
                    $"WHERE ORD(in_store) = @EpicorStoreCharOrdinal " +
                    $"AND in_db_update_datetime >= @LastSqlDbUpdateDateTime;";

                // A count of zero skips the block queries entirely. The count leaves out the
                // vendor filter that the block query adds.
                var updateCount = await compassConnection.QueryFirstOrDefaultAsync<int>( skuCountSql, epicorStoreNumberParams );

                if (updateCount > 0) {
                    string whereSql = await epicorStoreNumberService.GetMySqlPipedVendorWhereSqlAsync( "AND", "in" );

                    // first Pull using in_last_sql_db_update_datetime <= to Compass db_update_datetime and storeNumber

                    var skuSql =
                        $"SELECT * FROM `IN` " +
                        $"WHERE ORD(in_store) = @EpicorStoreCharOrdinal " +
                        $"AND in_db_update_datetime >= @LastSqlDbUpdateDateTime " +
                        $"{whereSql} " +      // delimited list of vendor codes
                        $"ORDER BY in_db_update_datetime, in_item_number " +
                        $"LIMIT {(block * blockSize)},{blockSize};";

                    var result = await compassConnection.QueryAsync<IN_Model_mySql>( skuSql, param: epicorStoreNumberParams, commandTimeout: timeout );
                    List<IN_Model_mySql> itemList = result.ToList();
                    logger.LogInformation( "Retrieving Store List from MySql ");

                    // This number is only for the progress text. For example, 25,000 rows in
                    // blocks of 10,000 gives 3.
                    int blocks = updateCount / blockSize + 1;  // will display in the wait window as we import it

                    // track repeated failures on a single block instead of bailing on the first error
                    int blockAttempts = 0;
                    bool blockInserted = false;

                    // now Loop through sku list
                    while (itemList.Count > 0) {
                        logger.LogInformation( $"\tFound {itemList.Count} Skus for Store {storeNumber} in MySql ");

                        if (exportMySqlRawData.ExportMySqlRawData) {
                            logger.LogInformation( "Exporting MySqlRawData is ENABLED in Tools/Options/MySql (Default is Disabled)\n"
                                + "Exporting MySqlRawData to File: " + exportMySqlRawDataFileName );
                            try {
                                var myEngine = new FileHelpers.DelimitedFileEngine<IN_Model_mySql>( System.Text.Encoding.UTF8 );
                                // The first block writes the header and overwrites any file from
                                // an earlier run. Later blocks append without a header.
                                if (!exported_header) {
                                    exported_header = true;
                                    myEngine.HeaderText = myEngine.GetFileHeader();
                                    myEngine.WriteFile( exportMySqlRawDataFileName, itemList );
                                }
                                else {
                                    myEngine.AppendToFile( exportMySqlRawDataFileName, itemList );
                                }
                            }
                            catch (Exception ex) {
                                // A failed export is only logged, and the import of this block
                                // still goes ahead.
                                logger.LogError( ex, $"Error 500 - {ex.Message} from ");
                            }
                        }
                        else {
                            logger.LogInformation( "Exporting MySqlRawData is NOT ENABLED in Tools/Options/MySql (Default is Disabled)" );
                        }

                        try {
                            if (!blockInserted) {
                            SetSplashScreenState( $"Updating Inventory Items for Store {storeNumber} [Block {block + 1} of {blocks}]" );
                            await mySqlCompassLocalDataService.BulkInsertMySqlINDataAsync( itemList, dropIfTableExists, storeTableName );
                            blockInserted = true;
                            // Only the first successful insert may drop the table. Later blocks
                            // add to what the first block created.
                            dropIfTableExists = false;          // it's been cleared out for first block, dnim dont drop the table for the rest of the items

                            // success - reset the retry counter for the next block
                            blockAttempts = 0;

                            // increment block and read next block of inventory for the store
                            block++;
                            }
                            // The offset grows by one block per pass. With blockSize 10,000, block
                            // 2 reads LIMIT 20000,10000, starting at row 20,000.
                            skuSql =
                                $"SELECT * FROM `IN` " +
                                $"WHERE ORD(in_store) = @EpicorStoreCharOrdinal " +
                                $"AND in_db_update_datetime >= @LastSqlDbUpdateDateTime " +
                                $"{whereSql} " +      // delimited list of vendor codes
                                $"ORDER BY in_db_update_datetime, in_item_number " +
                                $"LIMIT {(block * blockSize)},{blockSize};";
                            logger.LogInformation( "Pull next block of Skus for " + storeNumber );
                            result = await compassConnection.QueryAsync<IN_Model_mySql>( skuSql, param: epicorStoreNumberParams, commandTimeout: timeout );
                            itemList = result.ToList();
                            blockInserted = false;
                        }
                        catch (Exception ex) {
                            blockAttempts++;
                            logger.LogError( ex, $"Error 2000 - {ex.Message} from ");

                            // if the MySql connection dropped (happens under load), the old behaviour kept reusing the
                            // same dead connection and failed forever on the same block. try to put a fresh connection
                            // back on the import context before deciding whether to retry or give up.
                            bool connectionRecovered = await TryRecoverCompassConnectionAsync( compassConnection );

                            // Giving up needs either a failed reconnect or the third failure in a
                            // row. Until then the loop runs again: an insert that failed is retried,
                            // and after a good insert only the next block's fetch is retried.
                            if (!connectionRecovered || blockAttempts >= 3) {
                                string reason = connectionRecovered
                                    ? $"Importing inventory for store {storeNumber} failed 3 times on the same block of items."
                                    : $"The connection to the Compass server was lost while importing inventory for store {storeNumber}.";

                                NotifyImportError( reason + "\n\n" + ex.Message + "\n\nNo further items were imported for this store.", "Epicor Import", ex );
                                return;     // stop importing this store, but do NOT re-throw - re-throwing crashed the whole run
                            }
                        }
                    }
                }
                else {
                    SetSplashScreenState( "No Skus were found for Store " + convertedStoreNumber );
                    // The pause gives the splash screen time to show the message before the next
                    // store replaces it.
                    await Task.Delay( 200 );    // make sure display is up to date, or too busy to process?
                }
            } catch (Exception ex) {
                // Failures outside the block loop are logged and reported, and never reach the caller. The
                // store is then left partly imported.
                logger.LogError( ex, "Error 1000 from ");
                NotifyImportError( $"Importing inventory for store {storeNumber} failed.\n\n" + ex.Message + "\n\nNo further items were imported for this store.", "Epicor Import", ex );
            }
        }
    }
}
