/*
 * Imports one POS data file into SQL Server in two stages: first the file's rows are loaded into a
 * staging table, then each store found in that table has its work tables rebuilt, its rows moved
 * and merged, its Store rows replaced and, where ingest owns it, its main table rebuilt. Staging
 * takes one of two paths. The BCP path is driven by scripts from the POS system's layout folder
 * and by optional static hooks found through reflection on the mapping type. The other path is a
 * typed bulk parse capped at 30 minutes. BisTrack preloads and Syrelin take their own branches
 * inside the BCP path. Instance fields such as the preload flags, dataFileName, importDateToUse
 * and this.Exception carry state between the stages, and the SQL service's stored exception is
 * cleared before each store and checked after it. The result is true once staging succeeded and
 * false when staging failed or a non-SQL error escaped, while SqlException and cancellation are
 * rethrown.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Models;
using AlveTro.Helper;
using AlveTro.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.DataImport.Services
{
    /// <summary>
    /// Service for importing IxvaTec POS data files.
    /// </summary>
    public partial class RSImportFileHelperService : IRSImportFileHelperService
    {
        #region IImportFileHelperService Members

        /// <summary>
        /// Performs the data import of a IxvaTec POS data file.
        /// Loads the file into a BCP table, splits it per store and updates the store and main tables.
        /// </summary>
        /// <param name="importFile">The file information containing mapping details and metadata</param>
        /// <param name="importFileProcessingDetail">Detailed tracking of file import progress and results</param>
        /// <returns>True if import completed successfully, false if there were errors</returns>
        /// <exception cref="Microsoft.Data.SqlClient.SqlException">Thrown when SQL operations fail</exception>
        /// <exception cref="OperationCanceledException">Thrown when import is cancelled by user</exception>
        public async Task<bool> PerformDataImport(ImportFile? importFile, ImportFileProcessingDetailService importFileProcessingDetail)
        {
            // A preloaded BisTrack batch that has already been built needs no further work.
            if (_bisTrackBcpPreloaded && _postPreloadBuildComplete)
                return true;
            // The BisTrackDraveza6828 flag pair works the same way: once that preload has been
            // staged and its build has finished, the call returns true without touching the
            // database or the timing fields.
            if (_bisTrackDraveza6828BcpPreloaded && _postPreloadDraveza6828BuildComplete)
                return true;

            // Errors are split by the outer catch blocks: SqlException and
            // OperationCanceledException propagate to the caller, while any other exception is
            // stored in this.Exception and turns into a false return.
            try
            {
                // StartTime and importDateToUse are taken once here. importDateToUse is passed as
                // @CurrentDate to every store's floor-order, import and merge statements, so all
                // stores of one file share one timestamp.
                this.StartTime = DateTime.Now;
                this.importDateToUse = DateTime.Now;
                this.dataFileName = importFile?.FullName;

                // Record import start time and status
                var BCPDataAlreadyImported = importFileProcessingDetail.BCPDataAlreadyImported;

                // BCPDataAlreadyImported, read just above, means the staging table already holds
                // this file's rows. It skips the version lookup, the staging-table rebuild and the
                // load, and later makes the record count come from a COUNT(*) of the staging
                // table.
                StatusUpdate($"Import Started at {this.StartTime:T}");
                importFileProcessingDetail.AddLog($"Import Started at {this.StartTime:T}");

                // GetAssemblyType supplies the mapping type. Its Name becomes the table name, the
                // mapping-version name and the DLLName key of ImportProcessing. A null type ends
                // the call with false before any SQL work is done.
                var type = GetAssemblyType();
                if (type is null)
                {
                    StatusUpdate("type IS NULL");
                    this.Exception = new Exception("Type is NULL");
                    this.EndTime = DateTime.Now;
                    return false;
                }

                // Prefer compiled type if available
                var compiledType = typeof(AlveTro.DataImport.DataMappings.Compiled.IxvaTec).Assembly.GetType($"AlveTro.DataImport.DataMappings.Compiled.{type.Name}");
                // A type with the same simple name in the Compiled namespace replaces the mapped
                // type only where importType is used, which is creating the table and parsing the
                // file on the non-BCP path. Table names, reflection hooks and all store SQL still
                // use type.
                var importType = compiledType ?? type;
                if (compiledType is not null)
                {
                    logger.LogInformation("Using compiled type {CompiledType} instead of Roslyn-compiled {MapType} for import", compiledType.FullName, type.FullName);
                }

                // detectedStoreNumber and clearDetectedStoreRows are set only by the BisTrack
                // preload or by the per-store split of the BCP table, and they are read in the
                // store loop. POS_mainTableName starts as the type name and becomes {type}_{store}
                // when the split happens.
                var detectedStoreNumber = string.Empty;
                var clearDetectedStoreRows = false;
                var tableName = type.Name;
                var POS_mainTableName = type.Name;

                // Decide which DB table receives the BCP output.
                bool ingestBuildsMainTable = AlveTro.Common.Services.Import.PosMainTableOwnershipPolicy.IngestBuildsMainTable(
                    this.settingsProvider.PointOfSaleSystemType);

                var sqlService = this.importSqlService;
                // The SQL service's status, percent and rows-copied events are routed to this
                // service's own handlers before any bulk work starts.
                sqlService.OnStatusMessage += this.SqlWorker_OnStatusMessage;
                sqlService.OnPercentComplete += this.SqlWorker_OnPercentComplete;
                sqlService.OnSqlRowsCopied += this.SqlWorker_OnSqlRowsCopied;

                // A failed connection check returns false with the SQL service's exception copied
                // into this.Exception.
                if (!sqlService.SQLConnectionIsValid())
                {
                    StatusUpdate("Connection to SQL Database was unsuccessful.");
                    importFileProcessingDetail.AddLog("Connection to SQL Database was unsuccessful.");
                    this.Exception = sqlService.Exception;
                    return false;
                }

                // The MeltaNex script runs before the version lookup below, which reads
                // FileHelperMappingVersions.
                var tempStr = AlveTro.DataImport.Helpers.MeltaNex.CreateFileHelpersMappingVersionTable();
                await databaseService.ExecuteAsync(tempStr, CommandType.Text);

                // Save the mapping version to the database, but only if it's different from the last saved version.
                const string sqlCheckFileHelperMappingversions = "SELECT * FROM [FileHelperMappingVersions] WHERE [FileDate] = @MapFileDate AND [MapName] = @MapFileName";

                // Data that was already imported needs no version lookup.
                var queryCheckVersion = BCPDataAlreadyImported
                    ? new List<string>()
                    : await databaseService.QueryAsync<string>(sqlCheckFileHelperMappingversions,
                        new { MapFileDate = importFile?.MapFileDate, MapFileName = tableName });

                // A mapping version row is written only when no row matches this map's file date
                // and name, the data is not already staged, and an import file was given. A null
                // query result also skips the write.
                if (queryCheckVersion is not null && queryCheckVersion.Count == 0 && !BCPDataAlreadyImported && importFile is not null)
                {
                    await databaseService.ExecuteAsync(AlveTro.DataImport.Helpers.MeltaNex.InsertUpdateFileHelperMappingVersion(),
                        new
                        {
                            MapFileDate = importFile.MapFileDate,
                            MapName = type.Name
                        });
                }

                // Create the bulk processing Object
                var aggregateBulkProcessingResult = new BulkImportProcessingResult(type, this.dataFileName);
                // Every script and format file for the BCP path is looked up in a folder named
                // after the POS system type under the import file layouts path. Each name is
                // resolved through GetBCPFileNameAsync with the type name and a suffix.
                var FULL_PATH = Path.Combine(AlveTro.Common.Helper.PathHelper.PathToImportFileLayouts, settingsProvider.PointOfSaleSystemTypeName);

                var tempBCPFormatFileName = await GetBCPFileNameAsync(FULL_PATH, tableName, "bcp.fmt");
                var BCPFormatFileName = Path.Combine(FULL_PATH, tempBCPFormatFileName);

                var BCPFileTableName = tableName;

                #region DEBUG CODE

                importFileProcessingDetail.AddLog($"Use BCP: {this.settingsProvider.PointOfSaleSystem.UseBCPImport} and PointOfSaleSystemType = {this.settingsProvider.PointOfSaleSystemType}");
                importFileProcessingDetail.AddLog($"BCP file {BCPFormatFileName} Exisits = {File.Exists(BCPFormatFileName)}");

                #endregion

                // The BCP path runs when the data is already staged, or when BCP import is enabled
                // and the format file exists. Otherwise the else branch further down parses the
                // file into a table built from the type.
                if (BCPDataAlreadyImported || (this.settingsProvider.PointOfSaleSystem.UseBCPImport && File.Exists(BCPFormatFileName)))
                {
                    // Only the file names of these three scripts are kept. LoadScriptAsync and the
                    // File.Exists checks combine them with FULL_PATH again.
                    var scriptFileName = await GetBCPFileNameAsync(FULL_PATH, tableName, "CreateBCPTable.sql");
                    var createBCPTableFilename = Path.GetFileName(scriptFileName);

                    scriptFileName = await GetBCPFileNameAsync(FULL_PATH, tableName, "BCPFinalize.sql");
                    var BCPFinalizeFileName = Path.GetFileName(scriptFileName);

                    scriptFileName = await GetBCPFileNameAsync(FULL_PATH, tableName, "InsertIntoStore.sql");
                    var insertIntoStoreFilename = Path.GetFileName(scriptFileName);

                    #region PreProcessData

                    // Optional static hooks on the mapping type are found by reflection and
                    // invoked with no target or arguments. When a hook is absent, the defaults
                    // below apply: no preprocessing, no Excel reader, first row 2 and no
                    // store-number query.
                    var preProcessDataMethod = type.GetMethod(@"PreProcessData", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                    if (preProcessDataMethod != null && Convert.ToBoolean(preProcessDataMethod.Invoke(null, null)))
                    {
                        StatusUpdate($"PreProcessing File {Path.GetFileName(this.dataFileName)}");
                        // For IxvaTecGreen only .xlsx files are preprocessed. Every other POS
                        // system preprocesses any file type.
                        if ((settingsProvider.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.IxvaTecGreen
                                || Path.GetExtension(dataFileName ?? string.Empty).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                            && dataFileName is not null)
                        {
                            // The preprocessing result is only logged, and the import continues
                            // whether it succeeded or not.
                            bool success = await this.PreProcessDataFileAsync(type, dataFileName);
                            importFileProcessingDetail.AddLog($"  PreProcessing File {BCPFormatFileName} Success = {success}");
                        }
                    }
                    #endregion

                    var useDevExpressExcelReader = false;
                    var useExcelReaderMethod = type.GetMethod(@"UseDevExpressExcelReader");
                    if (useExcelReaderMethod != null)
                        useDevExpressExcelReader = Convert.ToBoolean(useExcelReaderMethod.Invoke(null, null));

                    // The Excel reader is allowed only for .xlsx files. For data.csv with
                    // UseDevExpressExcelReader true, the flag is reset to false and the file goes
                    // to the standard BCP loader.
                    if (this.dataFileName is not null && (!Path.GetExtension(this.dataFileName).Equals(@".xlsx", StringComparison.OrdinalIgnoreCase)) & useDevExpressExcelReader == true)
                    {
                        importFileProcessingDetail.AddLog($"  Although UseDevExpressExcelReader=true, File {BCPFormatFileName} is not an .xlsx file.  UseDevExpressExcelReader Set to False");
                        useDevExpressExcelReader = false;
                    }

                    var firstRow = type.GetMethod(@"BCPFirstRow");
                    // BCPFirstRow defaults to 2, and the value is passed to the standard BCP
                    // loader.
                    int BCPPosStoreFirstRow = (firstRow == null) ? 2 : Convert.ToInt32(firstRow.Invoke(null, null));

                    var storeNumberSql = type.GetMethod(@"GetStoreNumberSQL");
                    // The store-number query may contain {bcpImportTableName}, which is replaced
                    // with the staging table name when the query runs after the load. An empty
                    // string disables the per-store split.
                    string storeNumberSqlStr = storeNumberSql == null ? string.Empty : Convert.ToString(storeNumberSql.Invoke(null, null)) ?? string.Empty;

                    var BCPPosStoreImportingSQLFile = Path.Combine(FULL_PATH, createBCPTableFilename);
                    var storeFromPOSStoreCurrentSqlFileName = Path.Combine(FULL_PATH, BCPFinalizeFileName);

                    // Recording the InsertIntoStore script name on the result makes the store loop
                    // use the script-driven Store insert instead of the generated one.
                    if (File.Exists(Path.Combine(FULL_PATH, insertIntoStoreFilename)))
                    {
                        aggregateBulkProcessingResult.SQL_InsertIntoPos_Store_StoreFromPos_Store_Current = insertIntoStoreFilename;
                    }

                    var BulkUploadFilenames = new List<string>();
                    // We'll just Start with the current filename
                    if (BulkUploadFilenames.Count == 0 && this.dataFileName is not null)
                    {
                        // The upload list holds just this data file, so the Syrelin check for
                        // exactly one file passes whenever a file name is set.
                        BulkUploadFilenames.Add(this.dataFileName);
                    }

                    // When a CreateBCPTable script is present, the staging table is {type}_bcp and
                    // is built from that script. Without the script, BCPFileTableName stays the
                    // type name, and the else branch truncates or creates that table from the
                    // type.
                    if (File.Exists(BCPPosStoreImportingSQLFile))
                    {
                        // Load the BCP Table with the data file
                        BCPFileTableName = $"{tableName}_bcp";

                        // Preloaded BisTrack data already sits in its staging table.
                        if (!BCPDataAlreadyImported && !_bisTrackBcpPreloaded)
                        {
                            // The staging table is dropped and recreated from the script with
                            // {tableName} replaced, so no rows from an earlier run remain. This is
                            // skipped when the rows are already staged or preloaded.
                            await databaseService.ExecuteAsync(
                                AlveTro.DataImport.Helpers.MeltaNex.DropTableIfExistsSQL(BCPFileTableName));

                            var createBcpReplacements = new List<ScriptVariable>(1)
                            {
                                new ScriptVariable { Variable = "{tableName}", Value = BCPFileTableName }
                            };
                            var createBcpTableSql = await this.sqlScriptService.LoadScriptAsync(
                                createBCPTableFilename, FULL_PATH, createBcpReplacements, false);
                            await databaseService.ExecuteAsync(createBcpTableSql);

                            #region DEBUG CODE

                            // The debug format files are written only when a debugger is attached
                            // and a smart format has been loaded.
                            if (Debugger.IsAttached && this.fileHelpersSmartFormat is not null)
                            {
                                Create_BCPDebugFiles_from_SmartFormat(this.fileHelpersSmartFormat, BCPPosStoreImportingSQLFile, BCPFormatFileName);
                            }
                            #endregion
                        }
                    }
                    else// No BCP Table was created on POS so try creating our own.
                    {
                        // Syrelin writes its data through its own import service and returns from
                        // here. None of the store or main table steps run for it.
                        if (this.settingsProvider.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.SyreLin)
                        {
                            // The Syrelin branch returns before any staging table exists: true
                            // when its service reports success, and false with the error on the
                            // result otherwise. Nothing after this point runs for Syrelin.
                            this.ShowSplashScreen(this, true);
                            this.SetSplashScreenProgress(this, new SetSplashScreenProgressEventArgs(0, 0));

                            // The Syrelin service accepts exactly one file.
                            if (BulkUploadFilenames.Count == 1)
                            {
                                StatusUpdate("Importing Syrelin Data");
                                syrelinImportService.Initialize(
                                    this.ShowSplashScreen,
                                    this.SetSplashScreenProgress,
                                    this.SetSplashScreenState,
                                    this.SetTimeMessage);

                                var result = await this.syrelinImportService.ImportFileAsync(BulkUploadFilenames.First());
                                aggregateBulkProcessingResult.BulkUploadSuccess = result.Success;
                                aggregateBulkProcessingResult.EndTime = DateTime.Now;
                                BCPDataAlreadyImported = result.Success;

                                if (!result.Success)
                                {
                                    aggregateBulkProcessingResult.ErrorMessage = $"The Syrelin import failed: {result.Exception?.Message ?? "unknown error"}";
                                    aggregateBulkProcessingResult.Stop();
                                    return false;
                                }

                                // Skip downstream BCP merge / store insert / main table update steps
                                // since the Syrelin import service already wrote the data.
                                return true;
                            }
                            else
                            {
                                // More than one file is refused after the message has been shown
                                // for five seconds.
                                this.SetSplashScreenState(this, "Multiple Import Files Cant be Processed.");
                                await Task.Delay(5000);
                                aggregateBulkProcessingResult.ErrorMessage = "Multiple Import Files Cant be Processed.";
                                aggregateBulkProcessingResult.BulkUploadSuccess = false;
                                aggregateBulkProcessingResult.Stop();
                                return false;
                            }
                        }

                        // The check returns 1 when the staging table exists. An existing table is
                        // emptied, and a missing one is created with the columns of the mapping
                        // type.
                        if (await databaseService.QueryFirstAsync<int>(MeltaNex.TableExistsEquals1SQL(BCPFileTableName)) == 1)
                        {
                            // BCP staging tables can contain more rows than the source file,
                            // so always clear the BCP table before reimporting.
                            await databaseService.ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL(BCPFileTableName));
                        }
                        else
                        {
                            await databaseService.ExecuteAsync(MeltaNex.CreateImportTableFromTypeSQL(type, BCPFileTableName));
                        }
                    }

                    #region BCP First Import

                    // Rows are loaded only when they are not already staged. Otherwise the load
                    // counts as a success, and the store loop later counts the staged rows itself.
                    if (!BCPDataAlreadyImported)
                    {
                        if (_bisTrackBcpPreloaded && dataFileName is not null)
                        {
                            ShowSplashScreen(this, true);
                            int bcpCount;
                            string firstStoreForPreloadedFile;
                            // _fileToStoreMap gives the first store and the row count the caller
                            // staged for this file. With no entry, both fall back to empty and 0,
                            // which marks the upload as failed and sends the method to the bulk
                            // failure branch.
                            if (!_fileToStoreMap.TryGetValue(dataFileName, out var mapEntry))
                            {
                                // The rows were staged by the caller without a store map entry.
                                firstStoreForPreloadedFile = string.Empty;
                                bcpCount = 0;
                            }
                            else
                            {
                                (firstStoreForPreloadedFile, bcpCount) = mapEntry;
                            }
                            aggregateBulkProcessingResult.RecordsImported = bcpCount;
                            aggregateBulkProcessingResult.BulkUploadSuccess = bcpCount > 0;

                            // The ManualCatalogItems cleanup runs only when rows were staged for a
                            // known store.
                            if (bcpCount > 0 && !string.IsNullOrEmpty(firstStoreForPreloadedFile))
                            {
                                StatusUpdate($"Store {firstStoreForPreloadedFile}: {bcpCount:N0} rows ready in {BisTrackPosDataTable}");

                                // Clear the manually maintained catalog items that this import replaces.
                                if (await databaseService.TableExistsAsync("ManualCatalogItems"))
                                {
                                    await databaseService.ExecuteAsync(
                                        "DELETE FROM ManualCatalogItems WHERE (Store = @store OR Store = 'ALL') " +
                                        "AND SKU IN (SELECT [Sku] FROM [BisTrackPointOfSaleDataImport] WHERE [Store] = @store)",
                                        new { store = firstStoreForPreloadedFile });
                                }
                            }

                            // The preloaded rows live in the shared BisTrack staging table.
                            detectedStoreNumber = firstStoreForPreloadedFile;
                            // From here the store loop reads the shared BisTrack staging table,
                            // and the single preloaded store becomes the only store processed.
                            BCPFileTableName = BisTrackPosDataTable;
                        }
                        else
                        {
                            foreach (var UploadFileName in BulkUploadFilenames)
                            {
                                ShowSplashScreen(this, true);

                                // Contains(".xls") matches .xls, .xlsx and .xlsm. Because the
                                // Excel reader flag was cleared above for anything but .xlsx, an
                                // .xls file still goes to the standard loader.
                                var useExcelReader = Path.GetExtension(UploadFileName).Contains(@".xls", StringComparison.OrdinalIgnoreCase);
                                if (useDevExpressExcelReader & useExcelReader)
                                {
                                    StatusUpdate("Importing Excel Data");
                                    await ProcessExcelBCPFileAsync(importFileProcessingDetail, aggregateBulkProcessingResult, BCPFileTableName, BulkUploadFilenames, UploadFileName);
                                }
                                else if (this.settingsProvider.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.LegacyControllerPos
                                    || this.settingsProvider.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BisTrackPrimary)
                                {
                                    // For LegacyControllerPos and BisTrackPrimary no rows are
                                    // loaded here; only a log entry is written.
                                    logger.LogInformation("BCP Not Imported.  Detected settingsProvider.PointOfSaleSystemType =='{PosType}'", this.settingsProvider.PointOfSaleSystemTypeName);
                                }
                                else
                                {
                                    // The standard loader is handed the format file, the first row
                                    // and the shared result object, whose BulkUploadSuccess
                                    // decides whether the finalize and store steps below run.
                                    await ProcessStandardBCPFileAsync(importFileProcessingDetail, aggregateBulkProcessingResult, BCPFormatFileName, BCPPosStoreFirstRow, BCPFileTableName, BulkUploadFilenames, UploadFileName);
                                }
                            }
                        }
                    }
                    else
                    {
                        aggregateBulkProcessingResult.BulkUploadSuccess = true;
                    }
                    #endregion BCP First Import

                    #region Finalize BCP Table

                    // Finalizing needs the BCPFinalize script and a successful upload. It never
                    // runs for BisTrack preloads, whose rows stay in the shared staging table.
                    if (!_bisTrackBcpPreloaded && File.Exists(storeFromPOSStoreCurrentSqlFileName) && aggregateBulkProcessingResult.BulkUploadSuccess)
                    {
                        bool splitBcpTableByStore = true;
                        // For the store number and organization ID checked here, the staging table
                        // is not split per store.
                        if (this.settingsProvider.StoreNumber.Equals("5690") || this.settingsProvider.PrimaryStore?.OrganizationID == 6903)
                        {
                            splitBcpTableByStore = false;
                        }

                        if (!string.IsNullOrEmpty(storeNumberSqlStr) & splitBcpTableByStore)
                        {
                            try
                            {
                                var storeNumbersInFile = await databaseService.QueryAsync<string>(storeNumberSqlStr.Replace("{bcpImportTableName}", BCPFileTableName));
                                if (storeNumbersInFile?.Count > 0)
                                {
                                    // The split uses only the first value the store-number query
                                    // returns, with double quotes removed. A quoted value "0042"
                                    // becomes 0042, and the rows move to {type}_0042_bcp.
                                    detectedStoreNumber = storeNumbersInFile.First().Replace("\"", string.Empty);
                                    if (File.Exists(BCPPosStoreImportingSQLFile))
                                    {
                                        // The per-store staging table is created from the same
                                        // CreateBCPTable script and filled with every row of the
                                        // general staging table. The general table is then
                                        // dropped, and BCPFileTableName and POS_mainTableName
                                        // point at the store-specific names.
                                        var storeBcpTableName = $"{tableName}_{detectedStoreNumber}_bcp";
                                        await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(storeBcpTableName));

                                        var storeBcpReplacements = new List<ScriptVariable>(1)
                                        {
                                            new ScriptVariable { Variable = "{tableName}", Value = storeBcpTableName }
                                        };
                                        var createStoreBcpTableSql = await this.sqlScriptService.LoadScriptAsync(createBCPTableFilename, FULL_PATH, storeBcpReplacements, false);
                                        await databaseService.ExecuteAsync(createStoreBcpTableSql);

                                        await databaseService.ExecuteAsync($"INSERT INTO [{storeBcpTableName}] SELECT * FROM [{BCPFileTableName}]");
                                        await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(BCPFileTableName));
                                        BCPFileTableName = storeBcpTableName;

                                        // Marks the detected store's Store rows to be cleared
                                        // before it is re-imported.
                                        clearDetectedStoreRows = true;
                                        POS_mainTableName = $"{tableName}_{detectedStoreNumber}";
                                    }
                                }
                            }
                            catch (Exception) { }
                        }

                        // The POS table is rebuilt empty from the mapping type before the finalize
                        // script fills it from the staging table.
                        StatusUpdate($"DROPPING Table {POS_mainTableName} from SQL Database");
                        await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(POS_mainTableName));

                        StatusUpdate($"CREATING Table {POS_mainTableName} in SQL Database");
                        await databaseService.ExecuteAsync(MeltaNex.CreateImportTableFromTypeSQL(type, POS_mainTableName));

                        StatusUpdate("Validating Imported Data");
                        this.SetSplashScreenProgress(this, new SetSplashScreenProgressEventArgs(10, 100));

                        // The finalize script receives the staging table as {bcptableName} and the
                        // POS table as {POStableName}.
                        var finalizeReplacements = new List<ScriptVariable>(2)
                        {
                            new ScriptVariable { Variable = "{bcptableName}", Value = BCPFileTableName },
                            new ScriptVariable { Variable = "{POStableName}", Value = POS_mainTableName }
                        };
                        var finalizeSql = await this.sqlScriptService.LoadScriptAsync(BCPFinalizeFileName, FULL_PATH, finalizeReplacements, false);

                        // Remove duplicate SKU/Store rows unless the finalize script already does it.
                        if (!finalizeSql.Contains("DELETE FROM CTE"))
                        {
                            // Each SKU/Store pair that occurs more than once loses Count - 1 rows.
                            // A pair with Count 3 gets DELETE TOP(2), leaving one row, and TOP
                            // removes no particular row.
                            var duplicates = await databaseService.QueryAsync<StoreSkuDuplicateModel>($"SELECT Sku, Store, COUNT(*) as Count FROM {BCPFileTableName} GROUP BY Sku,Store HAVING COUNT(*) > 1")
                                ?? new List<StoreSkuDuplicateModel>();
                            foreach (var duplicate in duplicates)
                            {
                                await databaseService.ExecuteAsync($"DELETE TOP({duplicate.Count - 1}) FROM {BCPFileTableName} WHERE SKU = @Sku AND Store = @Store",
                                    new { duplicate.Sku, duplicate.Store }, commandTimeout: 300);
                            }
                        }

                        // The finalize script runs after the duplicate removal, so when that
                        // removal ran it sees at most one row per SKU and Store.
                        await databaseService.ExecuteAsync(finalizeSql);
                        await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(tableName));
                    }

                    aggregateBulkProcessingResult.EndTime = DateTime.Now;
                    #endregion Finalize BCP Table
                }
                else
                {
                    // Without BCP, the type's table is dropped and recreated from importType. The
                    // file is then parsed into it by BulkParsedImportFileOptimized, limited to
                    // this.StoreNumber.
                    importFileProcessingDetail.AddLog($@"Beginning Bulk Import of File: {this.dataFileName}");

                    // Drop the BCP Table
                    StatusUpdate($"DROPPING Table {tableName} from SQL Database");
                    var sqlstring = AlveTro.DataImport.Helpers.MeltaNex.DropTableIfExistsSQL(tableName);
                    await databaseService.ExecuteAsync(sqlstring);
                    importFileProcessingDetail.AddLog($@"Dropped table {tableName}");

                    // Create the BCP Table
                    StatusUpdate($"CREATING Table {tableName} in SQL Database");
                    sqlstring = AlveTro.DataImport.Helpers.MeltaNex.CreateImportTableFromTypeSQL(importType, tableName);
                    await databaseService.ExecuteAsync(sqlstring);
                    importFileProcessingDetail.AddLog($@"Created table {tableName}");

                    importFileProcessingDetail.AddLog($"Starting BulkImportFile for {tableName} from {this.dataFileName}");

                    // Enforce a wall-clock cap on the bulk import so a slow server or an
                    // unreachable file surfaces a diagnostic instead of hanging silently.
                    var bulkImportStopwatch = Stopwatch.StartNew();
                    var bulkImportTimeout = TimeSpan.FromMinutes(30);

                    // The bulk parser runs on a thread-pool task so the wait below can give up
                    // after the cap.
                    Task<BulkImportProcessingResult> bulkImportTask;
                    if (this.settingsProvider.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.BisTrackDraveza6828)
                    {
                        bulkImportTask = Task.Run(() => sqlService.BulkParsedImportFileOptimized(
                            modelType: importType,
                            dataPath: this.dataFileName!,
                            storeNumberLimit: this.StoreNumber,
                            pfnHook: sqlService.Connection_SqlRowsCopied));
                    }
                    else
                    {
                        bulkImportTask = Task.Run(() => sqlService.BulkParsedImportFileOptimized(
                            modelType: importType,
                            dataPath: this.dataFileName!,
                            storeNumberLimit: this.StoreNumber,
                            pfnHook: sqlService.Connection_SqlRowsCopied));
                    }

                    var (bulkImportCompleted, bulkImportResult) = await TaskTimeoutHelper.WaitOrTimeoutAsync(bulkImportTask, bulkImportTimeout);
                    if (bulkImportCompleted)
                    {
                        // A finished task's result replaces the shared result object, so its
                        // BulkUploadSuccess and RecordsImported drive the store steps.
                        aggregateBulkProcessingResult = bulkImportResult;
                    }
                    else
                    {
                        // On timeout, a new result marked HasErrors carries the timeout message,
                        // and that message is copied into the processing detail below.
                        aggregateBulkProcessingResult = new BulkImportProcessingResult(type, this.dataFileName)
                        {
                            HasErrors = true,
                            ErrorMessage = $"Bulk import timed out after {bulkImportTimeout.TotalMinutes} minutes. The file may be too large or the network path may be unreachable."
                        };
                    }

                    bulkImportStopwatch.Stop();

                    importFileProcessingDetail.AddLog($"BulkImportFile completed in {bulkImportStopwatch.Elapsed}, records: {aggregateBulkProcessingResult.RecordsImported}, success: {aggregateBulkProcessingResult.BulkUploadSuccess}");

                    // Errors from the bulk load, including the timeout, are copied into the
                    // processing detail: the flag, the error file name, a BCP log entry and the
                    // message.
                    if (aggregateBulkProcessingResult.HasErrors)
                    {
                        importFileProcessingDetail.BulkImportProcessingHasErrors = aggregateBulkProcessingResult.HasErrors;
                        importFileProcessingDetail.BulkImportProcessingErrorsFileName = aggregateBulkProcessingResult.ErrorsFileName;
                        importFileProcessingDetail.AddLog(LogFileType.BCP, Level.Error, aggregateBulkProcessingResult.ErrorMessage);
                        importFileProcessingDetail.BulkImportProcessingErrorMessage = aggregateBulkProcessingResult.ErrorMessage;
                    }
                }

                #region Update STORE and MAIN TABLES

                // Everything below needs a successful upload. Otherwise the else branch turns the
                // failure into this.Exception and a false return.
                if (aggregateBulkProcessingResult.BulkUploadSuccess)
                {
                    // The SQL service's stored exception is cleared here and before each store, so
                    // the check at the end of each store only sees errors raised while that store
                    // ran.
                    sqlService.ClearException();

                    this.SetSplashScreenProgress(this, new SetSplashScreenProgressEventArgs(30, 100));

                    // ImportSuccess is set as soon as the upload succeeds, before any store is
                    // processed.
                    this.ImportSuccess = true;
                    StatusUpdate($"SUCCESSFULLY Bulk Uploaded {aggregateBulkProcessingResult.RecordsImported} to TABLE {BCPFileTableName}");
                    importFileProcessingDetail.AddLog($"SUCCESSFULLY Bulk Uploaded {aggregateBulkProcessingResult.RecordsImported} to TABLE {BCPFileTableName}");
                    importFileProcessingDetail.RecordCount = aggregateBulkProcessingResult.RecordsImported;

                    await Task.Delay(50);

                    // When the data was already staged, the load reported no count, so the record
                    // count is taken from the staging table.
                    if (BCPDataAlreadyImported)
                    {
                        importFileProcessingDetail.RecordCount = await databaseService.QueryFirstOrDefaultAsync<int>($"Select COUNT(*) FROM [{BCPFileTableName}];");
                    }

                    List<string> storesFromDisctinct;
                    // A BisTrack preload processes just its one store. Any other load processes
                    // each distinct store the staging table holds.
                    if (_bisTrackBcpPreloaded && !string.IsNullOrEmpty(detectedStoreNumber))
                    {
                        storesFromDisctinct = new List<string> { detectedStoreNumber };
                    }
                    else
                    {
                        storesFromDisctinct = await databaseService.QueryAsync<string>(MeltaNex.StoreListFromImportTableSQL(BCPFileTableName)) ?? new List<string>();
                    }

                    StatusUpdate($"Extracting STORE Data for [{storesFromDisctinct.Count} store{(storesFromDisctinct.Count != 1 ? "s" : string.Empty)}]");
                    sqlService.ClearException();

                    // Defaults to 600 seconds, or 1200 for Syrelin, when the setting is absent.
                    var storeCommandTimeout = await settingsProvider.GetValueAsync<int>(ApplicationSettingKey.ImportStoreSqlCommandTimeout,
                        settingsProvider.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.SyreLin ? 600 : 1200);

                    #region Connect each Store to the right Vendor Data
                    // Store match-up configs are loaded once and extended in memory when a default
                    // entry is inserted for a store, so later stores in the loop see it.
                    var globalFileConfigs = await zonePricingService.GetStoreMatchUpsAsync();
                    #endregion
                    var useExclusionList = databaseService.StoresToExclude;

                    #region Store

                    // Each store runs in its own try block. A SqlException or cancellation stops
                    // the whole import, while any other exception is recorded on that store's
                    // result and the loop moves on.
                    foreach (var posStoreNumber in storesFromDisctinct.Where(s => s != null))
                    {
                        // The POS store number is trimmed and stripped of leading zeros, keeping
                        // at least one digit: " 0042" gives 42 and "000" gives 0. This raw number
                        // names the store tables and fills @StoreNumber.
                        var rawStoreNumber = posStoreNumber.Trim().TrimStart('0').PadLeft(1, '0');
                        var currImportFileStoreResult = new StoreImportResult(rawStoreNumber);
                        importFileProcessingDetail.StoreImportResults.Add(currImportFileStoreResult);

                        // Both the POS spelling and the normalized number are checked, so
                        // excluding 42 also skips a file value of 0042.
                        if (useExclusionList.Contains(posStoreNumber) || useExclusionList.Contains(rawStoreNumber))
                        {
                            var infoStr = $"Skipping Store {posStoreNumber} because it is on the Exlusion List (Tools/Options)";
                            StatusUpdate(infoStr);
                            currImportFileStoreResult.Memo = infoStr;
                            continue;
                        }

                        try
                        {
                            sqlService.ClearException();
                            importFileProcessingDetail.AddLog($"Processing Store {rawStoreNumber}");

                            // One ImportProcessing row is kept per POS name, mapping name and POS
                            // store number. It is created when missing and updated with the record
                            // count after the Store rows are written.
                            ImportProcessing? currImportProcessing = await databaseService.QueryFirstOrDefaultAsync<ImportProcessing>(
                                "SELECT * FROM ImportProcessing WHERE POSNAME=@PosName AND DLLName=@DllName AND POSStoreNumber=@PosStoreNumber",
                                new
                                {
                                    PosName = this.settingsProvider.PointOfSaleSystemTypeName,
                                    DllName = type.Name,
                                    PosStoreNumber = posStoreNumber.Trim()
                                });
                            // Create the record if it doesn't exist
                            if (currImportProcessing == null)
                            {
                                currImportProcessing = new ImportProcessing()
                                {
                                    POSName = this.settingsProvider.PointOfSaleSystemTypeName,
                                    DLLName = type.Name,
                                    POSStoreNumber = rawStoreNumber,
                                    CreateDate = DateTime.Now
                                };
                                // The new row is inserted synchronously and updated with this
                                // store's record count further down.
                                this.databaseService.Insert<ImportProcessing>(currImportProcessing);
                            }

                            // The match looks for a config whose text contains VENDORID- plus the
                            // POS store number. When none matches and store manager info is off, a
                            // STOREMATCHUP setting with key 99999 and the raw store number as its
                            // value is inserted.
                            var gCfg = globalFileConfigs.Where(gfc => gfc.AsString().Contains($"VENDORID-{posStoreNumber}")).FirstOrDefault();
                            if (gCfg is null && this.databaseService.UseStoreManagerInfo == false)
                            {
                                gCfg = new GlobalFileConfig()
                                {
                                    Section = "SETTINGS",
                                    Name = "STOREMATCHUP",
                                    Key = "99999",
                                    Value = rawStoreNumber
                                };
                                await databaseService.InsertAsync<GlobalFileConfig>(gCfg);
                                globalFileConfigs.Add(gCfg);
                            }

                            // formattedStoreNumber pads to five digits and is used only in
                            // messages: 42 becomes 00042.
                            var formattedStoreNumber = rawStoreNumber.PadLeft(5, '0');

                            // storeCount is the store's 1-based position in the list, so the
                            // second of three stores reports 2 of 3.
                            var storeCount = storesFromDisctinct.IndexOf(posStoreNumber) + 1;
                            var storeTableBaseName = $"{tableName}_{rawStoreNumber}";
                            var storePercent = Convert.ToDouble(Math.Floor(Convert.ToDecimal(storeCount) / storesFromDisctinct.Count) * 100);
                            this.SetSplashScreenProgress(this, new SetSplashScreenProgressEventArgs(storePercent, 100));
                            var statusMessage = $"Reading data for Store #{formattedStoreNumber} [{storeCount} of {storesFromDisctinct.Count}]";
                            StatusUpdate(statusMessage);
                            importFileProcessingDetail.AddLog(statusMessage);

                            // Save the Floor Order for all the SKUs of this store before the import overwrites it.
                            await sqlService.ExecuteNonQueryAsync(MeltaNex.UpdateStoresToProcessSQL(), CommandType.Text, 30,
                                [new SqlParameter("@StoreNumber", posStoreNumber), new SqlParameter("@CurrentDate", this.importDateToUse), new SqlParameter("@MappingName", type.Name)]);

                            var createCurrentTable = true;
                            var createImportTable = true;
                            // The per-store work tables share the base {type}_{raw store}, with
                            // the suffixes _current, _import, _mainTable, _mergeresults and later
                            // _Store. For type X and store 42 this gives X_42_current, X_42_import
                            // and so on.
                            var currentStoreImportTable = storeTableBaseName + @"_current";
                            var storeImportTable = storeTableBaseName + @"_import";
                            var storeMainTable = storeTableBaseName + @"_mainTable";
                            var mergeResultsTable = storeTableBaseName + @"_mergeresults";
                            currImportProcessing.BaseImportFileName = storeTableBaseName;

                            // A BisTrack preload gets no _import or _mergeresults table, because
                            // its rows go straight into _current.
                            if (!_bisTrackBcpPreloaded)
                            {
                                await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(mergeResultsTable));
                                importFileProcessingDetail.AddLog($"Drop if Exisits {mergeResultsTable}");

                                await databaseService.ExecuteAsync(MeltaNex.DropAllNonClusteredIndexes(storeImportTable));
                                await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(storeImportTable));

                                if (createImportTable)
                                {
                                    importFileProcessingDetail.AddLog($"Drop and Create {storeImportTable} From Type SQL");
                                    await databaseService.ExecuteAsync(MeltaNex.CreateImportTableFromTypeSQL(type, storeImportTable));
                                }
                            }

                            #region Drop and Create Main Tables
                            // Where ingest owns the main table, the store's _mainTable is dropped
                            // through FenteBexQLHelper. If the file's store number differs from
                            // the normalized one, as with 0042 against 42, the table named with
                            // the POS spelling is dropped too.
                            if (ingestBuildsMainTable)
                            {
                                importFileProcessingDetail.AddLog($"Drop and Create {storeMainTable}");
                                await databaseService.ExecuteAsync(MeltaNex.DropAllNonClusteredIndexes(storeMainTable));
                                await databaseService.ExecuteAsync(AlveTro.DataImport.Helpers.FenteBexQLHelper.GetSQL(SQLOperationEnum.DropTable, MM2TableEnum.MMStore, storeMainTable));

                                if (!rawStoreNumber.Equals(posStoreNumber))
                                {
                                    var posStoreMainTable = $"{tableName}_{posStoreNumber}_mainTable";
                                    importFileProcessingDetail.AddLog($"Drop {posStoreMainTable}");
                                    await databaseService.ExecuteAsync(MeltaNex.DropAllNonClusteredIndexes(posStoreMainTable));
                                    await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(posStoreMainTable));
                                }
                            }
                            #endregion Drop and Create Main Tables

                            // _current is dropped and rebuilt empty from the mapping type for
                            // every store.
                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(currentStoreImportTable));
                            if (createCurrentTable)
                            {
                                await databaseService.ExecuteAsync(MeltaNex.CreateImportTableFromTypeSQL(type, currentStoreImportTable));
                                importFileProcessingDetail.AddLog($"Create {currentStoreImportTable}");
                            }

                            #region populate StoreImport

                            this.SetSplashScreenProgress(this, new SetSplashScreenProgressEventArgs(storeCount, storesFromDisctinct.Count));
                            StatusUpdate($"Inserting Records into Store Table for Store #{formattedStoreNumber}. [{storeCount} of {storesFromDisctinct.Count}]");
                            importFileProcessingDetail.AddLog($"    Inserting Records into Store Table for Store #{formattedStoreNumber}.");

                            // When a BCPToStoreImport script is present, it moves this store's
                            // rows from the staging table into the target, with three placeholders
                            // replaced. Otherwise MeltaNex generates the insert from the type. The
                            // target is _import normally and _current for a BisTrack preload.
                            var bcpToStoreImportFileName = Path.GetFileName(await GetBCPFileNameAsync(FULL_PATH, tableName, "BCPToStoreImport.sql"));
                            var storeImportTargetTable = !_bisTrackBcpPreloaded ? storeImportTable : currentStoreImportTable;

                            string storeImportSql;
                            if (!string.IsNullOrEmpty(bcpToStoreImportFileName) && File.Exists(Path.Combine(FULL_PATH, bcpToStoreImportFileName)))
                            {
                                var storeImportReplacements = new List<ScriptVariable>(3)
                                {
                                    new ScriptVariable(){ Variable = "{bcptableName}", Value = BCPFileTableName },
                                    new ScriptVariable(){ Variable = "{storeImportTableName}", Value = storeImportTargetTable },
                                    new ScriptVariable(){ Variable = "{StoreNumber}", Value = rawStoreNumber }
                                };
                                storeImportSql = await this.sqlScriptService.LoadScriptAsync(Path.Combine(FULL_PATH, bcpToStoreImportFileName), FULL_PATH, storeImportReplacements, false);
                            }
                            else
                            {
                                storeImportSql = MeltaNex.InsertInto_pos_store_ImportFROMImportTableSQL(type, BCPFileTableName, storeImportTargetTable);
                            }

                            // Remove duplicate SKU/Store rows from the BCP table before moving them.
                            if (!_bisTrackBcpPreloaded
                                && storeImportSql.Contains("[Store]", StringComparison.OrdinalIgnoreCase)
                                && storeImportSql.Contains("[SKU]", StringComparison.OrdinalIgnoreCase))
                            {
                                try
                                {
                                    // ROW_NUMBER over SKU and Store keeps one row per pair and
                                    // deletes the rest from the staging table. It runs only when
                                    // the insert references both columns and the data is not
                                    // preloaded.
                                    var removeDuplicatesSql = $"WITH CTE AS(SELECT SKU, Store, RN = ROW_NUMBER()OVER(PARTITION BY SKU, Store ORDER BY SKU, Store) FROM {BCPFileTableName}) DELETE FROM CTE WHERE RN > 1;";
                                    await sqlService.ExecuteNonQueryAsync(removeDuplicatesSql, CommandType.Text, 30, []);
                                }
                                catch (Exception) { }
                            }

                            // The move receives the raw store number and the shared import date.
                            // Its row count is reported later only in the fallback Store insert
                            // message.
                            var storeImportRows = await sqlService.ExecuteNonQueryAsync(storeImportSql, CommandType.Text, storeCommandTimeout,
                                [new SqlParameter("@StoreNumber", rawStoreNumber), new SqlParameter("@CurrentDate", this.importDateToUse)]);
                            importFileProcessingDetail.AddLog($"Move From Import {type.Name} To {storeImportTargetTable}");

                            if (!_bisTrackBcpPreloaded)
                            {
                                // MergeImportToCurrent merges _import into _current for the base
                                // name, with the import date as @CurrentDate. Preloads skip this
                                // step because their rows are already in _current.
                                var mergeSql = MeltaNex.MergeImportToCurrent(type, storeTableBaseName);
                                var mergedRows = await sqlService.ExecuteNonQueryAsync(mergeSql, CommandType.Text, storeCommandTimeout,
                                    [new SqlParameter("@CurrentDate", this.importDateToUse)]);
                                importFileProcessingDetail.AddLog($"Merge StoreImport {storeImportTable} To Current {currentStoreImportTable}");
                                StatusUpdate($"Updated {mergedRows:N0} Records for Store #{formattedStoreNumber}. [{storeCount} of {storesFromDisctinct.Count}]");
                                importFileProcessingDetail.AddLog($"    Updated {mergedRows:N0} Records for Store #{formattedStoreNumber}.");
                            }

                            #endregion populate StoreImport

                            var storePosTableName = storeTableBaseName + @"_Store";
                            if (!_bisTrackBcpPreloaded)
                            {
                                // The per-store _Store table is dropped before the script branch
                                // below fills it; a preload never uses this table.
                                await databaseService.ExecuteAsync(AlveTro.DataImport.Helpers.FenteBexQLHelper.GetSQL(SQLOperationEnum.DropTable, MM2TableEnum.Store, storePosTableName));
                                importFileProcessingDetail.AddLog($"Drop and Create {storePosTableName}");
                            }

                            // A file that staged rows yet left _current empty points to a failed
                            // step, so the store throws before its Store rows are deleted. The
                            // generic catch records the error, and the loop goes on with the next
                            // store.
                            if (createCurrentTable && importFileProcessingDetail.RecordCount > 0)
                            {
                                if (await databaseService.QueryFirstOrDefaultAsync<int>($"SELECT COUNT(*) FROM [{currentStoreImportTable}]") == 0)
                                {
                                    var emptyCurrentMessage = $"Import of Store #{rawStoreNumber} produced 0 rows in {currentStoreImportTable} from {importFileProcessingDetail.RecordCount:N0} staged rows — a processing step failed (most likely a SQL timeout). The store's existing data was left unchanged. Please re-run the import; if this repeats, contact support.";
                                    importFileProcessingDetail.BulkImportProcessingErrorMessage = emptyCurrentMessage;
                                    throw new InvalidOperationException(emptyCurrentMessage, sqlService.Exception);
                                }
                            }

                            #region populate StoreDetail

                            StatusUpdate($"Adding Records for Store #{formattedStoreNumber} to Store Table [{storeCount} of {storesFromDisctinct.Count}]");
                            var storeRowsReplaced = false;
                            var rowsInserted = 0;

                            // There are three ways to write the Store rows. With no
                            // InsertIntoStore script, generated SQL inserts into Store. A preload
                            // deletes the store's rows and runs the script straight into Store.
                            // Otherwise the script fills _Store first, then the store's rows are
                            // deleted and the script runs again into Store.
                            if (string.IsNullOrEmpty(aggregateBulkProcessingResult.SQL_InsertIntoPos_Store_StoreFromPos_Store_Current))
                            {
                                // The Store rows of the store detected during the split are
                                // deleted only once, by the first store that reaches this branch,
                                // because the flag is cleared right after.
                                if (clearDetectedStoreRows)
                                {
                                    await databaseService.ExecuteAsync("DELETE FROM Store WHERE StoreNumber = @StoreNumber", new { StoreNumber = detectedStoreNumber });
                                    clearDetectedStoreRows = false;
                                }
                                var scriptsql = AlveTro.DataImport.Helpers.MeltaNex.InsertInto_pos_store_StoreFromPOS_store_CurrentSQL(type, "Store", storeTableBaseName);
                                // The generated SQL is also exported to InsertCurrentIntoStore.sql
                                // before it runs.
                                sqlService.ExportQueryToFile("InsertCurrentIntoStore.sql", scriptsql);
                                rowsInserted = await sqlService.ExecuteNonQueryAsync(scriptsql, CommandType.Text, storeCommandTimeout, new SqlParameter[] {
                                    new SqlParameter("@StoreNumber", rawStoreNumber)
                                });
                            }
                            else if (_bisTrackBcpPreloaded)
                            {
                                // Clear the store rows under both store number spellings before inserting.
                                await databaseService.ExecuteAsync(
                                    "DELETE FROM Store WHERE StoreNumber = @posStoreNumber OR StoreNumber = @rawStoreNumber",
                                    new { posStoreNumber, rawStoreNumber });

                                var replacements = new List<ScriptVariable>(2)
                                {
                                    new ScriptVariable(){ Variable = "{PosStoreCurrentTableName}", Value = currentStoreImportTable },
                                    new ScriptVariable(){ Variable = "{PosStoreStoreTableName}", Value = "Store" }
                                };
                                var insertIntoPosStoreFromPosStoreCurrentSQL = await this.sqlScriptService.LoadScriptAsync(aggregateBulkProcessingResult.SQL_InsertIntoPos_Store_StoreFromPos_Store_Current!, FULL_PATH, replacements, false);
                                rowsInserted = await databaseService.ExecuteAsync(insertIntoPosStoreFromPosStoreCurrentSQL);
                                storeRowsReplaced = true;
                            }
                            else
                            {
                                var replacements = new List<ScriptVariable>(2)
                                {
                                    new ScriptVariable(){ Variable = "{PosStoreCurrentTableName}", Value = currentStoreImportTable },
                                    new ScriptVariable(){ Variable = "{PosStoreStoreTableName}", Value = storePosTableName }
                                };
                                var insertIntoPosStoreFromPosStoreCurrentSQL = await this.sqlScriptService.LoadScriptAsync(aggregateBulkProcessingResult.SQL_InsertIntoPos_Store_StoreFromPos_Store_Current!, FULL_PATH, replacements, false);
                                rowsInserted = await sqlService.ExecuteNonQueryAsync(insertIntoPosStoreFromPosStoreCurrentSQL, CommandType.Text, storeCommandTimeout, []);

                                await databaseService.ExecuteAsync(
                                    "DELETE FROM Store WHERE StoreNumber = @posStoreNumber OR StoreNumber = @rawStoreNumber",
                                    new { posStoreNumber, rawStoreNumber });

                                var storeReplacements = new List<ScriptVariable>(2)
                                {
                                    new ScriptVariable(){ Variable = "{PosStoreCurrentTableName}", Value = currentStoreImportTable },
                                    new ScriptVariable(){ Variable = "{PosStoreStoreTableName}", Value = "Store" }
                                };
                                insertIntoPosStoreFromPosStoreCurrentSQL = await this.sqlScriptService.LoadScriptAsync(aggregateBulkProcessingResult.SQL_InsertIntoPos_Store_StoreFromPos_Store_Current!, FULL_PATH, storeReplacements, false);
                                // storeRowsReplaced is set only when the second run inserts as
                                // many rows as the first. Counts of 1,200 and 1,200 mark the rows
                                // replaced, while 1,200 and 1,150 leave them to the fallback
                                // below.
                                if (await databaseService.ExecuteAsync(insertIntoPosStoreFromPosStoreCurrentSQL, commandTimeout: storeCommandTimeout) == rowsInserted)
                                {
                                    storeRowsReplaced = true;
                                }
                            }

                            importFileProcessingDetail.AddLog($"Insert Current {storeTableBaseName} into Store {storePosTableName}");

                            if (rowsInserted > 0)
                                StatusUpdate($"Inserted {rowsInserted:N0} record{(rowsInserted != 1 ? "s" : string.Empty)} into {storePosTableName} for Store #{formattedStoreNumber} [{storeCount} of {storesFromDisctinct.Count}]");

                            // When the POS main table is used and the Store rows were not
                            // confirmed replaced, the store's rows are deleted and reinserted with
                            // the generated SQL, and rowsInserted takes that count.
                            if (settingsProvider.PointOfSaleSystem.UsePOSMainTable(settingsProvider.StoreNumber) && !storeRowsReplaced)
                            {
                                StatusUpdate($"Clearing old Records for Store #{formattedStoreNumber} to Store Table [{storeCount} of {storesFromDisctinct.Count}]");
                                await sqlService.ExecuteNonQueryAsync("DELETE FROM Store WHERE StoreNumber = @StoreNumber", CommandType.Text, storeCommandTimeout,
                                    [new SqlParameter("@StoreNumber", rawStoreNumber)]);

                                statusMessage = $@"Adding Records for Store #{formattedStoreNumber} to Store Table [{storeCount} of {storesFromDisctinct.Count}]";
                                StatusUpdate(statusMessage);
                                importFileProcessingDetail.AddLog($@"    Adding Records for Store #{formattedStoreNumber} to Store Table [{storeCount} of {storesFromDisctinct.Count}]");

                                var insertStoreSql = MeltaNex.InsertInto_pos_store_StoreFromPOS_store_CurrentSQL(type, "Store", storeTableBaseName);
                                rowsInserted = await sqlService.ExecuteNonQueryAsync(insertStoreSql, CommandType.Text, storeCommandTimeout,
                                    [new SqlParameter("@StoreNumber", rawStoreNumber)]);

                                StatusUpdate($"Inserted {storeImportRows:N0} Records into Store Table for Store #{formattedStoreNumber}.");
                                if (rowsInserted > 0)
                                    StatusUpdate($"Inserted {rowsInserted:N0} record{(rowsInserted != 1 ? "s" : string.Empty)} for Store #{formattedStoreNumber} [{storeCount} of {storesFromDisctinct.Count}]");
                            }
                            #endregion populate StoreDetail

                            // The store's Store row count is saved on both the store result and
                            // its ImportProcessing row, whose CreateDate is reset to now.
                            currImportFileStoreResult.RecordsImported = rowsInserted;
                            currImportProcessing.RecordsImported = rowsInserted;
                            currImportProcessing.CreateDate = DateTime.Now;
                            await databaseService.UpdateAsync<ImportProcessing>(currImportProcessing);

                            #region Insert into Main Table from Store

                            if (ingestBuildsMainTable)
                            {
                                var mainTableScriptLoaded = false;
                                string mainTableSql;

                                // Sybefen vendors build the main table from their own script, with no
                                // RSC gating.
                                if (settingsProvider.PrimaryVendorType == VendorTypeEnum.Sybefen)
                                {
                                    // The Sybefen script gets an empty fourth argument and runs
                                    // with @StoreNumber, because mainTableScriptLoaded stays
                                    // false.
                                    mainTableSql = await sqlScriptService.SybefenInsertIntoMainTableFromStoreAndSybefenCurrentAsync(rawStoreNumber, storePosTableName, storeMainTable, "");
                                }
                                else
                                {
                                    // GateOnRsc decides, from the store's specific RSC, whether
                                    // the main table can be built and whether vendor rows are
                                    // filtered to one RSC. A refused store has its _mainTable
                                    // dropped, and the loop continues with the next store,
                                    // skipping the remaining steps for this one.
                                    var specificRsc = await databaseService.GetSpecificRSCAsync(rawStoreNumber);
                                    var rscGate = GateOnRsc(rawStoreNumber, specificRsc);
                                    if (!rscGate.CanBuild)
                                    {
                                        await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(storeMainTable));
                                        StatusUpdate($"Store #{formattedStoreNumber} not built — {rscGate.Issue}");
                                        continue;
                                    }

                                    var insertIntoMainTableFileName = await GetBCPFileNameAsync(FULL_PATH, tableName, "InsertIntoMainTable.sql");
                                    if (!string.IsNullOrEmpty(insertIntoMainTableFileName))
                                    {
                                        // The RSC filter enters the InsertIntoMainTable script as
                                        // text through {rscCondition}, which is empty when no
                                        // filter applies.
                                        var rscCondition = rscGate.FilterRsc != null ? $" AND [MMVendorData].[RSC] = '{rscGate.FilterRsc}'" : "";
                                        var mainTableReplacements = new List<ScriptVariable>(5)
                                        {
                                            new ScriptVariable(){ Variable = "{posStoreCurrentTableName}", Value = currentStoreImportTable },
                                            new ScriptVariable(){ Variable = "{mainTable}", Value = storeMainTable },
                                            new ScriptVariable(){ Variable = "{storeNumber}", Value = rawStoreNumber },
                                            new ScriptVariable(){ Variable = "{rscCondition}", Value = rscCondition },
                                            new ScriptVariable(){ Variable = "{vendorDataTable}", Value = "MMVendorData" }
                                        };
                                        mainTableSql = await this.sqlScriptService.LoadScriptAsync(insertIntoMainTableFileName, FULL_PATH, mainTableReplacements, false);
                                        mainTableScriptLoaded = true;
                                    }
                                    else
                                    {
                                        // NOLOCK is a setting for LegacyControllerPos only; every
                                        // other type passes false.
                                        var useNoLock = settingsProvider.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.LegacyControllerPos
                                            ? settingsProvider.GetValue<bool>(ApplicationSettingKey.UseNoLockInImportStoreToMainTableTransfer, false)
                                            : false;
                                        mainTableSql = MeltaNex.InsertStoreTempToMainTableSQL(storePosTableName, storeMainTable, useNoLock: useNoLock);
                                        // The RSC filter is spliced into the generated join on
                                        // MMVendorData. If that join text is missing, the method
                                        // throws rather than build the table unfiltered.
                                        if (rscGate.FilterRsc != null)
                                        {
                                            if (!mainTableSql.Contains("LEFT JOIN [MMVendorData] ON [MMVendorData].[SKU] = ", StringComparison.Ordinal))
                                            {
                                                throw new InvalidOperationException("InsertStoreTempToMainTableSQL no longer emits the MMVendorData join the RSC filter is applied to.");
                                            }
                                            mainTableSql = mainTableSql.Replace("LEFT JOIN [MMVendorData] ON [MMVendorData].[SKU] = ",
                                                $"LEFT JOIN [MMVendorData] ON [MMVendorData].[RSC] = '{rscGate.FilterRsc}' AND [MMVendorData].[SKU] = ");
                                        }
                                    }
                                }

                                int mainTableRows;
                                // A loaded script already carries the store number as text and
                                // gets no parameters, while generated SQL gets @StoreNumber. Both
                                // run with a 300-second timeout.
                                if (mainTableScriptLoaded)
                                {
                                    mainTableRows = await sqlService.ExecuteNonQueryAsync(mainTableSql, CommandType.Text, 300, []);
                                }
                                else
                                {
                                    mainTableRows = await sqlService.ExecuteNonQueryAsync(mainTableSql, CommandType.Text, 300,
                                        [new SqlParameter("@StoreNumber", rawStoreNumber)]);
                                }

                                if (mainTableRows == 0)
                                {
                                    StatusUpdate($"No Main Table Update needed for Store #{formattedStoreNumber} [{storeCount} of {storesFromDisctinct.Count}]");
                                }
                                else
                                {
                                    StatusUpdate($"Inserted {mainTableRows:N0} record{(mainTableRows != 1 ? "s" : string.Empty)} into MainTable for Store #{formattedStoreNumber} [{storeCount} of {storesFromDisctinct.Count}]");
                                }
                                importFileProcessingDetail.AddLog($"Inserted {mainTableRows:N0} Skus from {storePosTableName} into {storeMainTable}");

                                // Duplicates are removed from the store's main table right after
                                // the insert and before the post-import script.
                                await RemoveDuplicatesFromMainTable(storeMainTable);

                                // Remove the BisTrack tables left behind for this store.
                                var leftoverBisTrackTables = await databaseService.QueryAsync<string>(
                                    "SELECT name FROM sys.tables WHERE Name Like 'BisTrack_0%' + @StoreNumber + '%'",
                                    new { StoreNumber = rawStoreNumber.TrimStart('0').PadLeft(1, '0') });
                                // Each table name returned by the LIKE pattern on sys.tables is
                                // dropped, and a null result is treated as empty.
                                foreach (var leftoverTable in leftoverBisTrackTables ?? Enumerable.Empty<string>())
                                {
                                    await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(leftoverTable));
                                }

                                // A MainTablePostImport script, when present, runs last, with the
                                // main table and _Store table names substituted.
                                var mainTablePostImportFileName = Path.GetFileName(await GetBCPFileNameAsync(FULL_PATH, tableName, "MainTablePostImport.sql"));
                                if (!string.IsNullOrEmpty(mainTablePostImportFileName) && File.Exists(Path.Combine(FULL_PATH, mainTablePostImportFileName)))
                                {
                                    var postImportReplacements = new List<ScriptVariable>(2)
                                    {
                                        new ScriptVariable(){ Variable = "{mainTableName}", Value = storeMainTable },
                                        new ScriptVariable(){ Variable = "{posStoreTableName}", Value = storePosTableName }
                                    };
                                    var postImportSql = await this.sqlScriptService.LoadScriptAsync(mainTablePostImportFileName, FULL_PATH, postImportReplacements, false);
                                    await databaseService.ExecuteAsync(postImportSql);
                                }
                            }
                            #endregion Insert into Main Table from Store

                            #region Cleanup Store Tables

                            // Cleanup drops the store's work tables and also {type}_{store} and
                            // {type}_{store}_bcp. When the detected store matches this store,
                            // these are the POS and staging tables the split created.
                            importFileProcessingDetail.AddLog($"Drop if Exisits {storeImportTable}");
                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(storeImportTable));

                            importFileProcessingDetail.AddLog($"Drop if Exisits {storePosTableName}");
                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(storePosTableName));

                            importFileProcessingDetail.AddLog($"Drop if Exisits {mergeResultsTable}");
                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(mergeResultsTable));

                            importFileProcessingDetail.AddLog($"Drop if Exisits {currentStoreImportTable}");
                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(currentStoreImportTable));

                            importFileProcessingDetail.AddLog($"Drop if Exisits {currentStoreImportTable.Replace("_current", string.Empty)}");
                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(currentStoreImportTable.Replace("_current", string.Empty)));

                            importFileProcessingDetail.AddLog($"Drop if Exisits {currentStoreImportTable.Replace("_current", "_bcp")}");
                            await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL(currentStoreImportTable.Replace("_current", "_bcp")));

                            if (ingestBuildsMainTable)
                            {
                                await databaseService.ExecuteAsync(MeltaNex.DropTableIfExistsSQL($"{tableName}__mainTable"));
                            }
                            #endregion Cleanup Store Tables

                            importFileProcessingDetail.FileImportEnd = DateTime.Now;
                            importFileProcessingDetail.AddLog($"    Data Import Completed for Store {posStoreNumber}");

                            // Errors the SQL service stored during this store are raised here. A
                            // SqlException, or an exception with one of the three HResult values
                            // listed, is rethrown; anything else is cleared so the next store
                            // starts clean.
                            if (sqlService.Exception is not null)
                            {
                                if (sqlService.Exception is SqlException storeSqlException)
                                    throw storeSqlException;

                                var hResult = sqlService.Exception.HResult;
                                if (hResult == -2146232060 || hResult == 1827 || hResult == 9002)
                                    throw sqlService.Exception;

                                sqlService.ClearException();
                            }
                        }
                        catch (SqlException ex)
                        {
                            // A SqlException is logged and rethrown, stopping the loop; the outer
                            // catch logs it again and passes it to the caller.
                            logger.LogError(ex, "{Message}", ex.Message);
                            currImportFileStoreResult.Exception = ex;
                            throw;
                        }
                        catch (OperationCanceledException ex)
                        {
                            // Cancellation marks the store first, then the outer catch replaces
                            // this.Exception with a generic cancel message before rethrowing.
                            currImportFileStoreResult.Exception = ex;
                            StatusUpdate($"Cancelled by User!");
                            importFileProcessingDetail.AddLog($"Cancelled by User!");
                            this.Exception = ex;
                            throw;
                        }
                        catch (Exception ex)
                        {
                            currImportFileStoreResult.Exception = ex; // Just ignore this store. Lets keep going though
                            this.Exception = ex;
                            importFileProcessingDetail.AddLog(ex.Message, ex);
                        }
                    }

                    #endregion Store

                    // The method reports success once the upload succeeded. Stores that failed are
                    // visible only through StoreImportResults and this.Exception.
                    return true;
                }
                else
                {
                    // The bulk failure branch prefers the SQL service's exception. The fallback
                    // after it makes sure this.Exception is set, so the final return is false.
                    StatusUpdate($"Bulk Upload Failed to load to TABLE {type.Name}");
                    if (sqlService.Exception is not null)
                    {
                        this.Exception = sqlService.Exception;
                        StatusUpdate(sqlService.Exception.Message);
                    }
                    // A timeout, an empty load or a preloaded file without a map entry records no
                    // SQL error, yet the import still failed.
                    this.Exception ??= new Exception(aggregateBulkProcessingResult.ErrorMessage ?? $"Bulk Upload Failed to load to TABLE {type.Name}");
                }
                #endregion Update STORE and MAIN TABLES
            }
            catch (SqlException ex)
            {
                logger.LogError(ex, "{Message}", ex.Message);
                throw; // We can only detect DB Connections from  here so we need to fail to the DataImport
            }
            catch (OperationCanceledException)
            {
                this.Exception = new Exception("Import Cancelled by User!");
                StatusUpdate(this.Exception.Message);
                throw;
            }
            catch (Exception ex)
            {
                // Any other error is kept in this.Exception and shown, and execution falls through
                // to set EndTime and return false.
                this.Exception = ex;
                StatusUpdate(ex.Message);
            }
            // This exit is reached after a failed upload or a caught general exception. In both
            // cases this.Exception has been set, so the result is false.
            this.EndTime = DateTime.Now;
            return this.Exception is null;
        }
        #endregion
    }
}
