/*
 * Imports an Excel spreadsheet into a SQL table. It can use a saved .xlmap import map that matches
 * the spreadsheet's layout, or a map built from the spreadsheet itself. GetExcelMapMatchModelAsync
 * loads every map through GetMapStatisticsForPath and GetMapStatisticsForFile, compares each one
 * with the spreadsheet's statistics, and initializes the map view model for the first match. The
 * import methods then read the spreadsheet, drop and recreate the target table, and bulk insert
 * the rows in pages; when a map is used they also run its before- and after-import SQL scripts.
 * Errors are caught, logged and returned on result objects rather than thrown, and progress goes
 * to optional splash-screen callbacks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ExcelImporter.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.ClassLibraries.ExcelImporter.Helpers;
using AlveTro.ClassLibraries.ExcelImporter.ViewModels;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services.ConfigurationServices;
using Z.BulkOperations;

namespace AlveTro.Services;

public class ExcelMapService : IDisposable
{
    #region Fields

    private readonly ILogger<ExcelMapService> logger;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly DatabaseService databaseService;
    private readonly IConnectionStringProvider connectionStringProvider;
    /// <summary>
    /// The splash-screen callbacks may be null, because every call site uses ?.Invoke. The progress
    /// callback receives the current step and the total.
    /// </summary>
    private readonly Action showSplashScreen;
    private readonly Action<string> setSplashScreenState;
    private readonly Action<double, double> setSplashScreenProgress;

    #endregion

    #region ctor

    public ExcelMapService(ILogger<ExcelMapService> logger, ApplicationSettingsService applicationSettingsService, DatabaseService databaseService, IConnectionStringProvider connectionStringProvider, Action showSplashScreen, Action<string> setSplashScreenState, Action<double, double> setSplashScreenProgress)
    {
        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
        this.databaseService = databaseService;
        this.connectionStringProvider = connectionStringProvider;
        this.showSplashScreen = showSplashScreen;
        this.setSplashScreenState = setSplashScreenState;
        this.setSplashScreenProgress = setSplashScreenProgress;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Only suppresses finalization. Connections are created and disposed inside each bulk import,
    /// so no instance state needs releasing.
    /// </summary>
    public void Dispose() => GC.SuppressFinalize(this);

    /// <summary>
    /// The returned model always carries the Excel file name. MatchingMapFileName is set only on a
    /// match. Exception records one of three cases: a missing file, a caught error, or no matching
    /// map. Maps are tried in folder enumeration order, and the first whose statistics Equal the
    /// spreadsheet's wins.
    /// </summary>
    public async Task<MapMatchModel> GetExcelMapMatchModelAsync(string fileName)
    {
        this.showSplashScreen?.Invoke();
        this.setSplashScreenState?.Invoke("Loading Excel Map Files");

        MapMatchModel excelMapMatchModel = new MapMatchModel(fileName);

        try
        {
            if (!File.Exists(fileName))
            {
                // A missing file returns at once, before the map folder is read, so MapFileCount
                // is not set by this call.
                excelMapMatchModel.Exception = new Exception("File Not Found: " + fileName, new Exception("From GetExcelMapMatchModelAsync"));
                this.logger.LogWarning(excelMapMatchModel.Exception, excelMapMatchModel.Exception.Message);
                return excelMapMatchModel;
            }

            // The custom map path setting wins, and the AlveTro CustomExcelImportMaps
            // subfolder is the fallback.
            string path = this.applicationSettingsService.GetValue(ApplicationSettingKey.CustomExcelImportMapPath, this.applicationSettingsService.GetFenteBexubPath("CustomExcelImportMaps"));

            List<SpreadsheetStatistics> mapFiles = this.GetMapStatisticsForPath(path, SearchOption.AllDirectories);

            excelMapMatchModel.MapFileCount = mapFiles.Count;

            // With no map files the method returns before the no-match check below, so no
            // Exception is set and MapFileCount is 0.
            if (mapFiles.Count == 0)
            {
                return excelMapMatchModel;
            }

            this.logger.LogInformation($"{mapFiles.Count} Map Files Found");

            foreach (SpreadsheetStatistics map in mapFiles)
            {
                // Progress is 1-based. With three maps that are not Equal to each other, the
                // callback receives (1,3), (2,3) and (3,3).
                this.setSplashScreenProgress?.Invoke(mapFiles.IndexOf(map) + 1, mapFiles.Count);
                this.setSplashScreenState?.Invoke($"Testing Map {Path.GetFileName(map.FileName)}");

                this.logger.LogInformation($"Checking Map {map.FileName}");
                // The spreadsheet's statistics are rebuilt on every pass of the loop. A null
                // result counts as no match through the ?? false.
                SpreadsheetStatistics mapTest = await SpreadsheetStatistics.CreateFromExcelFileAsync(fileName);

                if (mapTest?.Equals(map) ?? false)
                {
                    this.logger.LogInformation($"\tMatched");
                    excelMapMatchModel.MatchingMapFileName = map.FileName;

                    // Returning here skips the no-match check at the end, so a matched model
                    // carries no Exception.
                    DI.Get<ExcelImportMapMainViewModel>()?.Initialize(map.FileName);
                    return excelMapMatchModel;
                }

                this.logger.LogInformation("\tNot Matched");
            }
        }
        catch (Exception e)
        {
            // If no map name was set before the error, the check below replaces this stored
            // exception with the no-match exception.
            excelMapMatchModel.Exception = e;

            this.logger.LogWarning(excelMapMatchModel.Exception, excelMapMatchModel.Exception.Message);
        }

        if (string.IsNullOrEmpty(excelMapMatchModel.MatchingMapFileName))
        {
            excelMapMatchModel.Exception = new Exception("No Map File Matches this File", new Exception("From GetExcelMapMatchModelAsync"));
            this.logger.LogWarning(excelMapMatchModel.Exception, excelMapMatchModel.Exception.Message);
        }

        return excelMapMatchModel;
    }

    /// <summary>
    /// Returns null after logging when the map file cannot be read, so callers must handle null.
    /// </summary>
    public SpreadsheetStatistics GetMapStatisticsForFile(string mapFileName)
    {
        try
        {
            return SpreadsheetStatistics.CreateFromMapFile(mapFileName);
        }
        catch (Exception e)
        {
            this.logger.LogError(e, e.Message);
        }

        return null;
    }

    /// <summary>
    /// Returns an empty list when the directory is missing or enumeration throws. Map files that
    /// fail to load, or that yield null, are skipped, so the list can be shorter than the number of
    /// .xlmap files found.
    /// </summary>
    public List<SpreadsheetStatistics> GetMapStatisticsForPath(string path, SearchOption searchOption)
    {
        this.showSplashScreen?.Invoke();
        this.setSplashScreenState?.Invoke("Loading Map Files");

        List<SpreadsheetStatistics> results = new List<SpreadsheetStatistics>();

        try
        {
            if (Directory.Exists(path))
            {
                List<string> files = Directory.GetFiles(path, "*.xlmap", searchOption).ToList();

                foreach (string file in files)
                {
                    this.setSplashScreenState?.Invoke($"Loading Map File: {Path.GetFileName(file)}");
                    this.setSplashScreenProgress?.Invoke(files.IndexOf(file) + 1, files.Count);

                    try
                    {
                        SpreadsheetStatistics spreadsheetStatistics = this.GetMapStatisticsForFile(file);
                        if (spreadsheetStatistics is not null)
                        {
                            results.Add(spreadsheetStatistics);
                        }
                    }
                    catch (Exception e)
                    {
                        this.logger.LogError(e, e.Message);
                    }
                }
            }
        }
        catch (Exception e)
        {
            this.logger.LogError(e, e.Message);
        }

        return results;
    }

    /// <summary>
    /// Requires the match model to carry a map view model with an ActiveMapFile; otherwise it
    /// returns an InvalidOperationException without reading the spreadsheet. The steps run in
    /// order: before-import scripts, drop and create table, bulk insert, after-import scripts.
    /// ProcessCreateTableScript and ProcessMapScripts catch their own errors, so a failed create
    /// still lets the insert and the after-import scripts run.
    /// </summary>
    public async Task<ImportExcelFileUsingMapResult> ImportExcelFileUsingMapAsync(MapMatchModel excelMapMatchModel)
    {
        ImportExcelFileUsingMapResult importExcelFileResult = new ImportExcelFileUsingMapResult(excelMapMatchModel.ExcelFileName);

    try
    {
        importExcelFileResult.HasMapFiles = excelMapMatchModel.HasMapFiles;
        this.setSplashScreenState?.Invoke("Opening Excel File");

            ExcelImportMapMainViewModel mapToUse = excelMapMatchModel.ExcelImportMapViewModel;

            if (mapToUse?.ActiveMapFile == null)
        {
                importExcelFileResult.Exception = new InvalidOperationException($"The import map for '{Path.GetFileName(excelMapMatchModel.ExcelFileName)}' matched but could not be loaded, so the spreadsheet was not imported. Please contact AlveTro support.");
                this.logger.LogError(importExcelFileResult.Exception, "Excel import: matched map {MatchingMapFileName} was not loaded onto the match model; nothing was imported", excelMapMatchModel.MatchingMapFileName);
            return importExcelFileResult;
        }

        importExcelFileResult.MapFileName = mapToUse.ActiveMapFile.FullName;

        this.showSplashScreen?.Invoke();
        this.setSplashScreenState?.Invoke("Reading Excel File: " + Path.GetFileName(excelMapMatchModel.ExcelFileName));
        SpreadsheetStatistics excelFileStatistics = await SpreadsheetStatistics.CreateFromExcelFileAsync(excelMapMatchModel.ExcelFileName);

        importExcelFileResult.SpreadsheetStatistics = excelFileStatistics;

        // Comparing with true sends a null statistics object to the failure branch as well.
        if (excelFileStatistics?.FileLoadSuccess == true)
        {
            this.setSplashScreenState?.Invoke("Excel File Load Completed");
            // Keeps the completed state on the splash screen for half a second before the scripts
            // start.
            await Task.Delay(500);

            importExcelFileResult.BeforeImportScriptProcessingResults = await this.ProcessMapScripts(mapToUse, ScriptRunTime.BeforeImport);

            // Drop and recreate the SQL table before the import.
            importExcelFileResult.CreateTableResult = await this.ProcessCreateTableScript(mapToUse);

            // Rows go to the map's SqlTableName, which is the table recreated just above.
            importExcelFileResult.DataTableImportResult = await this.ImportDataTableAsync(excelFileStatistics.DataTable, mapToUse.SqlTableName);

            importExcelFileResult.AfterImportScriptProcessingResults = await this.ProcessMapScripts(mapToUse, ScriptRunTime.AfterImport);
        }
        else
        {
            importExcelFileResult.Exception = new Exception("Load Excel File " + excelMapMatchModel.ExcelFileName + " Failed", new Exception("ImportExcelFileUsingMap"));

            this.logger.LogWarning(importExcelFileResult.Exception, importExcelFileResult.Exception.Message);
        }
        }
        catch (Exception e)
        {
            importExcelFileResult.Exception = e;

            this.logger.LogError(e, e.Message);
        }

        return importExcelFileResult;
    }

    /// <summary>
    /// Imports without a saved map: a map view model from DI is filled from the spreadsheet's
    /// statistics and supplies the table name and the create SQL. No custom scripts run on this
    /// path, and HasMapFiles and MapFileName are left unset.
    /// </summary>
    public async Task<ImportExcelFileUsingMapResult> ImportExcelFileWithoutMapAsync(MapMatchModel excelMapMatchModel)
    {
        ImportExcelFileUsingMapResult importExcelFileResult = new ImportExcelFileUsingMapResult(excelMapMatchModel.ExcelFileName);

        try
        {
            this.showSplashScreen?.Invoke();
            this.setSplashScreenState?.Invoke("Reading Excel File: " + Path.GetFileName(excelMapMatchModel.ExcelFileName));
            SpreadsheetStatistics excelFileStatistics = await SpreadsheetStatistics.CreateFromExcelFileAsync(excelMapMatchModel.ExcelFileName);

            importExcelFileResult.SpreadsheetStatistics = excelFileStatistics;

            if (excelFileStatistics?.FileLoadSuccess == true)
            {
                this.setSplashScreenState?.Invoke("Excel File Load Completed");
                await Task.Delay(500);

                ExcelImportMapMainViewModel mapToUse = DI.Get<ExcelImportMapMainViewModel>();
                // Initialized without a map file and then loaded from the statistics, so the table
                // layout follows the spreadsheet's columns.
                mapToUse.Initialize("");
                mapToUse.LoadFromStatistics(excelFileStatistics);

                importExcelFileResult.CreateTableResult = await this.ProcessCreateTableScript(mapToUse);

                importExcelFileResult.DataTableImportResult = await this.ImportDataTableAsync(excelFileStatistics.DataTable, mapToUse.SqlTableName);
            }
            else
            {
                importExcelFileResult.Exception = new Exception("Load Excel File " + excelMapMatchModel.ExcelFileName + " Failed", new Exception("ImportExcelFileUsingMap"));

                this.logger.LogWarning(importExcelFileResult.Exception, importExcelFileResult.Exception.Message);
            }
        }
        catch (Exception e)
        {
            importExcelFileResult.Exception = e;

            this.logger.LogError(e, e.Message);
        }

        return importExcelFileResult;
    }

    /// <summary>
    /// Chooses how many rows each bulk insert call takes, by row-count band. Up to 10,000 rows, one
    /// page holds everything (8,000 rows give 8,001). 40,000 rows give 20,001, so two pages. 80,000
    /// give 20,001, four pages. 150,000 give 15,001, ten pages. 250,000 give 16,667, fifteen pages.
    /// Above 300,000 the size is fixed at 30,000. Zero rows give 1.
    /// </summary>
    private int GetPagSize(int recordCount)
    {
        if (recordCount <= 10000) return (int)(recordCount / 1M) + 1;
        if (recordCount <= 50000) return (int)(recordCount / 2M) + 1;
        if (recordCount <= 100000) return (int)(recordCount / 4M) + 1;
        if (recordCount <= 200000) return (int)(recordCount / 10M) + 1;
        if (recordCount <= 300000) return (int)(recordCount / 15M) + 1;
        return 30000;
    }

    /// <summary>
    /// Opens its own connection for each call and inserts the rows page by page, reporting progress
    /// after each page. Success is true only when the inserted count equals the table's row count,
    /// so an empty table succeeds with nothing sent. Finished is stamped on every path, including
    /// failures.
    /// </summary>
    private async Task<DataTableImportResult> ImportDataTableAsync(DataTable dataTable, string targetTableName)
    {
        DataTableImportResult dataTableResult = new DataTableImportResult(dataTable.Rows.Count);

        try
        {
            this.showSplashScreen?.Invoke();
            this.setSplashScreenState?.Invoke("Beginning Bulk Upload");

            using (SqlConnection sqlConnection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            using (BulkOperation bulk = new BulkOperation(sqlConnection))
            {
                await sqlConnection.OpenAsync();

                if (sqlConnection.State == ConnectionState.Open)
                {
                    try
                    {
                        bulk.BatchTimeout = 60000;
                        bulk.DestinationTableName = targetTableName;

                        // A BatchSize of 50,000 is larger than any page GetPagSize returns (at
                        // most 30,000), so each page fits in a single batch.
                        bulk.BatchSize = 50000;
                        bulk.BatchDelayInterval = 100;
                        bulk.AllowDuplicateKeys = false;

                        int page = 0;
                        int pageSize = this.GetPagSize(dataTable.Rows.Count);
                        int uploadedCount = 0;

                        // Skip and Take are lazy, so each Any and Count call enumerates the
                        // table's rows again from the start.
                        IEnumerable<DataRow> dataBlock = dataTable.Rows.Cast<DataRow>().Skip(page * pageSize).Take(pageSize);

                        while (dataBlock != null && dataBlock.Any())
                        {
                            await bulk.BulkInsertAsync(dataBlock);

                            uploadedCount += dataBlock.Count();

                            this.setSplashScreenProgress?.Invoke(uploadedCount, dataTable.Rows.Count);

                            this.setSplashScreenState?.Invoke($"Bulk Uploaded block {page + 1} of {dataBlock.Count()} to {targetTableName}");

                            // A full page means more rows may follow, and a short page is the last
                            // one. When the row count is an exact multiple of the page size (for
                            // example 330,000 rows in pages of 30,000), the next page is empty.
                            // The loop then ends through Any, without the completion message.
                            if (dataBlock.Count() == pageSize)
                            {
                                page += 1;

                                dataBlock = dataTable.Rows.Cast<DataRow>().Skip(page * pageSize).Take(pageSize);

                                await Task.Delay(500);
                            }
                            else
                            {
                                dataBlock = null;

                                this.setSplashScreenState?.Invoke($"\tBulk Upload Completed for a Total of {uploadedCount} Rows to {targetTableName}");

                                await Task.Delay(2000);
                            }
                        }

                        this.logger.LogInformation($"Query Completed: {DateTime.Now:T}");
                        this.logger.LogInformation($"Records Read: {dataTable.Rows.Count}");

                        // A partial upload leaves Success false but still reports the rows that
                        // were inserted.
                        dataTableResult.Success = uploadedCount == dataTable.Rows.Count;
                        dataTableResult.RecordsImported = uploadedCount;
                    }
                    catch (Exception e)
                    {
                        dataTableResult.Exception = e;
                        dataTableResult.Success = false;
                        this.logger.LogError(e, e.Message);

                        this.setSplashScreenState?.Invoke("SQL Processing Error");
                        await Task.Delay(2500);
                    }
                }
                else
                {
                    dataTableResult.Success = false;
                    dataTableResult.Exception = new Exception("SQL Connection Failed");
                    this.setSplashScreenState?.Invoke("SQL Connection Failed");
                    await Task.Delay(2500);

                    dataTableResult.RecordsImported = 0;
                }
            }
        }
        catch (Exception e)
        {
            dataTableResult.Exception = e;
            dataTableResult.Success = false;
            this.logger.LogError(e, e.Message);
        }

        dataTableResult.Finished = DateTime.Now;

        return dataTableResult;
    }

    /// <summary>
    /// Runs DropTableIfExistsSql and then CreateTableSql. Success is set only when both complete,
    /// and Result holds the create statement's return value. An error in either is stored and
    /// logged, not thrown.
    /// </summary>
    private async Task<ScriptProcessingResult> ProcessCreateTableScript(ExcelImportMapMainViewModel mapToUse)
    {
        this.showSplashScreen?.Invoke();
        this.setSplashScreenState?.Invoke($"Executing Create Table Script");

        ScriptProcessingResult scriptProcessingResult = new ScriptProcessingResult("CreateTable", string.Empty);

        try
        {
            await this.databaseService.ExecuteAsync(mapToUse.DropTableIfExistsSql, commandTimeout: 300);

            scriptProcessingResult.Result = await this.databaseService.ExecuteAsync(mapToUse.CreateTableSql, commandTimeout: 300);

            scriptProcessingResult.Success = true;
        }
        catch (Exception e)
        {
            scriptProcessingResult.Exception = e;
            this.logger.LogError(e, e.Message);
        }

        return scriptProcessingResult;
    }

    /// <summary>
    /// Runs, in list order, only the map's custom scripts whose ScriptRunTime matches, adding one
    /// result per script. An empty script gets an exception without being executed. A failing
    /// script records its exception without logging it, and the loop moves on. With no matching
    /// scripts the list stays empty.
    /// </summary>
    private async Task<ScriptProcessingResults> ProcessMapScripts(ExcelImportMapMainViewModel mapToUse, ScriptRunTime scriptRunTime)
    {
        this.showSplashScreen?.Invoke();
        this.setSplashScreenState?.Invoke($"Executing {scriptRunTime} Scripts");
        ScriptProcessingResults scriptProcessingResults = new ScriptProcessingResults();

        if (mapToUse.CustomScripts != null && mapToUse.CustomScripts.Where(x => x.ScriptRunTime == scriptRunTime).ToList().Count > 0)
        {
            List<CustomScriptViewModel> scriptsToRun = mapToUse.CustomScripts.Where(x => x.ScriptRunTime == scriptRunTime).ToList();

            // One script gives "There is 1 BeforeImport SQL Script."; two give "There are 2
            // BeforeImport SQL Scripts."
            this.setSplashScreenState?.Invoke($"\tThere {(scriptsToRun.Count == 1 ? "is" : "are")} {scriptsToRun.Count} {scriptRunTime} SQL {(scriptsToRun.Count == 1 ? "Script" : "Scripts")}.");

            try
            {
                foreach (CustomScriptViewModel script in scriptsToRun)
                {
                    ScriptProcessingResult scriptProcessingResult = new ScriptProcessingResult(script.Title, scriptRunTime.ToString());

                    this.setSplashScreenProgress?.Invoke(scriptsToRun.IndexOf(script) + 1, scriptsToRun.Count);
                    this.setSplashScreenState?.Invoke($"\tExecuting Script: " + script.Title);

                    try
                    {
                        if (string.IsNullOrEmpty(script.Script))
                        {
                            scriptProcessingResult.Exception = new Exception("Script is Null or Empty");
                        }
                        else
                        {
                            scriptProcessingResult.Result = await this.databaseService.ExecuteAsync(script.Script, commandTimeout: 300);

                            scriptProcessingResult.Success = true;
                        }
                    }
                    catch (Exception e)
                    {
                        scriptProcessingResult.Exception = e;
                    }

                    scriptProcessingResults.ScriptProcessingResultList.Add(scriptProcessingResult);
                }
            }
            catch (Exception e)
            {
                this.logger.LogError(e, e.Message);
            }
        }
        else
        {
            this.logger.LogInformation($"\tThere are NO {scriptRunTime} Scripts.");
        }

        return scriptProcessingResults;
    }

    #endregion
}
