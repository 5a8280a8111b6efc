using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Services;

/// <summary>
/// Local copy of the remote version-history table (<c>LocalVersionHistory</c>
/// in the user's own database). Pulled down on demand and kept for offline
/// use; <see cref="StampInstalledVersionAsync"/> records which version each
/// summary actually arrived in.
/// </summary>
public interface IVersionHistoryService
{
    /// <summary>Creates the local table if it is missing. Idempotent.</summary>
    System.Threading.Tasks.Task EnsureTableExistsAsync();

    /// <summary>Pulls the latest remote entries into the local table.</summary>
    System.Threading.Tasks.Task SyncFromCloudAsync();

    /// <summary>Marks every currently-unstamped summary as installed in the running version.</summary>
    System.Threading.Tasks.Task StampInstalledVersionAsync();

    /// <param name="installedOnly">True = only summaries already on this machine.</param>
    System.Threading.Tasks.Task<System.Collections.Generic.List<LocalVersionHistoryEntry>> GetHistoryAsync(bool installedOnly = false);
}
