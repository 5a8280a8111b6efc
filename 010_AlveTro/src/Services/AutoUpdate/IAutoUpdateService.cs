using System;
using AlveTro.Common.Models;
using AlveTro.Models;
using AlveTro.Services.Background;
using System.Threading.Tasks;

namespace AlveTro.Services.AutoUpdate
{
    /// <summary>
    /// Outcome of an in-place binary swap, both fresh install and post-update restart.
    /// </summary>
    public enum PendingUpdateOutcome
    {
        /// <summary>Pending bin_new swapped in place correctly.</summary>
        Succeeded,
        /// <summary>MM_PENDING_REPLACEMENT was not set; nothing to do.</summary>
        SwapNoOp,
        /// <summary>MM_PENDING_TARGET points to a path different from the running binary's directory.</summary>
        Stale
    }

    /// <summary>
    /// Velopack update lifecycle: check, download, then apply and restart.
    /// </summary>
    public interface IAutoUpdateService
    {
        /// <summary>
        /// The release targeted by the last check, distinct from DownloadedVersion.
        /// </summary>
        string TargetFullRelease { get; }
        
        /// <summary>
        /// Must be true before calling ApplyUpdatesAndRestart.
        /// </summary>
        bool IsUpdateDownloaded { get; }

        /// <summary>
        /// Diagnostics for the install-dir unlock that ran just before the most recent
        /// ApplyUpdatesAndRestart call. Null until the first apply attempt in this process.
        /// The boot fast-path reads this so its verify-retry loop can include unlock
        /// activity in the Failed-status diagnostic it writes to MMSetting.
        /// </summary>
        InstallDirectoryUnlockResult LastUnlockResult { get; }

        /// <summary>
        /// Apply the already-downloaded update only. Does not poll the manifest and does
        /// not download bits. Caller is responsible for ensuring a pending version exists
        /// (IsUpdateDownloaded) — typically the dashboard Apply path.
        /// </summary>
        Result<bool> ApplyUpdatesAndRestart();

        /// <summary>
        /// Apply the already-downloaded update and relaunch with <paramref name="restartArgs"/>
        /// delivered to the new process. Used by the boot fast-path and any future flow that
        /// needs to bounce the app with parameters even when no updater UI is present.
        /// </summary>
        Result<bool> ApplyUpdatesAndRestart(params string[] restartArgs);
        /// <summary>
        /// Only polls for an update; downloading is done by the separate download methods.
        /// </summary>
        Task<Result<AlveTro.Models.CheckForUpdatesResult>> CheckForUpdatesAsync();
        /// <summary>
        /// Foreground download for the first-boot gate. Reports download progress through
        /// <paramref name="progress"/> so the splash can render a live percentage. Used by
        /// the gate path only — background update checks must continue to use
        /// DownloadUpdatesInBackgroundAsync, which is non-blocking and never fires progress.
        /// </summary>
        Task<Result<bool>> DownloadUpdatesAsync(Action<int> progress = null);
        /// <summary>
        /// Despite the parameter, the documented contract is that this never reports progress.
        /// </summary>
        Task<Result<bool>> DownloadUpdatesInBackgroundAsync(Action<int>? progress = null);
        /// <summary>
        /// Fetches a named version rather than the latest one.
        /// </summary>
        Task<Result<bool>> DownloadSpecificVersionAsync(string targetVersion);
        /// <summary>
        /// Pending update version, if an update has been downloaded but not yet applied.
        /// Velopack's suffix format (e.g. "1.2.3-delta" or "1.2.3-full") is preserved as
        /// handed to us. Null when no update is pending.
        /// </summary>
        string DownloadedVersion { get; }
    }
}
