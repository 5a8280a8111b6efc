using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Services;

/// <summary>
/// Creates metadata for backup files from the current application state.
/// </summary>
public interface IBackupMetadataProvider
{
    /// <summary>
    /// Creates metadata for a backup file based on current application state.
    /// </summary>
    BackupMetadata CreateMetadata();

    /// <summary>
    /// Compresses a backup file together with its metadata.
    /// </summary>
    Task<string> CompressBackupWithMetadataAsync(string bakFilePath, BackupMetadata metadata, IProgress<double>? progress = null);
}
