/*
 * Contract for restoring a database from a source path; sourceIsBlob marks the path as blob
 * storage in blobContainer, and progress reporting is optional.
 */
namespace AlveTro.Database.Services;

public interface ISqlRestoreService
{
    Task<RestoreResult> RestoreFromSourceAsync(
        string sourcePath,
        bool sourceIsBlob,
        string connectionMasterString,
        string? blobContainer,
        RestoreOptions options,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
}
