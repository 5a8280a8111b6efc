namespace AlveTro.Services;

/// <summary>
/// Manages access to the strategy file backup folder, which may be on a network share.
/// </summary>
public interface IBackupFolderAccessService
{
    /// <summary>
    /// Ensures backup folder access, prompting user for credentials if needed.
    /// </summary>
    Task EnsureAccessAsync();
}
