using System.Diagnostics;
using System.Runtime.InteropServices;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Background;

/// <summary>
/// Decides whether Velopack may swap current\ now, and when it may not, which of the distinct
/// reasons applies, because each reason needs a different response.
/// </summary>
public sealed class InstallDirectoryUnlocker
{
    /// <summary>
    /// Bounds on the service-stop wait and on waiting for a killed process to exit. A slow stop
    /// blocks the update for at most the first, and a forced kill for at most the second.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan KillTimeout = TimeSpan.FromSeconds(20);

    // How old an already-running Update.exe has to be before it is treated as
    // hung rather than busy.
    internal static readonly TimeSpan HungUpdaterAge = TimeSpan.FromMinutes(30);

    /// <summary>
    /// PROCESS_QUERY_LIMITED_INFORMATION is enough for image paths and creation times. It can open
    /// processes that a full query right cannot, such as some elevated ones.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    /// <summary>
    /// Sized to the longest Windows extended-length path in UTF-16 characters, so
    /// QueryFullProcessImageName does not fail for lack of buffer.
    /// </summary>
    private const int MaxImagePathLength = 32768;

    private readonly ILogger<InstallDirectoryUnlocker> _logger;
    private readonly IApplicationSettingsService _applicationSettingsService;
    private readonly BackgroundWindowsServiceController _serviceController;

    public InstallDirectoryUnlocker(
        ILogger<InstallDirectoryUnlocker> logger,
        IApplicationSettingsService applicationSettingsService,
        BackgroundWindowsServiceController serviceController)
    {
        _logger = logger;
        _applicationSettingsService = applicationSettingsService;
        _serviceController = serviceController;
    }

    /// <summary>
    ///     Unlocks <c>current\</c> so Velopack can swap it.
    ///
    /// The outcome says *why* a swap would fail, which matters because the two fixes are opposites. A
    /// lingering service process is solvable — stop it and the directory
    /// frees. A second AlveTro is the user still using the application, and stopping anything to
    /// make room for an update is the exact thing that must not happen; the right move there is to wait.
    /// </summary>
    public InstallDirectoryUnlockResult TryUnlock()
    {
        // A second AlveTro Application running out of the install folder holds
        // `current\` open just as surely as the service does. So when one is found the
        // update does not proceed and says exactly that.
        if (IsAnotherInstanceRunningFromInstallFolder(out var siblingDetails))
        {
            var deferred = InstallDirectoryUnlockResult.SiblingProcess(siblingDetails);
            _logger.LogWarning(
                "Update deferred: another AlveTro is running from the install folder ({Holder}). " +
                "Stopping the service does not kill the headless import it launched, and that child holds " +
                "the install directory open, so the swap would silently no-op. Retrying on a later launch.",
                siblingDetails);
            return deferred;
        }

        // The same hazard, one process type over. A second Update.exe running at
        // the moment we swap the directory out from under it.
        if (IsUpdaterAlreadyRunning(out var updaterDetails, out var hung))
        {
            if (hung)
            {
                _logger.LogError(
                    "Update deferred: an earlier AlveTro update has been stuck for over {Minutes} minutes " +
                    "and Windows would not let it be ended ({Updater}). Restarting the PC clears it.",
                    (int)HungUpdaterAge.TotalMinutes, updaterDetails);
                return InstallDirectoryUnlockResult.UpdaterStuck(updaterDetails);
            }

            _logger.LogWarning(
                "Update deferred: an earlier AlveTro update is still running ({Updater}). " +
                "Starting another would exit immediately and close AlveTro. Retrying on a later launch.",
                updaterDetails);
            return InstallDirectoryUnlockResult.UpdaterStillRunning(updaterDetails);
        }

        _logger.LogInformation("Stopping background service before swap so current\\ is unlocked");

        // wasRunning records whether the service was running before the stop. It decides whether
        // the next launch restarts it, so a service the user had stopped stays stopped.
        var stopped = BackgroundWindowsServiceController.TryStopServiceNoElevation(StopTimeout, out var wasRunning, _logger);

        // If the stop does not complete, try to end the service process directly.
        if (!stopped)
        {
            _logger.LogWarning("The background service would not stop; trying to force-stop its process");
            // A kill that fails or times out leaves stopped false. The method then returns
            // ServiceStopFailed and does not attempt the swap.
            stopped = BackgroundWindowsServiceController.TryKillServiceProcess(KillTimeout, _logger);

            // Process-kill succeeded — treat it as a confirmed stop for sentinel
            // purposes: the process holding `current\` is gone, so the directory IS unlocked.
            if (stopped) wasRunning = true;
        }

        if (!stopped)
        {
            // `current\` is still locked by the unkillable service, so a swap now
            // is expected to fail. Halt here rather than running it.
            return InstallDirectoryUnlockResult.ServiceStopFailed();
        }

        // Written only on an Unlocked result. The deferral and failure returns above leave the
        // stored sentinel as it was.
        RememberToRestartService(wasRunning);
        return InstallDirectoryUnlockResult.Unlocked();
    }

    /// <summary>
    ///     The fallback when the silent stop has not worked: authorise one UAC prompt and
    ///     stop the service elevated. A confirmed stop is recorded so the service is
    ///     restarted on the next start.
    /// </summary>
    public bool TryStopWithElevation()
    {
        var stopped = _serviceController.StopElevatedAndWait(StopTimeout);

        if (stopped)
        {
            _logger.LogInformation(
                "The user authorised an elevated stop of the background service; the update can proceed");
            RememberToRestartService(restart: true);
            return true;
        }

        _logger.LogWarning("The elevated stop of the background service did not succeed");
        return false;
    }

    /// <summary>
    ///     Disables the background service.
    /// </summary>
    public bool DisableService()
    {
        var disabled = _serviceController.DisableService(StopTimeout);
        if (disabled)
        {
            // Disabled means the user does not want the service next session:
            // reset the sentinel to false.
            RememberToRestartService(restart: false);
        }
        return disabled;
    }

    public bool IsServiceRunning()
    {
        return _serviceController.GetStatus() == BackgroundServiceStatus.Running;
    }

    private void RememberToRestartService(bool restart)
    {
        try
        {
            // Any exception from the settings store is swallowed below, so recording the sentinel
            // can never turn an unlocked result into a failure.
            _applicationSettingsService.SetValue(ApplicationSettingKey.RestartBackgroundServiceAfterUpdate, restart);
        }
        catch (Exception ex)
        {
            // Non-fatal — worst case is the next launch won't restart the
            // background service automatically.
            _logger.LogWarning(ex, "Could not record the background-service restart sentinel");
        }
    }

    /// <summary>
    /// True when another running AlveTro has its executable inside this folder. A process whose
    /// module cannot be read is treated as one.
    /// </summary>
    private bool IsAnotherInstanceRunningFromInstallFolder(out string details)
    {
        details = string.Empty;

        try
        {
            var ownPath = Environment.ProcessPath;
            if (string.IsNullOrEmpty(ownPath))
            {
                return false;
            }

            // The install folder here is the directory of this executable, which is current\ under
            // Velopack. Only siblings whose executable sits in that same directory count.
            var installFolder = Path.GetDirectoryName(ownPath) ?? string.Empty;
            if (string.IsNullOrEmpty(installFolder))
            {
                return false;
            }

            var ownPid = Environment.ProcessId;

            // Matching is by process name only, so copies of the app installed elsewhere are also
            // listed. The path check below filters them out.
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ownPath)))
            {
                using (process)
                {
                    // Without this skip, the running app would always find itself and defer every
                    // update.
                    if (process.Id == ownPid)
                    {
                        continue;
                    }

                    string path;
                    try
                    {
                        path = process.MainModule?.FileName;
                    }
                    catch
                    {
                        // Cannot even open its module to find out — running, and from somewhere unknown.
                        // Treat as a sibling rather than waving it through on a guess.
                        details = $"process {process.Id} (path not readable)";
                        return true;
                    }

                    if (!string.IsNullOrEmpty(path) &&
                        string.Equals(Path.GetDirectoryName(path), installFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        details = $"process {process.Id} ({path})";
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // A failed enumeration reports no sibling, so the update goes ahead rather than being
            // blocked indefinitely.
            _logger.LogDebug(ex, "Could not check for other AlveTro processes before the update");
        }

        return false;
    }

    /// <summary>
    /// True when an Update.exe belonging to this install is running. One that has been running for
    /// longer than <see cref="HungUpdaterAge"/> is ended; if that fails, <paramref name="hung"/> is set.
    /// </summary>
    private bool IsUpdaterAlreadyRunning(out string details, out bool hung)
    {
        details = string.Empty;
        hung = false;

        try
        {
            var installRoot = InstallRootOf(Environment.ProcessPath);
            if (installRoot is null)
            {
                // Not installed -- nothing to wait behind.
                return false;
            }

            // Fallback only, for the case where the path cannot be read rather than
            // where it decisively says "another install".
            var ownSessionId = Process.GetCurrentProcess().SessionId;

            foreach (var process in Process.GetProcessesByName("Update"))
            {
                using (process)
                {
                    // The limited-rights query is tried first because MainModule needs fuller
                    // access and can throw where it succeeds.
                    var imagePath = TryGetImagePath(process.Id);
                    if (imagePath is null)
                    {
                        try
                        {
                            imagePath = process.MainModule?.FileName;
                        }
                        catch
                        {
                            // Unreadable here, so fall through with null.
                        }
                    }

                    if (!IsBlockingUpdater(imagePath, process.SessionId, ownSessionId, installRoot))
                    {
                        continue;
                    }

                    var age = TryGetProcessAge(process.Id);
                    var described = imagePath is null
                        ? $"process {process.Id} (path not readable)"
                        : $"process {process.Id} ({imagePath})";
                    if (age is { } running)
                    {
                        described += $", running {(int)running.TotalMinutes} min";
                    }

                    // Without a readable age the updater is never treated as hung, so it is
                    // reported as still running and left alone.
                    if (age is { } aged && IsHungUpdater(aged))
                    {
                        if (TryEndHungUpdater(process, described))
                        {
                            // A hung updater that was ended no longer blocks the swap, so the scan
                            // moves on to the next Update.exe.
                            continue;
                        }

                        // The kill failed, so the updater still holds the install. It is reported
                        // with hung set, which produces the UpdaterStuck result.
                        hung = true;
                    }

                    details = described;
                    return true;
                }
            }
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Could not check for a running Update.exe before the update");
        }

        return false;
    }

    /// <summary>
    /// True when an existing updater has been running long enough that treating it as a live update in
    /// flight stops being a good idea.
    ///
    /// Needs an age to say that. Without one this is false: an updater we cannot place at all is still
    /// reported as busy, but never dismissed.
    /// </summary>
    internal static bool IsHungUpdater(TimeSpan? age) => age is { } running && running >= HungUpdaterAge;

    /// <summary>
    /// Ends a hung Update.exe so an update can be installed instead of being deferred behind it forever.
    /// </summary>
    private bool TryEndHungUpdater(Process process, string described)
    {
        try
        {
            // Kill alone does not guarantee exit. WaitForExit confirms the process is gone, and a
            // timeout counts as failure.
            process.Kill();

            if (process.WaitForExit(KillTimeout))
            {
                _logger.LogWarning(
                    "Ended a hung AlveTro update ({Updater}) so this update can install", described);
                return true;
            }
        }
        catch (Exception exception)
        {
            _logger.LogDebug(exception, "Could not end the hung update {Updater}", described);
        }

        return false;
    }

    internal static TimeSpan? TryGetProcessAge(int processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            // A creation time of zero or less cannot be turned into a real instant, so no age is
            // reported.
            if (!GetProcessTimes(process, out var creationTime, out _, out _, out _) || creationTime <= 0)
            {
                return null;
            }

            // creationTime is a FILETIME in 100-nanosecond ticks since 1601 UTC. For example, a
            // process started 45 minutes ago gives an age of 45 minutes, which is at least
            // HungUpdaterAge.
            var age = DateTime.UtcNow - DateTime.FromFileTimeUtc(creationTime);

            // DateTime.UtcNow and a kernel creation time are read at different instants, so a process
            // born "now" can measure a fraction of a second into the future. Report that as zero rather
            // than a negative age.
            return age < TimeSpan.Zero ? TimeSpan.Zero : age;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    /// <summary>
    /// The directory a Velopack-managed install lives in, given the path this process is running from,
    /// or null when the process is not running out of a <c>current\</c> folder at all — a dev build, or
    /// a standalone copy that has never been installed and so has nothing to wait behind.
    /// </summary>
    internal static string InstallRootOf(string appPath)
    {
        var folder = string.IsNullOrEmpty(appPath) ? null : Path.GetDirectoryName(appPath);
        if (string.IsNullOrEmpty(folder) ||
            !string.Equals(Path.GetFileName(folder), "current", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return Path.GetDirectoryName(folder);
    }

    /// <summary>
    /// True when an Update.exe that matched a name belongs to <b>this</b> install.
    /// </summary>
    internal static bool IsBlockingUpdater(string processPath, int sessionId, int ownSessionId, string installRoot)
    {
        if (!string.IsNullOrEmpty(processPath))
        {
            // A readable path decides on its own. An Update.exe from another install is never
            // blocking, even in the same session.
            return IsInstallUpdater(processPath, installRoot);
        }

        // The process cannot be read here, so there is no path to decide from: fall back to the session.
        return sessionId == ownSessionId;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint desiredAccess, bool inheritHandle, int processId);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr processHandle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(
        IntPtr processHandle,
        out long creationTime,
        out long exitTime,
        out long kernelTime,
        out long userTime);

    /// <summary>
    /// True when <paramref name="processPath"/> is this install's own <c>Update.exe</c>.
    /// </summary>
    internal static bool IsInstallUpdater(string processPath, string installRoot)
    {
        if (string.IsNullOrEmpty(processPath))
        {
            return false;
        }

        // Exact full-path comparison. An Update.exe anywhere else, including in a subfolder of the
        // root, does not match.
        return string.Equals(processPath, Path.Combine(installRoot, "Update.exe"), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The image path of a process, or null when it cannot be opened or read.
    /// </summary>
    internal static string TryGetImagePath(int processId)
    {
        var process = OpenProcess(ProcessQueryLimitedInformation, false, processId);
        if (process == IntPtr.Zero)
        {
            return null;
        }

        try
        {
            var buffer = new char[MaxImagePathLength];
            // On entry, size holds the buffer capacity. On success the call rewrites it to the
            // number of characters written, excluding the terminator, which is why the string is
            // cut to that length.
            var size = (uint)buffer.Length;

            return QueryFullProcessImageName(process, 0, buffer, ref size)
                ? new string(buffer, 0, (int)size)
                : null;
        }
        finally
        {
            CloseHandle(process);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(IntPtr hProcess, uint dwFlags, [Out] char[] lpExeName, ref uint lpdwSize);
}
