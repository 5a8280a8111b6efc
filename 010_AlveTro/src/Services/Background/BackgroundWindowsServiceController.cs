using System.Diagnostics;
using System.Management;
using AlveTro.Common.Helper;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using ServiceController = System.ServiceProcess.ServiceController;
using ServiceControllerStatus = System.ServiceProcess.ServiceControllerStatus;

namespace AlveTro.Services.Background;

/// <summary>
/// Controls the AlveTro Background Service (the Windows service of AlveTro.BackgroundService.exe):
/// install, uninstall, start, stop and status. Changes to the service registration run elevated
/// through sc.exe (one UAC prompt); starting and stopping are tried without elevation first, which
/// works once the service carries the Authenticated Users start/stop grant.
/// </summary>
public class BackgroundWindowsServiceController
{
    /// <summary>The service name the background service registers under (see its Program.cs).</summary>
    public const string ServiceName = "AlveTroBackgroundService";

    public const string ServiceDisplayName = "AlveTro Background Service";

    public const string ServiceExeName = "AlveTro.BackgroundService.exe";

    /// <summary>
    /// The ACE that lets Authenticated Users (which NETWORK SERVICE and the signed-in user both
    /// hold) query, start and stop the service: RP = start, WP = stop, LC/RC/SW/LO = query.
    /// </summary>
    private const string AuStartStopAce = "(A;;CCLCSWRPWPLORC;;;AU)";

    private readonly ILogger<BackgroundWindowsServiceController> logger;

    public BackgroundWindowsServiceController(ILogger<BackgroundWindowsServiceController> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// The folder the service runs from once relocated: outside the program folder, so a running
    /// service never locks the files an update replaces.
    /// </summary>
    public static string ServiceHomeFolder =>
        Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationPath(), "BackgroundService");

    /// <summary>
    /// Where this build's copy of the service sits: the BackgroundService folder beside the app,
    /// else the app folder itself.
    /// </summary>
    public static string ServicePayloadFolder
    {
        get
        {
            var baseFolder = AppContext.BaseDirectory;
            var sub = Path.Combine(baseFolder, "BackgroundService");
            return File.Exists(Path.Combine(sub, ServiceExeName)) ? sub : baseFolder;
        }
    }

    #region Status

    public BackgroundServiceStatus GetStatus()
    {
        try
        {
            using var service = OpenService();
            if (service is null)
                return BackgroundServiceStatus.NotInstalled;

            return service.Status switch
            {
                ServiceControllerStatus.Running => BackgroundServiceStatus.Running,
                ServiceControllerStatus.Stopped => BackgroundServiceStatus.Stopped,
                _ => BackgroundServiceStatus.Other
            };
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not read the status of {Service}", ServiceName);
            return BackgroundServiceStatus.NotInstalled;
        }
    }

    public bool IsInstalled() => GetStatus() != BackgroundServiceStatus.NotInstalled;

    /// <summary>
    /// True when the service's registered executable lies inside this app's program folder;
    /// null when the registration or the program folder cannot be read.
    /// </summary>
    public bool? IsServiceRunningFromInstallFolder()
    {
        var image = GetRegisteredExecutablePath();
        var installFolder = InstallDirectoryUnlocker.InstallRootOf(Environment.ProcessPath)
                            ?? Path.GetDirectoryName(Environment.ProcessPath);
        if (string.IsNullOrEmpty(image) || string.IsNullOrEmpty(installFolder))
            return null;

        var folder = Path.GetFullPath(installFolder).TrimEnd('\\') + "\\";
        return Path.GetFullPath(image).StartsWith(folder, StringComparison.OrdinalIgnoreCase);
    }

    #endregion

    #region Install / uninstall / start / stop

    /// <summary>
    /// Copies the service into its home folder, registers it (as Local System, or as the given
    /// account), adds the start/stop grant and starts it. One elevation prompt; false when the
    /// prompt was declined or a step failed.
    /// </summary>
    public bool Install(string? account = null, string? password = null)
    {
        if (!SyncServiceBinaries(isGuiUpdate: true))
            return false;

        var exe = Path.Combine(ServiceHomeFolder, ServiceExeName);
        var create = $"sc.exe create {ServiceName} binPath= {Quote(exe)} start= auto DisplayName= {Quote(ServiceDisplayName)}";
        if (!string.IsNullOrWhiteSpace(account))
        {
            create += $" obj= {Quote(account)}";
            if (password is not null)
                create += $" password= {Quote(password)}";
        }

        var script = string.Join(" && ",
            create,
            $"sc.exe failure {ServiceName} reset= 86400 actions= restart/60000/restart/60000//",
            $"sc.exe sdset {ServiceName} {DefaultSddlWithGrant()}",
            $"sc.exe start {ServiceName}");

        var ok = RunElevated(script);
        logger.LogInformation("Background service install {Result}", ok ? "succeeded" : "failed or was cancelled");
        return ok;
    }

    public bool Uninstall()
    {
        var ok = RunElevated($"sc.exe stop {ServiceName} & ping -n 6 127.0.0.1 > nul & sc.exe delete {ServiceName}");
        logger.LogInformation("Background service uninstall {Result}", ok ? "succeeded" : "failed or was cancelled");
        return ok;
    }

    /// <summary>Starts the service, without elevation when the grant allows it.</summary>
    public bool Start()
    {
        if (TryStartServiceNoElevation(TimeSpan.FromSeconds(60), logger))
            return true;

        return RunElevated($"sc.exe start {ServiceName}") && WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
    }

    /// <summary>Stops the service, without elevation when the grant allows it.</summary>
    public bool Stop()
    {
        if (TryStopServiceNoElevation(TimeSpan.FromSeconds(60), out _, logger))
            return true;

        return StopElevatedAndWait(TimeSpan.FromSeconds(60));
    }

    /// <summary>Stops the service through one elevation prompt and waits until it has stopped.</summary>
    public bool StopElevatedAndWait(TimeSpan timeout)
    {
        if (GetStatus() is BackgroundServiceStatus.NotInstalled or BackgroundServiceStatus.Stopped)
            return true;

        RunElevated($"sc.exe stop {ServiceName}");
        return WaitForStatus(ServiceControllerStatus.Stopped, timeout);
    }

    /// <summary>Stops the service and sets its start type to disabled (elevated).</summary>
    public bool DisableService(TimeSpan timeout)
    {
        if (!IsInstalled())
            return true;

        var ok = RunElevated($"sc.exe config {ServiceName} start= disabled & sc.exe stop {ServiceName}");
        return ok && WaitForStatus(ServiceControllerStatus.Stopped, timeout);
    }

    /// <summary>
    /// Starts the service through the service control manager, un-elevated. True when it is
    /// running within the timeout (also when it already was); false when it is not installed,
    /// access is denied or it did not start in time.
    /// </summary>
    public static bool TryStartServiceNoElevation(TimeSpan timeout, ILogger? logger)
    {
        try
        {
            using var service = OpenService();
            if (service is null)
                return false;

            if (service.Status == ServiceControllerStatus.Running)
                return true;

            if (service.Status != ServiceControllerStatus.StartPending)
                service.Start();

            service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Could not start {Service} without elevation", ServiceName);
            return false;
        }
    }

    /// <summary>
    /// Stops the service un-elevated. <paramref name="wasRunning"/> says whether it was running
    /// before. True when it is stopped (or not installed) within the timeout.
    /// </summary>
    public static bool TryStopServiceNoElevation(TimeSpan timeout, out bool wasRunning, ILogger? logger)
    {
        wasRunning = false;
        try
        {
            using var service = OpenService();
            if (service is null)
                return true;

            if (service.Status == ServiceControllerStatus.Stopped)
                return true;

            wasRunning = true;
            if (service.Status != ServiceControllerStatus.StopPending)
                service.Stop();

            service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Could not stop {Service} without elevation", ServiceName);
            return false;
        }
    }

    /// <summary>
    /// Ends the service's process when the service control manager could not stop it. True when
    /// the process is gone (or there was none) within the timeout.
    /// </summary>
    public static bool TryKillServiceProcess(TimeSpan timeout, ILogger? logger)
    {
        try
        {
            var pid = GetServiceProcessId();
            if (pid is null or 0)
                return true;

            using var process = Process.GetProcessById(pid.Value);
            process.Kill(entireProcessTree: true);
            var exited = process.WaitForExit((int)timeout.TotalMilliseconds);
            logger?.LogInformation("Background service process {Pid} {Result}", pid, exited ? "ended" : "did not end in time");
            return exited;
        }
        catch (ArgumentException)
        {
            // The process ended between the lookup and the kill.
            return true;
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Could not end the {Service} process", ServiceName);
            return false;
        }
    }

    #endregion

    #region Start/stop grant

    /// <summary>
    /// True when the service's security descriptor lets Authenticated Users start and stop it;
    /// null when the descriptor cannot be read.
    /// </summary>
    public bool? IsAuServiceGrantPresent()
    {
        var sddl = ReadSddl();
        if (sddl is null)
            return null;

        return HasAuStartStopGrant(sddl);
    }

    /// <summary>Adds the Authenticated Users start/stop ACE to the service's DACL (elevated).</summary>
    public bool ApplyAuServiceGrant()
    {
        var sddl = ReadSddl();
        if (sddl is null || HasAuStartStopGrant(sddl))
            return sddl is not null;

        return RunElevated($"sc.exe sdset {ServiceName} {AddAuStartStopGrant(sddl)}");
    }

    internal static bool HasAuStartStopGrant(string sddl)
    {
        foreach (var ace in Aces(sddl))
        {
            var parts = ace.Trim('(', ')').Split(';');
            if (parts.Length >= 6 && parts[0] == "A" && parts[5].Equals("AU", StringComparison.OrdinalIgnoreCase)
                && parts[2].Contains("RP") && parts[2].Contains("WP"))
                return true;
        }

        return false;
    }

    /// <summary>Inserts the grant ACE at the end of the DACL (before any S: part).</summary>
    internal static string AddAuStartStopGrant(string sddl)
    {
        var saclStart = sddl.IndexOf("S:", StringComparison.Ordinal);
        return saclStart < 0
            ? sddl + AuStartStopAce
            : sddl[..saclStart] + AuStartStopAce + sddl[saclStart..];
    }

    private static IEnumerable<string> Aces(string sddl)
    {
        var dacl = sddl.IndexOf("D:", StringComparison.Ordinal);
        if (dacl < 0)
            yield break;

        var end = sddl.IndexOf("S:", dacl, StringComparison.Ordinal);
        var text = end < 0 ? sddl[dacl..] : sddl[dacl..end];
        var start = text.IndexOf('(');
        while (start >= 0)
        {
            var close = text.IndexOf(')', start);
            if (close < 0)
                yield break;
            yield return text[start..(close + 1)];
            start = text.IndexOf('(', close);
        }
    }

    /// <summary>The Windows default service DACL plus the grant, for a fresh install.</summary>
    private static string DefaultSddlWithGrant() =>
        "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)"
        + AuStartStopAce;

    private string? ReadSddl()
    {
        try
        {
            if (!IsInstalled())
                return null;

            var (exitCode, output) = RunHidden("sc.exe", $"sdshow {ServiceName}");
            if (exitCode != 0)
                return null;

            var line = output.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("D:", StringComparison.Ordinal));
            return string.IsNullOrEmpty(line) ? null : line;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not read the security descriptor of {Service}", ServiceName);
            return null;
        }
    }

    #endregion

    #region Binaries and relocation

    /// <summary>
    /// Brings the service's home folder up to date with this build's copy of the service. Files
    /// that differ in size or time are copied; a file the running service holds open is left
    /// for the next sync. For a GUI-driven update the service is stopped for the copy (without
    /// elevation) and started again afterwards if it was running. False when nothing could be
    /// copied.
    /// </summary>
    public bool SyncServiceBinaries(bool isGuiUpdate)
    {
        var source = ServicePayloadFolder;
        if (!File.Exists(Path.Combine(source, ServiceExeName)))
        {
            logger.LogWarning("No copy of {Exe} found in {Folder}; the background service cannot be synced", ServiceExeName, source);
            return false;
        }

        var wasRunning = false;
        if (isGuiUpdate && GetStatus() == BackgroundServiceStatus.Running)
            TryStopServiceNoElevation(TimeSpan.FromSeconds(60), out wasRunning, logger);

        var copied = 0;
        var skipped = 0;
        try
        {
            Directory.CreateDirectory(ServiceHomeFolder);
            foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(source, file);
                if (ReferenceEquals(source, AppContext.BaseDirectory) && relative.StartsWith("BackgroundService", StringComparison.OrdinalIgnoreCase))
                    continue;

                var target = Path.Combine(ServiceHomeFolder, relative);
                var from = new FileInfo(file);
                var to = new FileInfo(target);
                if (to.Exists && to.Length == from.Length && to.LastWriteTimeUtc == from.LastWriteTimeUtc)
                    continue;

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    from.CopyTo(target, overwrite: true);
                    copied++;
                }
                catch (IOException ex)
                {
                    skipped++;
                    logger.LogDebug(ex, "Service file {File} is in use; left for the next sync", relative);
                }
                catch (UnauthorizedAccessException ex)
                {
                    skipped++;
                    logger.LogDebug(ex, "Service file {File} could not be written", relative);
                }
            }
        }
        finally
        {
            if (wasRunning)
                TryStartServiceNoElevation(TimeSpan.FromSeconds(60), logger);
        }

        logger.LogInformation("Background service binaries synced to {Folder}: {Copied} copied, {Skipped} in use",
            ServiceHomeFolder, copied, skipped);
        return File.Exists(Path.Combine(ServiceHomeFolder, ServiceExeName));
    }

    /// <summary>
    /// Moves the service registration out of the program folder: syncs the binaries into the
    /// home folder and repoints the service there (elevated), restarting it if it was running.
    /// </summary>
    public bool RelocateInstalledService()
    {
        var wasRunning = GetStatus() == BackgroundServiceStatus.Running;
        if (!SyncServiceBinaries(isGuiUpdate: false))
            return false;

        var exe = Path.Combine(ServiceHomeFolder, ServiceExeName);
        var script = $"sc.exe stop {ServiceName} & ping -n 6 127.0.0.1 > nul & sc.exe config {ServiceName} binPath= {Quote(exe)}";
        if (wasRunning)
            script += $" && sc.exe start {ServiceName}";

        if (!RunElevated(script))
            return false;

        // Files the old registration held open are free now.
        SyncServiceBinaries(isGuiUpdate: false);
        return IsServiceRunningFromInstallFolder() == false;
    }

    #endregion

    #region Helpers

    private static ServiceController? OpenService() =>
        ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase));

    private bool WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
    {
        try
        {
            using var service = OpenService();
            if (service is null)
                return status == ServiceControllerStatus.Stopped;

            service.WaitForStatus(status, timeout);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "{Service} did not reach {Status} within {Timeout}", ServiceName, status, timeout);
            return false;
        }
    }

    private static string? GetRegisteredExecutablePath()
    {
        using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{ServiceName}");
        var imagePath = key?.GetValue("ImagePath") as string;
        if (string.IsNullOrWhiteSpace(imagePath))
            return null;

        imagePath = Environment.ExpandEnvironmentVariables(imagePath.Trim());
        if (imagePath.StartsWith('"'))
        {
            var close = imagePath.IndexOf('"', 1);
            return close > 0 ? imagePath[1..close] : imagePath.Trim('"');
        }

        var exeEnd = imagePath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exeEnd > 0 ? imagePath[..(exeEnd + 4)] : imagePath;
    }

    private static int? GetServiceProcessId()
    {
        using var searcher = new ManagementObjectSearcher(
            $"SELECT ProcessId FROM Win32_Service WHERE Name = '{ServiceName}'");
        foreach (ManagementObject service in searcher.Get())
        {
            using (service)
                return Convert.ToInt32(service["ProcessId"]);
        }

        return null;
    }

    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>Runs a cmd script elevated (UAC prompt). False when declined or it exits non-zero.</summary>
    private bool RunElevated(string script)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c " + script,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true,
            });
            if (process is null)
                return false;

            process.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            logger.LogInformation("Elevation for the background service was declined");
            return false;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Elevated background service command failed");
            return false;
        }
    }

    private static (int ExitCode, string Output) RunHidden(string fileName, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
        }) ?? throw new InvalidOperationException($"Could not start {fileName}.");
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    #endregion
}
