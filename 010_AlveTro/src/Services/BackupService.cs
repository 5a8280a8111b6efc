/*
 * Snapshots configuration rows and related tables from the database into an indented JSON file,
 * then zips that file next to it, after pruning older files in the backup folder.
 * BackupDataToFileAsync fixes one timestamped file name first. The zip step and the result reuse
 * that cached name, so every step of a run points at the same path. Busy state comes in through
 * BusyChanged or the progress service's events. Both go through one shared debouncer and are
 * marshalled onto the dispatcher before IsBusy or BusyMessage change.
 */
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DevExpress.Xpf.Core;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.Data;
using AlveTro.DataImport.Helpers;
using AlveTro.Database.Models;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.Services;

public partial class BackupService: IBackupService
{
    private readonly Dispatcher dispatcher;
    private readonly ILogger<BackupService> logger;
    private readonly IApiClientService apiClientService;
    private readonly DatabaseService databaseService;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly IProgressUpdaterService progressUpdater;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly IBackupFormatDetector backupFormatDetector;
    private readonly ILegacyBackupMapper legacyBackupMapper;
    /// <summary>
    /// Obtained from the progress service in the constructor and shared by BusyChanged and the
    /// progress event handler, so both sources of show/hide/update requests pass through the same
    /// instance.
    /// </summary>
    private readonly AlveTro.Common.Helper.Debouncer busyDebouncer;

    private bool _pendingBusy;
    /// <summary>
    /// Null until BeginNewBackupFile runs; afterwards it pins BackupFileName for the rest of the
    /// service's life or until the next backup starts.
    /// </summary>
    private string? _backupFileNameCache;
    /// <summary>
    /// Set only when StrategyFileBackupDirectory had to use the application data fallback; it is
    /// reported in the zip failure log to help explain path problems.
    /// </summary>
    private bool _exportPathFallbackUsed;
    private string? _configuredExportPath;

    /// <summary>
    /// Also the value restored when an Update event arrives without a status text.
    /// </summary>
    public virtual string BusyMessage { get; set; } = "Please wait...";

    public BackupService(
        ILogger<BackupService> logger,
        IApiClientService apiClientService,
        DatabaseService databaseService,
        Dispatcher dispatcher,
        IGlobalFileConfigService globalFileConfigService,
        IProgressService progressService,
        ApplicationSettingsService applicationSettingsService,
        IBackupFormatDetector backupFormatDetector,
        ILegacyBackupMapper legacyBackupMapper
        )
    {
        this.dispatcher = dispatcher;
        this.logger = logger;
        this.apiClientService = apiClientService;
        this.databaseService = databaseService;
        this.globalFileConfigService = globalFileConfigService;
        this.backupFormatDetector = backupFormatDetector;
        this.legacyBackupMapper = legacyBackupMapper;
        // The handler receives progress events raised by other code, and the tuple on the next
        // line takes the updater and debouncer registered under the "BackupService" key.
        progressService.OnProgressEvent += OnProgressServiceEventHandler;
        (progressUpdater, busyDebouncer) = progressService.GetProgressUpdaterConfiguration("BackupService");
        this.applicationSettingsService = applicationSettingsService;
    }

    public virtual bool IsBusy { get; set; }

    /// <summary>
    /// Turns a plain flag into Show or Hide arguments tagged with the main view model's name and
    /// debounces them. The property change then runs through BeginInvoke on the dispatcher thread;
    /// if the dispatcher is null, the ?. makes the UI step a no-op.
    /// </summary>
    public void BusyChanged(bool busy)
    {
        _pendingBusy = busy;

        var args = new ProgressActionEventArgs(nameof(MainMMViewModel), busy ? ProgressAction.Show : ProgressAction.Hide);
        
        busyDebouncer.Debounce(args, a =>
        {
            dispatcher?.BeginInvoke(() =>
            {
                if (a.Action == ProgressAction.Show)
                    ShowBusyOnUi(a);
                else
                    HideBusyOnUi(a);
            });
        });
    }


    /// <summary>
    /// Same route as BusyChanged, but it also handles Update, which changes only the message.
    /// Actions other than Show, Hide and Update are ignored.
    /// </summary>
    private void OnProgressServiceEventHandler(object? sender, ProgressActionEventArgs e)
    {
        busyDebouncer.Debounce(e, args =>
        {
            dispatcher?.BeginInvoke(() =>
            {
                switch (args.Action)
                {
                    case ProgressAction.Show:
                        ShowBusyOnUi(args);
                        break;

                    case ProgressAction.Hide:
                        HideBusyOnUi(args);
                        break;

                    case ProgressAction.Update:
                        ShowBusyMessageOnUi(args);
                        break;
                }
            });
        });
    }

    private void ShowBusyOnUi(ProgressActionEventArgs args)
    {
        IsBusy = true;
    }

    private void HideBusyOnUi(ProgressActionEventArgs args)
    {
        IsBusy = false;
    }


    /// <summary>
    /// Any null Status resets the text to the default rather than leaving the previous message
    /// shown.
    /// </summary>
    private void ShowBusyMessageOnUi(ProgressActionEventArgs args)
    {
        BusyMessage = args.Status ?? "Please wait...";
    }

    /// <summary>
    /// Before the first backup there is no cache, so each read builds a new name from the current
    /// second; two reads a second apart can differ.
    /// </summary>
    public string BackupFileName
    {
        get
        {
            // Returns the cached timestamped filename for the current backup; if no
            // cache exists, builds one on the fly.
            return _backupFileNameCache ?? BuildBackupFileName();
        }
    }

    private void BeginNewBackupFile()
    {
        _backupFileNameCache = BuildBackupFileName();
    }

    private string BuildBackupFileName()
    {
        // The name has the form StrategyBackup_<vendor short name>_<store
        // number>_<yyyy-MM-dd_HHmmss>.json. Two backups in the same second get the same name,
        // which is why an existing file is deleted before writing.
        string randomName = $"StrategyBackup_{applicationSettingsService.PrimaryVendorNameShort}_{applicationSettingsService.StoreNumber}_{DateTime.Now:yyyy-MM-dd_HHmmss}.json";
        return Path.Combine(StrategyFileBackupDirectory, randomName);
    }

    /// <summary>
    /// Derives the zip path by swapping the extension, removes any old zip, and archives the single
    /// JSON file. This is the only place that sets result.Success to true. Errors are stored in the
    /// result and logged with diagnostics, not rethrown, and the JSON file is left in place either
    /// way.
    /// </summary>
    private void CreateStrategyBackupZip(string label, BackupDataToLocalFileResult result)
    {
        var sourceFile = BackupFileName;
        var zipFileName = Path.ChangeExtension(sourceFile, ".zip");

        try
        {
            if (File.Exists(zipFileName))
                zipFileName.TryDelete();

            ZipFileHelper.CreateArchive(zipFileName, new List<string> { sourceFile }, compressionLevel: CompressionLevel.Optimal);

            if (logger.IsEnabled(LogLevel.Information))
                logger.LogInformation("{Label} Zip FILE CREATED {ZipFileName}", label, zipFileName);

            result.Success = true;
        }
        catch (Exception ze)
        {
            result.Exception = ze;
            var targetDirectory = Path.GetDirectoryName(zipFileName);
            logger.LogError(ze,
                "{Label} Zip FILE CREATION FAILED. Source={Source} (exists: {SourceExists}), Target={Target}, TargetDirectory={Directory} (exists: {DirExists}, writable: {Writable}), ExportPathFallbackUsed={Fallback}",
                label,
                sourceFile, File.Exists(sourceFile),
                zipFileName, targetDirectory, Directory.Exists(targetDirectory), IsDirectoryWritable(targetDirectory),
                _exportPathFallbackUsed);
        }
    }

    /// <summary>
    /// Null, blank or missing directories report false without touching the disk.
    /// </summary>
    private static bool IsDirectoryWritable(string? directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            return false;
        try
        {
            // A GUID in the probe name avoids clashing with existing files. DeleteOnClose removes
            // the probe when the stream is disposed, and any exception from creating it means
            // false.
            var probe = Path.Combine(directory, $".mm-write-probe-{Guid.NewGuid():N}.tmp");
            using var fs = File.Create(probe, 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public string StrategyFileBackupDirectory
    {
        get
        {
            // This call sits outside the try, so an exception while reading the export path
            // propagates to the caller instead of triggering the fallback.
            var exportPath = applicationSettingsService.GetDefaultExportPath();
            var strategyBackups = Path.Combine(exportPath, "StrategyBackups");
            try
            {
                // The folder is checked and, if needed, created on every read of this property.
                // The fallback path is returned without being created here.
                if (!Directory.Exists(strategyBackups))
                    Directory.CreateDirectory(strategyBackups);
                return strategyBackups;
            }
            catch (Exception ex)
            {
                // The configured export path is not usable. Fall back to the common
                // application data folder so strategy backups can still be saved.
                _exportPathFallbackUsed = true;
                _configuredExportPath = applicationSettingsService.GetDefaultExportPath();
                var fallback = PathHelper.GetCommonApplicationDataLorraBexApplicationSubPath(LorraBexApplicationType.AlveTro, "StrategyBackups");
                logger.LogWarning(ex, "Strategy backup path '{Configured}' is not writable; falling back to '{Fallback}'.", strategyBackups, fallback);
                return fallback;
            }
        }
    }

    /// <summary>
    /// Failures after the file name is chosen are reported through the returned result, with
    /// Success false and Exception set, rather than thrown.
    /// </summary>
    public async Task<BackupDataToLocalFileResult> BackupDataToFileAsync(BackupRestoreOptions options)
    {
        // Must run first: result.FileName, the pre-delete, the JSON write and the zip name all
        // read BackupFileName and rely on this cache.
        BeginNewBackupFile();

        BackupDataToLocalFileResult result = new()
        {
            Success = false,
            FileName = BackupFileName
        };

        try
        {
            List<FileInfo> files = new List<FileInfo>();
            // Every file in the folder is considered, JSON and zip alike, including files from
            // earlier runs.
            foreach (var filePath in Directory.GetFiles(StrategyFileBackupDirectory, "*"))
                files.Add(new FileInfo(filePath));

            if (files.Count > 0)
            {
                var bakYears = new List<int>();
                var bakMonths = new List<int>();
                var bakDays = new List<int>();

                // Files go in order of most recent access. Within each age bucket the first
                // non-JSON file seen is kept, and later ones with the same key are deleted. For
                // example, two zips written in the same month between one month and one year ago:
                // the one accessed more recently stays.
                foreach (FileInfo file in files.OrderByDescending(X => X.LastAccessTime))
                {
                    // Errors for a single file are swallowed so one locked or vanished file does
                    // not stop pruning of the rest.
                    try
                    {
                        // Older than a year: JSON files are removed, and one other file is kept
                        // per calendar year.
                        if (file.LastWriteTime.Date < DateTime.Now.AddYears(-1))
                        {
                            if (file.Extension.Contains("json", StringComparison.OrdinalIgnoreCase) || bakYears.Contains(file.LastWriteTime.Date.Year))
                                file.FullName.TryDelete();
                            else
                                bakYears.Add(file.LastWriteTime.Date.Year);
                        }
                        else if (file.LastWriteTime.Date < DateTime.Now.AddMonths(-1))
                        {
                            // Older than a month: JSON files are removed, and one other file is
                            // kept per month number.
                            if (file.Extension.Contains("json", StringComparison.OrdinalIgnoreCase) || bakMonths.Contains(file.LastWriteTime.Date.Month))
                                file.FullName.TryDelete();
                            else
                                bakMonths.Add(file.LastWriteTime.Date.Month);
                        }
                        else
                        {
                            // Within the last month, a JSON file survives only if written today,
                            // and other files are kept one per day of the month.
                            if (file.Extension.Contains("json", StringComparison.OrdinalIgnoreCase))
                            {
                                if (file.LastWriteTime.Date != DateTime.Now.Date)
                                    file.FullName.TryDelete();
                            }
                            else if (bakDays.Contains(file.LastWriteTime.Date.Day))
                                file.FullName.TryDelete();
                            else
                                bakDays.Add(file.LastWriteTime.Date.Day);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            try
            {
                // Clears a same-named file so the write below starts fresh.
                if (File.Exists(BackupFileName))
                    BackupFileName.TryDelete();

                //create backup object containers
                BackupDataModel blobBackupFile = new BackupDataModel()
                {
                    CreateDate = DateTime.Now,
                    CreatedOnComputerName = applicationSettingsService.PCName,
                    StoreNumber = applicationSettingsService.StoreNumber,
                    VendorName = applicationSettingsService.PrimaryVendorName,
                    StoreName = applicationSettingsService.StoreName
                };



                //get global file config backup models
                List<BackupGlobalFileConfigModel> globalFileConfigs = await databaseService.QueryAsync<BackupGlobalFileConfigModel>(MeltaNex.GetGlobalFileConfigsForBackup(), commandTimeout: 600) ?? new List<BackupGlobalFileConfigModel>();

                //backup strategy file
                if (options is null || options.ProcessStrategySteps)
                {
                    // Matched rows are removed from the shared list so later sections and the
                    // leftover list never repeat them. Because of this order, a row matching both
                    // STRATEGIES and a view rule lands only in strategies.
                    blobBackupFile.BackupStrategySteps = globalFileConfigs.Where(x => x.Section.Equals("STRATEGIES", StringComparison.OrdinalIgnoreCase)).ToList();
                    blobBackupFile.BackupStrategySteps.ForEach(x => globalFileConfigs.Remove(x));
                }

                //backup views file
                if (options is null || options.ProcessViews)
                {
                    // Views take the VIEWMANAGER section, any key starting with
                    // PresetSortSequence, and the VIEWS entry of SETTINGS; a null Key is skipped
                    // for the prefix test.
                    blobBackupFile.BackupViews = globalFileConfigs
                        .Where(x => x.Section.Equals("VIEWMANAGER", StringComparison.OrdinalIgnoreCase)
                        || (x.Key is not null && x.Key.StartsWith("PresetSortSequence",StringComparison.OrdinalIgnoreCase))
                        || (x.Section.Equals("SETTINGS", StringComparison.OrdinalIgnoreCase) && x.Name.Equals("VIEWS", StringComparison.OrdinalIgnoreCase))).ToList();
                    blobBackupFile.BackupViews.ForEach(x => globalFileConfigs.Remove(x));
                }

                //backup rounding schemes
                if (options is null || options.ProcessRoundingSchemes)
                {
                    // Rounding rows come out of what is left after strategies and views.
                    blobBackupFile.BackupRoundingSchemes = globalFileConfigs.Where(x => x.Section.Equals("ROUNDING", StringComparison.OrdinalIgnoreCase)).ToList();
                    blobBackupFile.BackupRoundingSchemes.ForEach(x => globalFileConfigs.Remove(x));
                }

                //backup global file configs
                if (options is null)
                {
                    // Only a full backup (options null) stores the leftover rows. With options
                    // given, this property keeps whatever value BackupDataModel gives it by
                    // default.
                    blobBackupFile.BackupGlobalFileConfigs = globalFileConfigs;
                }    


                // backup custom groups
                if (options is null || options.ProcessCustomGroups)
                {
                    //add custom group backup models if any custom groups
                    var customGroups = (await databaseService.FindAsync<CustomGroup>()).ToList();
                    // Each group triggers its own SKU query, so the query count grows with the
                    // number of groups.
                    blobBackupFile.BackupCustomGroups = new List<BackupCustomGroupModel>();
                    foreach (var group in customGroups)
                    {
                        var customGroupSkus = (await databaseService.FindAsync<CustomGroupSku>(x => x.Where($"GroupID={group.GroupID}"))).ToList();
                        // A group with no StoreNumber is written as "All".
                        BackupCustomGroupModel customGroup = new()
                        {
                            Active = group.Active,
                            BackupCustomGroupSkus = customGroupSkus,
                            Description = group.Description,
                            GroupID= group.GroupID,
                            GroupName = group.GroupName,
                            RuleText= group.RuleText,
                            StepNumber= group.StepNumber,
                            StoreNumber=group.StoreNumber ?? "All",
                            StrategyName=group.StrategyName
                        };
                        blobBackupFile.BackupCustomGroups.Add(customGroup);
                    }

                }
                else
                {
                    // Excluded sections are set to null explicitly, unlike the global file configs
                    // above.
                    blobBackupFile.BackupCustomGroups = null;
                }


                if (options is null || options.ProcessSkuLevelExceptions)
                {
                    //backup sku level exception
                    var skuLevelExceptions = (await databaseService.FindAsync<SkuLevelException>()).ToList();
                    blobBackupFile.BackupSkuLevelExceptions = skuLevelExceptions;
                }
                else
                {
                    blobBackupFile.BackupSkuLevelExceptions = null;
                }

                //backup store groups
                if (options is null || options.ProcessStoreGroups)
                {
                    // add store group backup models if any store groups
                    var storeGroups = databaseService.Query<StoreGroup>($"SELECT * FROM {nameof(StoreGroup)}s").ToList();
                    // The group list above is read synchronously from the table named by the type
                    // name plus "s". Each group then gets its own async detail query keyed by its
                    // ID.
                    blobBackupFile.BackupStoreGroups = new List<BackupStoreGroupModel>();
                    foreach (var storeGroup in storeGroups)
                    {
                        var details = (await databaseService.FindAsync<StoreGroupDetail>(x => x.Where($"StoreGroups_ID = {storeGroup.ID}"))).ToList();
                        BackupStoreGroupModel backupStoreGroup = new()
                        {
                            BackupStoreGroupDetails = details,
                            GroupName = storeGroup.GroupName,
                            CreateDate = storeGroup.CreateDate,
                            ID = storeGroup.ID
                        };
                        blobBackupFile.BackupStoreGroups.Add(backupStoreGroup);
                    }

                }
                else
                {
                    blobBackupFile.BackupStoreGroups = null;
                }

                // Import processing rows are copied as stored, with no mapping to a backup model.
                if (options is null || options.ProcessImportProcessing)
                {
                    //backup import processing
                    blobBackupFile.BackupImportProcessings = (await databaseService.FindAsync<ImportProcessing>()).ToList();
                }
                else
                {
                    blobBackupFile.BackupImportProcessings = null;
                }

                //create backup file name and backup data to a file
                File.WriteAllText(BackupFileName, JsonConvert.SerializeObject(blobBackupFile, Formatting.Indented));
                // The JSON is written before zipping. A write failure skips the zip and is caught
                // below, leaving Success false.
                CreateStrategyBackupZip("STRATEGY", result);

            }
            catch (Exception ex)
            {
                // Errors from the database queries, serialization or the file write land here.
                result.Exception = ex;
                logger.LogError(ex, $"STRATEGY FILE CREATION FAILED");
            }
        }
        catch (Exception e)
        {
            // Reached when listing or pruning the backup folder fails before the JSON is built.
            result.Exception = e;
            logger.LogInformation($"STRATEGY FILE CREATION FAILED");
            logger.LogError(e, $"{e.Message}");
        }

        // Callers must check Success and Exception, since no error from the steps inside the try
        // blocks escapes this method.
        return result;
    }




}
