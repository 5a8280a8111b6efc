/*
 * Loads the import layout type for the configured point of sale system and uses it to reread and
 * rewrite data files through FileHelpers. When no loaded assembly supplies the type, it compiles a
 * .map file with Roslyn. The constructor checks that exactly one layout file exists, and
 * GetAssemblyType resolves the type once and keeps it. Compiled assemblies are cached by file path
 * and write time. While a bulk copy runs, a timer handler turns elapsed time against an expected
 * run time into splash screen progress events. Helpers also gate main table builds on an RSC
 * check, find store specific bulk copy files and write debug SQL and format files.
 */
using AlveTro.Common;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Import;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.DataMappings.Compiled;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Models;
using AlveTro.Helper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Z.BulkOperations;
using Z.Dapper.Plus;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using Dapper.FastCrud;

namespace AlveTro.DataImport.Services;

public partial class RSImportFileHelperService : IRSImportFileHelperService
{
    private readonly IImportSettingsProvider settingsProvider;

    /// <summary>
    /// Expected length of the running bulk copy; while it is zero the timer handler reports no
    /// progress.
    /// </summary>
    private TimeSpan bcpExpectedRunTime;
    /// <summary>
    /// Time of day the bulk copy started, kept as a TimeSpan so the timer can subtract it from
    /// DateTime.Now.TimeOfDay.
    /// </summary>
    private TimeSpan bcpStartTime;
    private string? dataFileName;

    private readonly string fileHelperName;
    private readonly ISqlScriptService sqlScriptService;
    private DateTime importDateToUse;
    private readonly IZonePricingService zonePricingService;
    private readonly IStoreConfigurationIssueCollector storeConfigurationIssues;
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly ILogger<RSImportFileHelperService> logger;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly IImportDatabaseService databaseService;
    private readonly IExcelHeaderReader excelHeaderReader;
    private readonly IExcelBcpImporter excelBcpImporter;
    private readonly IImportSqlService importSqlService;
    private readonly ISyrelinImportService syrelinImportService;


    public FileHelpersSmartFormat fileHelpersSmartFormat;
    private bool _bisTrackBcpPreloaded;
    private bool _postPreloadBuildComplete;
    private bool _bisTrackDraveza6828BcpPreloaded;
    private bool _postPreloadDraveza6828BuildComplete;
    private Type? assemblyType;
    /// <summary>
    /// Set on the first GetAssemblyType call, so a lookup or compile that found nothing is not
    /// retried on later calls.
    /// </summary>
    private bool assemblyTypeProbed;

    public bool BuiltMainTablesDuringIngest { get; private set; }

    public event EventHandler<SetSplashScreenProgressEventArgs> OnSetSplashScreenProgress;
    public event EventHandler<string> OnSetTimeMessage;
    public event EventHandler<string> OnSetSplashScreenState;
    public event EventHandler<bool> OnShowSplashScreen;
    private StringBuilder processingLog = new StringBuilder();
    /// <summary>
    /// Keys are data file names compared case-insensitively, so "A.TXT" and "a.txt" share one entry
    /// holding the store number and file log id.
    /// </summary>
    private readonly Dictionary<string, (string storeNumber, int fileLogId)> _fileToStoreMap = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string storeNumber, int fileLogId)> _draveza6828FileToStoreMap = new(StringComparer.OrdinalIgnoreCase);
    public const string BisTrackPosDataTable = "BisTrackPointOfSaleDataImport";
    public const string BisTrackDraveza6828PosDataTable = "BisTrackDraveza6828PointOfSaleDataImport";
    private const int BisTrackFlushSize = 50_000;
    private const int BisTrackBulkBatchSize = 10_000;
    private const int BisTrackBulkTimeout = 3_600;

    /// <summary>
    /// Returns the gate result whether or not building is allowed, so the caller decides what to
    /// skip. A refusal is also logged and reported as an Error-severity store configuration issue,
    /// using the gate's own issue and detail text.
    /// </summary>
    private RscGateResult GateOnRsc(string storeNumber, GetSpecificRSCResponse rscResponse)
    {
        var gateResult = RscGate.Evaluate(rscResponse);
        if (!gateResult.CanBuild)
        {
            logger.LogWarning("Store {Store}: {Detail} Main table not built.", storeNumber, gateResult.Detail);
            storeConfigurationIssues.Report(storeNumber, StoreConfigSeverity.Error, gateResult.Issue, gateResult.Detail);
        }
        return gateResult;
    }

    /// <summary>
    /// Raised by the bulk copy timer. It reports elapsed time as a share of the expected run time
    /// through the progress and state events.
    /// </summary>
    private void BcpTimer_Elapsed(object? sender, ElapsedEventArgs e)
    {
        try
        {
            var endTime = DateTime.Now;
            var currentRunTime = endTime.TimeOfDay.Subtract(bcpStartTime);
            var currentseconds = currentRunTime.TotalSeconds;
            var expectedSeconds = bcpExpectedRunTime.TotalSeconds;
            // With no expected run time there is no base for a percentage, so the tick does
            // nothing.
            if (expectedSeconds > 0)
            {
                // On overrun the expected time is stretched to 1.25 times the elapsed time, so
                // progress holds at 80 rather than passing 100. For example, with 100 expected
                // seconds, 50 elapsed gives 50%, and 120 elapsed gives 120/150, which is 80%.
                if (currentseconds >= expectedSeconds)
                {
                    expectedSeconds = currentseconds * 1.25;
                }
                var percentcomplete = Math.Floor(currentseconds / expectedSeconds * 100);
                OnSetSplashScreenProgress?.Invoke(this, new SetSplashScreenProgressEventArgs(percentcomplete, 100));
                OnSetSplashScreenState?.Invoke(this, $"Import File {percentcomplete}% Complete");
            }
        }
        catch (TaskCanceledException)
        {
            // Cancellation is passed on; every other exception from the handler is swallowed
            // below.
            throw;
        }
        catch
        {
            // Ignore exceptions from the timer as it can cause issues with the UI thread and is not critical to the import process.
        }
    }

    public RSImportFileHelperService(
        ILogger<RSImportFileHelperService> logger,
        IGlobalFileConfigService globalFileConfigService,
        IImportDatabaseService databaseService,
        IConnectionStringProvider connectionStringProvider,
        IZonePricingService zonePricingService,
        IStoreConfigurationIssueCollector storeConfigurationIssues,
        ISqlScriptService sqlScriptService,
        IImportSettingsProvider settingsProvider,
        IExcelHeaderReader excelHeaderReader,
        IExcelBcpImporter excelBcpImporter,
        IImportSqlService importSqlService,
        ISyrelinImportService syrelinImportService)
    {
        this.settingsProvider = settingsProvider;
        this.logger = logger;
        this.sqlScriptService = sqlScriptService;
        this.zonePricingService = zonePricingService;
        this.storeConfigurationIssues = storeConfigurationIssues;
        this.connectionStringProvider = connectionStringProvider;
        this.databaseService = databaseService;
        this.globalFileConfigService = globalFileConfigService;
        this.excelHeaderReader = excelHeaderReader;
        this.excelBcpImporter = excelBcpImporter;
        this.importSqlService = importSqlService;
        this.syrelinImportService = syrelinImportService;

        StatusUpdate($@"sqlConnectionString set to: {connectionStringProvider.ActiveConnectionString}");
        var mappingFiles = MappingFilesForPOS(settingsProvider.PointOfSaleSystemTypeName);
        // Exactly one layout file is required. With none, a type already loaded under the
        // GarteLor namespace is used instead, and with more than one the service records an
        // exception and keeps running.
        if (mappingFiles.Count == 1)
        {
            fileHelperName = mappingFiles.First();
            StatusUpdate($@"fileHelperName set to: {fileHelperName}");
        }
        else if (mappingFiles.Count == 0)
        {
            // The type name is GarteLor. followed by the POS name, searched case-insensitively in
            // every loaded assembly. Finding it only logs, and fileHelperName stays unset.
            var mapTypeName = $"GarteLor.{settingsProvider.PointOfSaleSystemTypeName}";
            var fallbackType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(mapTypeName, throwOnError: false, ignoreCase: true))
                .FirstOrDefault(t => t is not null);
            if (fallbackType is not null)
            {
                logger.LogInformation("No .map file found for {POS}, using pre-compiled type {TypeName}",
                    settingsProvider.PointOfSaleSystemTypeName, fallbackType.FullName);
                StatusUpdate($@"Using pre-compiled import type: {fallbackType.FullName}");
            }
            else
            {
                // The failure is kept in Exception instead of being thrown, so construction still
                // completes.
                Exception = new Exception($@"No mapping files found for {settingsProvider.PointOfSaleSystemTypeName}");
                StatusUpdate($@"No mapping files found for {settingsProvider.PointOfSaleSystemTypeName}");
            }
        }
        else
        {
            Exception = new Exception($@"To many ({mappingFiles.Count}) mapping files found in {MappingFilesForPOS(settingsProvider.PointOfSaleSystemTypeName)}!");
            StatusUpdate($@"To many ({mappingFiles.Count}) mapping files found in {MappingFilesForPOS(settingsProvider.PointOfSaleSystemTypeName)}!");
        }
    }

    /// <summary>
    /// Resolves the layout type lazily, at most once per instance. It first looks in the loaded
    /// assemblies, then compiles the .map file. Any later call returns the cached type, which may
    /// be null.
    /// </summary>
    private Type? GetAssemblyType()
    {
        if (assemblyType == null && !assemblyTypeProbed)
        {
            assemblyTypeProbed = true;
            var posName = settingsProvider.PointOfSaleSystemTypeName;
            // A blank POS name or "Unknown" ends the probe at once; the probe flag is already set,
            // so null is returned from then on.
            if (string.IsNullOrWhiteSpace(posName) || posName.Equals("Unknown", StringComparison.OrdinalIgnoreCase))
            {
                logger.LogWarning("No point of sale system is configured, so there is no import layout to load. Set the POS system in Tools > Options > Store Information.");
                return null;
            }

            // For a POS name of Foo, this looks for type GarteLor.Foo and file Foo\Foo.map under
            // the import layouts folder.
            var mapTypeName = $"GarteLor.{posName}";
            var mapPath = Path.Combine(Path.Combine(PathHelper.PathToImportFileLayouts, posName), posName + ".map");

            assemblyType = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType(mapTypeName, throwOnError: false, ignoreCase: true))
                .FirstOrDefault(t => t is not null);

            // Not loaded yet: compile the .map file on disk with Roslyn.
            if (assemblyType is null && File.Exists(mapPath))
            {
                var compiled = CompileMapFileToAssembly(mapPath);
                if (compiled != null)
                {
                    assemblyType = compiled.GetType(mapTypeName, throwOnError: false, ignoreCase: true);
                    if (assemblyType is null)
                    {
                        logger.LogError("Compiled assembly from {FilePath} does not contain type '{TypeName}'. Import file matching will not work.", mapPath, mapTypeName);
                    }
                }
                else
                {
                    logger.LogError("Failed to compile .map file {FilePath}. Import file matching will not work for POS type '{PosType}'.", mapPath, posName);
                }
            }
            else if (assemblyType is null && !File.Exists(mapPath))
            {
                logger.LogWarning("No import layout for POS type '{PosType}' (looked for {FilePath}). Import files will not be matched.", posName, mapPath);
                storeConfigurationIssues.Report(
                    string.IsNullOrWhiteSpace(settingsProvider.StoreNumber) ? posName : settingsProvider.StoreNumber,
                    StoreConfigSeverity.Error,
                    $"AlveTro has no import layout for the POS system '{posName}'",
                    "Check the POS system in Tools > Options > Store Information — no import files can be matched until it is right.");
            }
        }
        return assemblyType;
    }

    private Assembly? CompileMapFileToAssembly(string filePath)
    {
        // The last write time in round-trip format is part of the key, so editing the .map file
        // forces a recompile, while an unchanged file reuses the loaded assembly.
        var cacheKey = $"{filePath}|{File.GetLastWriteTimeUtc(filePath):O}";
        if (_compiledAssemblyCache.TryGetValue(cacheKey, out var cachedAssembly))
            return cachedAssembly;

        logger.LogInformation("Compiling .map file: {FilePath}", filePath);
        var code = File.ReadAllText(filePath);
        var syntaxTree = CSharpSyntaxTree.ParseText(code);

        // References start with every loaded assembly that has a file on disk; dynamic and
        // in-memory assemblies have no path to reference.
        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && !string.IsNullOrWhiteSpace(a.Location))
            .Select(a => a.Location);

        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        // All DLLs in the application folder are added too. Duplicates of loaded assemblies are
        // dropped by a case-insensitive path compare.
        var moreDlls = Directory.Exists(baseDir)
            ? Directory.GetFiles(baseDir, "*.dll")
            : [];

        var allDlls = assemblies.Concat(moreDlls).Distinct(StringComparer.OrdinalIgnoreCase);

        var referencesList = new List<MetadataReference>();
        foreach (var dlll in allDlls)
        {
            // Only files with .NET metadata can be references, so native DLLs are skipped. Any
            // file that cannot be opened or read is skipped silently through the empty catch.
            try
            {
                using var fs = File.OpenRead(dlll);
                using var peReader = new System.Reflection.PortableExecutable.PEReader(fs);
                if (!peReader.HasMetadata)
                {
                    continue;
                }

                referencesList.Add(MetadataReference.CreateFromFile(dlll));
            }
            catch
            {
            }
        }

        // The assembly is named after the map file plus _Compiled and built as a library, so the
        // types it defines can be looked up by name afterwards.
        var compilation = CSharpCompilation.Create(
            Path.GetFileNameWithoutExtension(filePath) + "_Compiled",
            [syntaxTree],
            referencesList,
            new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary).WithOptimizationLevel(OptimizationLevel.Debug));

        using var ms = new MemoryStream();
        var emitResult = compilation.Emit(ms);
        // On failure each error is logged at Error level and warnings at Debug level. Null is
        // returned and nothing is cached, so a later call with the same key compiles again.
        if (!emitResult.Success)
        {
            var errors = emitResult.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).ToList();
            logger.LogError(
                "Roslyn compilation FAILED for {FilePath} — {ErrorCount} error(s). This prevents POS file matching (e.g., AlveTro.txt will not be found in the import dialog).",
                filePath, errors.Count);
            foreach (var error in errors)
            {
                logger.LogError("  Compile error: {Diagnostic}", error.ToString());
            }

            foreach (var warneD in emitResult.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Warning))
            {
                logger.LogDebug("  Compile warning: {Diagnostic}", warneD.ToString());
            }

            return null;
        }

        ms.Seek(0, SeekOrigin.Begin);
        // The emitted image is loaded from a byte array, so no compiled DLL is written to disk.
        var assembly = System.Reflection.Assembly.Load(ms.ToArray());

        _compiledAssemblyCache[cacheKey] = assembly;
        logger.LogInformation("Successfully compiled .map file: {FilePath}", filePath);
        return assembly;
    }
    
    private bool MatchingStoreSpecificFile(string pathToBCPMapDirectory, string baseName, string suffix, string storeNumber, out string bcpStoreSpecificFile)
    {
        // The store specific name is built from the base name, the suffix stem, the short vendor
        // name, the store number and the suffix extension. For example, "Sales", "_bcp.fmt", "AB"
        // and "12" give "Sales_bcpAB12.fmt".
        var fileNameToMatch = $"{baseName}{Path.GetFileNameWithoutExtension(suffix)}{settingsProvider.PrimaryVendorNameShort}{storeNumber}{Path.GetExtension(suffix)}";
        var path = Path.Combine(pathToBCPMapDirectory, fileNameToMatch);
        if (File.Exists(path))
        {
            bcpStoreSpecificFile = path;
            return true;
        }

        // On a miss the out value is an empty string, never null.
        bcpStoreSpecificFile = string.Empty;
        return false;
    }

    /// <summary>
    /// Writes two debug files from the layout fields. One is a CREATE TABLE script with a
    /// {tableName} placeholder and every column nvarchar(255) NULL. The other is an XML bcp format
    /// file that maps each field, in order, to its column.
    /// </summary>
    private static void Create_BCPDebugFiles_from_SmartFormat(FileHelpersSmartFormat fileHelpersSmartFormat, string bcpTableCreateSQLFileName, string posName_bcp_fmt_FileName)
    {
        var createSQL = new StringBuilder();

        createSQL.AppendLine(@"--Version: {""Version"":1.0} ");
        createSQL.AppendLine(@"--Variable: {""Variable"":""{ tableName}"",""Description"":""BCP Import TableName"",""Value"":null} ");
        createSQL.AppendLine(string.Empty);
        createSQL.AppendLine(@"CREATE TABLE [dbo].[{tableName}]( ");

        foreach (var fhField in fileHelpersSmartFormat.FileHelpersSmartFormatFields)
        {
            createSQL.AppendLine($@"     [{fhField.FieldName}] [nvarchar](255) NULL, ");
        }
        createSQL.AppendLine(@") ON [PRIMARY]");

        // The debug file name comes from replacing ".sql" with "_sql.debug", so "Pos.sql" is
        // written as "Pos_sql.debug".
        File.WriteAllText(bcpTableCreateSQLFileName.Replace(".sql", "_sql.debug"), createSQL.ToString());

        var createfmt = new StringBuilder();
        var linkTableFields = new StringBuilder();

        createfmt.AppendLine(@"<?xml version=""1.0""?>");
        createfmt.AppendLine(@"<BCPFORMAT xmlns=""http://schemas.microsoft.com/sqlserver/2004/bulkload/format"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">");
        createfmt.AppendLine(@"  <RECORD>");

        var intTemp = 0;
        // Every field uses this three-character terminator: a quote, a comma, then a quote.
        var strDelim = "\",\"";
        foreach (var fhField in fileHelpersSmartFormat.FileHelpersSmartFormatFields)
        {
            // Field IDs are 1-based and match the SOURCE attribute of the COLUMN element, which
            // ties each field to its column name.
            intTemp = intTemp + 1;
            createfmt.AppendLine($@"    <FIELD ID='{intTemp}' xsi:type='CharTerm' TERMINATOR='{strDelim}'  MAX_LENGTH='255' COLLATION='SQL_Latin1_General_CP1_CI_AS'/> ");
            linkTableFields.AppendLine($@"    <COLUMN SOURCE='{intTemp}' NAME='{fhField.FieldName}' xsi:type='SQLNVARCHAR'/> ");
        }

        createfmt.AppendLine(@"  </RECORD>");
        createfmt.AppendLine(@"  <ROW>");
        createfmt.AppendLine(linkTableFields.ToString());
        createfmt.AppendLine(@"  </ROW>");

        createfmt.AppendLine(@"</BCPFORMAT>");

        File.WriteAllText(posName_bcp_fmt_FileName.Replace(".fmt", "_fmt.debug"), createfmt.ToString());
    }

    /// <summary>
    /// Runs on the thread pool. It reads the whole file through the layout type and its read hooks,
    /// keeps the original as a .bak copy, and writes the processed records back under the original
    /// name. It returns false after logging any exception.
    /// </summary>
    private async Task<bool> PreProcessDataFileAsync(Type type, string dataFileName)
    {
        return await Task.Run(() =>
        {
            try
            {
                var fileHelperEngine = FileHelpersHelper.CreateFileHelperEngine(type);
                // SaveAndContinue collects bad records in the error manager instead of throwing,
                // so one malformed line does not stop the rewrite.
                fileHelperEngine.ErrorManager.ErrorMode = FileHelpers.ErrorMode.SaveAndContinue;
                // A layout hook whose signature differs makes the attach throw, and the catch below
                // turns that into a false result.
                FileHelpersHelper.AttachReadHooks(fileHelperEngine, type);

                var records = fileHelperEngine.ReadFile(dataFileName);

                var fileName = Path.GetFileName(dataFileName);
                // For "data.txt" the backup is "data_Original_txt.bak" in the same folder; keeping
                // the old extension in the name stops backups of data.txt and data.csv from
                // clashing.
                var backupFileName = Path.GetFileNameWithoutExtension(dataFileName) + "_Original_" + Path.GetExtension(fileName).Replace(".", string.Empty) + ".bak";
                var destBackupFileName = dataFileName.Replace(fileName, backupFileName);

                // An earlier backup is deleted first, because File.Move fails when the target
                // exists.
                if (File.Exists(destBackupFileName))
                    File.Delete(destBackupFileName);

                // The original is moved before the rewrite. If writing fails after the move, the
                // original content is still in the backup file.
                File.Move(dataFileName, destBackupFileName);
                fileHelperEngine.WriteFile(dataFileName, records);

                return true;
            }
            catch (Exception ex)
            {
                // The error is logged only when Error level is enabled. The method then returns
                // false.
                if (logger.IsEnabled(LogLevel.Error))
                    logger.LogError(ex, "{Method}", MethodHelper.FullMethodName(MethodBase.GetCurrentMethod()));
            }
            return false;
        });
    }
}
