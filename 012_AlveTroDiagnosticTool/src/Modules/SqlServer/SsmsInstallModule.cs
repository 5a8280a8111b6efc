/*
 * Checks the registry for an installed SQL Server Management Studio and compares its version with
 * a fixed minimum, offering a download-and-install fix when it is missing or older. RunAsync calls
 * FindInstalledSsms once. The fix delegates call InstallSsmsAsync, which fetches the setup program
 * into the temp folder through PowerShellEngine and then runs it silently with elevation.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using AlveTro.DiagnosticTool.Modules.Core;
using AlveTro.DiagnosticTool.Services;
using AlveTro.DiagnosticTool.Models;

namespace AlveTro.DiagnosticTool.Modules.SqlServer;

public class SsmsInstallModule : IDiagnosticModule
{
    public string Title => "SQL Server Management Studio";
    public string Description => "Checks whether SSMS is installed and whether the version is current.";
    public string Category => "SQL Server";

    private readonly PowerShellEngine _ps;
    /// <summary>
    /// Parsed with Version.TryParse at comparison time, so it must keep two to four numeric parts.
    /// </summary>
    private const string MinRecommendedVersion = "20.0.0.0";

    public SsmsInstallModule(PowerShellEngine ps)
    {
        _ps = ps;
    }

    public async Task<DiagnosticResult> RunAsync(DiagnosticContext context, IProgress<string> progress, CancellationToken ct = default)
    {
        var result = new DiagnosticResult { ModuleName = Title, Success = true };

        progress.Report("Checking for SQL Server Management Studio (SSMS)...");
        SsmsInstallInfo? ssmsInfo = FindInstalledSsms();

        if (ssmsInfo == null)
        {
            progress.Report("SSMS is not installed.");
            result.Issues.Add(new DiagnosticIssue(
                "SQL Server Management Studio (SSMS) is not installed. SSMS is recommended for database administration and troubleshooting.",
                IssueSeverity.Warning)
            {
                SuggestedFix = new DiagnosticFix("Download and install the latest SSMS", () => InstallSsmsAsync(progress, ct))
            });
            // A missing SSMS is only a Warning but still marks the run failed, whereas an outdated
            // version leaves Success true.
            result.Success = false;
            return result;
        }

        progress.Report($"SSMS found: {ssmsInfo.DisplayName} version {ssmsInfo.Version} at {ssmsInfo.InstallLocation}");

        if (Version.TryParse(ssmsInfo.Version, out var installedVer) && Version.TryParse(MinRecommendedVersion, out var minVer) && installedVer < minVer)
        {
            result.Issues.Add(new DiagnosticIssue(
                $"SSMS version {ssmsInfo.Version} is installed. Version {MinRecommendedVersion}+ is recommended.",
                IssueSeverity.Warning)
            {
                SuggestedFix = new DiagnosticFix("Download and install the latest SSMS (will run alongside the current version)", () => InstallSsmsAsync(progress, ct))
            });
        }
        else
        {
            progress.Report($"SSMS version {ssmsInfo.Version} meets requirements.");
        }

        return result;
    }

    /// <summary>
    /// Walks the native and 32-bit uninstall lists under HKEY_LOCAL_MACHINE and returns the first
    /// entry whose DisplayName contains the SSMS product name. With several versions installed, the
    /// one found first wins, not the newest. Missing version or location values become Unknown, and
    /// null means no match.
    /// </summary>
    private SsmsInstallInfo? FindInstalledSsms()
    {
        var uninstallKeys = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        foreach (var uninstallKey in uninstallKeys)
        {
            using var key = Registry.LocalMachine.OpenSubKey(uninstallKey);
            // A list that does not exist on this machine is skipped rather than treated as an
            // error.
            if (key == null) continue;
            foreach (var subKeyName in key.GetSubKeyNames())
            {
                using var appKey = key.OpenSubKey(subKeyName);
                if (appKey == null) continue;
                var displayName = appKey.GetValue("DisplayName") as string;
                if (displayName is not null && displayName.Contains("SQL Server Management Studio", StringComparison.OrdinalIgnoreCase))
                {
                    return new SsmsInstallInfo(
                        displayName,
                        appKey.GetValue("DisplayVersion") as string ?? "Unknown",
                        appKey.GetValue("InstallLocation") as string ?? "Unknown");
                }
            }
        }
        return null;
    }

    private async Task InstallSsmsAsync(IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("Preparing SSMS installer download...");
        var ssmsExe = Path.Combine(Path.GetTempPath(), "SSMS-Setup-ENU.exe");
        // Any earlier download at this path is removed first, so a fresh copy is fetched on each
        // install.
        if (File.Exists(ssmsExe))
            File.Delete(ssmsExe);
        if (!File.Exists(ssmsExe))
        {
            progress.Report("Downloading SSMS installer (this may take a few minutes)...");
            var script = $@"
$url = 'https://aka.ms/ssmsfullsetup'
$dest = '{ssmsExe.Replace("'", "''")}'
Invoke-WebRequest -Uri $url -OutFile $dest -UseBasicParsing
Write-Host 'SSMS download complete.'
";
            await _ps.RunAsync(script, progress, ct, false);
        }

        progress.Report("Running SSMS installer silently...");
        // -Wait keeps the call open until setup exits, and /quiet with /norestart runs it without
        // prompts and leaves any reboot to the user.
        await _ps.RunAsync($"Start-Process -FilePath '{ssmsExe.Replace("'", "''")}' -ArgumentList '/install /quiet /norestart' -Wait -Verb RunAs", progress, ct, true);
        progress.Report("SSMS installation complete. A restart may be required.");
    }

    private record SsmsInstallInfo(string DisplayName, string Version, string InstallLocation);
}
