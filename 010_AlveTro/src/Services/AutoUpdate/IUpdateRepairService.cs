using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Services.AutoUpdate;

/// <summary>
/// Recovery path when the in-app update cannot complete: a full reinstall.
/// </summary>
public interface IUpdateRepairService
{
    /// <summary>
    /// Download URL for the pristine full installer (<c>setup.exe</c>) of the <i>current</i>
    /// release, from the public download site. Version-independent: the download site only ever
    /// serves the latest build, so this is always the right target for a client one or more
    /// releases behind.
    /// </summary>
    string InstallerUrl { get; }

    /// <summary>
    /// Downloads the pristine full installer to the system temp folder. The caller launches it
    /// once the user chooses to. <paramref name="progress"/> receives 0–100 percent of the byte
    /// stream; <paramref name="cancellationToken"/> aborts the transfer.
    /// </summary>
    Task<Result<string>> DownloadInstallerAsync(
        System.Action<int> progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Launches the downloaded installer in silent-upgrade mode (<c>-s</c>: in-place upgrade, no
    /// wizard, user data preserved, app relaunches). Starts asynchronously and returns at once; the
    /// installer closes this app's own processes, so the caller is expected to exit shortly after.
    /// </summary>
    Result<bool> LaunchInstaller(string installerPath);

    /// <summary>Opens the pristine-installer download page in the browser (the non-interactive fallback).</summary>
    bool OpenInstallerInBrowser();
}
