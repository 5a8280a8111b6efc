/*
 * Contract for backing up a database to a file with options and optional progress reports, and for
 * looking up the server's backup directory, which can be null.
 */
namespace AlveTro.Database.Services;

public interface ISqlBackupService
{
    Task<BackupResult> BackupDatabaseToFileAsync(
        string connectionString,
        string backupFilePath,
        BackupOptions options,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);

    Task<string?> GetServerBackupDirectoryAsync(
        string connectionString,
        CancellationToken cancellationToken = default);
}
