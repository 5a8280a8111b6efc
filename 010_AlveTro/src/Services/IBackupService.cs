using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Services;
/// <summary>
/// Local-file and cloud backup and restore of strategy settings, across the V1, V2 and V3 formats.
/// </summary>
public interface IBackupService
{
    string BackupFileName { get; }
    string StrategyFileBackupDirectory { get; }

    Task<BackupDataToLocalFileResult> BackupDataToFileAsync(BackupRestoreOptions options);
    /// <summary>
    /// Synchronous legacy loader; LoadBackupFileAsync also reports which format it detected.
    /// </summary>
    BackupDataModel LoadBackupDataModelFromFile(string fileName);

    /// <summary>
    /// Loads a backup file and analyzes its format version.
    /// </summary>
    /// <param name="fileName">Path to the backup file</param>
    /// <returns>Tuple with the backup model (V2 internal), detected version, and the error when loading failed</returns>
    Task<(BackupDataModelV2? backup, BackupFormatVersion formatVersion, string? error)> LoadBackupFileAsync(string fileName);
    /// <summary>
    /// Legacy restore; the model argument is nullable, so a failed load can be passed straight in.
    /// </summary>
    Task<bool> RestoreBackupDataModelSettings(
        BackupDataModel? blobBackupFile,
        BackupRestoreOptions backupRestoreOptions);

    Task<bool> RestoreBackupDataModelV2Settings(
        BackupDataModelV2? backupModel,
        BackupRestoreOptions options);

    /// <summary>
    /// Synchronous version of SendStrategyToCloudAsync. force controls whether the send happens
    /// even when it would otherwise be skipped.
    /// </summary>
    void SendStrategyToCloud(bool force, BackupRestoreOptions backupRestoreOptions);
    Task<BackupDataToCloudResult> SendStrategyToCloudAsync(bool force, BackupRestoreOptions backupRestoreOptions);

    /// <summary>
    /// Sends the full strategy backup (<see cref="BackupRestoreOptions.BackupAll"/>) to the cloud.
    /// coreSendIfDirty true (the default) lets the send be skipped when nothing changed; false
    /// forces it.
    /// </summary>
    Task<BackupDataToCloudResult> SendStrategyToCloudAsync(bool coreSendIfDirty = true);

    // ==================== Cloud-Ready (V3) Backup Methods ====================

    /// <summary>
    /// Creates a new backup file.
    /// </summary>
    Task<BackupDataToLocalFileResult> BackupDataToFileV2Async(BackupRestoreOptions options);

    /// <summary>
    /// Creates a new backup file in V3 format (cloud-ready).
    /// </summary>
    Task<BackupDataToLocalFileResult> BackupDataToFileV3Async(BackupRestoreOptions options);

    /// <summary>
    /// Restores settings from a V3 backup file.
    /// </summary>
    Task<BackupRestoreResult> RestoreBackupDataModelV3Settings(
        BackupDataModelV3? backupModel,
        BackupRestoreOptions options);

    /// <summary>
    /// Loads and parses a V3 backup file.
    /// </summary>
    Task<(BackupDataModelV3? backup, BackupFormatVersion formatVersion, string? error)> LoadBackupFileV3Async(string fileName);
}
