/*
 * Edits a set of general settings: backup switches, uniform cost and its source, root, import,
 * export and network folders, aging days, max records and display flags. LoadSettingsAsync fills
 * the properties and builds the cost and max-record option lists while _isLoading is set, so the
 * change handlers skip writing. After loading, each handler writes its own setting at once, either
 * through SetValue or through a discarded SetValueAsync task. The path handlers compute their
 * warning text before the _isLoading guard, so warnings also appear for loaded values. The
 * root-folder handler validates and saves the folder, then re-reads the import and export paths.
 */
using System.Collections.ObjectModel;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Models;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels.OptionViewModels.Base;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels.OptionViewModels;

/// <summary>
/// Miscellaneous bucket tab — <see cref="MiscellaneousTabViewModel"/>.
///
/// Backs the Miscellaneous workspace tab. Holds the backup switches, the cost
/// option (uniform cost or per-store), the root, import and export folders,
/// max-records limit, and the aging-modification thresholds.
/// </summary>
[POCOViewModel]
public class MiscellaneousTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
{
    private readonly ILogger<MiscellaneousTabViewModel> logger;
    private readonly ApplicationSettingsService applicationSettingsService;

    /// <summary>
    /// These initial values stay on screen only until LoadSettingsAsync replaces them.
    /// </summary>
    public virtual bool AutoBackupEnabled { get; set; } = true;
    public virtual bool AutoBackupLocalEnabled { get; set; } = true;
    public virtual bool AutoBackupCloudEnabled { get; set; } = true;

    /// <summary>
    /// LoadSettingsAsync fills this with "Vendor Cost" first, then one "Store N Cost" entry per
    /// store.
    /// </summary>
    public virtual ObservableCollection<string> CostOptions { get; set; } = [];
    /// <summary>
    /// These initial values match the defaults LoadSettingsAsync uses, 1 and 5 days.
    /// </summary>
    public virtual int AgingVendorDays { get; set; } = 1;
    public virtual int AgingPosDays { get; set; } = 5;

    public virtual bool ShowStrategyExecutionSummary { get; set; } = true;

    public virtual ObservableCollection<MaxRecordOption> MaxRecordOptions { get; set; } = [];

    public MiscellaneousTabViewModel(
        ILogger<MiscellaneousTabViewModel> logger,
        ApplicationSettingsService applicationSettingsService)
    {
        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
    }

    public virtual string AlveTroFolder { get; set; }
    public virtual string AlveTroFolderWarning { get; set; }
    public virtual bool AllowFuturePriceEditing { get; set; }
    public virtual bool UseUniformCost { get; set; }
    public virtual string SelectedCostOption { get; set; }
    public virtual string ImportPath { get; set; }
    public virtual string ExportPath { get; set; }
    public virtual string ImportPathWarning { get; set; }
    public virtual string ExportPathWarning { get; set; }
    public virtual string NetworkImportRoot { get; set; }
    public virtual string NetworkImportRootWarning { get; set; }
    /// <summary>
    /// The value is read from the settings service on every access. It is true only for the
    /// MarginEdge_via_FTP point-of-sale type.
    /// </summary>
    public bool ShowNetworkImportRoot =>
        applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.MarginEdge_via_FTP;
    public virtual bool SetFuturePriceOnClick { get; set; }
    public virtual MaxRecordOption SelectedMaxRecords { get; set; }

    // -- Property-changed handlers --

    protected void OnAutoBackupEnabledChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValue(ApplicationSettingKey.AutoBackupOptionsEnabled, AutoBackupEnabled);
    }

    protected void OnAutoBackupLocalEnabledChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValue(ApplicationSettingKey.AutoBackupLocalEnabled, AutoBackupLocalEnabled);
    }

    protected void OnAutoBackupCloudEnabledChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValue(ApplicationSettingKey.AutoBackupCloudEnabled, AutoBackupCloudEnabled);
    }

    protected void OnAllowFuturePriceEditingChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValue(ApplicationSettingKey.AllowFuturePriceEditing, AllowFuturePriceEditing);
    }

    protected void OnUseUniformCostChanged()
    {
        if (_isLoading) return;
        // The value is stored as uppercase "TRUE" or "FALSE", unlike the bool.ToString strings
        // used elsewhere.
        _ = applicationSettingsService.SetValueAsync(ApplicationSettingKey.UseUniformCost, UseUniformCost ? "TRUE" : "FALSE");
    }

    protected void OnSelectedCostOptionChanged()
    {
        if (_isLoading) return;
        // The selection is written only while uniform cost is on. A null selection is stored as
        // "Vendor Cost".
        if (UseUniformCost)
            _ = applicationSettingsService.SetValueAsync(ApplicationSettingKey.UniformCost, SelectedCostOption ?? "Vendor Cost");
    }

    protected void OnImportPathChanged()
    {
        // An empty path gives no warning. The warning is computed before the guard, so a loaded
        // path that is missing is also flagged.
        ImportPathWarning = string.IsNullOrEmpty(ImportPath) || Directory.Exists(ImportPath) ? null : "Directory does not exist";
        if (_isLoading) return;
        applicationSettingsService.SetDefaultImportPath(ImportPath);
    }

    protected void OnExportPathChanged()
    {
        // The checks run in order: empty, then missing, then not writable. Writability is tested
        // only for a folder that exists.
        if (string.IsNullOrEmpty(ExportPath))
        {
            ExportPathWarning = null;
        }
        else if (!Directory.Exists(ExportPath))
        {
            ExportPathWarning = "Directory does not exist";
        }
        else if (!PathHelper.IsDirectoryWritable(ExportPath))
        {
            ExportPathWarning = "Folder is not writable — choose a different location";
        }
        else
        {
            ExportPathWarning = null;
        }

        if (_isLoading) return;
        // The warning is informational only. The path is stored whatever the warning says.
        applicationSettingsService.SetDefaultExportPath(ExportPath);
    }

    protected void OnNetworkImportRootChanged()
    {
        // A whitespace-only value counts as empty here and gives no warning.
        NetworkImportRootWarning = string.IsNullOrWhiteSpace(NetworkImportRoot) || Directory.Exists(NetworkImportRoot) ? null : "Folder not found or unreachable";

        if (_isLoading) return;
        // A null value is stored as an empty string.
        _ = applicationSettingsService.SetValueAsync(ApplicationSettingKey.NetworkImportRoot, NetworkImportRoot ?? string.Empty);
    }

    protected void OnAlveTroFolderChanged()
    {
        if (_isLoading) return; // reload — value is already persisted

        // An unsafe root shows a warning and is not saved, while the property keeps the value the
        // user typed.
        if (!string.IsNullOrWhiteSpace(AlveTroFolder)
            && AlveTroPaths.IsUnsafeRootFolder(AlveTroFolder))
        {
            AlveTroFolderWarning = "Choose a folder of its own, not a drive, a share's top level, or a program folder";
            return;
        }

        var normalized = AlveTroPaths.NormalizeRootFolder(AlveTroFolder);
        // The reachability cache is cleared so that ResolveRootFolder checks the folder again now.
        // If the resolved folder differs from the normalized one, the chosen folder is treated as
        // unusable.
        AlveTroPaths.ResetReachabilityCache();
        var effective = AlveTroPaths.ResolveRootFolder(normalized);

        if (!string.Equals(effective, normalized, StringComparison.OrdinalIgnoreCase))
        {
            // The chosen root could not be created / reached. Explain that
            // rather than silently saving.
            AlveTroFolderWarning = AlveTroPaths.IsNetworkPath(normalized)
                ? "Network folder not found or not reachable"
                : "Folder could not be created";
            return;
        }

        // Writability is checked only after the folder resolves to itself.
        if (!PathHelper.IsDirectoryWritable(normalized))
        {
            AlveTroFolderWarning = "Folder is not writable — choose a different location";
            return;
        }

        AlveTroFolderWarning = null;
        // The folder is saved only after all three checks pass.
        applicationSettingsService.SetAlveTroFolder(normalized);
        logger.LogInformation("AlveTro Folder set to {Folder}", normalized);

        // The default import/export paths follow the root folder, so re-read them.
        _isLoading = true;
        // While _isLoading is set, the Import and Export path handlers refresh their warnings but
        // do not write back the paths just read. The finally block clears the flag even if a
        // getter throws.
        try
        {
            ImportPath = applicationSettingsService.GetDefaultImportPath();
            ExportPath = applicationSettingsService.GetDefaultExportPath();
        }
        finally
        {
            _isLoading = false;
        }
    }

    protected void OnAgingVendorDaysChanged()
    {
        if (_isLoading) return;
        // The day counts are stored as strings. LoadSettingsAsync reads them back as ints,
        // defaulting to 1 and 5.
        _ = applicationSettingsService.SetValueAsync(ApplicationSettingKey.DaysBeforeOverwritingVendorStrategies, AgingVendorDays.ToString());
    }

    protected void OnAgingPosDaysChanged()
    {
        if (_isLoading) return;
        _ = applicationSettingsService.SetValueAsync(ApplicationSettingKey.DaysBeforeOverwritingPosStrategies, AgingPosDays.ToString());
    }

    protected void OnSetFuturePriceOnClickChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValue(ApplicationSettingKey.SetFuturePriceOnClick, SetFuturePriceOnClick);
    }

    protected void OnShowStrategyExecutionSummaryChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValue(ApplicationSettingKey.ShowStrategyExecutionSummary, ShowStrategyExecutionSummary);
    }

    protected void OnSelectedMaxRecordsChanged()
    {
        if (_isLoading) return;
        // A null selection writes nothing. Otherwise the option's Value is stored, for example -1
        // for Unlimited.
        if (SelectedMaxRecords != null)
            _ = applicationSettingsService.SetValueAsync(ApplicationSettingKey.MaxRecords, SelectedMaxRecords.Value.ToString());
    }

    // -- Load / Save --

    public async Task LoadSettingsAsync()
    {
        // Busy overlay while the settings load.
        IsBusy = true;
        _isLoading = true;
        try
        {
            // These reads are synchronous and pass the default used when the setting is absent.
            AutoBackupEnabled = applicationSettingsService.GetValue(ApplicationSettingKey.AutoBackupOptionsEnabled, true);
            AutoBackupLocalEnabled = applicationSettingsService.GetValue(ApplicationSettingKey.AutoBackupLocalEnabled, true);
            AutoBackupCloudEnabled = applicationSettingsService.GetValue(ApplicationSettingKey.AutoBackupCloudEnabled, true);
            AllowFuturePriceEditing = applicationSettingsService.GetValue(ApplicationSettingKey.AllowFuturePriceEditing, false);

            UseUniformCost = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.UseUniformCost, false);

            // The list is replaced before the saved choice is matched, so Contains sees the
            // current options. For stores 1 and 7 it becomes "Vendor Cost", "Store 1 Cost" and
            // "Store 7 Cost". With Stores null, only "Vendor Cost" remains.
            CostOptions = ["Vendor Cost"];
            var stores = applicationSettingsService.Stores?.Select(x => x.StoreNumber).ToList() ?? [];
            foreach (var store in stores)
                CostOptions.Add($"Store {store} Cost");

            var uniformCost = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.UniformCost, string.Empty);
            // A saved value not in the list, for example an empty string, selects "Vendor Cost".
            SelectedCostOption = CostOptions.Contains(uniformCost) ? uniformCost : CostOptions.FirstOrDefault();

            var alveTroFolder = applicationSettingsService.GetAlveTroFolder();
            AlveTroFolder = alveTroFolder;
            // A warning appears when the folder the service returns differs, ignoring case, from
            // the normalized configured folder. The message names both folders.
            AlveTroFolderWarning = string.Equals(
                    alveTroFolder,
                    AlveTroPaths.NormalizeRootFolder(applicationSettingsService.GetConfiguredAlveTroFolder()),
                    StringComparison.OrdinalIgnoreCase)
                ? null
                : $"{applicationSettingsService.GetConfiguredAlveTroFolder()} is not reachable right now, so {alveTroFolder} is being used";

            // The handlers run for these assignments too, so path warnings are shown. The guard
            // stops the paths from being written back.
            ImportPath = applicationSettingsService.GetDefaultImportPath();

            ExportPath = applicationSettingsService.GetDefaultExportPath();

            var networkImportValue = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.NetworkImportRoot, string.Empty);
            NetworkImportRoot = networkImportValue;

            var agingVendor = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.DaysBeforeOverwritingVendorStrategies, 1);
            AgingVendorDays = agingVendor;

            var agingPos = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.DaysBeforeOverwritingPosStrategies, 5);
            AgingPosDays = agingPos;

            SetFuturePriceOnClick = applicationSettingsService.GetValue(ApplicationSettingKey.SetFuturePriceOnClick, false);

            ShowStrategyExecutionSummary = applicationSettingsService.GetValue(ApplicationSettingKey.ShowStrategyExecutionSummary, true);

            MaxRecordOptions = [];
            // The loop runs from 25,000 to 500,000 in steps of 25,000, giving 20 entries, and
            // "Unlimited" (-1) makes 21. The labels use current-culture grouping, for example
            // "25,000".
            for (int i = 25000; i <= 500000; i += 25000)
                MaxRecordOptions.Add(new MaxRecordOption { Label = i.ToString("N0"), Value = i });
            MaxRecordOptions.Add(new MaxRecordOption { Label = "Unlimited", Value = -1 });

            var maxRecords = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.MaxRecords, 100000);
            // A saved value not in the list, for example 30000, falls back to the first option,
            // 25,000. The default, 100000, matches an entry.
            SelectedMaxRecords = MaxRecordOptions.FirstOrDefault(o => o.Value == maxRecords)
                                 ?? MaxRecordOptions.First();

            logger.LogDebug("Miscellaneous settings loaded");
        }
        catch (Exception ex)
        {
            // The error is logged and not rethrown. Values assigned before the failure remain.
            logger.LogError(ex, "Error loading Miscellaneous settings");
        }
        finally
        {
            // The flags are cleared in finally, so user edits persist after a failed load as well.
            _isLoading = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Each handler already writes its own setting, so saving returns a completed task.
    /// </summary>
    public Task SaveSettingsAsync() => Task.CompletedTask;
}
