using AlveTro.ClassLibraries.BlobService.ResponseModels;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace AlveTro.Services;

/// <summary>
/// Single source of truth for the cloud side of database backups.
/// Every backup flow (manual backup, server-task local, server-task bundled, update backup) and
/// every restore-flavor download (database restore, strategy restore) must go through this service.
/// Don't call ApiClientService.RequestBlobCleanupAsync / AzureBlobService.UploadFileToBlobAsync /
/// CheckUploadAbilityAsync from a ViewModel or task.
/// </summary>
public class BackupWorkflowService : IBackupWorkflowService
{
    private ILogger<BackupWorkflowService> logger;
    private ApplicationSettingsService applicationSettingsService;
    private IApiClientService apiClientService;
    private AzureBlobService azureBlobService;
    private IBackupMetadataProvider backupMetadataProvider;

    public const string StrategyBackupFolder = "strategybackups";

    public BackupWorkflowService(
        ILogger<BackupWorkflowService> logger,
        ApplicationSettingsService applicationSettingsService,
        IApiClientService apiClientService,
        AzureBlobService azureBlobService,
        IBackupMetadataProvider backupMetadataProvider)
    {
        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
        this.apiClientService = apiClientService;
        this.azureBlobService = azureBlobService;
        this.backupMetadataProvider = backupMetadataProvider;
    }

    /// <summary>
    /// Convenience for strategy-only backups: builds metadata through the metadata provider
    /// and uploads to the strategybackups folder.
    /// </summary>
    public Task<(bool Success, string CloudUrl)> UploadStrategyBackupToCloudAsync(string zipFilePath, Action<string> onStatus)
    {
        // Strategy backups keep the three newest copies in their own folder, apart from the
        // database backups.
        return this.UploadBackupToCloudAsync(
            zipFilePath,
            this.backupMetadataProvider.CreateMetadata(),
            onStatus,
            folder: StrategyBackupFolder,
            filesToKeep: 3);
    }

    /// <summary>
    /// Returns the cloud container name for this store's backups: <c>{vendor}{storeId}</c>, lower-case,
    /// leading zeros stripped from the store ID.
    /// </summary>
    public string GetCloudContainerName()
    {
        string storeNumber = this.applicationSettingsService.StoreNumber ?? string.Empty;
        if (!string.IsNullOrEmpty(storeNumber))
        {
            // Leading zeros are stripped, e.g. "0042" becomes "42"; an all-zero number such as
            // "000" becomes "0" rather than empty.
            storeNumber = storeNumber.TrimStart('0');
            if (string.IsNullOrEmpty(storeNumber)) storeNumber = "0";
        }
        string vendorReference = this.applicationSettingsService.PrimaryVendorNameShort ?? string.Empty;
        // Invariant lower-casing keeps the container name the same on every machine culture.
        return $"{vendorReference}{storeNumber}".ToLower(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// File name under which a .bak database backup is stored.
    /// </summary>
    public string OfficialBackupDatabaseName()
    {
        try
        {
            // Non-alphanumeric characters are removed before title-casing, e.g. "joe's  market"
            // becomes "Joes  Market".
            string storeName = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(
                Regex.Replace(applicationSettingsService.StoreName.ToLower(), @"[^A-Za-z0-9 ]", string.Empty));

            // The Replace chain runs spaces to underscores, then collapses "___" and "__" to one
            // underscore; longer runs can still leave a doubled underscore.
            return $"{applicationSettingsService.PrimaryVendorNameShort}_{applicationSettingsService.StoreNumber}_{storeName}_{applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemTypeName}_{DateTime.Now:yyyy-MM-dd_HHmmss}.bak"
                .Replace(" ", "_")
                .Replace("___", "_")
                .Replace("__", "_");
        }
        catch { /* swallow */ }
        return string.Empty;
    }

    /// <summary>
    /// Uploads a ZIP backup to cloud storage and triggers blob cleanup.
    /// </summary>
    public async Task<(bool Success, string CloudUrl)> UploadBackupToCloudAsync(
        string backupFilePath,
        BackupMetadata metadata,
        Action<string> onStatus,
        string folder = "databasebackups",
        int filesToKeep = 3,
        int maxRetries = 1)
    {
        try
        {
            // Only .zip files are accepted, case-insensitively; anything else fails before any
            // cloud call.
            if (!backupFilePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                this.logger.LogError("Cloud upload requires ZIP format. File: {FilePath}", backupFilePath);
                return (false, string.Empty);
            }

            onStatus("Uploading backup to cloud...");

            string containerName = this.GetCloudContainerName();
            // The client is initialized for the backup account on each call, before the
            // availability check uses it.
            this.azureBlobService.Initialize(AzureStorageAccountType.DatabaseBackups);

            var availability = await this.azureBlobService.CheckUploadAbilityAsync(containerName, folder);
            // A null availability result is treated the same as a failed check.
            if (availability == null || !availability.Success)
            {
                this.logger.LogError("Cloud upload availability check failed: {ErrorMessage}", availability?.ErrorMessage);
                return (false, string.Empty);
            }

            onStatus("Uploading file to cloud storage...");

            Dictionary<string, string> metadataDictionary = metadata.ToMetadataDictionary();

            // The upload is tried up to maxRetries times before it counts as failed.
            UploadFilesToBlobsResponseModel uploadResult;
            int attempt = 0;
            do
            {
                uploadResult = await this.azureBlobService.UploadFileToBlobAsync(
                    backupFilePath,
                    containerName,
                    folder,
                    metadataDictionary);
            }
            while (!uploadResult.Success && ++attempt < maxRetries);

            if (uploadResult.Success)
            {
                onStatus("Cleaning up old cloud backups...");
                // Cleanup runs only after a successful upload, so a failed upload never prunes
                // existing copies.
                await this.apiClientService.RequestBlobCleanupAsync(
                    this.applicationSettingsService.PrimaryVendorNameShort,
                    this.applicationSettingsService.StoreNumber,
                    folder,
                    filesToKeep);
                // The URL is built from the container, folder and lower-cased file name rather
                // than returned by the upload call.
                string fileName = (folder + "/" + Path.GetFileName(backupFilePath)).ToLower();
                string cloudUrl = "https://backups.storage.example/" + containerName + "/" + fileName;
                this.logger.LogInformation("Backup successfully uploaded to cloud: {CloudUrl}", cloudUrl);
                return (true, cloudUrl);
            }
            else
            {
                this.logger.LogError("Cloud upload failed for: {FilePath}", backupFilePath);
                return (false, string.Empty);
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "Error uploading backup to cloud");
            // Every failure is reported as (false, empty string) rather than thrown.
            return (false, string.Empty);
        }
    }
}
