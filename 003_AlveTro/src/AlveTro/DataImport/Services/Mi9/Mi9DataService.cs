using AlveTro.Services.ImportData;
using Microsoft.Extensions.Logging;
using System.Data.Common;
namespace AlveTro.DataImport.Services.Mi9;

using global::Dapper;
using global::Z.BulkOperations;
using nietras.SeparatedValues;
using System;
using Microsoft.Data.SqlClient;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services.Mi9;
using System.Diagnostics;
using System.Globalization;
using static AlveTro.DataImport.Services.Mi9.Mi9SSqlScripts;

public class Mi9DataService
{
    /// <summary>
    /// Used where this class opens its own SqlConnection, that is the bulk merge and the
    /// column-length lookup, instead of going through databaseService.
    /// </summary>
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly IImportSettingsProvider applicationSettingsService;
    private readonly ILogger<Mi9DataService> logger;
    private readonly IProgressService progressService;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly IImportDatabaseService databaseService;
    /// <summary>
    /// Set at the start of each LoadMi9DataFromFilesAsync run. While it is still null, LogtoFile
    /// drops its text without writing anything.
    /// </summary>
    private string _importLogFilePath;
    /// <summary>
    /// Incremented after each file that finishes loading, and divided by the run's file count to
    /// move the overall progress bar. It lives as long as the instance does.
    /// </summary>
    private int _processedFiles;
    private Mi9SSqlScripts mi9SSqlScripts;
    private readonly IProgressUpdaterService progressUpdater;
    /// <summary>
    /// Read once in the constructor and used as the bulk merge's BatchTimeout, so a changed setting
    /// takes effect only in a new instance.
    /// </summary>
    private readonly int _bulkOperationTimeoutSeconds;
    /// <summary>
    /// Reset to false at the start of each file run. The first file that passes its header checks
    /// recreates the staging table and sets the flag to true, so later files append instead of
    /// dropping the table again. If no file gets that far, the staging table from the previous run
    /// is left as it was.
    /// </summary>
    private bool tablesChecked;

    // Staging table SQL timeout and default bulk operation timeout, in seconds.
    internal const int StagingCommandTimeoutSeconds = 3600;

    // Customers opted in to the "REMOVECHANGE [RecentPriceChange]" rule (MM-1392) use
    // this window to decide what counts as a recent price change.
    private const int RecentPriceChangeWindowDays = 60;

    // MM-890 single-mainTable mode: the one table the Mi9 merge builds and the USER tables and pricing strategies run against.
    private const string SingleTableName = "Mi9_mainTable";

    // MM-1474 message shown when the grouping builds no store group at all (every store excluded or ungrouped).
    public const string NoActiveStoreGroupsMessage =
        "No store group could be built: no active store belongs to a store group in Store Manager. Open Store Manager, " +
        "make sure each store is not excluded and has a Store Group, then update the data again.";

    /// <summary>
    /// The staging table name. It feeds the script builder, the bulk destination, the statistics
    /// queries and the column-length lookup. The static SQL builders further down spell
    /// Mi9PointOfSaleData literally, so a rename has to change both places.
    /// </summary>
    private readonly string mi9PointOfSaleTableName = "Mi9PointOfSaleData";

    // Maximum string lengths of the staging table's columns, used to truncate values before the bulk copy.
    private Dictionary<string, int> sqlColumnMaxLengths = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Caches each column's position in the current file's header, keyed without regard to case.
    /// ProcessMi9FileAsync clears it at the start of each file because column order can differ
    /// between files, and GetColIndex fills it on first use.
    /// </summary>
    private readonly Dictionary<string, int> columnIndexMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    // Column names of the current file, read by GetString/GetDecimalOrDefault etc.
    private List<string> _currentFileColumnNames = new List<string>();

    /// <summary>
    /// Stores the services and builds the staging scripts for the fixed staging table name. It then
    /// takes the splash-screen updater and reads the bulk timeout, passing
    /// StagingCommandTimeoutSeconds (3600 s) as the fallback value.
    /// </summary>
    public Mi9DataService(
        ILogger<Mi9DataService> logger,
        IImportDatabaseService databaseService,
        IConnectionStringProvider connectionStringProvider,
        IProgressService progressService,
        IGlobalFileConfigService globalFileConfigService,
        IImportSettingsProvider applicationSettingsService)
    {
        this.globalFileConfigService = globalFileConfigService;
        this.connectionStringProvider = connectionStringProvider;
        this.applicationSettingsService = applicationSettingsService;
        this.databaseService = databaseService;
        this.logger = logger;
        mi9SSqlScripts = new Mi9SSqlScripts(mi9PointOfSaleTableName);
        this.progressService = progressService;
        (this.progressUpdater, _) = progressService.GetProgressUpdaterConfiguration("Mi9DataService");

        // Read bulk operation timeout from Technical.ini during initialization
        _bulkOperationTimeoutSeconds = globalFileConfigService.GetValue<int>("IMPORT", "Mi9ImportSettings", "BulkOperationTimeout", Mi9DataService.StagingCommandTimeoutSeconds);

        logger.LogInformation("Mi9DataService initialized. Bulk operation timeout: {TimeoutSeconds}s", _bulkOperationTimeoutSeconds);
    }



    /// <summary>
    /// Opens the log file, appends one line and closes it again on every call, so each message
    /// costs one file open. Nothing is written before a run has set the path.
    /// </summary>
    private void LogtoFile(string text)
    {
        var lines = new[] { text };
        if (_importLogFilePath != null) File.AppendAllLines(_importLogFilePath, lines);
    }

    /// <summary>
    /// The message test widens the match beyond the error codes: any SqlException whose text
    /// mentions timeout counts, whatever its number.
    /// </summary>
    private static bool IsTimeoutException(SqlException ex)
    {
        // SQL Server timeout error codes: -2 (timeout), 11 (physical connection term)
        return ex.Number == -2 || ex.Number == 11 || ex.Message.Contains("timeout", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Qualifies either by the error number or by the message text "deadlock victim", matched
    /// without regard to case.
    /// </summary>
    private static bool IsDeadlockException(SqlException ex)
    {
        // Deadlock error code: 1205
        return ex.Number == 1205 || ex.Message.Contains("deadlock victim", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The message test is broad: any SqlException whose text contains "connection" qualifies. In
    /// BulkUploadMi9PointOfSaleDataBatch the timeout and deadlock filters are tried first, so a
    /// message that matches several kinds is handled as the earlier kind.
    /// </summary>
    private static bool IsConnectionException(SqlException ex)
    {
        // Connection error codes: 53 (network path not found), 2 (server not found), 64 (connection error)
        return ex.Number == 53 || ex.Number == 2 || ex.Number == 64 || ex.Message.Contains("connection", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Opens the connection and retries only connection-type SqlExceptions, with a wait that grows
    /// linearly. With maxRetries 5, attempts 1 to 4 may fail and wait 1, 2, 3 and 4 s, which is 10
    /// s in all. A failure on attempt 5 no longer passes the filter and propagates. Any other
    /// exception propagates at once.
    /// </summary>
    private async Task RetryConnectionAsync(SqlConnection connection, int maxRetries)
    {
        var attempt = 1;
        while (attempt <= maxRetries)
        {
            try
            {
                await connection.OpenAsync();
                return;
            }
            catch (SqlException ex) when (IsConnectionException(ex) && attempt < maxRetries)
            {
                var delayMs = 1000 * attempt; // 1s, 2s, 3s...
                LogtoFile($"🔌 Connection attempt {attempt}/{maxRetries} failed. Retrying in {delayMs}ms...");
                logger.LogWarning("Connection attempt {Attempt}/{MaxRetries} failed. Retrying in {DelayMs}ms. Error: {Error}", attempt, maxRetries, delayMs, ex.Message);
                await Task.Delay(delayMs);
            }
            attempt++;
        }
        // Final attempt - let exception propagate if it fails
        await connection.OpenAsync();
    }

    /// <summary>
    /// Runs one full file import and returns a Result rather than throwing. A failing file is
    /// recorded in the result and the loop moves on to the next file. Anything that escapes the
    /// loop becomes a Failure result. Skipped files come back as successes marked Skipped and are
    /// added to the per-file results.
    /// </summary>
    public async Task<Result<Mi9ImportProcessingResult>> LoadMi9DataFromFilesAsync()
    {

        try
        {
            var importResult = new Mi9ImportProcessingResult();

            // The log sits in the application log folder under a fixed name. Deleting it first
            // means the file holds only the current run.
            _importLogFilePath = Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.Alpha), "Mi9ImportProcessing.log");

            // Ensure a "clean slate" for the log file for the new session
            if (File.Exists(_importLogFilePath))
                File.Delete(_importLogFilePath);

            LogtoFile($"Mi9 Import Process Beginning - {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            LogtoFile($"Configuration: Bulk Operation Timeout = {_bulkOperationTimeoutSeconds}s");

            // Makes the first accepted file of this run drop and recreate the staging table.
            tablesChecked = false;

            var files = GetMi9Files();
            // With no files, the staging table is not touched. A successful empty result is
            // returned after the message has stayed on the splash for 2.5 s.
            if (files.Count == 0)
            {
                logger.LogWarning("No Mi9 files found to import");

                progressUpdater.SetSplashScreenState($"No Mi9 files found to import", "");
                await Task.Delay(2500);
                return Result<Mi9ImportProcessingResult>.Success(new Mi9ImportProcessingResult());
            }

            importResult.FilesFound = files.Count;

            progressUpdater.ShowSplashScreen();
            progressUpdater.SetSplashScreenState($"Importing {importResult.FilesFound} Mi9 files", "");
            LogtoFile($"Importing {importResult.FilesFound} Mi9 files");
            // Starts the bar at 0 out of the file count; ProcessMi9FileAsync later switches it to
            // a scale of 0 to 100.
            progressUpdater.SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(0, importResult.FilesFound));

            for (var i = 0; i < files.Count; i++)
            {
                var file = files[i];
                try
                {
                    // File numbers are passed as 1-based so that the progress arithmetic can use
                    // thisFileNumber - 1 for the files already done.
                    var result = await ProcessMi9FileAsync(file, importResult.FilesFound, i + 1);
                    if (result.IsSuccess && result.Value != null)
                    {
                        importResult.Mi9ImportFileProcessingResults.Add(result.Value);
                    }
                    else
                    {
                        // Picks the most specific error available: the file result's own
                        // Exception, else the Result's Error when it carries exceptions, else a
                        // generic placeholder.
                        var exception = result.Value?.Exception ?? (result.Exceptions.Count > 0 ? result.Error : new Exception("File Processing Error"));
                        progressUpdater.SetSplashScreenState($"{Path.GetFileName(file)} failed to import", "");
                        importResult.AddFailedFile(file, exception);
                    }
                }
                catch (Exception ex)
                {
                    // ProcessMi9FileAsync turns errors inside its try block into Failure results.
                    // This catch therefore sees only exceptions from the splash-screen calls
                    // before that block; the file is recorded as failed and the loop continues.
                    logger.LogError(ex, "Error processing file {File}", file);
                    progressUpdater.SetSplashScreenState($"{Path.GetFileName(file)} failed to import", "");
                    importResult.AddFailedFile(file, ex);
                }
            }


            // Create indexes on Mi9PointOfSaleTable table AFTER all data has been loaded
            // This is much faster than maintaining indexes during bulk insert
            await CreateMi9PointOfSaleIndexesAsync();

            // Runs after indexing even when every file failed. The counts then describe whatever
            // staging table exists, or come back as (0, null).
            importResult.Mi9PointOfSaleTableStats = await GetMi9PointOfSaleTableStatisticsAsync();
            LogtoFile(importResult.ResultLog);
            logger.LogInformation(importResult.ResultLog);
            return Result<Mi9ImportProcessingResult>.Success(importResult);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load Mi9 data");
            return Result<Mi9ImportProcessingResult>.Failure(ex);
        }
    }

    /// <summary>
    /// Gets row count, and most recent LastUpdate from Mi9PointOfSale table
    /// </summary>
    /// <returns>(Count, LastUpdated) tuple</returns>
    private async Task<(int Count, DateTime? LastUpdated)> GetMi9PointOfSaleTableStatisticsAsync()
    {
        // Two scalar queries run with the staging timeout. MAX(LastUpdate) is null for an empty
        // table or when no row has a date, and the log then shows "not in file". Any error, such
        // as a missing table, yields (0, null) instead of failing the import.
        try
        {
            var countQuery = $"SELECT COUNT(*) FROM {mi9PointOfSaleTableName}";
            var countResult = await databaseService.ExecuteScalarAsync<int>(countQuery, null, Mi9DataService.StagingCommandTimeoutSeconds);

            var lastUpdateQuery = $"SELECT MAX(LastUpdate) FROM {mi9PointOfSaleTableName}";
            var lastUpdateResult = await databaseService.ExecuteScalarAsync<DateTime?>(lastUpdateQuery, null, Mi9DataService.StagingCommandTimeoutSeconds);

            LogtoFile($"Mi9PointOfSaleTable table statistics:\t{countResult} Rows.\tLast Updated: {(lastUpdateResult.HasValue ? lastUpdateResult.Value.ToString() : "not in file")}");
            return (countResult, lastUpdateResult);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting Mi9PointOfSaleTable table statistics");
            return (0, null);
        }
    }

    /// <summary>
    /// Drops the table before creating it, so every row from earlier runs is discarded and the
    /// schema comes from the current script. Errors are logged and reported as false;
    /// ProcessMi9FileAsync turns false into an exception that fails the file.
    /// </summary>
    private async Task<bool> EnsureMi9PointOfSaleTableExistsAsync()
    {
        try
        {
            // Drop existing table if it exists to ensure fresh schema
            await databaseService.ExecuteNonQueryAsync(mi9SSqlScripts.DeleteTableIfExists);

            // Create optimized Mi9PointOfSaleTable table without indexes
            await databaseService.ExecuteNonQueryAsync(mi9SSqlScripts.CreateMi9PointOfSaleTable);

            logger.LogInformation("Mi9PointOfSaleTable table {TableName} is ready (indexes deferred until after import)", mi9PointOfSaleTableName);

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error ensuring Mi9PointOfSaleTable table exists: {Message}", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Create indexes on Mi9PointOfSaleTable table after bulk data load
    /// This approach is 5-10x faster than maintaining indexes during bulk insert
    /// </summary>
    private async Task CreateMi9PointOfSaleIndexesAsync()
    {
        // Timed so the log shows how long the index build took. A failure is written to both logs
        // but not rethrown, and the import still returns success.
        var sw = Stopwatch.StartNew();
        try
        {
            // Non-clustered index for common query patterns.
            await databaseService.ExecuteAsync(mi9SSqlScripts.CreateMi9PointOfSaleNonClusteredIndex, null, null, Mi9DataService.StagingCommandTimeoutSeconds);
            sw.Stop();
            logger.LogInformation("Created non-clustered indexes on {TableName} in {Elapsed}", mi9PointOfSaleTableName, sw.Elapsed.ToHumanReadableString());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error creating indexes on {TableName} after {Elapsed}", mi9PointOfSaleTableName, sw.Elapsed.ToHumanReadableString());
            // Don't fail the entire import if index creation fails - table is still usable without indexes
            LogtoFile("\tIndexes NOT created on " + mi9PointOfSaleTableName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// The column headers a Mi9 point-of-sale file must carry, in file order.
    /// </summary>
    public static IReadOnlyList<string> TeamFileHeaders => expectedHeaders;

    /// <summary>
    /// The expected header order of a point-of-sale file: 99 named columns followed by one empty
    /// entry, built as a new list on each read. The 80% test in ProcessMi9FileAsync counts only the
    /// named entries. The strict CompareStringLists check sees the whole list, including the empty
    /// entry. Some names differ from the model properties they fill, such as acesku for SybefenSku
    /// and theteam for Mi9Team; MapRowToModel holds that pairing.
    /// </summary>
    private static List<string> expectedHeaders => new List<string>
    {
        "StoreNumber",
        "SKU",
        "Department",
        "Class",
        "ProductGroup",
        "Vendor",
        "MemberMargin",
        "PersonalSKU",
        "MemberRetail",
        "AltSKU",
        "Description",
        "Location",
        "Retail",
        "RetailLevel1",
        "RetailLevel2",
        "RetailLevel3",
        "RetailLevel4",
        "RetailLevel5",
        "RetailZone",
        "Level1Zone",
        "Level2Zone",
        "Level3Zone",
        "Level4Zone",
        "Level5Zone",
        "createdate",
        "LastUpdate",
        "LastPriceChange",
        "Discontinued",
        "DiscontinuedDate",
        "StoreCost",
        "CurrentPrice",
        "FuturePrice",
        "OnHand",
        "velocitycode",
        "PricingStrategy",
        "DiscoveryC",
        "DiscoveryN",
        "DiscoveryS",
        "DiscoveryU",
        "PrimeVendor",
        "VendorNumber",
        "VendorName",
        "MfgNumber",
        "HDLChg",
        "PrivateLabel",
        "comp1",
        "comp2",
        "comp3",
        "comp4",
        "comp5",
        "compA",
        "TaxRate",
        "History1",
        "History2",
        "History3",
        "History4",
        "History5",
        "History6",
        "History7",
        "History8",
        "History9",
        "History10",
        "History11",
        "History12",
        "CompMemo",
        "LastVChange",
        "LastSChange",
        "AVendor",
        "ordermultiple",
        "OrderMultipleSKU",
        "Planogram",
        "P_Vendor",
        "Buyer",
        "productstatus",
        "acediscovery",
        "acestopitem",
        "UserS",
        "UserO",
        "UserP",
        "UserE1",
        "UserE2",
        "UserE3",
        "UserE4",
        "UserE5",
        "ReplacementCost",
        "AVGCost",
        "ItemWeight",
        "salesUnits",
        "VendorOwner",
        "UPC",
        "acesku",
        "theteam",
        "storetype",
        "futurepriceMain",
        "futurepriceMainDate",
        "futurepriceLevel2",
        "futurepriceLevel2Date",
        "blockedAutoChanges",
        "prodstatus",
        string.Empty
    };

    /// <summary>
    /// Imports one file from start to finish. It counts the lines, detects layout and separator
    /// from the first line, checks the header and prepares the staging table once per run. It then
    /// maps rows and merges them in batches of 50,000, plus a final partial batch. Errors that stop
    /// the file are caught at the bottom and returned as Failure. Rows that cannot be mapped are
    /// counted or kept in BadRowData and do not stop the file. A file that does not look like an
    /// export returns Success with Skipped set.
    /// </summary>
    private async Task<Result<Mi9ImportFileProcessingResult>> ProcessMi9FileAsync(string filename, int totalFileCount, int thisFileNumber)
    {
        progressUpdater.ShowSplashScreen();
        progressUpdater.SetSplashScreenState($"Loading...", "");
        // Short pause after the splash switches to Loading, before the file work begins.
        await Task.Delay(250);

        try
        {
            var importFileResult = new Mi9ImportFileProcessingResult(filename);

            // The file size in bytes is the denominator for the per-file percentage, which is
            // computed from the stream position further down.
            var fileInfo = new System.IO.FileInfo(filename);
            var totalBytes = fileInfo.Length;
            // Starts at -1 so that the first progress check after a batch always refreshes the
            // splash.
            var lastLoggedPercent = -1;

            // Calculate import file line count and log basic file info
            importFileResult.FileLineCount = GetFileLineCount(fileInfo);

            // An "AllStoresCsv" export (see Mi9FileLayout) is quoted and is not held to the
            // strict expectedHeaders comparison.
            var firstHeaderLine = File.ReadLines(filename).FirstOrDefault();
            // The first line is read apart from the parsing stream, so the file is opened three
            // times: once for the line count, once for this header line and once for parsing. An
            // empty file gives a null header line here.
            var layout = Mi9FileLayout.Detect(firstHeaderLine);
            var isAllStoresCsv = layout == Mi9FileLayoutKind.AllStoresCsv;
            LogtoFile($"\tLayout:\t{layout}");

            // Kept as its own variable because its Position drives the progress percentage. Since
            // the readers buffer ahead, that position runs somewhat ahead of the rows already
            // handled.
            await using var fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read);
            using var streamReader = new StreamReader(fileStream);

            // The column-count check is switched off so that rows of the wrong width reach the
            // loop and are counted as rejected, instead of stopping the read. Unescaping of quoted
            // fields is switched on only for the quoted all-stores layout; other files keep any
            // quotes as part of the data.
            var sepOptions = Sep.New(Mi9FileLayout.DetectSeparator(firstHeaderLine))
                .Reader(o => o with
                {
                    DisableColCountCheck = true,
                    HasHeader = true,
                    CultureInfo = CultureInfo.InvariantCulture,
                    Unescape = isAllStoresCsv
                });

            using var reader = sepOptions.From(streamReader);

            // Number of rows held in memory before each bulk merge. The merge itself sends them to
            // the server in sub-batches of 10,000.
            var batchSize = 50000;
            importFileResult.RecordsImported = 0;

            // Normalise the header row once (trim, resolve layout-specific column names) into
            // the uniform Team-file columns.
            var uploadColumnNames = Mi9FileLayout.ToTeamFileColumnNames(
                reader.Header.ColNames.Select(c => c.Trim()), layout);
            // Column names of the current file, read by GetString/GetDecimalOrDefault etc.
            _currentFileColumnNames = uploadColumnNames;
            // Cleared after the new header is set, so GetColIndex resolves positions against this
            // file's header and not the previous file's.
            columnIndexMap.Clear();

            var actualColNames = string.Join(", ", uploadColumnNames.Select(x => $"\"{x}\""));

            // Check if we have at least 80% of expected columns
            var expectedCount = expectedHeaders.Count(x => !string.IsNullOrEmpty(x));
            // Example: the list holds 99 named columns, and 99 × 0.8 = 79.2. A file passes when at
            // least 80 of them appear in its header; 79 is below 79.2, so such a file is skipped.
            // Matching ignores case and position.
            var matchedCount = expectedHeaders.Count(x => !string.IsNullOrEmpty(x) && uploadColumnNames.Any(e => string.Equals(e, x, StringComparison.OrdinalIgnoreCase)));

            // All-stores CSV files bypass both this test and the strict comparison below, and rely
            // on the layout detection done earlier.
            if (!isAllStoresCsv && matchedCount < expectedCount * 0.8)
            {
                logger.LogWarning("Skipping {FileName} — not recognised as Mi9 format ({Matched}/{Total} expected columns found)", filename, matchedCount, expectedCount);
                LogtoFile($"Skipped {fileInfo.Name}: not recognised as an Mi9 export file ({matchedCount}/{expectedCount} expected columns found)");
                return Result<Mi9ImportFileProcessingResult>.Success(new Mi9ImportFileProcessingResult(filename) { Skipped = true });
            }

            // Other files must also pass ListComparer's comparison against the full expected list,
            // on top of the 80% test above.
            var headerResult = isAllStoresCsv
                ? Result<ListCompareResult>.Success(new ListCompareResult())
                : ListComparer.CompareStringLists(uploadColumnNames, expectedHeaders);
            if (!headerResult.IsSuccess)
            {
                importFileResult.Exception = new Exception("Import file column header issue");

                logger.LogError("Column header mismatch while importing file {FileName}", filename);
                logger.LogError("  Actual Columns: {Actual}", actualColNames);
                if (logger.IsEnabled(LogLevel.Error)) logger.LogError("Expected Columns: {Expected}", string.Join(", ", expectedHeaders));

                LogtoFile("ERR - Import file column header issue");

                // Detailed diff, including extra uploaded columns beyond the expected set
                var maxCount = Math.Max(expectedHeaders.Count(x => !string.IsNullOrEmpty(x)), uploadColumnNames.Count);
                // Logs only the positions whose names differ, covering the longer of the named
                // expected list and the uploaded header. Example: in a 99-column upload with two
                // neighbouring columns swapped, only those two indexes are logged.
                for (int i = 0; i < maxCount; i++)
                {
                    var expectedValue = i < expectedHeaders.Count ? expectedHeaders[i] : "<none>";
                    var actualValue = i < uploadColumnNames.Count ? uploadColumnNames[i] : "<none>";
                    if (!string.Equals(expectedValue, actualValue, StringComparison.OrdinalIgnoreCase))
                        logger.LogInformation("Index {i}: Expected = {expectedValue}, Actual = {actualValue}", i, expectedValue, actualValue);
                }

                // Thrown into this method's outer catch, which logs it and returns a Failure, so
                // the caller records the file as failed.
                throw importFileResult?.Exception ?? new Exception("Import file column header issue");
            }

            // The staging table is prepared once per run, by the first file that reaches this
            // point. A file skipped earlier does not trigger it.
            if (!tablesChecked)
            {
                try
                {
                    tablesChecked = await EnsureMi9PointOfSaleTableExistsAsync();
                    if (!tablesChecked)
                    {
                        LogtoFile("Failed to confirm or create Mi9PointOfSale table.");
                        throw new Exception("Failed to confirm or create Mi9PointOfSale table.");
                    }
                    // Pre-load the actual max lengths for the target table to prevent SqlBulkCopy truncation errors directly on string values
                    var sqlTableSqlColumnInfos = await GetSqlTableSqlColumnInfosAsync(this.mi9PointOfSaleTableName);
                    // Keeps only columns with a positive character length. INFORMATION_SCHEMA
                    // reports -1 for MAX types and null for non-character types, so those columns
                    // are never truncated. GetString looks values up by the file's column name, so
                    // truncation applies where that name equals the table column's name.
                    this.sqlColumnMaxLengths = sqlTableSqlColumnInfos
                        .Where(c => c.CharacterMaximumLength > 0)
                        .ToDictionary(c => c.ColumnName, c => c.CharacterMaximumLength.Value, StringComparer.OrdinalIgnoreCase);
                }
                catch (Exception ex)
                {
                    LogtoFile($"Error ensuring Mi9PointOfSale table exists for file {filename}");
                    logger.LogError(ex, "Error ensuring Mi9PointOfSale table exists for file {FileName}", filename);
                    throw; // Prevent processing if tables can't be created
                }
            }

            // Pre-sized to the batch size because the same list is filled and cleared for every
            // batch.
            var batch = new List<Mi9PointOfSaleData>(batchSize);

            foreach (var row in reader)
            {
                try
                {
                    // Rows whose field count differs from the header's are not mapped; they are
                    // logged and counted in RejectedRows. With the column-count check off, this
                    // test is what keeps the GetColIndex positions valid for the row.
                    if (row.ColCount == uploadColumnNames.Count)
                    {
                        // MapRowToModel catches its own errors and returns null, including for
                        // rows without SKU or StoreNumber. Such rows land in the else branch and
                        // in RejectedRows. Only exceptions raised outside that method reach the
                        // catch below.
                        var mi9PointOfSaleData = MapRowToModel(row, uploadColumnNames);
                        if (mi9PointOfSaleData != null)
                        {
                            // An AllStoresCsv export has no SybefenSku column; fall back to the SKU.
                            if (isAllStoresCsv)
                            {
                                // ??= fills SybefenSku only when the file gave no non-blank value.
                                // GetString already turns whitespace into null.
                                mi9PointOfSaleData.SybefenSku ??= mi9PointOfSaleData.SKU;
                            }

                            batch.Add(mi9PointOfSaleData);
                        }
                        else
                        {
                            // The line number comes from the reader's current row, so the log
                            // points back to the source line in the file.
                            var failedRowText = row.ToString();
                            LogtoFile($"Failed to map row to model in file {fileInfo.Name}\nLine:\t{reader.Current.LineNumberFrom}\n{failedRowText}");
                            logger.LogWarning("Failed to map row to model in file {FileName}: {Row}", filename, failedRowText);
                            importFileResult.RejectedRows++;
                        }
                    }
                    else
                    {
                        LogtoFile($"Invalid Column Count while importing file {filename}: {row.ToString()}");
                        importFileResult.RejectedRows++;
                    }
                }
                catch (Exception ex)
                {
                    // These rows are kept in BadRowData with their raw text. The continue skips
                    // the batch check for this row, which is harmless because the batch did not
                    // grow.
                    var jsonRowText = row.ToString();
                    LogtoFile($"Failed to map row to model in file {filename}: {jsonRowText}");
                    logger.LogWarning(ex, "Failed to map row to model in file {FileName}: {Row}", filename, jsonRowText);
                    importFileResult.BadRowData.Add(jsonRowText);
                    continue; // Skip this bad row, else the entire import will fail
                }

                // A full batch is merged before the next row is read. On success the imported
                // count grows by the batch size and the list is cleared for reuse.
                if (batch.Count >= batchSize)
                {
                    try
                    {
                        // The count before this batch is passed in so that retry messages can
                        // estimate progress.
                        await BulkUploadMi9PointOfSaleDataBatch(batch, filename, importFileResult.RecordsImported);
                        importFileResult.RecordsImported += batch.Count;
                        batch.Clear();

                        // More verbose logging for timeout debugging
                        if (importFileResult.RecordsImported % 100000 == 0)
                        {
                            // With batches of 50,000, this fires after every second batch, at
                            // 100,000, 200,000 and so on.
                            LogtoFile($"📊 Progress: {importFileResult.RecordsImported:N0} of {importFileResult.FileLineCount:N0} records imported from {Path.GetFileName(filename)}");
                        }

                        // Calculate file progress within this file
                        int currentFilePercent = (int)((fileStream.Position * 100) / totalBytes);

                        // Calculate global progress: file count progress + current file progress
                        double overallFilePercent = 100.0 / totalFileCount;
                        // Each file owns an equal share of the bar. Example: file 2 of 4 at 50% of
                        // its bytes has a share of 25, so (1 × 25) + (50 × 25 / 100) = 37.5, which
                        // is cast to 37.
                        int overallProgress = (int)((thisFileNumber - 1) * overallFilePercent + (currentFilePercent * overallFilePercent / 100));

                        // Update progress if needed
                        if (currentFilePercent % 5 == 0 || overallProgress != lastLoggedPercent)
                        {
                            // Remembered so the splash is refreshed when the overall figure moves,
                            // or whenever the file percentage is a multiple of 5.
                            lastLoggedPercent = overallProgress;

                            progressUpdater.ShowSplashScreen();

                            // Then update the global progress
                            progressUpdater.SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(overallProgress, 100));

                            // and the global state - indicating which file and current progress within that file
                            progressUpdater.SetSplashScreenState(
                                $"Importing file {thisFileNumber}/{totalFileCount} - " +
                                $"{Path.GetFileName(filename)}: {currentFilePercent}% " +
                                $"({importFileResult.RecordsImported:N0} records)");
                        }
                    }
                    catch (Exception ex)
                    {
                        LogtoFile($"❌ Failed uploading batch at record {importFileResult.RecordsImported:N0} of {importFileResult.FileLineCount:N0}");
                        logger.LogError(ex, "Failed to upload batch. Progress: {Imported}/{Total} records", importFileResult.RecordsImported, importFileResult.FileLineCount);
                        // Rethrown to fail the whole file. Rows merged in earlier batches stay in
                        // the staging table.
                        throw;
                    }
                }
            }

            // Merges the rows left after the last full batch. For example, 120,000 rows give two
            // full batches and a final batch of 20,000.
            if (batch.Count > 0)
            {
                try
                {
                    await BulkUploadMi9PointOfSaleDataBatch(batch, filename, importFileResult.RecordsImported);
                    importFileResult.RecordsImported += batch.Count;
                }
                catch (Exception ex)
                {
                    LogtoFile($"Failed to upload final batch from file {filename}");
                    logger.LogError(ex, "Failed to upload final batch from file {FileName}", filename);
                    throw;
                }
            }

            progressUpdater.SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(100, 100));
            progressUpdater.SetSplashScreenState(
                               $"Completed importing {Path.GetFileName(filename)}:\t{importFileResult.RecordsImported:N0} records.\tExpected:\t{importFileResult.FileLineCount:N0}\tIn:{importFileResult.Elapsed.ToHumanReadableString()}");


            LogtoFile($"Completed importing {Path.GetFileName(filename)}: {importFileResult.RecordsImported:N0} records");

            // Interlocked keeps the increment atomic. The bar then shows completed files over the
            // total, so 3 of 4 files gives 75.
            Interlocked.Increment(ref _processedFiles);

            // Calculate and report the overall progress (files completed / total files)
            var overallProgressComplete = (int)((double)_processedFiles / totalFileCount * 100);
            // Replaces the 100% set just above with the run-wide figure.
            progressUpdater.SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(overallProgressComplete, 100));

            importFileResult.EndTime = DateTime.Now;
            return Result<Mi9ImportFileProcessingResult>.Success(importFileResult);
        }
        catch (Exception ex)
        {
            LogtoFile($"Unhandled error processing file {filename}");
            logger.LogError(ex, "Unhandled error processing file {FileName}", filename);
            return Result<Mi9ImportFileProcessingResult>.Failure(ex);
        }
    }

    /// <summary>
    /// Dynamically fetches column information from SQL Server instead of relying on pre-scanned CSV headers.
    /// </summary>
    private async Task<List<SqlColumnInfo>> GetSqlTableSqlColumnInfosAsync(string sqlTableName)
    {
        // Reads each column's name, type and maximum character length for the named table, in
        // column order. It matches on TABLE_NAME alone, whatever the schema.
        var sql = @"
        SELECT 
            TABLE_SCHEMA AS TableSchema,
            TABLE_NAME AS TableName,
            COLUMN_NAME AS ColumnName,
            DATA_TYPE AS DataType,
            CHARACTER_MAXIMUM_LENGTH AS CharacterMaximumLength
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME = @TableName
        ORDER BY ORDINAL_POSITION;";

        // A separate connection built from the active connection string; Dapper opens and closes
        // it around the query.
        await using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        var result = await connection.QueryAsync<SqlColumnInfo>(sql, new { TableName = sqlTableName });
        return result.ToList();
    }

    /// <summary>
    /// Counts LF bytes in 64 KB chunks, then subtracts one for the header. Example: "H\nA\nB\n" has
    /// three LFs and gives 2 rows. A last line without a trailing LF is not counted, and CR-only
    /// line ends count as nothing, which is why the log calls the figure estimated. A read error
    /// yields 0, which only affects the progress and log messages.
    /// </summary>
    private int GetFileLineCount(FileInfo fileInfo)
    {
        try
        {
            LogtoFile($"Processing file {fileInfo.Name} - Size: {fileInfo.Length / 1024} KB - Last Modified: {fileInfo.LastWriteTime}");
            int lineCount = 0;
            byte[] buffer = new byte[65536]; // 64KB buffer

            using (var fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                int bytesRead;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < bytesRead; i++)
                    {
                        if (buffer[i] == 0x0A) // LF newline character
                        {
                            lineCount++;
                        }
                    }
                }

                // Subtract 1 if file has data to account for header row
                int actualLineCount = lineCount > 0 ? lineCount - 1 : 0;
                LogtoFile($"\tFile contains:\t{actualLineCount:N0} rows (estimated).");
                return actualLineCount;
            }
        }
        catch (Exception ex)
        {
            LogtoFile($"\tUnable to read file\t{ex.Message}");
            logger.LogError(ex, "Unable to read file {FileName}", fileInfo.Name);
            return 0;
        }
    }

    /// <summary>
    /// Reads a column by name from the current file's header (_currentFileColumnNames, not a
    /// parameter). It returns null when the column is absent or the value is blank, and the value
    /// is not trimmed. Values longer than the staging column's length are cut and a warning is
    /// logged. Example: a 60-character Description with a limit of 50 keeps the first 50
    /// characters.
    /// </summary>
    private string GetString(SepReader.Row row, string columnName)
    {
        var index = GetColIndex(columnName, _currentFileColumnNames);
        if (index is null) return null;

        var value = row[index.Value].ToString();
        if (string.IsNullOrWhiteSpace(value)) return null;

        // Defensive truncation for string values to avoid SqlBulkCopy errors
        if (sqlColumnMaxLengths.TryGetValue(columnName, out var maxLen))
        {
            if (value.Length > maxLen)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Truncating value for column {ColumnName}. Max={MaxLen}, Actual={ActualLen}", columnName, maxLen, value.Length);
                }
                return value.Substring(0, maxLen);
            }
        }

        return value;
    }

    /// <summary>
    /// Returns the cached position when there is one. Otherwise it searches the given list without
    /// regard to case and caches a hit. Misses are not cached, so an absent column is searched
    /// again on every row. The cache is keyed by name alone, so the list passed in must be the
    /// current file's header, as it is in every call shown.
    /// </summary>
    private int? GetColIndex(string columnName, List<string> columnNames)
    {
        if (columnIndexMap.TryGetValue(columnName, out var val))
            return val;
        var columnIndex = columnNames.FindIndex(c => c.Equals(columnName, StringComparison.OrdinalIgnoreCase));
        if (columnIndex == -1) return null;

        columnIndexMap[columnName] = columnIndex;
        return columnIndex;
    }

    /// <summary>
    /// An absent column, blank text and unparseable text all give defaultValue, which is 0 unless
    /// another value is passed. A missing number therefore cannot be told apart from a real 0;
    /// GetNullableDecimal is the variant that keeps null.
    /// </summary>
    private decimal GetDecimalOrDefault(SepReader.Row row, string columnName, List<string> columnNames, decimal defaultValue = 0m)
    {
        var colIndex = GetColIndex(columnName, columnNames);
        if (colIndex is null) return defaultValue;
        if (!row[colIndex.Value].TryParse<decimal>(out decimal value)) return defaultValue;
        return value;
    }

    // Null-preserving sibling of GetDecimalOrDefault: for dated-future columns,
    // NULL means "no future price recorded" and must stay distinct from 0.
    private decimal? GetNullableDecimal(SepReader.Row row, string columnName, List<string> columnNames)
    {
        var colIndex = GetColIndex(columnName, columnNames);
        if (colIndex is null) return null;
        // Unparseable text gives null just as a missing column does, so a garbled future price
        // reads the same as no future price.
        if (!row[colIndex.Value].TryParse<decimal>(out decimal value)) return null;
        return value;
    }

    /// <summary>
    /// The text must parse as a bool. Values such as True or false parse; values such as 1 or Y
    /// fall back to the default.
    /// </summary>
    private bool GetBoolOrDefault(SepReader.Row row, string columnName, List<string> columnNames, bool defaultValue = false)
    {
        var colIndex = GetColIndex(columnName, columnNames);
        if (colIndex is null) return defaultValue;
        if (!row[colIndex.Value].TryParse<bool>(out var value)) return defaultValue;
        return value;
    }

    // Null-preserving sibling of GetBoolOrDefault (see GetNullableDecimal).
    private bool? GetNullableBool(SepReader.Row row, string columnName, List<string> columnNames)
    {
        var colIndex = GetColIndex(columnName, columnNames);
        if (colIndex is null) return null;
        if (!row[colIndex.Value].TryParse<bool>(out var value)) return null;
        return value;
    }

    /// <summary>
    /// Same pattern as GetDecimalOrDefault but for double; it is used for StoreCost and
    /// ReplacementCost.
    /// </summary>
    private double GetDoubleOrDefault(SepReader.Row row, string columnName, List<string> columnNames, double defaultValue = 0d)
    {
        var colIndex = GetColIndex(columnName, columnNames);
        if (colIndex is null) return defaultValue;
        if (!row[colIndex.Value].TryParse<double>(out var value)) return defaultValue;
        return value;
    }

    /// <summary>
    /// An absent column or unparseable text gives null. The row's TryParse&lt;DateTime&gt; decides
    /// which date formats survive.
    /// </summary>
    private DateTime? GetDateTime(SepReader.Row row, string columnName, List<string> columnNames)
    {
        var columnIndex = GetColIndex(columnName, columnNames);
        if (columnIndex is null) return null;

        if (!row[columnIndex.Value].TryParse<DateTime>(out var value)) return null;

        return value;
    }

    /// <summary>
    /// Builds one staging record from a row. SKU and StoreNumber are required; every other field
    /// falls back to null or a default when its column is missing or unreadable. Columns outside
    /// the expected header list, such as lastcostchange, are read when present and otherwise left
    /// null. Any exception is logged and turned into a null return.
    /// </summary>
    private Mi9PointOfSaleData MapRowToModel(SepReader.Row row, List<string> columnNames)
    {
        try
        {
            // GetString resolves positions through _currentFileColumnNames and the typed readers
            // through columnNames; ProcessMi9FileAsync passes the same header list for both.
            var SKU = GetString(row, "SKU");
            var StoreNumber = GetString(row, "StoreNumber");

            if (SKU == null || StoreNumber == null)
                throw new ArgumentException("SKU and StoreNumber are required fields.");

            var mi9PointOfSaleData = new Mi9PointOfSaleData
            {
                StoreNumber = StoreNumber,
                SKU = SKU,
                Department = GetString(row, "Department"),
                Class = GetString(row, "Class"),
                ProductGroup = GetString(row, "ProductGroup"),
                Vendor = GetString(row, "Vendor"),
                MemberMargin = GetDecimalOrDefault(row, "MemberMargin", columnNames),
                PersonalSKU = GetString(row, "PersonalSKU"),
                MemberRetail = GetDecimalOrDefault(row, "MemberRetail", columnNames),
                AltSKU = GetString(row, "AltSKU"),
                Description = GetString(row, "Description"),
                Location = GetString(row, "Location"),
                Retail = GetDecimalOrDefault(row, "Retail", columnNames),
                RetailLevel1 = GetDecimalOrDefault(row, "RetailLevel1", columnNames),
                RetailLevel2 = GetDecimalOrDefault(row, "RetailLevel2", columnNames),
                RetailLevel3 = GetDecimalOrDefault(row, "RetailLevel3", columnNames),
                RetailLevel4 = GetDecimalOrDefault(row, "RetailLevel4", columnNames),
                RetailLevel5 = GetDecimalOrDefault(row, "RetailLevel5", columnNames),
                RetailZone = GetDecimalOrDefault(row, "RetailZone", columnNames),
                Level1Zone = GetDecimalOrDefault(row, "Level1Zone", columnNames),
                Level2Zone = GetDecimalOrDefault(row, "Level2Zone", columnNames),
                Level3Zone = GetDecimalOrDefault(row, "Level3Zone", columnNames),
                Level4Zone = GetDecimalOrDefault(row, "Level4Zone", columnNames),
                Level5Zone = GetDecimalOrDefault(row, "Level5Zone", columnNames),
                CreateDate = GetDateTime(row, "createdate", columnNames),
                LastUpdate = GetDateTime(row, "LastUpdate", columnNames),
                LastPriceChange = GetDateTime(row, "LastPriceChange", columnNames),
                // Discontinued and PrivateLabel stay null when the file has no readable value.
                Discontinued = GetNullableBool(row, "Discontinued", columnNames),
                DiscontinuedDate = GetDateTime(row, "DiscontinuedDate", columnNames),
                StoreCost = GetDoubleOrDefault(row, "StoreCost", columnNames, 0d),
                CurrentPrice = GetDecimalOrDefault(row, "CurrentPrice", columnNames),
                FuturePrice = GetDecimalOrDefault(row, "FuturePrice", columnNames),
                OnHand = GetDecimalOrDefault(row, "OnHand", columnNames),
                VelocityCode = GetString(row, "velocitycode"),
                PricingStrategy = GetString(row, "PricingStrategy"),
                DiscoveryC = GetString(row, "DiscoveryC"),
                DiscoveryN = GetString(row, "DiscoveryN"),
                DiscoveryS = GetString(row, "DiscoveryS"),
                DiscoveryU = GetString(row, "DiscoveryU"),
                PrimeVendor = GetString(row, "PrimeVendor"),
                VendorNumber = GetString(row, "VendorNumber"),
                VendorName = GetString(row, "VendorName"),
                MfgNumber = GetString(row, "MfgNumber"),
                HDLChg = GetString(row, "HDLChg"),
                PrivateLabel = GetNullableBool(row, "PrivateLabel", columnNames),
                Comp1 = GetDecimalOrDefault(row, "comp1", columnNames),
                Comp2 = GetDecimalOrDefault(row, "comp2", columnNames),
                Comp3 = GetDecimalOrDefault(row, "comp3", columnNames),
                Comp4 = GetDecimalOrDefault(row, "comp4", columnNames),
                Comp5 = GetDecimalOrDefault(row, "comp5", columnNames),
                CompA = GetDecimalOrDefault(row, "compA", columnNames),
                TaxRate = GetDecimalOrDefault(row, "TaxRate", columnNames),
                History1 = GetDecimalOrDefault(row, "History1", columnNames),
                History2 = GetDecimalOrDefault(row, "History2", columnNames),
                History3 = GetDecimalOrDefault(row, "History3", columnNames),
                History4 = GetDecimalOrDefault(row, "History4", columnNames),
                History5 = GetDecimalOrDefault(row, "History5", columnNames),
                History6 = GetDecimalOrDefault(row, "History6", columnNames),
                History7 = GetDecimalOrDefault(row, "History7", columnNames),
                History8 = GetDecimalOrDefault(row, "History8", columnNames),
                History9 = GetDecimalOrDefault(row, "History9", columnNames),
                History10 = GetDecimalOrDefault(row, "History10", columnNames),
                History11 = GetDecimalOrDefault(row, "History11", columnNames),
                History12 = GetDecimalOrDefault(row, "History12", columnNames),
                CompMemo = GetString(row, "CompMemo"),
                LastVChange = GetDateTime(row, "LastVChange", columnNames),
                LastSChange = GetDateTime(row, "LastSChange", columnNames),
                AVendor = GetString(row, "AVendor"),
                OrderMultiple = GetDecimalOrDefault(row, "ordermultiple", columnNames),
                OrderMultipleSKU = GetString(row, "OrderMultipleSKU"),
                Planogram = GetString(row, "Planogram"),
                P_Vendor = GetString(row, "P_Vendor"),
                Buyer = GetString(row, "Buyer"),
                ProductStatus = GetString(row, "productstatus"),
                SybefenDiscovery = GetString(row, "acediscovery"),
                SybefenStopItem = GetBoolOrDefault(row, "acestopitem", columnNames),
                UserS = GetString(row, "UserS"),
                UserO = GetString(row, "UserO"),
                UserP = GetString(row, "UserP"),
                UserE1 = GetString(row, "UserE1"),
                UserE2 = GetString(row, "UserE2"),
                UserE3 = GetString(row, "UserE3"),
                UserE4 = GetString(row, "UserE4"),
                UserE5 = GetString(row, "UserE5"),
                ReplacementCost = GetDoubleOrDefault(row, "ReplacementCost", columnNames, 0d),
                AVGCost = GetDecimalOrDefault(row, "AVGCost", columnNames),
                ItemWeight = GetDecimalOrDefault(row, "ItemWeight", columnNames),
                SalesUnits = GetString(row, "salesUnits"),
                VendorOwner = GetString(row, "VendorOwner"),
                UPC = GetString(row, "UPC"),
                SybefenSku = GetString(row, "acesku"),
                Mi9Team = GetString(row, "theteam"),
                StoreType = GetString(row, "storetype"),
                // MM-776: kept null-preserving, see GetNullableDecimal/GetNullableBool.
                // MM-778/MM-779: the team-table merge decides which replaces the live main-price column.
                FuturePriceMain = GetNullableDecimal(row, "futurepriceMain", columnNames),
                FuturePriceMainDate = GetDateTime(row, "futurepriceMainDate", columnNames),
                FuturePriceLevel2 = GetNullableDecimal(row, "futurepriceLevel2", columnNames),
                FuturePriceLevel2Date = GetDateTime(row, "futurepriceLevel2Date", columnNames),
                BlockedAutoChanges = GetBoolOrDefault(row, "blockedAutoChanges", columnNames),
                StoreProductStatus = GetString(row, "prodstatus"),
                LastCostChange = GetDateTime(row, "lastcostchange", columnNames)
            };

            // A row with store number "500" and no team value gets the team NonCore. The
            // comparison is exact and uses the untrimmed store number.
            if (mi9PointOfSaleData.StoreNumber.Equals("500") && string.IsNullOrEmpty(mi9PointOfSaleData.Mi9Team)) mi9PointOfSaleData.Mi9Team = "NonCore";

            return mi9PointOfSaleData;
        }
        catch (Exception ex)
        {
            // ProcessMi9FileAsync counts this null as a rejected row; it is not added to
            // BadRowData.
            logger.LogError(ex, $"Error mapping row to model: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Queue bulk merge under timeout protection with automatic retry
    /// </summary>
    private async Task BulkUploadMi9PointOfSaleDataBatch(List<Mi9PointOfSaleData> models, string sourceFilename, int currentProgressCount = 0)
    {
        // Timeouts, deadlocks and connection losses share one retry budget of at most five retries
        // in total, and the wait doubles after each retry. Once the budget is spent, the next
        // error of any kind falls to the last catch and is rethrown.
        var retryCount = 0;
        var delayMilliseconds = 1000;
        const int maxRetries = 5;

        while (true)
        {
            try
            {
                // Open a fresh connection for each batch
                await using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                // A new connection is opened on every attempt, and the open itself is retried up
                // to five times for connection errors. A connection error that survives those
                // retries reaches the filters below and spends one of the batch retries.
                await RetryConnectionAsync(connection, 5);

                // The bulk operation is configured anew on each attempt. Rows are matched on
                // StoreNumber plus SKU, and AllowDuplicateKeys lets a batch contain the same pair
                // more than once. Rows go to the server in sub-batches of 10,000, with
                // BatchTimeout taken from the configured setting.
                using var bulk = new BulkOperation<Mi9PointOfSaleData>(connection);
                bulk.BatchTimeout = _bulkOperationTimeoutSeconds;
                bulk.DestinationTableName = mi9PointOfSaleTableName;
                bulk.AllowDuplicateKeys = true;
                bulk.BatchSize = 10000;
                bulk.ColumnPrimaryKeyNames = new List<string> { "StoreNumber", "SKU" };

                // Each mapping pairs a model property (left) with a staging column (right). The
                // names are the same except CreateDate, which goes to createdate.
                bulk.ColumnMappings.Add("StoreNumber", "StoreNumber");
                bulk.ColumnMappings.Add("SKU", "SKU");
                bulk.ColumnMappings.Add("Department", "Department");
                bulk.ColumnMappings.Add("Class", "Class");
                bulk.ColumnMappings.Add("ProductGroup", "ProductGroup");
                bulk.ColumnMappings.Add("Vendor", "Vendor");
                bulk.ColumnMappings.Add("MemberMargin", "MemberMargin");
                bulk.ColumnMappings.Add("PersonalSKU", "PersonalSKU");
                bulk.ColumnMappings.Add("MemberRetail", "MemberRetail");
                bulk.ColumnMappings.Add("AltSKU", "AltSKU");
                bulk.ColumnMappings.Add("Description", "Description");
                bulk.ColumnMappings.Add("Location", "Location");
                bulk.ColumnMappings.Add("Retail", "Retail");
                bulk.ColumnMappings.Add("RetailLevel1", "RetailLevel1");
                bulk.ColumnMappings.Add("RetailLevel2", "RetailLevel2");
                bulk.ColumnMappings.Add("RetailLevel3", "RetailLevel3");
                bulk.ColumnMappings.Add("RetailLevel4", "RetailLevel4");
                bulk.ColumnMappings.Add("RetailLevel5", "RetailLevel5");
                bulk.ColumnMappings.Add("RetailZone", "RetailZone");
                bulk.ColumnMappings.Add("Level1Zone", "Level1Zone");
                bulk.ColumnMappings.Add("Level2Zone", "Level2Zone");
                bulk.ColumnMappings.Add("Level3Zone", "Level3Zone");
                bulk.ColumnMappings.Add("Level4Zone", "Level4Zone");
                bulk.ColumnMappings.Add("Level5Zone", "Level5Zone");
                bulk.ColumnMappings.Add("CreateDate", "createdate");
                bulk.ColumnMappings.Add("LastUpdate", "LastUpdate");
                bulk.ColumnMappings.Add("LastPriceChange", "LastPriceChange");
                bulk.ColumnMappings.Add("Discontinued", "Discontinued");
                bulk.ColumnMappings.Add("DiscontinuedDate", "DiscontinuedDate");
                bulk.ColumnMappings.Add("StoreCost", "StoreCost");
                bulk.ColumnMappings.Add("CurrentPrice", "CurrentPrice");
                bulk.ColumnMappings.Add("FuturePrice", "FuturePrice");
                bulk.ColumnMappings.Add("OnHand", "OnHand");
                bulk.ColumnMappings.Add("VelocityCode", "VelocityCode");
                bulk.ColumnMappings.Add("PricingStrategy", "PricingStrategy");
                bulk.ColumnMappings.Add("DiscoveryC", "DiscoveryC");
                bulk.ColumnMappings.Add("DiscoveryN", "DiscoveryN");
                bulk.ColumnMappings.Add("DiscoveryS", "DiscoveryS");
                bulk.ColumnMappings.Add("DiscoveryU", "DiscoveryU");
                bulk.ColumnMappings.Add("PrimeVendor", "PrimeVendor");
                bulk.ColumnMappings.Add("VendorNumber", "VendorNumber");
                bulk.ColumnMappings.Add("VendorName", "VendorName");
                bulk.ColumnMappings.Add("MfgNumber", "MfgNumber");
                bulk.ColumnMappings.Add("HDLChg", "HDLChg");
                bulk.ColumnMappings.Add("PrivateLabel", "PrivateLabel");
                bulk.ColumnMappings.Add("Comp1", "Comp1");
                bulk.ColumnMappings.Add("Comp2", "Comp2");
                bulk.ColumnMappings.Add("Comp3", "Comp3");
                bulk.ColumnMappings.Add("Comp4", "Comp4");
                bulk.ColumnMappings.Add("Comp5", "Comp5");
                bulk.ColumnMappings.Add("CompA", "CompA");
                bulk.ColumnMappings.Add("TaxRate", "TaxRate");
                bulk.ColumnMappings.Add("History1", "History1");
                bulk.ColumnMappings.Add("History2", "History2");
                bulk.ColumnMappings.Add("History3", "History3");
                bulk.ColumnMappings.Add("History4", "History4");
                bulk.ColumnMappings.Add("History5", "History5");
                bulk.ColumnMappings.Add("History6", "History6");
                bulk.ColumnMappings.Add("History7", "History7");
                bulk.ColumnMappings.Add("History8", "History8");
                bulk.ColumnMappings.Add("History9", "History9");
                bulk.ColumnMappings.Add("History10", "History10");
                bulk.ColumnMappings.Add("History11", "History11");
                bulk.ColumnMappings.Add("History12", "History12");
                bulk.ColumnMappings.Add("CompMemo", "CompMemo");
                bulk.ColumnMappings.Add("LastVChange", "LastVChange");
                bulk.ColumnMappings.Add("LastSChange", "LastSChange");
                bulk.ColumnMappings.Add("AVendor", "AVendor");
                bulk.ColumnMappings.Add("OrderMultiple", "OrderMultiple");
                bulk.ColumnMappings.Add("OrderMultipleSKU", "OrderMultipleSKU");
                bulk.ColumnMappings.Add("Planogram", "Planogram");
                bulk.ColumnMappings.Add("P_Vendor", "P_Vendor");
                bulk.ColumnMappings.Add("Buyer", "Buyer");
                bulk.ColumnMappings.Add("ProductStatus", "ProductStatus");
                bulk.ColumnMappings.Add("SybefenDiscovery", "SybefenDiscovery");
                bulk.ColumnMappings.Add("SybefenStopItem", "SybefenStopItem");
                bulk.ColumnMappings.Add("UserS", "UserS");
                bulk.ColumnMappings.Add("UserO", "UserO");
                bulk.ColumnMappings.Add("UserP", "UserP");
                bulk.ColumnMappings.Add("UserE1", "UserE1");
                bulk.ColumnMappings.Add("UserE2", "UserE2");
                bulk.ColumnMappings.Add("UserE3", "UserE3");
                bulk.ColumnMappings.Add("UserE4", "UserE4");
                bulk.ColumnMappings.Add("UserE5", "UserE5");
                bulk.ColumnMappings.Add("ReplacementCost", "ReplacementCost");
                bulk.ColumnMappings.Add("AVGCost", "AVGCost");
                bulk.ColumnMappings.Add("ItemWeight", "ItemWeight");
                bulk.ColumnMappings.Add("SalesUnits", "SalesUnits");
                bulk.ColumnMappings.Add("VendorOwner", "VendorOwner");
                bulk.ColumnMappings.Add("UPC", "UPC");
                bulk.ColumnMappings.Add("SybefenSku", "SybefenSku");
                bulk.ColumnMappings.Add("Mi9Team", "Mi9Team");
                bulk.ColumnMappings.Add("StoreType", "StoreType");
                bulk.ColumnMappings.Add("FuturePriceMain", "FuturePriceMain");
                bulk.ColumnMappings.Add("FuturePriceMainDate", "FuturePriceMainDate");
                bulk.ColumnMappings.Add("FuturePriceLevel2", "FuturePriceLevel2");
                bulk.ColumnMappings.Add("FuturePriceLevel2Date", "FuturePriceLevel2Date");
                bulk.ColumnMappings.Add("BlockedAutoChanges", "BlockedAutoChanges");
                bulk.ColumnMappings.Add("StoreProductStatus", "StoreProductStatus");
                bulk.ColumnMappings.Add("LastCostChange", "LastCostChange");

                // The merge updates rows whose StoreNumber and SKU already exist in the staging
                // table and inserts the rest. A pair that appears in two files ends up with the
                // values of the later batch.
                await bulk.BulkMergeAsync(models);
                if (logger.IsEnabled(LogLevel.Information)) logger.LogInformation("Bulk merged {Count} rows from file {FileName} to {TableName}", models.Count, Path.GetFileName(sourceFilename), mi9PointOfSaleTableName);
                break;
            }
            catch (SqlException ex) when (IsTimeoutException(ex) && retryCount < maxRetries)
            {
                retryCount++;
                // A rough progress figure for the log only. Example: with 100,000 already
                // imported, a 50,000-row batch and the second retry, 100,000 + 2 × 50,000 / 5 =
                // 120,000.
                var totalProgress = currentProgressCount + (retryCount * models.Count / maxRetries);

                LogtoFile($"⏱️ TIMEOUT (attempt {retryCount}/{maxRetries}): " +
                          $"File: {Path.GetFileName(sourceFilename)}, " +
                          $"Batch: {models.Count:N0} records, " +
                          $"Total Progress: ~{totalProgress:N0}. " +
                          $"Retrying in {delayMilliseconds}ms...");

                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("Bulk operation timeout on file {FileName}. Attempt {RetryCount}/{MaxRetries}. Batch size: {BatchSize}. Retrying in {DelayMs}ms...",
                        sourceFilename, retryCount, maxRetries, models.Count, delayMilliseconds);
                }

                await Task.Delay(delayMilliseconds);
                delayMilliseconds *= 2; // Exponential backoff: 1s, 2s, 4s, 8s, 16s
            }
            catch (SqlException ex) when (IsDeadlockException(ex) && retryCount < maxRetries)
            {
                retryCount++;
                LogtoFile($"🔒 DEADLOCK (attempt {retryCount}/{maxRetries}): " +
                          $"File: {Path.GetFileName(sourceFilename)}, " +
                          $"Batch: {models.Count:N0} records. " +
                          $"Retrying in {delayMilliseconds}ms. " +
                          $"Error: {ex.Message}");

                logger.LogWarning("Deadlock detected (attempt {RetryCount}/{MaxRetries}). File: {FileName}, Batch size: {BatchSize}", retryCount, maxRetries, sourceFilename, models.Count);
                await Task.Delay(delayMilliseconds);
                delayMilliseconds *= 2;
            }
            catch (SqlException ex) when (IsConnectionException(ex) && retryCount < maxRetries)
            {
                retryCount++;
                LogtoFile($"🔌 CONNECTION LOST (attempt {retryCount}/{maxRetries}): " +
                          $"File: {Path.GetFileName(sourceFilename)}, " +
                          $"Error: {ex.Message}");

                logger.LogWarning("Connection failure (attempt {RetryCount}/{MaxRetries}). File: {FileName}, Error: {Error}",
                    retryCount, maxRetries, sourceFilename, ex.Message);
                // Connection losses wait three times the current delay, for example 3 s, 6 s and
                // 12 s when they are the first three retries. The doubling of the delay is still
                // shared with the other error kinds.
                await Task.Delay(delayMilliseconds * 3);
                delayMilliseconds *= 2;
            }
            catch (Exception ex)
            {
                // Reached by non-SQL errors, by SQL errors that match none of the filters, and by
                // any retryable error once five retries are spent. It logs the full context and
                // rethrows, which fails the file.
                var errorContext = $"File: {Path.GetFileName(sourceFilename)}, " +
                                 $"Batch size: {models.Count:N0}, " +
                                 $"Current progress: {currentProgressCount:N0}, " +
                                 $"Retry attempts: {retryCount}";

                LogtoFile($"❌ UNRECOVERABLE ERROR: {errorContext}\n" +
                          $"Exception Type: {ex.GetType().Name}\n" +
                          $"Exception: {ex.Message}\n" +
                          $"Stack: {ex.StackTrace}");

                logger.LogError(ex,
                    "Bulk merge failed after {RetryCount} retries. {ErrorContext}",
                    retryCount, errorContext);

                // Log inner exception if present
                if (ex.InnerException != null)
                {
                    LogtoFile($"Inner Exception Type: {ex.InnerException.GetType().Name}");
                    LogtoFile($"Inner Exception: {ex.InnerException.Message}");
                    logger.LogError("Inner exception: {InnerMessage}", ex.InnerException.Message);
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Returns the files for one run from the top level of the default import folder. MM*.txt files
    /// are taken whenever any exist. Only when none exist are *.csv files considered, and then only
    /// those whose first line is detected as the all-stores layout.
    /// </summary>
    private List<string> GetMi9Files()
    {
        progressUpdater.SetSplashScreenState("Loading Mi9 Import Data", "");

        // MM-1277: Mi9 exports are read from the configured default import folder.
        var importPath = applicationSettingsService.GetDefaultImportPath();

        // Primary format: files named MM*.txt - unchanged default behaviour.
        var mmFiles = Directory.GetFiles(importPath, "MM*.txt", SearchOption.TopDirectoryOnly).ToList();

        // Only when no MM*.txt file is present: *.csv files whose header matches Mi9FileLayout's
        // AllStoresCsv column set. Any other *.csv in the folder is left untouched.
        var allStoresCsvFiles = mmFiles.Count > 0
            ? new List<string>()
            : Directory.GetFiles(importPath, "*.csv", SearchOption.TopDirectoryOnly)
                .Where(IsAllStoresCsvFile)
                .ToList();

        var files = mmFiles.Concat(allStoresCsvFiles).ToList();

        if (logger.IsEnabled(LogLevel.Information)) logger.LogInformation("Found {Count} Mi9 files in {Path} ({CsvCount} all-stores CSV)", files.Count, importPath, allStoresCsvFiles.Count);
        return files;
    }

    /// <summary>
    /// Reads only the header line. A file that cannot be read is logged and left out of the run,
    /// not counted as failed.
    /// </summary>
    private bool IsAllStoresCsvFile(string path)
    {
        try
        {
            return Mi9FileLayout.Detect(File.ReadLines(path).FirstOrDefault()) == Mi9FileLayoutKind.AllStoresCsv;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not read the header of {File}; not treated as a Mi9 file", path);
            return false;
        }
    }

    /// <summary>
    /// Delegates per-group table naming to SingleMainTablePolicy. The name is used for the
    /// per-group tables and for the validation count.
    /// </summary>
    private static string StoreGroupTableName(string groupName)
        => SingleMainTablePolicy.StoreGroupMainTableName(groupName);

    /// <summary>
    /// Sets VendorOwned from SybefenCatalogRecords and the MAP/IMAP prices and their last update
    /// from SybefenMappPricingRecords on a built main table, and defaults UserE5 from User5.
    /// </summary>
    private async Task EnrichMi9MainTableAsync(string mainTableName)
    {
        // ExecuteAsync returns a negative count when the statement failed.
        if (await databaseService.ExecuteAsync($@"
UPDATE m SET
    UserE5 = ISNULL(m.User5, 'N'),
    VendorOwned = CASE WHEN a.SKU IS NOT NULL THEN 'VEND' ELSE 'NON' END,
    Sybefen_MapPriceAmt = map.MapPriceAmt,
    Sybefen_ImapPriceAmt = map.ImapPriceAmt,
    Sybefen_MapLastUpdate = map.LastUpdate
FROM [{mainTableName}] m
LEFT JOIN [SybefenCatalogRecords] a ON m.SKU = a.SKU AND a.DeleteDate IS NULL
LEFT JOIN [SybefenMappPricingRecords] map ON map.[SybefenStockNum] = m.SKU AND map.DeleteDate IS NULL;", null, null, 1800) < 0)
        {
            // The UPDATE above runs with a 1800 s timeout. VendorOwned becomes VEND or NON, UserE5
            // falls back to 'N', and the map price fields become null when no pricing row matches.
            // A negative count from ExecuteAsync is turned into this exception, which fails the
            // whole build.
            throw new InvalidOperationException(
                $"Enriching [{mainTableName}] from the Sybefen catalog failed; see the log for the SQL error.");
        }
    }

    /// <summary>
    /// Adds the AltSku index, but only when no index of that name exists yet. In single-table mode
    /// it also drops any old StoreNumber_SKU index on the table. It then runs each seed index
    /// script from SingleMainTablePolicy in turn, with an 1800 s timeout.
    /// </summary>
    private async Task CreateMi9MainTableIndexesAsync(string mainTableName, bool singleTable)
    {
        // MM-771: index on AltSku for the post-build lookups that join the main table's AltSku
        // to Mi9PointOfSaleData.SKU.
        await databaseService.ExecuteAsync($@"
IF NOT EXISTS(SELECT name FROM sys.indexes WHERE name = N'RSIX_{mainTableName}_AltSku')
BEGIN
    CREATE NONCLUSTERED INDEX [RSIX_{mainTableName}_AltSku]
    ON [dbo].[{mainTableName}]([AltSku] ASC) INCLUDE ([SKU], [FuturePrice]);
END");

        if (!singleTable) return;

        // The name check is tied to this table's object id, so an index of the same name on
        // another table is left alone.
        await databaseService.ExecuteAsync($@"
IF EXISTS(SELECT name FROM sys.indexes WHERE name = N'RSIX_{mainTableName}_StoreNumber_SKU' AND object_id = OBJECT_ID(N'dbo.{mainTableName}'))
    DROP INDEX [RSIX_{mainTableName}_StoreNumber_SKU] ON [dbo].[{mainTableName}];");

        foreach (var (name, sql) in SingleMainTablePolicy.SeedIndexSql(mainTableName)) await databaseService.ExecuteAsync(sql, null, null, 1800);

        logger.LogInformation("Created single-mainTable indexes on [{Table}] (unique StoreNumber+StoreGroup+SKU, StoreNumber, StoreGroup+SKU).", mainTableName);
    }

    /// <summary>
    /// Builds the main tables from the staging table, in this order. Old working tables are
    /// dropped, then the one-time grouping conversion runs, then the active group names are read;
    /// having none ends the run with NoActiveStoreGroupsMessage. Next, name collisions are checked,
    /// the single table is prepared when that mode is on, and each group is merged. Null parameters
    /// fall back to the application settings. Any error is logged and returned as a Failure, and
    /// tables already built stay in place.
    /// </summary>
    public async Task<Result<List<Mi9DataToMainTableResult>>> LoadMi9DataToStoreGroupTableAsync(bool? forceSingleTable = null, bool? forceGroupGrain = null, bool additiveGrainRebuild = false)
    {
        try
        {
            // Times the whole build. The per-group splash text shows this running total, not the
            // group's own time.
            var stopWatch = Stopwatch.StartNew();

            progressUpdater.ShowSplashScreen();

            // Drop the working tables of the previous feature (MM-917).
            var dropWorkingTables = $@"
{MeltaNex.DropTableIfExistsSQL("StoreGroup_SYBEFEN_mainTable")}
{MeltaNex.DropTableIfExistsSQL("StoreGroup_IND_mainTable")}
DELETE FROM SelectionLists WHERE SelectionListName = 'StoreGroup' AND ItemText = 'IND';";

            // Runs on every call and removes two fixed working tables and the IND entry from
            // SelectionLists before anything is built.
            await databaseService.ExecuteAsync(dropWorkingTables);

            // MM-890: one-time conversion of the Mi9 branch list's grouping into Store Manager rows.
            var conversionCount = await StoreManagerInfoWriter.ConvertMi9GroupingOnceAsync(databaseService, globalFileConfigService);
            // Logged only when the conversion wrote at least one row.
            if (conversionCount > 0)
            {
                logger.LogInformation("Mi9 store grouping: {Count} Store Manager row(s) written by the one-time conversion from the MI9 branch list", conversionCount);
            }

            // Holds one entry per merged group, in the order of the group names.
            var result = new List<Mi9DataToMainTableResult>();

            // MM-771: the store groups of all active, non-excluded stores in Store Manager.
            var logGroupNames = await databaseService.QueryAsync<string>(@"SELECT DISTINCT g.GroupName FROM (SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,
        m.IgnoreRetailForGroupPrice
 FROM StoreManagerInfo m
 INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
 WHERE m.Excluded = 0 AND m.DeleteDate IS NULL
   AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0
   AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0) g ORDER BY g.GroupName", null, 600) ?? new List<string>();

            // The names come back distinct and sorted. Blank names are dropped here as well as in
            // the SQL, and this list drives both the loop and the group count.
            var storeGroupNames = logGroupNames.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

            var storeGroups = storeGroupNames.Count;
            // With no group, nothing can be built, and the run stops before any main table is
            // created.
            if (storeGroups == 0)
            {
                logger.LogError("Mi9 store grouping: {Message}", NoActiveStoreGroupsMessage);
                return Result<List<Mi9DataToMainTableResult>>.Failure(NoActiveStoreGroupsMessage);
            }

            // MM-520: a group named like a store number (or vendor store number) is refused in
            // single-mainTable mode and warned about otherwise.
            var storeNumberCollisions = (await databaseService.QueryAsync<string>(@"SELECT sg.GroupName
FROM StoreGroups sg
WHERE LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0
  AND EXISTS (SELECT 1 FROM StoreManagerInfo m
              WHERE m.DeleteDate IS NULL
                AND (LTRIM(RTRIM(ISNULL(m.PosStoreNumber, ''))) = LTRIM(RTRIM(sg.GroupName))
                     OR LTRIM(RTRIM(ISNULL(m.VendorStoreNumber, ''))) = LTRIM(RTRIM(sg.GroupName))))
ORDER BY sg.GroupName", null, 600) ?? new List<string>()).ToList();
            // A collision is a group name that equals a non-deleted store's POS number or vendor
            // store number after trimming. Excluded stores still count here.
            if (storeNumberCollisions.Count > 0)
            {
                var message = "Store group(s) " + string.Join(", ", storeNumberCollisions) + " are named like a store; rename them in Store Manager before using the single main table.";
                // Name collisions stop the build only in single-mainTable mode. Otherwise they are
                // just logged as a warning. The mode is resolved the same way as singleTable
                // below: the forced value if given, else SingleMainTableEnabled, whose default
                // comes from SybefenSocketEnabled.
                if (forceSingleTable ?? applicationSettingsService.GetValue<bool>(ApplicationSettingKey.SingleMainTableEnabled, applicationSettingsService.GetValue<bool>(ApplicationSettingKey.SybefenSocketEnabled, false)))
                {
                    // Returns after the working tables were dropped but before any main table is
                    // created.
                    logger.LogError("Mi9 store grouping: {Message}", message);
                    return Result<List<Mi9DataToMainTableResult>>.Failure(message);
                }
                logger.LogWarning("Mi9 store grouping: {Message}", message);
            }

            // MM-890 single-mainTable mode for this import: the forced value if given, else the application setting.
            var singleTable = forceSingleTable ?? applicationSettingsService.GetValue<bool>(ApplicationSettingKey.SingleMainTableEnabled, applicationSettingsService.GetValue<bool>(ApplicationSettingKey.SybefenSocketEnabled, false));

            // Per-store rows only in single-mainTable mode with the group grain switched off.
            var perStoreRows = singleTable && !(forceGroupGrain ?? applicationSettingsService.GetValue<bool>(ApplicationSettingKey.GroupTableEnabled, false));

            // The two switches combine like this. With single table off, there is one table per
            // group at group grain, whatever GroupTableEnabled says. With single table on and
            // GroupTableEnabled or forceGroupGrain true, Mi9_mainTable is filled at group grain.
            // With single table on and group grain off, it gets per-store rows. Example:
            // forceSingleTable null, SingleMainTableEnabled true and GroupTableEnabled false give
            // per-store rows.
            if (singleTable)
            {
                // (Re)create the Mi9_mainTable once, before the per-group merge loop fills it.
                var createSingleTable = FenteBexQLHelper.GetSQL(SQLOperationEnum.Create, MM2TableEnum.maintable, SingleTableName);

                // With additiveGrainRebuild, the table is created only when it is missing.
                // Otherwise the rows matched by GrainScopeSql(!perStoreRows) are deleted before
                // the loop inserts the new ones. Without the flag, the create script runs
                // unconditionally.
                if (additiveGrainRebuild)
                {
                    // MM-893: keep the existing table and replace only this run's grain.
                    var unwantedGrain = SingleMainTablePolicy.GrainScopeSql(!perStoreRows);

                    logger.LogInformation("Mi9 single-mainTable mode: replacing the {Grain} rows of [{Table}] from {Count} group(s), keeping the other grain.", perStoreRows ? "per-store" : "group", SingleTableName, storeGroups);
                    await databaseService.ExecuteAsync($@"
IF OBJECT_ID(N'[dbo].[{SingleTableName}]', N'U') IS NULL
BEGIN
{createSingleTable}
END
ELSE
BEGIN
    DELETE FROM [dbo].[{SingleTableName}] WHERE {unwantedGrain};
END", null, null, 1800);
                }
                else
                {
                    logger.LogInformation("Mi9 single-mainTable mode: building [{Table}] at {Grain} grain from {Count} group(s).", SingleTableName, perStoreRows ? "SKU-per-store" : "SKU-per-group", storeGroups);
                    await databaseService.ExecuteAsync(createSingleTable);
                }
            }

            // Groups are processed one after another. In single-table mode every merge inserts
            // into the same Mi9_mainTable, so enrichment and indexing wait until after the loop.
            // Per-group tables are enriched and indexed right after their own merge.
            foreach (var groupName in storeGroupNames)
            {
                var stopWatchForGroup = Stopwatch.StartNew();
                // The names are distinct, so IndexOf gives the 1-based position used in the splash
                // text and the progress bar.
                var index = storeGroupNames.IndexOf(groupName) + 1;
                // Single-table mode merges every group into the one Mi9_mainTable instead of a per-group table (MM-890).
                var storeGroupTableName = singleTable ? SingleTableName : StoreGroupTableName(groupName);

                // Only per-group tables are created inside the loop; the single table was prepared
                // before it.
                if (!singleTable)
                {
                    var createTable = FenteBexQLHelper.GetSQL(SQLOperationEnum.Create, MM2TableEnum.maintable, storeGroupTableName);
                    await databaseService.ExecuteAsync(createTable);
                }

                logger.LogInformation("Beginning large Mi9 merge for group '{GroupName}' [{Index} of {Count}]. This may take several minutes...", groupName, index, storeGroups);

                //Update the UI to the current task
                progressUpdater.ShowSplashScreen();
                progressUpdater.SetSplashScreenState($"Adding Skus to Group {groupName}  [{index} of {storeGroups}]", "");
                // The bar counts groups at this point, for example 3 of 8, until it is set to 50
                // of 100 after the loop.
                progressUpdater.SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(index, storeGroups));

                // The group name is passed as the @GroupName parameter and is not written into the
                // SQL text.
                var sql = GetLoadGroupTableSql(storeGroupTableName, perStoreRows);

                try
                {
                    // MM-742: the rows-affected count comes from the merge call itself (negative on failure).
                    var insertSkuCount = await databaseService.ExecuteWithRetryAsync(sql, new { GroupName = groupName }, 600, false);

                    // A negative count means the merge failed. It is turned into an exception, so
                    // the catch below logs it and the run fails. Zero rows only triggers a
                    // warning, for example for a group whose store numbers match no staging rows.
                    if (insertSkuCount < 0) throw new InvalidOperationException($"Building store group {groupName} failed; its table [{storeGroupTableName}] is empty. See the log for the SQL error.");
                    if (insertSkuCount == 0) logger.LogWarning("⚠️ No SKUs inserted for group {GroupName}. Rows affected: {Rows}", groupName, insertSkuCount);

                    stopWatchForGroup.Stop();
                    logger.LogInformation("✅ Completed Mi9 merge for group '{GroupName}': {Count:N0} SKUs in {Duration}",
                        groupName, insertSkuCount, stopWatchForGroup.Elapsed.ToHumanReadableString());

                    if (!singleTable)
                    {
                        await EnrichMi9MainTableAsync(storeGroupTableName);
                        await CreateMi9MainTableIndexesAsync(storeGroupTableName, false);
                    }

                    //Provide feedback to the UI
                    progressUpdater.SetSplashScreenState($"Added {insertSkuCount:N0} Skus to Group {groupName}  ({index} of {storeGroups}) in {stopWatch.Elapsed.ToHumanReadableString()}", "");
                    // Half-second pause so the per-group message stays visible before the next
                    // group starts.
                    await Task.Delay(500);

                    // Records the group's affected-row count and the group's own elapsed time, not
                    // the run's.
                    result.Add(new Mi9DataToMainTableResult(insertSkuCount, stopWatchForGroup.Elapsed));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "❌ Fatal error during Mi9 merge for group '{GroupName}' after all retries. Duration before failure: {Duration}", groupName, stopWatchForGroup.Elapsed.ToHumanReadableString());
                    // Rethrown so the outer catch returns a Failure. Groups merged before this one
                    // stay in place.
                    throw;
                }
            }

            if (singleTable)
            {
                progressUpdater.SetSplashScreenState("Enriching Mi9_mainTable from Sybefen catalog...", "");
                await EnrichMi9MainTableAsync(SingleTableName);

                progressUpdater.SetSplashScreenState("Indexing Mi9_mainTable...", "");
                await CreateMi9MainTableIndexesAsync(SingleTableName, true);
            }

            // Cap the progress bar at 50% so that PriceFilter (the next step) can start the bar from 50% and move incrementally to 100%.
            stopWatch.Stop();
            // The bar is set to 50 of 100, however far the group loop moved it.
            progressUpdater.SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(50, 100));
            progressUpdater.SetSplashScreenState("Mi9 data loaded to Team Tables in " + stopWatch.Elapsed.ToHumanReadableString());
            if (logger.IsEnabled(LogLevel.Information)) logger.LogInformation("Mi9 data loaded to all {Count} Team Tables in {Elapsed}", storeGroups, stopWatch.Elapsed.ToHumanReadableString());

            await Task.Delay(2500);

            // In per-group mode only the first group's table is counted. The OBJECT_ID guard
            // yields 0 for a missing table. The count is only logged, so 0 does not fail the run.
            var validateTable = singleTable ? SingleTableName : StoreGroupTableName(storeGroupNames.FirstOrDefault() ?? string.Empty);
            var forRecords = $"IF OBJECT_ID('[{validateTable}]') IS NULL SELECT CAST(0 AS bigint); ELSE SELECT COUNT_BIG(*) FROM [{validateTable}];";

            var recordsMerged = await databaseService.ExecuteScalarAsync<long>(forRecords);
            logger.LogInformation("Mi9 data validated: {Records:N0} records in [{Table}]", recordsMerged, validateTable);

            return Result<List<Mi9DataToMainTableResult>>.Success(result);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "❌ Failed to load Mi9 data to StoreGroup tables");
            return Result<List<Mi9DataToMainTableResult>>.Failure(ex);
        }
    }

    public static string GetLoadGroupTableSql(string tableName, bool perStoreRows)
    {
        // Per-store rows write the store number into StoreNumber and group by it. Group grain
        // writes the group name into StoreNumber, so all of a group's stores collapse into one row
        // per (SybefenSku, SKU).
        var groupValue = perStoreRows ? "mi9.StoreNumber" : "MAX(@GroupName)";
        // For each staging row, the price is FuturePriceLevel2 when it is non-zero. Otherwise it
        // is FuturePriceMain when that is non-zero, else the first non-zero of RetailLevel3,
        // RetailLevel2 and RetailLevel1, else 0; per-store grain takes the MAX. Group grain takes
        // the MAX over stores with IgnoreRetailForGroupPrice = 0 and a non-zero price, and falls
        // back to the MAX over all stores. Example: store A (not ignored) at 9.99 and store B
        // (ignored) at 12.49 give 9.99. If A's price were 0, the result would be 12.49.
        var priceRule = perStoreRows
            ? "MAX(CASE WHEN NULLIF(mi9.FuturePriceLevel2, 0) IS NOT NULL THEN mi9.FuturePriceLevel2 WHEN NULLIF(mi9.FuturePriceMain, 0) IS NOT NULL THEN mi9.FuturePriceMain ELSE COALESCE(NULLIF(mi9.RetailLevel3, 0), NULLIF(mi9.RetailLevel2, 0), NULLIF(mi9.RetailLevel1, 0), 0) END)"
            : "COALESCE(MAX(CASE WHEN g.IgnoreRetailForGroupPrice = 0 THEN NULLIF(CASE WHEN NULLIF(mi9.FuturePriceLevel2, 0) IS NOT NULL THEN mi9.FuturePriceLevel2 WHEN NULLIF(mi9.FuturePriceMain, 0) IS NOT NULL THEN mi9.FuturePriceMain ELSE COALESCE(NULLIF(mi9.RetailLevel3, 0), NULLIF(mi9.RetailLevel2, 0), NULLIF(mi9.RetailLevel1, 0), 0) END, 0) END), MAX(CASE WHEN NULLIF(mi9.FuturePriceLevel2, 0) IS NOT NULL THEN mi9.FuturePriceLevel2 WHEN NULLIF(mi9.FuturePriceMain, 0) IS NOT NULL THEN mi9.FuturePriceMain ELSE COALESCE(NULLIF(mi9.RetailLevel3, 0), NULLIF(mi9.RetailLevel2, 0), NULLIF(mi9.RetailLevel1, 0), 0) END))";
        // Group grain groups by SybefenSku and SKU. The output SKU is SybefenSku when it is non-empty,
        // otherwise SKU.
        var groupSuffix = perStoreRows ? "GROUP BY mi9.SybefenSku, mi9.SKU, mi9.StoreNumber" : "GROUP BY mi9.SybefenSku, mi9.SKU";
        // The INSERT fills columns by position, not by alias. So MAX(UserS) AS [User1] lands in
        // UserS, MAX(UserE4) in UserM, and the LastChange value in LastUpdate; the two lists must
        // be reordered together. MAX of a 'Y'/'N' flag is 'Y' if any store says 'Y'. A null
        // createdate makes CreateDate the current time, and MIN(ISNULL(UPC,'')) gives '' if any
        // store lacks a UPC. Costs average only non-zero AVGCost, so 2.00, 0 and 4.00 average to
        // 3.00. Buyer "3 - Tools." becomes "03-Tools".
        return $@"
INSERT INTO [{tableName}]
    ([SKU], 
	[AltSku],
	[VendorOwned],
    [StoreNumber], 
    [StoreGroup],
    [Description], 
    [Dept], 
    [Class], 
    [CurrentPrice], 
    [PrimeVendor], 
    [Vendor],
    [AVendor], 
    [ProductGroup], 
    [MfgNumber], 
    [CreateDate], 
    [UserS], 
    [UserO], 
    [UserP], 
    [UserM], 
    [Location], 
    [sVelocity], 
    [Discontinued], 
    [Comp1], 
    [Comp2], 
    [Comp3], 
    [Comp4], 
    [Comp5], 
    [StoreCost], 
    [Cost],
    [ReplacementCost], 
    [LastUpdate],      --Store Price Change
    [LastPriceChange], --Vendor Price Change
    [OnHand], 
    [History1], 
    [History2], 
    [History3], 
    [History4], 
    [History5], 
    [History6], 
    [History7], 
    [History8], 
    [History9], 
    [History10], 
    [History11], 
    [History12], 
    [FuturePrice],
    [ItemWeight],
    [WeightUnit], --SalesUnits
    [AverageCost],
    [AverageCostInventoryValue],
    [User1],
    [User2],
    [User3],
	[User4],
    [User5],
    [UPC],
    [UserDatetime1]) --Mi9 $ Effective Date (last/next future-price effective date, past or future)
SELECT
    CASE WHEN NULLIF(mi9.SybefenSku,'') IS NULL THEN mi9.SKU ELSE mi9.SybefenSku END AS [SKU],
    mi9.SKU AS AltSku,
    'NON' AS VendorOwned, -- Corrected by post-INSERT UPDATE via SybefenCatalogRecords lookup
    {groupValue} AS [StoreNumber],
    MAX(g.GroupName) AS [StoreGroup], 
    MAX(Description) AS [Description],
    MAX(Department) AS [Dept],
    MAX(Class) AS [Class],
    {priceRule} AS [CurrentPrice],
    MAX(COALESCE(PrimeVendor,Vendor)) AS [PrimeVendor],
    MAX(Vendor) AS [Vendor],
    MAX(COALESCE(AVendor,VendorNumber)) AS [AVendor],
    MAX(ProductGroup) AS [ProductGroup],
    MAX(MfgNumber) AS [MfgNumber],
    MAX(ISNULL(mi9.createdate, GETDATE())) AS [CreateDate],
    MAX(UserS) AS [User1],
    MAX(UserO) AS [User2],
    MAX(UserP) AS [User3],
    MAX(UserE4) AS [User4],
    MAX(Planogram) AS [Location],
    MAX(velocitycode) AS [sVelocity],
    MAX(CAST(ISNULL(Discontinued,0) AS INT)) AS [Discontinued],
    MAX(ISNULL(mi9.RetailLevel1, 0)) AS [Comp1],
    MAX(ISNULL(mi9.RetailLevel2, 0)) AS [Comp2],
    MAX(ISNULL(mi9.RetailLevel3, 0)) AS [Comp3],
    MAX(ISNULL(mi9.RetailLevel4, 0)) AS [Comp4],
    MAX(ISNULL(mi9.RetailLevel5, 0)) AS [Comp5],  --MAPP Pricing
    /* Original formula (excluded zero-inventory stores from cost avg — caused NonCore items to have NULL cost):
    AVG(CASE WHEN OnHand > 0 THEN AVGCost ELSE NULL END) AS [StoreCost],
    AVG(CASE WHEN OnHand > 0 THEN AVGCost ELSE NULL END) AS [Cost],
    MAX(CASE WHEN OnHand > 0 THEN ReplacementCost ELSE NULL END) AS [ReplacementCost], */
    AVG(NULLIF(AVGCost, 0)) AS [StoreCost],  -- Intentionally same formula as Cost/AverageCost (used in different app contexts)
    AVG(NULLIF(AVGCost, 0)) AS [Cost],
	MAX(NULLIF(ReplacementCost, 0)) AS [ReplacementCost],
    MAX(CASE 
        WHEN ISNULL(mi9.RetailLevel2, 0) > 0 THEN
            CASE WHEN ISDATE(mi9.FuturePriceLevel2DATE) = 1 AND mi9.FuturePriceLevel2DATE > GETDATE() THEN mi9.FuturePriceLevel2DATE ELSE NULL END
        ELSE 
            CASE WHEN ISDATE(mi9.FuturePriceMainDATE) = 1 AND mi9.FuturePriceMainDATE > GETDATE() THEN mi9.FuturePriceMainDATE ELSE NULL END
    END) AS [LastChange],
    NULL AS [LastPriceChange],
    SUM(OnHand) AS [OnHand],
    SUM(History1) AS [History1],
    SUM(History2) AS [History2],
    SUM(History3) AS [History3],
    SUM(History4) AS [History4],
    SUM(History5) AS [History5],
    SUM(History6) AS [History6],
    SUM(History7) AS [History7],
    SUM(History8) AS [History8],
    SUM(History9) AS [History9],
    SUM(History10) AS [History10],
    SUM(History11) AS [History11],
    SUM(History12) AS [History12],
    MAX(FuturePrice) AS [FuturePrice],
    MAX(ItemWeight) AS [ItemWeight],
    MAX(SalesUnits) AS [WeightUnit],
    AVG(NULLIF(AVGCost, 0)) AS [AverageCost],
    SUM(AVGCost * OnHand) AS [AverageCostInventoryValue],
    MAX(CASE
        WHEN Buyer IS NULL OR CHARINDEX('-', REPLACE(Buyer, ' ', '')) = 0 THEN Buyer
        WHEN TRY_CAST(LEFT(REPLACE(Buyer, ' ', ''), CHARINDEX('-', REPLACE(Buyer, ' ', '')) - 1) AS INT) IS NULL THEN Buyer
        ELSE
            RIGHT('00' + CAST(TRY_CAST(LEFT(REPLACE(Buyer, ' ', ''), CHARINDEX('-', REPLACE(Buyer, ' ', '')) - 1) AS INT) AS VARCHAR(10)), 2) +
            '-' +
            LTRIM(RTRIM(REPLACE(REPLACE(SUBSTRING(REPLACE(Buyer, ' - ', '-'), CHARINDEX('-', REPLACE(Buyer, ' - ', '-')) + 1, LEN(REPLACE(Buyer, ' - ', '-'))), '.', ''), ',', '')))
    END) AS [User1],
    MAX(UserE2) AS [User2],
    MAX(mi9.StoreProductStatus) AS [User3],
    -- 'Y' when a price change is scheduled OR took effect within the recency window. The old test
    -- was strictly '> GETDATE()', so an item whose change went effective went back to 'N' on the
    -- next import and the customer's ""recent price change"" REMOVECHANGE rule missed it (MM-1392).
    MAX(CASE
        WHEN ISNULL(mi9.RetailLevel2, 0) > 0 THEN
            CASE WHEN ISDATE(mi9.FuturePriceLevel2DATE) = 1 AND mi9.FuturePriceLevel2DATE >= DATEADD(DAY, -{RecentPriceChangeWindowDays}, GETDATE()) THEN 'Y' ELSE 'N' END
        ELSE
            CASE WHEN ISDATE(mi9.FuturePriceMainDATE) = 1 AND mi9.FuturePriceMainDATE >= DATEADD(DAY, -{RecentPriceChangeWindowDays}, GETDATE()) THEN 'Y' ELSE 'N' END
    END) AS [User4],
    MAX(CASE WHEN ISNULL(mi9.BlockedAutoChanges,0) = 0 THEN 'N' ELSE 'Y' END) AS [User5],
    MIN(ISNULL(mi9.UPC,'')) AS [UPC],
    -- The raw effective date behind User4, without the recency filter — auditable in grids as
    -- ""Mi9 $ Effective Date"" and usable in absolute-date rules.
    MAX(CASE
        WHEN ISNULL(mi9.RetailLevel2, 0) > 0 THEN
            CASE WHEN ISDATE(mi9.FuturePriceLevel2DATE) = 1 THEN mi9.FuturePriceLevel2DATE ELSE NULL END
        ELSE
            CASE WHEN ISDATE(mi9.FuturePriceMainDATE) = 1 THEN mi9.FuturePriceMainDATE ELSE NULL END
    END) AS [UserDatetime1]
FROM [Mi9PointOfSaleData] mi9
INNER JOIN (SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,
        m.IgnoreRetailForGroupPrice
 FROM StoreManagerInfo m
 INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
 WHERE m.Excluded = 0 AND m.DeleteDate IS NULL
   AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0
   AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0) g ON g.BranchCode = mi9.StoreNumber
WHERE g.GroupName = @GroupName
{groupSuffix};
";
    }

    // Sets each main-table row's Impact from the per-store History sums of the Mi9 point-of-sale data:
    // (FuturePrice - store's current price) * last 12 months' units, summed per SKU (and per store in
    // single-table mode). groupRowsFilter optionally restricts the main-table rows aggregated.
    public static string GetCalculateImpactSql(string mainTableName, string whereSql, bool singleTable = false, string groupRowsFilter = null)
    {
        // In per-group mode, the staging rows are limited to the branch codes of @GroupName, so
        // the caller must supply that parameter. In single-table mode no filter is added, and rows
        // are matched to main-table rows by store number instead.
        var smi9Filter = singleTable
            ? string.Empty
            : @"WHERE  StoreNumber IN (SELECT g.BranchCode
                                         FROM   (SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,
        m.IgnoreRetailForGroupPrice
 FROM StoreManagerInfo m
 INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
 WHERE m.Excluded = 0 AND m.DeleteDate IS NULL
   AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0
   AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0) g
                                         WHERE  g.GroupName = @GroupName)";
        // Each main row, alias g, joins the staging rows whose SKU equals its AltSku. A store adds
        // (FuturePrice − store price) × 12-month units, or 0 when any of the three is zero. The
        // store price is the first non-zero of RetailLevel3 and RetailLevel2, else RetailLevel1.
        // Example: FuturePrice 10.99, store price 9.99 and 30 units give 30.00. The sums are per
        // SKU, plus StoreNumber in single-table mode. groupRowsFilter limits the inner g rows and
        // whereSql limits the updated rows. Main rows with no match keep their old Impact.
        return $@"
UPDATE mm
SET    Impact = i.TotalImpact
FROM   [{mainTableName}] AS mm
       INNER JOIN
       (SELECT   g.SKU{(singleTable ? ", g.StoreNumber" : string.Empty)},
                 SUM(
               CASE
                   WHEN g.FuturePrice = 0 OR ISNULL(store.CurrentPrice, 0) = 0 OR ISNULL(store.Last12, 0) = 0
                   THEN 0
                   ELSE (g.FuturePrice - store.CurrentPrice) * store.Last12
               END
           ) AS TotalImpact
        FROM     [{mainTableName}] AS g
                 INNER JOIN
                 (SELECT mi9.StoreNumber,
                         mi9.SKU AS SKU,
                         COALESCE (NULLIF (mi9.RetailLevel3, 0), NULLIF (mi9.RetailLevel2, 0), mi9.RetailLevel1, 0) AS CurrentPrice,
                         ISNULL(mi9.History1,0)+ISNULL(mi9.History2,0)+ISNULL(mi9.History3,0)+ISNULL(mi9.History4,0)+
                         ISNULL(mi9.History5,0)+ISNULL(mi9.History6,0)+ISNULL(mi9.History7,0)+ISNULL(mi9.History8,0)+
                         ISNULL(mi9.History9,0)+ISNULL(mi9.History10,0)+ISNULL(mi9.History11,0)+ISNULL(mi9.History12,0) AS Last12
                  FROM   Mi9PointOfSaleData AS mi9
                  {smi9Filter}) AS store
                 ON store.SKU = g.AltSku{(singleTable ? " AND store.StoreNumber = g.StoreNumber" : string.Empty)}
        {(string.IsNullOrWhiteSpace(groupRowsFilter) ? string.Empty : "WHERE " + groupRowsFilter)}
        GROUP BY g.SKU{(singleTable ? ", g.StoreNumber" : string.Empty)}) AS i
       ON i.SKU = mm.SKU{(singleTable ? " AND i.StoreNumber = mm.StoreNumber" : string.Empty)} {(string.IsNullOrEmpty(whereSql) ? string.Empty : "\nWHERE " + whereSql)};";
    }

    /// <summary>
    /// MM-1156: per-store change summary metrics from the Mi9 history columns, for the items
    /// whose FuturePrice differs from the CurrentPrice, grouped by store group and store.
    /// </summary>
    public static string GetStoreSummarySql(string mainTableName, string whereSql, bool singleTable = false)
    {
        const string resultCurrentPrice = "mm.CurrentPrice";
        // Prefixes bare column names in whereSql with mm, because the staging table has columns of
        // the same names and an unprefixed name would be ambiguous. The check and the replacement
        // are plain, case-sensitive string operations done per name. "FuturePrice > CurrentPrice"
        // becomes "mm.FuturePrice > mm.CurrentPrice". If the text already contains mm.FuturePrice
        // anywhere, no FuturePrice in it is rewritten. Longer names that contain one of these
        // names, such as FuturePriceMain, are prefixed too.
        if (!string.IsNullOrWhiteSpace(whereSql))
        {
            if (!whereSql.Contains("mm.FuturePrice") && !whereSql.Contains("[mm].[FuturePrice]")) whereSql = whereSql.Replace("FuturePrice", "mm.FuturePrice");
            if (!whereSql.Contains("mm.MemberRetail") && !whereSql.Contains("[mm].[MemberRetail]")) whereSql = whereSql.Replace("MemberRetail", "mm.MemberRetail");
            if (!whereSql.Contains("mm.CurrentPrice") && !whereSql.Contains("[mm].[CurrentPrice]")) whereSql = whereSql.Replace("CurrentPrice", "mm.CurrentPrice");
            // Gives Comp1 to Comp5 the same treatment; CompA is not among them.
            for (int i = 1; i <= 5; i++)
            {
                var commonName = $"Comp{i}";
                if (!whereSql.Contains("mm." + commonName) && !whereSql.Contains("[mm]." + "[" + commonName + "]")) whereSql = whereSql.Replace(commonName, "mm." + commonName);
            }
        }

        // MeltaNex builds the metrics from the main table's current and future price, the staging
        // History columns as monthly units with nulls read as 0, and the staging OnHand. They are
        // computed for each joined staging row and aggregated by the grouping below.
        var changeSummaryMetrics = MeltaNex.ChangeSummaryMetricsSQL(resultCurrentPrice, "mm.FuturePrice", MeltaNex.MonthlyUnitColumns("ISNULL(mi9.History{0}, 0)", 1), "mi9.OnHand");
        // Joins main rows to staging rows by AltSKU, adding the store in single-table mode, and to
        // the active stores. It keeps only items with a positive FuturePrice that differs from
        // CurrentPrice; per-group mode needs @GroupName. Rows are ordered by group, then by the
        // numeric prefix of branch codes that start with a digit, then by first letter and the
        // number after it, then by the text itself. Example: 2, 10, A3, A12 and B come out in that
        // order.
        return $@"
SELECT g.GroupName,
       g.BranchCode AS StoreNumber,
{changeSummaryMetrics}
FROM [{mainTableName}] mm
INNER JOIN Mi9PointOfSaleData AS mi9
    ON mi9.SKU = mm.AltSKU
    {(singleTable ? "AND mi9.StoreNumber = mm.StoreNumber" : string.Empty)}
INNER JOIN {"(SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,\r\n        m.IgnoreRetailForGroupPrice\r\n FROM StoreManagerInfo m\r\n INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID\r\n WHERE m.Excluded = 0 AND m.DeleteDate IS NULL\r\n   AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0\r\n   AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0)"} AS g
    ON g.BranchCode = mi9.StoreNumber
    {(singleTable ? string.Empty : "AND g.GroupName = @GroupName")}
WHERE mm.FuturePrice > 0
  AND mm.FuturePrice <> mm.CurrentPrice
  {(singleTable ? string.Empty : "AND mm.StoreGroup = @GroupName")}
  {(string.IsNullOrWhiteSpace(whereSql) ? string.Empty : "AND (" + whereSql + ")")}
GROUP BY g.GroupName, g.BranchCode
ORDER BY g.GroupName,
         CASE WHEN g.BranchCode LIKE '[0-9]%' 
              THEN CAST(SUBSTRING(g.BranchCode, 1, PATINDEX('%[^0-9]%', g.BranchCode + 'A') - 1) AS INT) 
              ELSE 2147483647 END,
         CASE WHEN g.BranchCode LIKE '[A-Z]%' 
              THEN LEFT(g.BranchCode, 1) 
              ELSE 'Z' END,
         CASE WHEN g.BranchCode LIKE '[A-Z][0-9]%' 
              THEN CAST(SUBSTRING(g.BranchCode, 2, PATINDEX('%[^0-9]%', SUBSTRING(g.BranchCode, 2, LEN(g.BranchCode)) + 'A') - 1) AS INT) 
              ELSE 0 END,
         g.BranchCode;";
    }
}
