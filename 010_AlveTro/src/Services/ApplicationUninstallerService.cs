/*
 * Finds installed programs in the machine-wide Uninstall registry keys and runs their uninstallers
 * silently with elevation. CheckProgramInstalled scans the native key first and then the
 * WOW6432Node key, and returns the first matching entry that has an UninstallString. IsMatch
 * decides the match from a product code, an exact display name, or a legacy identifier, in that
 * order of strictness. AttemptUninstallAsync takes such an uninstall string and turns it into a
 * ProcessStartInfo through BuildSilentUninstallCommand and ParseUninstallString. It then waits up
 * to five minutes for the process to exit. Failures come back as a failed Result or as false
 * rather than as exceptions.
 */
using System.Diagnostics;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace AlveTro.Services
{
    public class ApplicationUninstallerService : IApplicationUninstallerService
    {
        private readonly ILogger<ApplicationUninstallerService> _logger;

        // Short identifiers that must match EXACTLY (by product code or exact display
        // name) — never by substring, or e.g. "SQL" would false-match Office/redist rows.
        private static readonly HashSet<string> UnsafeSubstringIdentifiers = new(StringComparer.OrdinalIgnoreCase)
        {
            "SQL", "SQL Server", "Microsoft SQL Server", "SQL Express", "Server", "Microsoft"
        };

        public ApplicationUninstallerService(ILogger<ApplicationUninstallerService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The first match that has a non-empty UninstallString wins. A matching entry without one
        /// is skipped and the scan carries on, so a later row, or a row in the WOW6432Node key, can
        /// still be returned.
        /// </summary>
        public Result<(string uninstallString, string displayName)> CheckProgramInstalled(string identifier, string? displayName = null, string? productCode = null, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                _logger.LogError("Application identifier cannot be empty.");
                return Result<(string, string)>.Failure("Application identifier cannot be empty.");
            }

            try
            {
                _logger.LogInformation("Searching for application with identifier: {Identifier}", identifier);

                // Cancellation is checked only once, before the scan starts. A scan that is
                // already running is not interrupted.
                if (cancellationToken.IsCancellationRequested)
                {
                    return Result<(string, string)>.Failure("Operation cancelled by user.");
                }
                string[] uninstallRegistryPaths =
                {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                };

                foreach (var basePath in uninstallRegistryPaths)
                {
                    using var key = Registry.LocalMachine.OpenSubKey(basePath);
                    // A missing key, such as WOW6432Node on a machine without it, is simply
                    // skipped.
                    if (key == null) continue;

                    foreach (var subKeyName in key.GetSubKeyNames())
                    {
                        using var subKey = key.OpenSubKey(subKeyName);
                        if (subKey == null) continue;

                        var actualDisplayName = subKey.GetValue("DisplayName")?.ToString();
                        var actualProductCode = subKeyName; // Registry subkey name is the ProductCode GUID

                        // Match strictly by explicit metadata if available, else fallback to display name
                        var isMatch = IsMatch(identifier, displayName, productCode, actualDisplayName, actualProductCode);

                        if (isMatch)
                        {
                            var uninstallString = subKey.GetValue("UninstallString")?.ToString();

                            if (string.IsNullOrEmpty(uninstallString)) continue;

                            _logger.LogInformation("Found matching application: {DisplayName} (Product Code: {ProductCode})", actualDisplayName, actualProductCode);
                            return Result<(string, string)>.Success((uninstallString, actualDisplayName ?? string.Empty));
                        }
                    }
                }

                // Whether a debugger is attached only changes the log level. The failure result
                // returned is the same either way.
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    _logger.LogDebug("Application '{Identifier}' was not found on this system (expected in debug mode).", identifier);
                }
                else
                {
                    _logger.LogWarning("Application '{Identifier}' was not found on this system.", identifier);
                }
                return Result<(string, string)>.Failure($"Application '{identifier}' was not found on this system.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error searching for application: {Message}", ex.Message);
                return Result<(string, string)>.Failure($"Error searching for application: {ex.Message}");
            }
        }

        /// <summary>
        /// The first supplied criterion decides alone. A given product code is the only thing
        /// compared, even if the display name would match; a given display name must match exactly.
        /// Only when neither is given does the identifier apply: first as an exact subkey name,
        /// then as a case-insensitive substring of the display name. For example, "Acme Agent"
        /// matches "Acme Agent 2.1 (x64)".
        /// </summary>
        private static bool IsMatch(string identifier, string? targetDisplayName, string? targetProductCode, string? actualDisplayName, string? actualProductCode)
        {
            // Rows without a DisplayName never match, even when the product code would.
            if (string.IsNullOrEmpty(actualDisplayName)) return false;

            // 1. Explicit metadata has highest strictness
            if (!string.IsNullOrEmpty(targetProductCode))
            {
                return string.Equals(targetProductCode, actualProductCode, StringComparison.OrdinalIgnoreCase);
            }

            if (!string.IsNullOrEmpty(targetDisplayName))
            {
                return string.Equals(targetDisplayName, actualDisplayName, StringComparison.OrdinalIgnoreCase);
            }

            // 2. Fallback legacy identifiers
            // Exact product code match is safe
            if (string.Equals(identifier, actualProductCode, StringComparison.OrdinalIgnoreCase)) return true;

            // Short/generic identifiers ("SQL", "Microsoft", ...) are never matched by
            // substring, as they would match unrelated redist/runtime rows.
            if (UnsafeSubstringIdentifiers.Contains(identifier.Trim()))
            {
                return false;
            }

            if (actualDisplayName.IndexOf(identifier, StringComparison.OrdinalIgnoreCase) >= 0) return true;

            return false;
        }

        /// <summary>
        /// Returns true only when the process exits with 0 or 3010. It returns false when parsing
        /// fails, when no process starts, on a timeout, on any other exit code, or when an
        /// exception is thrown.
        /// </summary>
        public async Task<bool> AttemptUninstallAsync(string uninstallString, string appName)
        {
            try
            {
                _logger.LogInformation("Attempting silent uninstall of '{AppName}'...", appName);

                var startInfo = BuildSilentUninstallCommand(uninstallString);
                if (startInfo == null)
                {
                    _logger.LogError("Unable to parse uninstall command for {AppName}", appName);
                    return false;
                }

                _logger.LogInformation("Executing silent uninstall: {FileName} {Arguments}", startInfo.FileName, startInfo.Arguments);

                // Process.Start can return null when no new process was started; that case is
                // handled by the else branch.
                using var process = Process.Start(startInfo);
                if (process != null)
                {
                    _logger.LogInformation("Silent uninstall process started for {AppName}. Waiting for completion...", appName);

                    // A false result is treated as a timeout. The process is killed and the
                    // uninstall counts as failed, even if it would later have succeeded.
                    if (!await TaskTimeoutHelper.WaitOrTimeoutAsync(process.WaitForExitAsync(), TimeSpan.FromMinutes(5)))
                    {
                        _logger.LogWarning("Uninstall process for {AppName} timed out after 5 minutes", appName);
                        process.Kill();
                        return false;
                    }

                    if (process.ExitCode == 0 || process.ExitCode == 3010) // 3010 = Success, reboot required
                    {
                        _logger.LogInformation("Silent uninstall completed successfully for {AppName} (Exit Code: {ExitCode})", appName, process.ExitCode);
                        return true;
                    }
                    else
                    {
                        _logger.LogWarning("Silent uninstall process for {AppName} exited with code: {ExitCode}", appName, process.ExitCode);
                        return false;
                    }
                }
                else
                {
                    _logger.LogError("Failed to start silent uninstall process for {AppName}", appName);
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during silent uninstall of {AppName}: {Message}", appName, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Maps an uninstall string onto a process start. MSI product codes get a quiet
        /// MsiExec /X run; anything else is parsed into file name and arguments.
        /// </summary>
        private static ProcessStartInfo? BuildSilentUninstallCommand(string? uninstallString)
        {
            if (string.IsNullOrEmpty(uninstallString)) return null;

            // The original switches are discarded. "MsiExec.exe /I{1234-ABCD}" becomes
            // "/X{1234-ABCD} /quiet /norestart", so an entry registered with /I still runs as a
            // quiet removal.
            if (uninstallString.Contains("MsiExec", StringComparison.OrdinalIgnoreCase))
            {
                int start = uninstallString.IndexOf('{');
                int end = uninstallString.IndexOf('}');
                // Requires an opening brace followed later by a closing one. Without that, the
                // string falls through to ParseUninstallString and runs with its own arguments.
                if (start >= 0 && end > start)
                {
                    // The length end - start + 1 keeps both braces. With braces at index 13 and
                    // 20, 8 characters are taken.
                    var guid = uninstallString.Substring(start, end - start + 1);
                    // Verb "runas" requests elevation, and it only takes effect because
                    // UseShellExecute is true.
                    return new ProcessStartInfo
                    {
                        FileName = "MsiExec.exe",
                        Arguments = $"/X{guid} /quiet /norestart",
                        UseShellExecute = true,
                        Verb = "runas"
                    };
                }
            }

            return ParseUninstallString(uninstallString);
        }

        private static ProcessStartInfo? ParseUninstallString(string? uninstallString)
        {
            if (string.IsNullOrEmpty(uninstallString)) return null;

            try
            {
                if (uninstallString.StartsWith("\""))
                {
                    // The search starts at index 1 so that the opening quote is not found again.
                    // The result is therefore -1 or at least 1.
                    var endQuote = uninstallString.IndexOf("\"", 1);
                    if (endQuote > 0)
                    {
                        var fileName = uninstallString.Substring(1, endQuote - 1);
                        var args = uninstallString.Substring(endQuote + 1).Trim();

                        return new ProcessStartInfo
                        {
                            FileName = fileName,
                            Arguments = args,
                            UseShellExecute = true,
                            Verb = "runas"
                        };
                    }
                }
                else
                {
                    // An unquoted path is cut just after its ".exe", so "C:\Program Files\x.exe /S"
                    // keeps its spaces; without ".exe" it is split at its first space.
                    var exeEnd = uninstallString.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                    var parts = exeEnd > 0
                        ? new[] { uninstallString.Substring(0, exeEnd + 4), uninstallString.Substring(exeEnd + 4).Trim() }
                        : uninstallString.Split(' ', 2);
                    var fileName = parts[0];
                    var args = parts.Length > 1 ? parts[1] : "";

                    return new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = args,
                        UseShellExecute = true,
                        Verb = "runas",
                        CreateNoWindow = true
                    };
                }
            }
            catch
            {
                // If parsing throws, the whole string is passed unparsed to cmd.exe /c, still
                // elevated.
                return new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c {uninstallString}",
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true
                };
            }
            // Reached only when the string begins with a quote that is never closed.
            return null;
        }
    }
}
