using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Services;

/// <summary>
/// Orchestrates the post-backup workflow.
/// </summary>
public interface IBackupWorkflowService
{
    /// <summary>
    /// Gets the logical database name for backups.
    /// </summary>
    string OfficialBackupDatabaseName();

    /// <summary>
    /// Gets the backup container name.
    /// </summary>
    string GetCloudContainerName();

    /// <summary>
    /// Uploads a backup file to cloud storage, trying the upload up to maxRetries times.
    /// </summary>
    Task<(bool Success, string CloudUrl)> UploadBackupToCloudAsync(
        string backupFilePath,
        BackupMetadata metadata,
        Action<string> onStatus,
        string folder = "databasebackups",
        int filesToKeep = 3,
        int maxRetries = 1);

    /// <summary>
    /// Uploads a strategy-only backup zip to cloud storage.
    /// </summary>
    Task<(bool Success, string CloudUrl)> UploadStrategyBackupToCloudAsync(
        string zipFilePath,
        Action<string> onStatus);
}
