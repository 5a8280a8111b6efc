/*
 * Bulk-loads import files into a SQL Server table and works out which BCP format or map file an
 * import should use. Excel files are read into a DataTable, reshaped by a JSON column map taken
 * from a static method on the type returned by GetAssemblyType, matched to the target table's
 * columns, and written with SqlBulkCopy in 5,000-row chunks with up to three attempts each. Other
 * files go through a SQL script template run by databaseService, whose command timeout grows and
 * is saved when a retry succeeds. Both paths set the shared bcpStartTime and bcpExpectedRunTime
 * fields and run a one-second timer wired to BcpTimer_Elapsed, unhooking it in finally. Progress
 * and status go through StatusUpdate, which appends to ProcessingLog and raises the splash-screen
 * events.
 */
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Models;
using FileHelpers;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Data;
using System.Data.OleDb;
using System.Reflection;
using System.Timers;


namespace AlveTro.DataImport.Services
{
    public partial class RSImportFileHelperService : IRSImportFileHelperService
    {
        /// <summary>
        /// Processes an Excel (.xlsx) file via direct SqlBulkCopy FROM an in-memory DataTable.
        /// Loads the Excel sheet into a DataTable, applies column mapping via
        /// ExcelColumnMapping (from .map file), then bulk inserts into the target table.
        /// </summary>
        private async Task ProcessExcelBCPFileAsync(ImportFileProcessingDetailService importFileProcessingDetail, BulkImportProcessingResult bulkImportResult, string insertTargetTableName, List<string> bcpImportFiles, string bcpImportFile)
        {
            // IndexOf gives -1 for a file not in the list, so the count becomes 0; converting to
            // decimal first avoids integer division, e.g. file 2 of 3 gives floor(66.67) = 66
            // percent.
            var currentFileCount = bcpImportFiles.IndexOf(bcpImportFile) + 1;
            var pctComplete = Convert.ToDouble(Math.Floor(Convert.ToDecimal(currentFileCount) / bcpImportFiles.Count * 100));

            StatusUpdate($"Bulk Uploading File {Path.GetFileName(dataFileName)} [{currentFileCount} of {bcpImportFiles.Count}]");
            OnSetSplashScreenProgress?.Invoke(this, new SetSplashScreenProgressEventArgs(pctComplete, 100));
            importFileProcessingDetail.AddLog("Beginning BCP Import of File: " + bcpImportFile);

            // Time of day is kept in a shared field; the standard path later subtracts it from the
            // end time to record how many seconds the run took.
            bcpStartTime = DateTime.Now.TimeOfDay;

            using var bcpTimer = new System.Timers.Timer(1000);

            // Without stored settings the average run is 360 seconds and the timeout 1200 seconds;
            // the expected run time is set to 110 percent of the average, so 360 gives 396
            // seconds.
            double bcpAverageRunSeconds = settingsProvider.GetValue<double>(ApplicationSettingKey.SQL_BCP_AVERAGE_RUNTIME_SECONDS, 360);
            double timeoutSeconds = settingsProvider.GetValue<double>(ApplicationSettingKey.SQL_BCP_TIMEOUT_RUNTIME_SECONDS, 1200);
            bcpExpectedRunTime = TimeSpan.FromSeconds(bcpAverageRunSeconds * 1.1);
            bcpTimer.Elapsed += BcpTimer_Elapsed;

            try
            {
                bcpTimer.Start();
                // Stays 0 when the file is missing, is not .xlsx, or loads as null, so the result
                // below is then marked unsuccessful without an exception.
                int recordCount = 0;

                // --- DetailEntryExcelBCP path ---
                if (File.Exists(bcpImportFile) && Path.GetExtension(bcpImportFile).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    StatusUpdate($"Loading Excel file: {Path.GetFileName(bcpImportFile)}...");
                    OnSetSplashScreenProgress?.Invoke(this, new SetSplashScreenProgressEventArgs(0, 100));

                    // Load Excel data
                    var dt = await excelBcpImporter.LoadExcelToDataTableAsync(bcpImportFile);

                    if (dt != null)
                    {
                        var totalRows = dt.Rows.Count;
                        StatusUpdate($"Loaded {totalRows:N0} rows from Excel — bulk inserting to SQL...");
                        logger.LogInformation("Excel BCP: Loaded {Count:N0} rows from {File}, beginning SqlBulkCopy", totalRows, Path.GetFileName(bcpImportFile));

                        // Apply column mapping from .map file if available
                        var assemblyType = GetAssemblyType();
                        // The map comes from a public static parameterless method, invoked with a
                        // null target; its string is read as a JSON object of source-to-target
                        // names, and with no type, method or text the columns are left as loaded.
                        var mapMethod = assemblyType?.GetMethod("ExcelColumnMapping");
                        if (mapMethod != null)
                        {
                            var mappingStr = mapMethod.Invoke(null, Array.Empty<object>())?.ToString();
                            if (!string.IsNullOrEmpty(mappingStr))
                            {
                                // Example map {"*Store*":"12","Cost #":"Cost","Notes":null} adds a
                                // Store column holding "12" in every row, renames "Cost #" to Cost
                                // and removes Notes.
                                var columnMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(mappingStr)
                                    ?? new Dictionary<string, string>();

                                // Phase 1: Add default columns (*value* keys — literal values injected for every row)
                                foreach (var kvp in columnMap.Where(m => m.Key.StartsWith('*') && m.Key.EndsWith('*')))
                                {
                                    var colName = kvp.Key.Trim('*');
                                    // An existing column with the same name wins, and its values
                                    // are not overwritten by the default.
                                    if (!dt.Columns.Contains(colName))
                                    {
                                        dt.Columns.Add(colName, typeof(string));
                                        foreach (DataRow row in dt.Rows)
                                            row[colName] = kvp.Value ?? string.Empty;
                                        logger.LogInformation("Excel BCP: Added column {Column} with default '{Value}'", colName, kvp.Value);
                                    }
                                }

                                // Phase 2: Rename columns (source→target mapping)
                                foreach (var kvp in columnMap.Where(m => !m.Key.StartsWith('*') && m.Value != null))
                                {
                                    if (dt.Columns.Contains(kvp.Key))
                                    {
                                        dt.Columns[kvp.Key].ColumnName = kvp.Value;
                                        logger.LogInformation("Excel BCP: Renamed column {From} → {To}", kvp.Key, kvp.Value);
                                    }
                                }

                                // Drop columns explicitly mapped to null
                                foreach (var kvp in columnMap.Where(m => !m.Key.StartsWith('*') && m.Value == null))
                                {
                                    if (dt.Columns.Contains(kvp.Key))
                                    {
                                        dt.Columns.Remove(kvp.Key);
                                        logger.LogInformation("Excel BCP: Dropped column {Column}", kvp.Key);
                                    }
                                }
                            }
                        }

                        // Build SqlBulkCopy column mappings from in-memory DataTable to target table
                        var columnMappings = new List<(string srcCol, string destCol)>();
                        // A separate connection is opened only to read the target's column list;
                        // the restriction array fills just the table-name slot, so same-named
                        // tables in any schema contribute columns.
                        using (var schemaConn = new SqlConnection(connectionStringProvider.ActiveConnectionString))
                        {
                            await schemaConn.OpenAsync();
                            var schemaTable = schemaConn.GetSchema("Columns", new[] { null, null, insertTargetTableName, null });
                            // Each DataTable column takes the first target column that matches
                            // exactly or after removing spaces and '#', both compared
                            // case-insensitively; columns with no match get no mapping and are not
                            // sent.
                            foreach (DataColumn col in dt.Columns)
                            {
                                foreach (DataRow schemaRow in schemaTable.Rows)
                                {
                                    var targetCol = (string)schemaRow["COLUMN_NAME"];
                                    var srcCol = col.ColumnName;
                                    if (srcCol.Equals(targetCol, StringComparison.OrdinalIgnoreCase))
                                    {
                                        columnMappings.Add((srcCol, targetCol));
                                        break;
                                    }
                                    // Also match spaces removed from source columns (e.g. "Cost Multiple1" → "CostMultiple1")
                                    if (srcCol.Replace(" ", string.Empty).Replace("#", string.Empty).Equals(targetCol, StringComparison.OrdinalIgnoreCase))
                                    {
                                        columnMappings.Add((srcCol, targetCol));
                                        break;
                                    }
                                }
                            }
                        }

                        // --- Chunked import with retry for large files ---
                        var totalImported = 0;
                        // With 12,345 rows this gives ceil(2.469) = 3 chunks of 5,000, 5,000 and
                        // 2,345 rows; an empty table gives zero chunks and nothing is written.
                        var chunkSize = 5000;
                        var totalChunks = (int)Math.Ceiling(totalRows / (double)chunkSize);
                        var failedChunks = 0;

                        for (int chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
                        {
                            var startRow = chunkIndex * chunkSize;
                            var rowsInChunk = Math.Min(chunkSize, totalRows - startRow);
                            bool chunkSuccess = false;

                            StatusUpdate($"Importing chunk {chunkIndex + 1} of {totalChunks}: rows {startRow + 1:N0}–{startRow + rowsInChunk:N0} of {totalRows:N0}");
                            // Progress here is reported as the chunk's first row out of the total
                            // row count rather than as a percentage.
                            OnSetSplashScreenProgress?.Invoke(this, new SetSplashScreenProgressEventArgs(startRow, (double)totalRows));

                            // Clone the DataTable structure, then import the row slice
                            var chunkDt = dt.Clone();
                            for (int i = startRow; i < startRow + rowsInChunk; i++)
                                chunkDt.ImportRow(dt.Rows[i]);

                            // Try up to 3 times per chunk
                            for (int attempt = 1; attempt <= 3; attempt++)
                            {
                                try
                                {
                                    using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                                    using var bulkCopy = new SqlBulkCopy(connection);
                                    bulkCopy.DestinationTableName = insertTargetTableName;
                                    // BatchSize equals the chunk size, so each chunk goes to the
                                    // server as a single batch.
                                    bulkCopy.BatchSize = chunkSize;
                                    // The timeout comes from SQL_BCP_TIMEOUT_RUNTIME_SECONDS, 1200
                                    // seconds by default, truncated to whole seconds.
                                    bulkCopy.BulkCopyTimeout = (int)timeoutSeconds;
                                    foreach (var mapping in columnMappings)
                                        bulkCopy.ColumnMappings.Add(mapping.srcCol, mapping.destCol);

                                    await connection.OpenAsync();
                                    await bulkCopy.WriteToServerAsync(chunkDt);

                                    totalImported += rowsInChunk;
                                    chunkSuccess = true;
                                    break; // success — exit retry loop
                                }
                                catch (Exception retryEx) when (attempt < 3)
                                {
                                    logger.LogWarning(retryEx, "Excel BCP: Chunk {Chunk}/{Total} attempt {Attempt} failed, retrying...", chunkIndex + 1, totalChunks, attempt);
                                    importFileProcessingDetail.AddLog($"  Chunk {chunkIndex + 1} attempt {attempt} failed: {retryEx.Message} — retrying...");
                                    await Task.Delay(1000 * attempt); // brief back-off
                                }
                                catch (Exception retryEx)
                                {
                                    logger.LogError(retryEx, "Excel BCP: Chunk {Chunk}/{Total} failed after {MaxRetries} attempts", chunkIndex + 1, totalChunks, 3);
                                    importFileProcessingDetail.AddLog($"  Chunk {chunkIndex + 1} failed after {3} attempts: {retryEx.Message}");
                                }
                            }

                            // Failed chunks only feed the summary text; they do not by themselves
                            // mark the upload as failed.
                            if (!chunkSuccess)
                                failedChunks++;
                        }

                        recordCount = totalImported;
                        var summary = failedChunks > 0
                            ? $"Excel BCP: Inserted {totalImported:N0} of {totalRows:N0} rows into {insertTargetTableName} ({failedChunks} chunk(s) failed)"
                            : $"Excel BCP: Successfully inserted {totalImported:N0} rows into {insertTargetTableName}";
                        logger.LogInformation("{Summary}", summary);
                        importFileProcessingDetail.AddLog("  " + summary);
                    }
                }

                bulkImportResult.RecordsImported = recordCount;
                // Success means at least one row was written, so a file where some chunks failed
                // still counts as a success.
                bulkImportResult.BulkUploadSuccess = recordCount > 0;
                StatusUpdate($"Bulk Imported {recordCount} Records");
            }
            catch (Exception ex)
            {
                // Reached for errors outside the chunk retry loop, such as loading, column mapping
                // or the schema query; the data file is recorded as the errors file.
                bulkImportResult.ErrorMessage = ex.Message;
                bulkImportResult.BulkUploadSuccess = false;
                bulkImportResult.ErrorsFileName = bcpImportFile;
                logger.LogError(ex, "{Message}", ex.Message);
            }
            finally
            {
                bcpTimer.Stop();
                bcpTimer.Elapsed -= BcpTimer_Elapsed;
            }
        }

        /// <summary>
        /// Runs the BCPBulkImportCommand script with the table, format file, data file and first
        /// row filled in. An exception is only logged, leaving bulkImportResult as it was.
        /// </summary>
        private async Task ProcessStandardBCPFileAsync(ImportFileProcessingDetailService importFileProcessingDetail, BulkImportProcessingResult bulkImportResult, string bcpMapFileName, int BCPFirstRow, string insertTargetTableName, List<string> bcpImportFiles, string bcpImportFile)
        {
            var currentFileCount = bcpImportFiles.IndexOf(bcpImportFile) + 1;
            var pctComplete = Convert.ToDouble(Math.Floor(Convert.ToDecimal(currentFileCount) / bcpImportFiles.Count * 100));

            StatusUpdate($"Bulk Uploading File {Path.GetFileName(dataFileName)} [{currentFileCount} of {bcpImportFiles.Count}]");
            OnSetSplashScreenProgress?.Invoke(this, new SetSplashScreenProgressEventArgs(pctComplete, 100));

            // Load BCP import SQL to pass to Worker Thread.
            List<ScriptVariable> dacpacReplacements = new List<ScriptVariable>(4)
            {
                new ScriptVariable() {Variable = "{BCPTableName}", Value=  insertTargetTableName},
                new ScriptVariable() {Variable = "{BCPFormatFileName}", Value =  bcpMapFileName},
                new ScriptVariable() {Variable = "{BCPImportDataFileName}", Value =  bcpImportFile},
                new ScriptVariable() {Variable = "'{FirstRow}'", Value = BCPFirstRow.ToString()}
            };

            var bcpSql = await sqlScriptService.LoadScriptAsync(nameof(ImportSqlScriptName.BCPBulkImportCommand), "", dacpacReplacements);
            importFileProcessingDetail.AddLog("Beginning BCP Import of File: " + bcpImportFile);

            bcpStartTime = DateTime.Now.TimeOfDay;

            using var bcpTimer = new System.Timers.Timer(1000);

            double bcpAverageRunSeconds = settingsProvider.GetValue<double>(ApplicationSettingKey.SQL_BCP_AVERAGE_RUNTIME_SECONDS, 360);
            double timeoutSeconds = settingsProvider.GetValue<double>(ApplicationSettingKey.SQL_BCP_TIMEOUT_RUNTIME_SECONDS, 1200);
            bcpExpectedRunTime = TimeSpan.FromSeconds(bcpAverageRunSeconds * 1.1);
            bcpTimer.Elapsed += BcpTimer_Elapsed;

            try
            {
                bcpTimer.Start();

                // The fallback timeout is 1200 seconds for DRAVEZA6828 and 600 seconds for everything
                // else, used only when no setting is stored.
                int defaultCmdTimeout = settingsProvider.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.VendorType_DRAVEZA6828 ? 1200 : 600;
                                    var bcpSQLTimeOut = await settingsProvider.GetValueAsync(
                                        ApplicationSettingKey.SQL_BCP_COMMANDTIMEOUT_SECONDS, defaultCmdTimeout);
                // The logged value is the one actually used: the stored setting, or the vendor
                // default when none is stored.
                logger.LogInformation("  SQL_BCP_COMMANDTIMEOUT_SECONDS setting in GlobalFileConfig: {Timeout}", bcpSQLTimeOut);

                // The returned count is treated as the number of rows imported, and a negative
                // value is treated as a failed run.
                int recordCount = await databaseService.ExecuteAsync(bcpSql, commandTimeout: bcpSQLTimeOut);

                if (recordCount < 0)
                {
                    var retry = 0;
                    // Because retry starts at 0 and the test is <= 3, there can be up to four
                    // retries, each 1.5 times longer: 600 becomes 900, 1350, 2025, then 3037
                    // seconds; a result of 0 also ends the loop.
                    while ((retry <= 3) && (recordCount < 0))
                    {
                        retry += 1;
                        bcpSQLTimeOut = (int)(bcpSQLTimeOut * 1.5);
                        logger.LogWarning("  BCP Had ERROR.  Will Increase Timeout and Retry.  This is retry #{Retry}.", retry);
                        logger.LogInformation("   New SQL_BCP_COMMANDTIMEOUT_SECONDS will be: {Timeout}", bcpSQLTimeOut);

                        recordCount = await databaseService.ExecuteAsync(bcpSql, commandTimeout: bcpSQLTimeOut);

                        if (recordCount > 0)
                        {
                            // Only a retry that returns rows saves the raised timeout, so later
                            // imports start from it.
                            await settingsProvider.SetValueAsync(ApplicationSettingKey.SQL_BCP_COMMANDTIMEOUT_SECONDS, bcpSQLTimeOut.ToString());
                            logger.LogInformation("   Success with new Timeout Setting.  SQL_BCP_COMMANDTIMEOUT_SECONDS Set to : {Timeout}", bcpSQLTimeOut);
                        }
                    }
                }

                bulkImportResult.RecordsImported = recordCount;
                bulkImportResult.BulkUploadSuccess = recordCount > 0;
                StatusUpdate($"Bulk Imported {recordCount} Records");
                // The stored average is replaced with this run's elapsed seconds, retries
                // included, rather than averaged; neither setting is written if an exception
                // occurred.
                settingsProvider.SetValue(ApplicationSettingKey.SQL_BCP_AVERAGE_RUNTIME_SECONDS, (DateTime.Now.TimeOfDay - bcpStartTime).TotalSeconds.ToString());
                settingsProvider.SetValue(ApplicationSettingKey.SQL_BCP_TIMEOUT_RUNTIME_SECONDS, timeoutSeconds.ToString());
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Message}", ex.Message);
            }
            finally
            {
                bcpTimer.Stop();
                bcpTimer.Elapsed -= BcpTimer_Elapsed;
            }
        }

        /// <summary>
        /// These wrappers only forward to the events, doing nothing when no handler is attached;
        /// the overloads without a sender pass null as the sender.
        /// </summary>
        private void SetSplashScreenProgress(SetSplashScreenProgressEventArgs e)
        {
            OnSetSplashScreenProgress?.Invoke(null, e);
        }
        private void SetSplashScreenProgress(object sender, SetSplashScreenProgressEventArgs e)
        {
            OnSetSplashScreenProgress?.Invoke(sender, e);
        }
        private void SetSplashScreenState(object sender, string e)
        {
            OnSetSplashScreenState?.Invoke(sender, e);
        }
        private void SetSplashScreenState(string e)
        {
            OnSetSplashScreenState?.Invoke(null, e);
        }
        private void SetTimeMessage(object sender, string e)
        {
            OnSetTimeMessage?.Invoke(sender, e);
        }
        private void ShowSplashScreen(object sender, bool e)
        {
            OnShowSplashScreen?.Invoke(sender, e);
        }
        /// <summary>
        /// The worker's percentage is scaled into the first third of the bar, e.g. 60 becomes 20
        /// and 100 becomes 33.33, which the cap turns into 33.
        /// </summary>
        private void SqlWorker_OnPercentComplete(object sender, double e)
        {
            // BCP imports will range from 1% to 33%.
            double percent = e / 3;
            if (percent > 33) percent = 33;
            SetSplashScreenProgress(this, new SetSplashScreenProgressEventArgs(percent, 100));
        }
        private void SqlWorker_OnSqlRowsCopied(object sender, SQLBulkUploadEventArgs e)
        {
            // Run time is shown in minutes to two decimals, so 90 seconds reads as 1.5 mins.
            var message = $"Imported {e.RowsCopied} in {Math.Round(e.RunTimeSpan.TotalMinutes, 2)} mins";
            StatusUpdate(message);
        }
        private void SqlWorker_OnStatusMessage(object sender, string e)
        {
            StatusUpdate(e);
        }
        /// <summary>
        /// Appends to the processing log and asks for the splash screen to be shown, but does not
        /// change its state text or progress bar; SetProgressUpdate below does all three.
        /// </summary>
        private void StatusUpdate(string Message)
        {
            ProcessingLog.AppendLine(Message);
            OnShowSplashScreen?.Invoke(this, true);
        }

        private void SetProgressUpdate(string message, double pct)
        {
            ProcessingLog.AppendLine(message);
            OnShowSplashScreen?.Invoke(this, true);
            SetSplashScreenState(message);
            SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(pct, 100));
        }



        /// <summary>
        /// Valid means only that GetAssemblyType returned a type; the reflected methods used
        /// elsewhere may still be absent.
        /// </summary>
        public bool DLLisValid()
        {
            Type? thisType = this.GetAssemblyType();
            var valid = thisType is not null;
            if (!valid)
            {
                logger.LogWarning("DLLisValid() returned false — the .map file could not be compiled or the expected type was not found. POS import files (e.g., AlveTro*.txt) will NOT appear in the import dialog.");
            }
            return valid;
        }

        /// <summary>
        /// Lookup order is the shared map file, then a store-specific file, then a wildcard search
        /// of the directory. The first two return whatever name those methods give, while the
        /// wildcard branch returns only a file name without its directory.
        /// </summary>
        public async Task<string> GetBCPFileNameAsync(string pathToBCPMapDirectory, string baseName, string suffix)
        {
            // Prefer shared BCP/map format files first; fall back to store-specific naming.
            var fileName = await GetSharedBCPFileNameAsync(pathToBCPMapDirectory, baseName, suffix);

            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                return fileName;
            }

            fileName = GetBCPStoreSpecificFile(pathToBCPMapDirectory, baseName, suffix);

            if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
            {
                return fileName;
            }

            if (Directory.Exists(pathToBCPMapDirectory))
            {
                // For example baseName "Items" and suffix ".fmt" search for "Items*.fmt" in the
                // top directory only.
                var searchPattern = baseName + "*" + suffix;
                var bcpMatchingFiles = Directory.GetFiles(pathToBCPMapDirectory, searchPattern, SearchOption.TopDirectoryOnly);

                // A single match is saved under IMPORT/BCPOptions keyed by the search pattern;
                // with no matches, the name left by the store-specific step is returned.
                if (bcpMatchingFiles.Length == 1)
                {
                    fileName = Path.GetFileName(bcpMatchingFiles.First());
                    logger.LogInformation("Only a Single '{SearchPattern}' BCP File was found and will be used. ({FileName})", searchPattern, bcpMatchingFiles.First());
                    await globalFileConfigService.SetValueAsync("IMPORT", "BCPOptions", searchPattern, fileName);
                }
                else if (bcpMatchingFiles.Length > 1)
                {
                    logger.LogInformation("Multiple '{SearchPattern}' BCP Files were found ", searchPattern);
                    foreach (var bcpFile in bcpMatchingFiles)
                    {
                        logger.LogInformation("\t{FileName}", bcpFile);
                    }
                    // A saved choice is used only if that file still exists in the directory;
                    // otherwise the first file GetFiles returned is taken and saved, and that
                    // order is not guaranteed by the file system.
                    var savedValue = await globalFileConfigService.GetValueAsync<string>("IMPORT", "BCPOptions", searchPattern);
                    if ((savedValue is null) || !File.Exists(Path.Combine(pathToBCPMapDirectory, savedValue)))
                    {
                       fileName = Path.GetFileName(bcpMatchingFiles.First());
                        logger.LogInformation("\tGlobalFileConfig Value for Section='IMPORT', Name='BCPOptions', [Key]='{SearchPattern}'", searchPattern );
                        logger.LogInformation("\tValue WAS NOT SET." );
                        logger.LogInformation("\tDefault Value Set to: {FileName}", fileName );
                        await globalFileConfigService.SetValueAsync("IMPORT", "BCPOptions", searchPattern, fileName);
                    }
                    else 
                    {
                        logger.LogInformation("\tGlobalFileConfig Value for Section='IMPORT', Name='BCPOptions', [Key]='{SearchPattern}'", searchPattern );
                        logger.LogInformation("\tValue='{SavedValue}'", savedValue);
                        fileName = savedValue!;
                    }
                }

                return fileName;
            }
            logger.LogWarning("BCP Directory Not Found '{Directory}'", pathToBCPMapDirectory);
            return string.Empty;
        }
        /// <summary>
        /// Tries the current store number first, then every configured store whose number, with
        /// leading zeros removed, differs from it; the directory must exist or an empty string is
        /// returned.
        /// </summary>
        public string GetBCPStoreSpecificFile(string pathToBCPMapDirectory, string baseName, string suffix)
        {
            if (Directory.Exists(pathToBCPMapDirectory))
            {
                string fileName;

                if (MatchingStoreSpecificFile(pathToBCPMapDirectory, baseName, suffix, settingsProvider.StoreNumber, out fileName))
                {
                    return fileName;
                }

                if (MatchingStoreSpecificFile(pathToBCPMapDirectory, baseName, suffix, settingsProvider.StoreNumber, out fileName))
                {
                    return fileName;
                }

                var stores = settingsProvider.Stores;

                if (stores is not null && stores.Count > 0)
                {
                    // Try other Store Specific Files
                    foreach (var storeConfig in stores)
                    {
                        // Leading zeros are stripped and PadLeft keeps at least one digit, so
                        // "007" becomes "7" and "000" becomes "0" before comparing with the
                        // current store number.
                        if (!storeConfig.StoreNumber.TrimStart('0').PadLeft(1, '0').Equals(settingsProvider.StoreNumber) &&
                            !storeConfig.StoreNumber.TrimStart('0').PadLeft(1, '0').Equals(settingsProvider.StoreNumber) &&
                            MatchingStoreSpecificFile(pathToBCPMapDirectory, baseName, suffix, storeConfig.StoreNumber.TrimStart('0').PadLeft(1, '0'), out fileName))
                        {
                            return fileName;
                        }
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Returns the text of a static FileHelpersSmartFormat method on the reflected type, or an
        /// empty string when the type or method is missing or it returns null.
        /// </summary>
        public string GetFileHelpersSmartFormat()
        {
            var thisType = this.GetAssemblyType();
            if (thisType != null)
            {
                var method = thisType.GetMethod("FileHelpersSmartFormat");
                if (method != null)
                    return Convert.ToString(method.Invoke(null, Array.Empty<object>())) ?? string.Empty;
            }

            return string.Empty;
        }
        /// <summary>
        /// Falls back to "*.*", matching every file, when the type or method is missing or the
        /// method returns null.
        /// </summary>
        public string GetSearchPattern()
        {
            var thisType = this.GetAssemblyType();
            if (thisType != null)
            {
                var method = thisType.GetMethod("SearchPattern");
                if (method != null)
                    return method.Invoke(null, Array.Empty<object?>())?.ToString() ?? "*.*";
            }

            return "*.*";
        }

        /// <summary>
        /// Whitespace, then any run of double quotes at either end, then whitespace again are
        /// trimmed, so ' "Item Code" ' becomes 'Item Code' and null becomes an empty string.
        /// </summary>
        public static string NormalizeBisTrackHeader(string? header)
        {
            return header?.Trim().Trim('"').Trim() ?? string.Empty;
        }

        /// <summary>
        /// The header is normalized first so quoting and padding do not affect the lookup in
        /// Draveza6828OnlyHeaders.
        /// </summary>
        internal static bool IsBisTrackDraveza6828Header(string header)
        {
            return Draveza6828OnlyHeaders.Contains(NormalizeBisTrackHeader(header));
        }

        /// <summary>
        /// A shared map applies only to the Cuusoo point-of-sale type, and only for the listed
        /// store numbers under BisTrack or a vendor that uses the Draveza catalog; every other case
        /// returns an empty string.
        /// </summary>
        public async Task<string> GetSharedBCPFileNameAsync(string pathToBCPMapDirectory, string baseName, string suffix)
        {

            var mapName = string.Empty;
            await Task.Delay(0);

            if (settingsProvider.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.VendorType_Cuusoo)
            {
                if (settingsProvider.PrimaryVendorType == VendorTypeEnum.BisTrackPos_BisTrack)
                {
                    // Store numbers are matched as exact strings, so a padded form such as
                    // "010901" does not match "10901".
                    switch (settingsProvider.StoreNumber)
                    {
                        case "10901":
                            mapName = "MAP1";
                            break;
                        case "1178":
                            mapName = "MAP2";
                            break;
                    }
                    
                }
                else if(settingsProvider.PrimaryVendorType.UsesDravezaCatalog())
                {
                    switch (settingsProvider.StoreNumber) 
                    {
                        case "476": 
                        case "853":
                        case "920":
                        case "622":
                        case "1149":
                        case "4820":
                        case "5690":
                        mapName = "MAP1";
                        break;

                        case "1372":
                        case "5021":
                        mapName = "MAP2";
                        break;
                   
                    }
                }
            }
                           
            if (!string.IsNullOrEmpty(mapName))
            {
                // The map name goes between the suffix's stem and its extension, e.g. baseName
                // "Item" and suffix "_bcp.fmt" give "Item_bcpMAP1.fmt".
                var targetFile = $"{baseName}{Path.GetFileNameWithoutExtension(suffix)}{mapName}{Path.GetExtension(suffix)}";
                var targetFQFN = Path.Combine(pathToBCPMapDirectory, targetFile);
                // The full path is returned only when that file exists; otherwise the caller moves
                // on to store-specific files.
                if (File.Exists(targetFQFN))
                {
                    return targetFQFN;
                }
            }


            return string.Empty;
        }
    }
}
