/*
 * Lets the user pick a strategy backup to restore, either a local file (tab 0) or a cloud blob
 * (tab 1). Loaded fills LocalFiles from the backup directory, and Browse can add any other file to
 * that list. The cloud list is fetched lazily the first time tab 1 is shown, guarded by
 * _hasScannedCloud. A chosen cloud entry is turned into a local JSON path by
 * DownloadAndExtractSelectedCloudAsync. CopyCloudLink puts a time-limited read link on the
 * clipboard. The selection and tab change handlers raise HasSelection and IsCloudSelected, because
 * those computed properties get no change notification of their own.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using Azure.Storage.Blobs;
using AlveTro.ClassLibraries.BlobService.ResponseModels;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class RestoreStrategyPickerViewModel : ViewModelBase
{
    private readonly ILogger<RestoreStrategyPickerViewModel> logger;
    private readonly IBackupService backupService;
    private readonly IBackupWorkflowService backupWorkflowService;
    private readonly AzureBlobService azureBlobService;
    /// <summary>
    /// This flag is set when a cloud load starts and is never reset. Switching back to tab 1
    /// therefore never rescans, even after a failed load, though LoadCloudAsync can still be called
    /// directly.
    /// </summary>
    private bool _hasScannedCloud;

    public virtual ObservableCollection<LocalStrategyBackupItem> LocalFiles { get; set; } = [];
    public virtual ObservableCollection<CloudStrategyBackupItem> CloudEntries { get; set; } = [];
    public virtual string CloudStatusMessage { get; set; } = string.Empty;

    public RestoreStrategyPickerViewModel(
        ILogger<RestoreStrategyPickerViewModel> logger,
        IBackupService backupService,
        IBackupWorkflowService backupWorkflowService,
        AzureBlobService azureBlobService)
    {
        this.logger = logger;
        this.backupService = backupService;
        this.backupWorkflowService = backupWorkflowService;
        this.azureBlobService = azureBlobService;
    }

    /// <summary>0 → the tab that lists local backups, 1 → the tab that lists cloud backups.</summary>
    public virtual int SelectedTabIndex { get; set; }

    public virtual LocalStrategyBackupItem? SelectedLocalFile { get; set; }
    public virtual CloudStrategyBackupItem? SelectedCloudEntry { get; set; }

    public virtual bool IsLoading { get; set; }
    public virtual double DownloadProgress { get; set; }

    public bool IsCloudSelected => SelectedTabIndex == 1;

    /// <summary>Full path of the selected local backup file.</summary>
    public string? SelectedLocalFilePath => SelectedLocalFile?.FullPath;

    /// <summary>
    /// This value depends on the visible tab. A local selection does not count while the cloud tab
    /// is shown, and a cloud selection does not count on the local tab.
    /// </summary>
    public virtual bool HasSelection => IsCloudSelected ? SelectedCloudEntry != null : SelectedLocalFile != null;

    protected IOpenFileDialogService OpenFileDialogService => this.GetService<IOpenFileDialogService>();

    /// <summary>
    /// Only local backups are read here. Cloud access waits until the user opens the cloud tab.
    /// </summary>
    public void Loaded()
    {
        LoadLocalFiles();
    }

    private void LoadLocalFiles()
    {
        try
        {
            var items = new List<LocalStrategyBackupItem>();
            var directory = backupService.StrategyFileBackupDirectory;

            // A missing directory yields an empty list. LocalFiles is still replaced and the
            // selection becomes null.
            if (Directory.Exists(directory))
            {
                // The two patterns do not overlap, so no file is listed twice. Their order does
                // not matter, because the list is sorted by date below.
                var files = Directory.GetFiles(directory, "*.json")
                                     .Concat(Directory.GetFiles(directory, "*.zip"));

                foreach (var file in files)
                {
                    var fileInfo = new FileInfo(file);
                    items.Add(new LocalStrategyBackupItem
                    {
                        FileName = fileInfo.Name,
                        FullPath = fileInfo.FullName,
                        BackupDate = fileInfo.LastWriteTime,
                        SizeText = FormatSize(fileInfo.Length),
                    });
                }
            }

            // Entries are sorted by last write time, newest first, and the newest is preselected.
            // For example, with files written on the 3rd and the 5th, the one from the 5th comes
            // first and is selected.
            LocalFiles = new ObservableCollection<LocalStrategyBackupItem>(items.OrderByDescending(x => x.BackupDate));
            SelectedLocalFile = LocalFiles.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // On failure the previous LocalFiles and selection are kept and the error is only
            // logged.
            logger.LogWarning(ex, "Error listing local strategy backups");
        }
    }

    public void Browse()
    {
        OpenFileDialogService.Title = "Select Strategy Backup File";
        OpenFileDialogService.Filter = "Backup Files (*.json;*.zip)|*.json;*.zip|JSON Files (*.json)|*.json|ZIP Files (*.zip)|*.zip|All Files (*.*)|*.*";

        // InitialDirectory is only reachable on the concrete DevExpress base class, hence the
        // cast. It is set only when the backup directory exists.
        if (Directory.Exists(backupService.StrategyFileBackupDirectory))
            ((DevExpress.Mvvm.UI.FileDialogServiceBase)(object)OpenFileDialogService).InitialDirectory = backupService.StrategyFileBackupDirectory;

        // Cancelling the dialog changes neither the list nor the selection.
        if (!OpenFileDialogService.ShowDialog())
            return;

        var path = OpenFileDialogService.Files.First().GetFullName();

        // Paths are matched case-insensitively, so picking a file already listed just selects it
        // instead of adding a duplicate row.
        var existing = LocalFiles.FirstOrDefault(x => string.Equals(x.FullPath, path, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            var fileInfo = new FileInfo(path);
            existing = new LocalStrategyBackupItem
            {
                FileName = fileInfo.Name,
                FullPath = fileInfo.FullName,
                BackupDate = fileInfo.Exists ? fileInfo.LastWriteTime : DateTime.Now,
                SizeText = fileInfo.Exists ? FormatSize(fileInfo.Length) : string.Empty,
            };
            // A browsed file goes to the top regardless of its date, so the list is no longer
            // strictly newest-first.
            LocalFiles.Insert(0, existing);
        }

        // Switching to the local tab first makes HasSelection evaluate the local selection. The
        // selection change that follows raises it again with the new file.
        SelectedTabIndex = 0;
        SelectedLocalFile = existing;
    }

    protected void OnSelectedTabIndexChanged()
    {
        RaisePropertyChanged(nameof(IsCloudSelected));
        RaisePropertyChanged(nameof(HasSelection));

        // This is fire-and-forget. LoadCloudAsync catches its own exceptions and reports them
        // through CloudStatusMessage.
        if (SelectedTabIndex == 1 && !_hasScannedCloud)
            _ = LoadCloudAsync();
    }

    protected void OnSelectedLocalFileChanged() => RaisePropertyChanged(nameof(HasSelection));
    protected void OnSelectedCloudEntryChanged() => RaisePropertyChanged(nameof(HasSelection));

    public async Task LoadCloudAsync()
    {
        // The flag is set before any await, so a second switch to tab 1 during the load does not
        // start a parallel scan.
        _hasScannedCloud = true;
        IsLoading = true;
        CloudStatusMessage = "Loading cloud backup history...";

        try
        {
            // The blob service is initialised for the backup storage account on every load, before
            // any container call.
            azureBlobService.Initialize(AzureStorageAccountType.StrategyEventDiscountBackup);

            var containerName = backupWorkflowService.GetCloudContainerName();
            if (string.IsNullOrEmpty(containerName))
            {
                CloudStatusMessage = "Store/vendor is not configured.";
                // Returning here still runs the finally block, and CloudEntries keeps whatever it
                // held before.
                return;
            }

            var result = await azureBlobService.GetContainerBlobsAsync(containerName, "strategybackups", "rl");
            var items = new List<CloudStrategyBackupItem>();

            if (result?.ContainerBlobs != null)
            {
                foreach (var blob in result.ContainerBlobs)
                {
                    // Only zip blobs whose file name (not the full blob path) starts with
                    // strategybackup are kept. A blob named folder/strategybackup-1.zip passes,
                    // while folder/notes.zip and strategybackup.json are skipped.
                    if (!blob.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
                        !Path.GetFileName(blob.Name).StartsWith("strategybackup", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Each blob gets its own try, so one unreadable blob is logged and skipped
                    // while the rest are still listed.
                    try
                    {
                        // Each kept blob costs one properties request, which supplies the size,
                        // the last-modified time and the metadata.
                        var properties = await blob.GetPropertiesAsync();
                        var metadata = properties.Value.Metadata;

                        // Prefer the backup date stored in the blob metadata over its last-modified time.
                        var backupDate = properties.Value.LastModified.LocalDateTime;
                        var storeNumber = string.Empty;
                        var appVersion = string.Empty;
                        if (metadata != null)
                        {
                            // The metadata date replaces the last-modified time only if it parses.
                            // It is used as parsed, without time-zone conversion.
                            if (metadata.TryGetValue("MM_Backup_Date", out var dateStr) &&
                                DateTime.TryParse(dateStr, out var parsedDate))
                                backupDate = parsedDate;

                            // TryGetValue sets the out value to null when the key is missing,
                            // which is why the item uses ?? string.Empty.
                            metadata.TryGetValue("MM_Backup_StoreNumber", out storeNumber);
                            metadata.TryGetValue("MM_Backup_AppVersion", out appVersion);
                        }

                        items.Add(new CloudStrategyBackupItem
                        {
                            DisplayName = Path.GetFileName(blob.Name),
                            BlobName = blob.Name,
                            BackupDate = backupDate,
                            SizeText = FormatSize(properties.Value.ContentLength),
                            StoreNumber = storeNumber ?? string.Empty,
                            AppVersion = appVersion ?? string.Empty,
                            Blob = blob,
                        });
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Error reading strategy backup blob {Blob}", blob.Name);
                    }
                }
            }

            // As with local files, entries are newest first and the first one is preselected. An
            // empty status text means the list has entries.
            CloudEntries = new ObservableCollection<CloudStrategyBackupItem>(items.OrderByDescending(x => x.BackupDate));
            CloudStatusMessage = CloudEntries.Count == 0 ? "No cloud backups found." : string.Empty;
            SelectedCloudEntry = CloudEntries.FirstOrDefault();
        }
        catch (Exception ex)
        {
            // On failure CloudEntries is left as it was, and because _hasScannedCloud stays true
            // the tab switch will not retry.
            CloudStatusMessage = $"Error loading cloud backups: {ex.Message}";
            logger.LogWarning(ex, "Error loading cloud strategy backup list");
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Downloads the selected cloud backup zip into the local backup directory and
    /// extracts it. Returns the extracted JSON path, or null on failure.
    /// </summary>
    public async Task<string?> DownloadAndExtractSelectedCloudAsync()
    {
        // This returns null both when nothing is selected and when the entry carries no blob
        // client.
        if (SelectedCloudEntry?.Blob == null)
            return null;

        try
        {
            var dir = backupService.StrategyFileBackupDirectory;
            Directory.CreateDirectory(dir);

            // The zip is saved under the blob's file name in the local backup directory. Any file
            // of that name is deleted first.
            var zipPath = Path.Combine(dir, Path.GetFileName(SelectedCloudEntry.BlobName));
            if (File.Exists(zipPath))
                File.Delete(zipPath);

            await SelectedCloudEntry.Blob.DownloadToAsync(zipPath);

            using (var archive = System.IO.Compression.ZipFile.OpenRead(zipPath))
            {
                // Only the first entry ending in .json is extracted, and any other entries are
                // ignored.
                var jsonEntry = archive.Entries.FirstOrDefault(e => e.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase));
                if (jsonEntry == null)
                {
                    logger.LogWarning("Downloaded strategy backup zip has no .json entry: {Zip}", zipPath);
                    return null;
                }

                // Using the entry's Name rather than FullName drops folders inside the zip, so the
                // JSON lands directly in the backup directory. Overwrite replaces any file with
                // the same name. The downloaded zip is left in the same directory.
                var jsonPath = Path.Combine(dir, jsonEntry.Name);
                jsonEntry.ExtractToFile(jsonPath, overwrite: true);
                return jsonPath;
            }
        }
        catch (Exception ex)
        {
            // Download or extraction errors are logged and reported as null, just like a zip
            // without JSON, so callers cannot tell the two apart.
            logger.LogError(ex, "Error downloading/extracting cloud strategy backup");
            return null;
        }
    }

    /// <summary>
    /// The link lifetime in days is also used in the confirmation text, so the message always
    /// matches the lifetime requested.
    /// </summary>
    private const int CloudLinkValidDays = 7;

    /// <summary>
    /// Copies a download link for the selected cloud backup to the clipboard.
    /// The link carries a SAS token, so it can be pasted to anyone to download
    /// that backup without the original login — it stays valid for the duration
    /// shown in the dialog.
    /// </summary>
    public async void CopyCloudLink(CloudStrategyBackupItem? item)
    {
        if (item is null || string.IsNullOrEmpty(item.BlobName))
            return;

        try
        {
            var containerName = backupWorkflowService.GetCloudContainerName();
            azureBlobService.Initialize(AzureStorageAccountType.StrategyEventDiscountBackup);
            var downloadUrl = await azureBlobService.GetReadLinkAsync(
                containerName,
                item.BlobName,
                TimeSpan.FromDays(CloudLinkValidDays));

            // When no URL comes back, a warning is shown and the clipboard is left untouched.
            if (string.IsNullOrEmpty(downloadUrl))
            {
                var dialogs = this.GetService<IMessageBoxService>();
                dialogs?.ShowMessage(
                    "A download link could not be created right now. Check the internet connection and try again.",
                    "Download Link",
                    MessageButton.OK,
                    MessageIcon.Warning);
                return;
            }

            // Any failure from here on, including the clipboard call, is only logged, and no
            // message box is shown.
            System.Windows.Clipboard.SetText(downloadUrl);
            logger.LogInformation("Copied SAS download link for {Blob}", item.BlobName);
            var messageBox = this.GetService<IMessageBoxService>();
            messageBox?.ShowMessage(
                "The download link has been copied to your clipboard.\n\n" +
                $"You can paste it to download this backup again — the link stays valid for {CloudLinkValidDays} days.",
                "Download Link Copied",
                MessageButton.OK,
                MessageIcon.Information);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error copying SAS link for {Blob}", item.BlobName);
        }
    }

    /// <summary>
    /// Sizes use binary units with one decimal. For example, 500 gives "500 B", 1536 gives "1.5 KB"
    /// and 1048576 gives "1.0 MB". The decimal separator follows the current culture.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes >= 1024 * 1024)
            return $"{bytes / (1024.0 * 1024):F1} MB";
        if (bytes >= 1024)
            return $"{bytes / 1024.0:F1} KB";
        return $"{bytes} B";
    }

    /// <summary>
    /// This is a row for the local tab. Its plain properties raise no change notifications, so
    /// edits after it is listed are not shown.
    /// </summary>
    public class LocalStrategyBackupItem
    {
        public string FileName { get; set; } = string.Empty;
        public string FullPath { get; set; } = string.Empty;
        public DateTime BackupDate { get; set; }
        public string SizeText { get; set; } = string.Empty;
    }

    /// <summary>
    /// This is a row for the cloud tab. It keeps the BlobClient so a later download can reuse it,
    /// while the link copy uses BlobName.
    /// </summary>
    public class CloudStrategyBackupItem
    {
        public string DisplayName { get; set; } = string.Empty;
        public string BlobName { get; set; } = string.Empty;
        public DateTime BackupDate { get; set; }
        public string SizeText { get; set; } = string.Empty;
        public string StoreNumber { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public BlobClient? Blob { get; set; }
    }
}
