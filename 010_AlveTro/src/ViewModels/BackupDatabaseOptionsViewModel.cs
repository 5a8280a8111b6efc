/*
 * Gathers the user's choices before a database backup runs: target folder, .bak file name,
 * compression, and whether to upload to the cloud. InitializeAsync must be called first. It fills
 * in the defaults, checks internet access and cloud settings, turns compression on, and restores
 * the saved upload preference only if an upload is possible now. The UploadToCloud setter refuses
 * true whenever CanUploadToCloud is false, and SavePreferencesAsync writes the current value back.
 * IDataErrorInfo validates the file name and directory, IsValid combines both checks, and
 * FullBackupPath is re-raised whenever either part changes.
 */
using System;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.IO;

namespace AlveTro.ViewModels;

/// <summary>
/// Collects backup destination, compression and cloud options (offline-aware) before the actual backup runs.
/// </summary>
[POCOViewModel]
public class BackupDatabaseOptionsViewModel : ViewModelBase, IDataErrorInfo
{
    private readonly IApiClientService apiClientService;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly ILogger<BackupDatabaseOptionsViewModel> logger;
    /// <summary>
    /// Backing field for UploadToCloud; it can become true only while CanUploadToCloud holds.
    /// </summary>
    private bool uploadToCloud;

    public virtual string BackupFileName { get; set; } = string.Empty;
    public virtual string BackupDirectory { get; set; } = string.Empty;

    protected BackupDatabaseOptionsViewModel(IGlobalFileConfigService globalFileConfigService,
        IApiClientService apiClientService,
        ApplicationSettingsService applicationSettingsService,
        ILogger<BackupDatabaseOptionsViewModel> logger)
    {
        this.apiClientService = apiClientService;
        this.applicationSettingsService = applicationSettingsService;
        this.logger = logger;
    }
    public virtual bool CompressBackup { get; set; }

    public virtual bool UploadToCloud
    {
        get => uploadToCloud;
        set
        {
            // The guard compares with the requested value. Setting true while uploads are
            // impossible stores false but still raises a change, so a bound checkbox re-reads
            // false.
            if (uploadToCloud != value)
            {
                uploadToCloud = value && CanUploadToCloud;
                RaisePropertyChanged(nameof(UploadToCloud));
            }
        }
    }

    public virtual bool IsInternetAvailable { get; set; }
    public virtual bool IsCloudConfigured { get; set; }

    /// <summary>
    /// Empty unless both the file name and the directory are set, so the view never shows a
    /// half-built path.
    /// </summary>
    public string FullBackupPath => string.IsNullOrEmpty(BackupFileName) || string.IsNullOrEmpty(BackupDirectory)
        ? string.Empty
        : Path.Combine(BackupDirectory, BackupFileName);

    /// <summary>
    /// Requires both conditions to be true; both are set by InitializeAsync and false before it
    /// runs.
    /// </summary>
    public virtual bool CanUploadToCloud => IsInternetAvailable && IsCloudConfigured;

    /// <summary>
    /// Reports the first failing condition, checking internet before configuration.
    /// </summary>
    public string CloudUploadTooltip
    {
        get
        {
            if (!IsInternetAvailable)
                return "No internet connection available";
            if (!IsCloudConfigured)
                return "Cloud storage not configured (Store Number or Vendor ID missing)";
            return "Upload backup to Azure Cloud Storage";
        }
    }

    public async System.Threading.Tasks.Task InitializeAsync(string defaultFileName, string defaultDirectory)
    {
        BackupFileName = defaultFileName;
        BackupDirectory = defaultDirectory;

        // Check connectivity/cloud config at open time so any cloud-connectivity issue surfaces on the options form instead of at backup-finished time.
        IsInternetAvailable = await apiClientService.InternetConnectionIsAvailableAsync();

        // A store number must be present and the vendor id must be zero or greater; a negative id
        // counts as not configured.
        IsCloudConfigured = !string.IsNullOrEmpty(applicationSettingsService.StoreNumber)
            && !(applicationSettingsService.PrimaryVendorId < 0);

        // Compression is switched on at every open, whatever the user chose last time.
        CompressBackup = true;

        // Defaults to false when nothing is saved, and is combined with CanUploadToCloud so an
        // offline open never starts checked.
        var savedUploadPreference = await applicationSettingsService.GetValueAsync<bool>(ApplicationSettingKey.BackupUploadToCloud, false);
        UploadToCloud = savedUploadPreference && CanUploadToCloud;

        // Notifies the view of all properties at once, so computed ones such as CanUploadToCloud
        // and CloudUploadTooltip refresh after the checks above.
        RaisePropertiesChanged();
    }

    /// <summary>
    /// Persists the upload-to-cloud checkbox so the next open defaults to the user's last choice.
    /// </summary>
    public async System.Threading.Tasks.Task SavePreferencesAsync()
    {
        // Failures are only logged, so the backup flow continues even if the preference is not
        // stored.
        try
        {
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.BackupUploadToCloud, UploadToCloud);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error saving backup preferences");
        }
    }

    public void BrowseBackupDirectory()
    {
        var dialogService = this.GetService<IFolderBrowserDialogService>();
        // Without a registered folder dialog service, browsing does nothing.
        if (dialogService == null)
            return;

        dialogService.StartPath = BackupDirectory;
        // The directory changes only when the dialog is confirmed; cancelling keeps the current
        // value.
        if (dialogService.ShowDialog())
        {
            BackupDirectory = dialogService.ResultPath;
            RaisePropertyChanged(nameof(FullBackupPath));
        }
    }

    /// <summary>
    /// Called by the POCO view model on BackupFileName changes, following the
    /// On&lt;Property&gt;Changed convention, so the combined path refreshes.
    /// </summary>
    protected virtual void OnBackupFileNameChanged()
    {
        RaisePropertyChanged(nameof(FullBackupPath));
    }

    protected virtual void OnBackupDirectoryChanged()
    {
        RaisePropertyChanged(nameof(FullBackupPath));
    }

    /// <summary>
    /// The object-level error is always empty; only the indexer reports errors, one property at a
    /// time.
    /// </summary>
    public string Error => string.Empty;

    /// <summary>
    /// Returns the first failing rule for a property, or an empty string when the value is valid or
    /// the name is not checked. Example: "data.BAK" passes because the extension check ignores
    /// case, while "data.bk" fails the last rule.
    /// </summary>
    public string this[string columnName]
    {
        get
        {
            string? error = null;

            switch (columnName)
            {
                case nameof(BackupFileName):
                    if (string.IsNullOrWhiteSpace(BackupFileName))
                        error = "Backup filename is required";
                    else if (BackupFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        error = "Filename contains invalid characters";
                    else if (!BackupFileName.EndsWith(".bak", StringComparison.OrdinalIgnoreCase))
                        error = "Backup filename must end with .bak";
                    break;

                // The directory must exist when it is checked, so the result can change even
                // though the property has not.
                case nameof(BackupDirectory):
                    if (string.IsNullOrWhiteSpace(BackupDirectory))
                        error = "Backup directory is required";
                    else if (!Directory.Exists(BackupDirectory))
                        error = "Directory does not exist";
                    break;
            }

            return error ?? string.Empty;
        }
    }

    /// <summary>
    /// Runs both indexer checks on each read, so it also picks up a directory that has been removed
    /// since it was chosen.
    /// </summary>
    public bool IsValid => string.IsNullOrEmpty(this[nameof(BackupFileName)])
                        && string.IsNullOrEmpty(this[nameof(BackupDirectory)]);
}
