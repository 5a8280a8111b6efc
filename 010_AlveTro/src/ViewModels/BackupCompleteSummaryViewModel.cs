/*
 * Holds and shows the result of a finished database backup. Initialize stores the local path,
 * cloud URL and flags, reads the file's name, folder, size and creation time from disk, and builds
 * the blob path. HasCloudBackup, CloudUploadFailed and HeaderText are computed from those stored
 * values, so Initialize must run before the view reads them. CopyCloudLink asks the blob service
 * for a seven-day read link to CloudPath in ContainerName and puts it on the clipboard.
 * ShowInExplorer opens Explorer on the file, or on its folder if the file is gone. Errors in both
 * actions are logged and shown through the message box service when one is registered.
 */
using System;
using System.IO;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Helper;
using AlveTro.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels;

/// <summary>
/// ViewModel for the backup complete summary dialog displaying local and cloud paths.
/// </summary>
[POCOViewModel]
public class BackupCompleteSummaryViewModel : ViewModelBase
{
    private readonly ILogger<BackupCompleteSummaryViewModel> logger;
    /// <summary>
    /// Used only by CopyCloudLink, which initializes it for the Documents account type before each
    /// link request.
    /// </summary>
    private readonly AzureBlobService azureBlobService;

    public virtual string LocalFilePath { get; set; } = string.Empty;
    public virtual string CloudUrl { get; set; } = string.Empty;
    public virtual string ContainerName { get; set; } = string.Empty;
    /// <summary>
    /// Text produced by FormatFileSize; it stays empty when the file was not found during
    /// Initialize.
    /// </summary>
    public virtual string FileSize { get; set; } = string.Empty;
    public virtual string FileName { get; set; } = string.Empty;
    public virtual string DirectoryPath { get; set; } = string.Empty;
    /// <summary>
    /// Blob name inside the container, set only when HasCloudBackup is true; CopyCloudLink needs it
    /// to be non-empty.
    /// </summary>
    public virtual string CloudPath { get; set; } = string.Empty;

    protected BackupCompleteSummaryViewModel(
        ILogger<BackupCompleteSummaryViewModel> logger,
        AzureBlobService azureBlobService)
    {
        this.logger = logger;
        this.azureBlobService = azureBlobService;
    }
    public virtual bool WasCompressed { get; set; }
    public virtual bool WasUploaded { get; set; }
    public virtual DateTime FileCreationTime { get; set; }

    /// <summary>
    /// Needs both the upload flag and a non-empty URL, so wasUploaded with an empty cloudUrl still
    /// counts as local-only.
    /// </summary>
    public virtual bool HasCloudBackup => WasUploaded && !string.IsNullOrEmpty(CloudUrl);

    /// <summary>Whether a cloud upload was attempted. Only <see cref="WasUploaded"/> distinguishes whether it actually succeeded.</summary>
    public virtual bool CloudUploadRequested { get; set; }

    /// <summary>
    /// True when a cloud upload was requested but the file ended up local-only.
    /// </summary>
    public virtual bool CloudUploadFailed => CloudUploadRequested && !HasCloudBackup;
    /// <summary>
    /// The local-only wording is chosen only when an upload was requested and no cloud backup
    /// resulted.
    /// </summary>
    public virtual string HeaderText => CloudUploadFailed
        ? "Database Backed Up on This Computer Only"
        : "Database Backup Completed Successfully!";

    public void Initialize(string localFilePath, string cloudUrl, bool wasCompressed, bool wasUploaded, string containerName, bool cloudUploadRequested = false)
    {
        LocalFilePath = localFilePath;
        CloudUrl = cloudUrl;
        WasCompressed = wasCompressed;
        WasUploaded = wasUploaded;
        ContainerName = containerName;
        CloudUploadRequested = cloudUploadRequested;

        // File details are read only if the file exists; otherwise FileName, DirectoryPath and
        // FileSize keep their earlier values (empty on a new instance) and FileCreationTime stays
        // default.
        if (!string.IsNullOrEmpty(localFilePath) && File.Exists(localFilePath))
        {
            var fileInfo = new FileInfo(localFilePath);
            FileName = fileInfo.Name;
            DirectoryPath = fileInfo.DirectoryName ?? string.Empty;
            FileSize = FormatFileSize(fileInfo.Length);
            FileCreationTime = fileInfo.CreationTime;
        }

        // HasCloudBackup reads the values assigned above, so this check must come after them; the
        // blob path uses FileName, which is empty if the file was missing.
        if (HasCloudBackup)
        {
            CloudPath = "databasebackups/" + FileName;
        }

        logger.LogInformation("Backup summary initialized - Local: {LocalFile}, Cloud: {CloudUrl}", localFilePath, cloudUrl);
    }

    /// <summary>
    /// Generates a read link for the backup blob, valid for 7 days, and copies it to the clipboard.
    /// </summary>
    public async void CopyCloudLink()
    {
        try
        {
            const string noInternetMessage = "A download link could not be created right now. Check the internet connection and try again.";

            // Stays null when the container or path is missing, which leads to the same warning as
            // a failed request.
            string? readLink = null;
            if (!string.IsNullOrEmpty(ContainerName) && !string.IsNullOrEmpty(CloudPath))
            {
                azureBlobService.Initialize(AzureStorageAccountType.Documents);
                // The blob name is lower-cased before the request, and the link expires after
                // seven days.
                readLink = await azureBlobService.GetReadLinkAsync(ContainerName, CloudPath.ToLower(), TimeSpan.FromDays(7));
            }

            // Any null or empty link, whether from missing data or from the service, ends with the
            // warning and copies nothing.
            if (string.IsNullOrEmpty(readLink))
            {
                MessageBoxService?.ShowMessage(noInternetMessage, "Download Link", MessageButton.OK, MessageIcon.Warning);
                return;
            }

            System.Windows.Clipboard.SetText(readLink);
            logger.LogInformation("Copied cloud backup SAS download link to clipboard");
            MessageBoxService?.ShowMessage("The download link has been copied to your clipboard.\n\nYou can paste it to download this backup again — the link stays valid for 7 days.", "Download Link Copied", MessageButton.OK, MessageIcon.Information);
        }
        catch (Exception ex)
        {
            // Failures from the blob service or the clipboard end here; they are logged and shown
            // with the exception message.
            logger.LogError(ex, "Error copying cloud backup link to clipboard");
            MessageBoxService?.ShowMessage("Error copying link: " + ex.Message, "Error", MessageButton.OK, MessageIcon.Error);
        }
    }

    public void ShowInExplorer()
    {
        try
        {
            // First choice: Explorer opens the parent folder with the backup selected, and the
            // path is quoted so that spaces survive.
            if (!string.IsNullOrEmpty(LocalFilePath) && File.Exists(LocalFilePath))
            {
                ProcessHelper.StartProcess("explorer.exe", "/select,\"" + LocalFilePath + "\"");
                logger.LogInformation("Opened Explorer and selected: {File}", LocalFilePath);
                return;
            }

            // Fallback when the file is gone: open the stored directory. If neither exists,
            // nothing happens and no message is shown.
            if (!string.IsNullOrEmpty(DirectoryPath) && Directory.Exists(DirectoryPath))
            {
                ProcessHelper.StartProcess(DirectoryPath, "");
                logger.LogInformation("Opened backup folder: {Directory}", DirectoryPath);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error opening Explorer");
            MessageBoxService?.ShowMessage("Error opening Explorer: " + ex.Message, "Error", MessageButton.OK, MessageIcon.Error);
        }
    }

    /// <summary>
    /// Resolved on each access and null when the view registers no message box service, so callers
    /// use the null-conditional operator.
    /// </summary>
    protected virtual IMessageBoxService? MessageBoxService =>
        this.GetService<IMessageBoxService>();

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or TB is reached, then prints at most two
    /// decimals. Example: 1,572,864 bytes becomes 1536 KB, then 1.5 MB. Zero bytes gives "0 B".
    /// </summary>
    private string FormatFileSize(long bytes)
    {
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        double dblBytes = bytes;
        int i = 0;

        while (dblBytes >= 1024 && i < suffix.Length - 1)
        {
            dblBytes /= 1024;
            i++;
        }

        return $"{dblBytes:0.##} {suffix[i]}";
    }
}
