/*
 * Detects an installed SQL Server Management Studio by scanning the machine-wide uninstall
 * registry keys and classifies it as not installed, up to date, needing an upgrade, or unknown.
 * DetectAsync takes the first matching entry's version and location from FindInstalledSsms, then
 * grades the version by its major number; any exception becomes Unknown with a logged warning.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace AlveTro.Startup.Services;

public class SsmsDetectionService : ISsmsDetectionService
{
    /// <summary>
    /// Compared with the first dot-separated part of DisplayVersion, so "22.1.0" passes and "19.3"
    /// fails.
    /// </summary>
    private const int MinimumMajorVersion = 22;

    private readonly ILogger<SsmsDetectionService> _logger;
    private readonly IConfiguration _configuration;

    /// <summary>
    /// The native view is searched before WOW6432Node, so an entry registered only in the 32-bit
    /// view is still found.
    /// </summary>
    private static readonly string[] UninstallPaths =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
    ];

    public SsmsDetectionService(ILogger<SsmsDetectionService> logger, IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
    }

    /// <summary>
    /// All registry work runs synchronously on the caller's thread; the returned task is already
    /// complete.
    /// </summary>
    public Task<SsmsInfo> DetectAsync()
    {
        try
        {
            var (version, path) = FindInstalledSsms();

            // Null means no matching entry at all, because a match without DisplayVersion arrives
            // as "Unknown".
            if (version is null)
            {
                return Task.FromResult(new SsmsInfo(SsmsDetectionStatus.NotInstalled, null, null));
            }

            var status = IsSatisfactoryVersion(version)
                ? SsmsDetectionStatus.UpToDate
                : SsmsDetectionStatus.NeedsUpgrade;

            return Task.FromResult(new SsmsInfo(status, version, path));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "SSMS detection failed");
            return Task.FromResult(new SsmsInfo(SsmsDetectionStatus.Unknown, null, null));
        }
    }

    /// <summary>
    /// Returns the first match in enumeration order, not the highest version.
    /// </summary>
    private static (string? version, string? path) FindInstalledSsms()
    {
        foreach (var rootPath in UninstallPaths)
        {
            using var root = Registry.LocalMachine.OpenSubKey(rootPath);
            if (root is null) continue;

            foreach (var subKeyName in root.GetSubKeyNames())
            {
                using var subKey = root.OpenSubKey(subKeyName);
                if (subKey is null) continue;

                var displayName = subKey.GetValue("DisplayName") as string;
                if (displayName is null) continue;

                if (!displayName.Contains("SQL Server Management Studio", StringComparison.OrdinalIgnoreCase)) continue;
                // These entries share the product name but are not the application itself.
                if (displayName.Contains("Language Pack", StringComparison.OrdinalIgnoreCase)) continue;
                if (displayName.Contains("Prerequisites", StringComparison.OrdinalIgnoreCase)) continue;

                var version = subKey.GetValue("DisplayVersion") as string;
                var path = subKey.GetValue("InstallLocation") as string;

                return (version ?? "Unknown", path);
            }
        }

        return (null, null);
    }

    private static bool IsSatisfactoryVersion(string version)
    {
        // Split always yields at least one element, so parts[0] exists; "Unknown" fails to parse
        // and ends as NeedsUpgrade.
        var parts = version.Split('.');

        if (int.TryParse(parts[0], out var major))
        {
            return major >= MinimumMajorVersion;
        }

        return false;
    }
}
