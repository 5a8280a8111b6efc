namespace AlveTro.Database.Services;

/// <summary>
/// BlobContainer must be non-null for UploadToBlob to have any effect; Metadata drives both the
/// extended properties and the companion file.
/// </summary>
public record BackupOptions(
    bool ZipAfterBackup = false,
    bool UploadToBlob = false,
    string? BlobContainer = null,
    AlveTro.Common.Models.BackupMetadata? Metadata = null);

/// <summary>
/// FilePath is empty whenever Success is false.
/// </summary>
public record BackupResult(
    bool Success,
    string FilePath,
    Exception? Error = null);

/// <summary>
/// RehydrateUserDatabase re-links the restored database's SQL users to the same-named logins of
/// this server, since a backup from another server leaves them orphaned.
/// </summary>
public record RestoreOptions(
    bool OverwriteIfExists = false,
    string? RenameTo = null,
    bool DeleteAfterRestore = false,
    bool RehydrateUserDatabase = false);

public record RestoreResult(
    bool Success,
    string DatabaseName,
    Exception? Error = null);
