/*
 * Decides whether the Access OLEDB provider is usable by this process and, on request, installs
 * it. OleDbDriverPolicy holds the rules that do no I/O: which installer fits the process
 * architecture, how a status line is worded, and how an installer exit code maps to an outcome.
 * OleDbDriverService does the I/O. CheckAsync probes the registry view that matches the process
 * bitness, falls back to listing the OLEDB providers, and looks for 32-bit Office. InstallAsync
 * calls CheckAsync, downloads and hash-checks the installer into a temporary folder, runs it
 * elevated, checks again, and passes the exit code and that second check to InterpretExit.
 */
using System.ComponentModel;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using AlveTro.Common.Helper;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace AlveTro.Services;

/// <summary>
/// Outcome of an OLEDB driver install attempt.
/// </summary>
public sealed record OleDbInstallOutcome(bool Success, bool RebootRequired, bool Cancelled, string Message);

/// <summary>
/// Pure selection and interpretation rules for installing the
/// <c>Microsoft.ACE.OLEDB.12.0</c> driver, kept free of I/O. Every answer is
/// per this process's bitness.
/// </summary>
public static class OleDbDriverPolicy
{
    /// <summary>
    /// The provider enumeration compares this name exactly against the SOURCES_NAME column, and
    /// every status message includes it.
    /// </summary>
    public const string Provider = "Microsoft.ACE.OLEDB.12.0";

    /// <summary>
    /// CLSID the ACE provider registers itself under.
    /// </summary>
    public const string ProviderClsid = "{3BE786A0-0366-4F5C-9434-25CF162E475E}";

    /// <summary>
    /// InstallerFor joins this folder with a file name to form the download URL; every architecture
    /// other than X86, Arm64 included, gets the X64 installer.
    /// </summary>
    private const string DownloadFolder = "https://download.microsoft.com/download/3/5/C/35C84C36-661A-44E6-9324-8786B8DBE231/";

    /// <summary>
    /// Picks the installer that matches this process.
    /// </summary>
    public static (string Url, string FileName, string Label) InstallerFor(Architecture processArchitecture) =>
        processArchitecture != Architecture.X86
            ? (DownloadFolder + "AccessDatabaseEngine_X64.exe", "AccessDatabaseEngine_X64.exe", "64-bit")
            : (DownloadFolder + "AccessDatabaseEngine.exe", "AccessDatabaseEngine.exe", "32-bit");

    /// <summary>
    /// X86 is labelled 32-bit, Arm64 by name, and anything else 64-bit; installer messages use the
    /// same label.
    /// </summary>
    public static string BitnessLabel(Architecture architecture) => architecture switch
    {
        Architecture.X86 => "32-bit",
        Architecture.Arm64 => "Arm64",
        _ => "64-bit",
    };

    public static string Describe(bool installed, Architecture process, Architecture os, bool office32)
    {
        var bits = BitnessLabel(process);
        // On an Arm64 OS the host text puts the process bitness under emulation, e.g. an X64
        // process on Arm64 reads "Windows Arm64, 64-bit engine under emulation".
        var host = os == Architecture.Arm64
            ? $"Windows Arm64, {bits} engine under emulation"
            : $"Windows {BitnessLabel(os)}";

        if (installed)
            return $"{Provider} is installed ({bits} provider for this {bits} AlveTro; {host}).";
        // When 32-bit Office is detected, the text for a missing provider says the engine is
        // installed alongside Office instead of naming the host.
        return !office32
            ? $"{Provider} is NOT installed. The {bits} Access Database Engine is required ({host})."
            : $"{Provider} is NOT installed. 32-bit Microsoft Office is present; the {bits} engine is installed alongside it.";
    }

    /// <summary>
    /// Turns an installer exit code into a user facing outcome.
    /// </summary>
    public static OleDbInstallOutcome InterpretExit(int exitCode, bool verifiedAfterwards, bool office32, string bitnessLabel)
    {
        // Exit code 0 alone is not success: the check run after the install must also have found
        // the provider.
        if (exitCode == 0 && verifiedAfterwards)
            return new OleDbInstallOutcome(true, false, false, $"{Provider} ({bitnessLabel}) has been installed.");

        // 3010 is success-with-reboot.
        if (exitCode == 3010)
            return new OleDbInstallOutcome(true, true, false, $"{Provider} ({bitnessLabel}) was installed, but Windows needs a restart before it can be used.");

        // Reached when the installer returned 0 but the later check still did not find the
        // provider, so the result is a failure with advice to restart.
        if (exitCode == 0)
            return new OleDbInstallOutcome(false, false, false, "The installer finished, but the provider is still not registered for this AlveTro. Restart Windows and check again.");

        // Exit code 1603 gets the Office-specific explanation only when 32-bit Office was
        // detected; otherwise it falls through to the generic message below.
        if (exitCode == 1603 && office32)
            return new OleDbInstallOutcome(false, false, false,
                $"The installer refused to install the {bitnessLabel} engine because 32-bit Microsoft Office is installed on this computer " +
                "(exit code 1603). Run the installer with the /passive switch, or ask AlveTro support for the side-by-side procedure.");

        // Every other code, including a non-zero code left after the /passive retry, ends here as
        // a plain failure.
        return new OleDbInstallOutcome(false, false, false,
            $"The installer exited with code {exitCode}. See the AlveTro log for detail.");
    }
}

/// <summary>
/// Detects the Access OLEDB provider and, given explicit consent, downloads
/// and installs the matching Access Database Engine.
/// </summary>
public sealed class OleDbDriverService : IOleDbDriverService
{
    private readonly ILogger<OleDbDriverService> logger;
    /// <summary>
    /// Supplies the HttpClient for the installer download; each install creates its own client and
    /// disposes it.
    /// </summary>
    private readonly IHttpClientFactory httpClientFactory;

    public OleDbDriverService(ILogger<OleDbDriverService> logger, IHttpClientFactory httpClientFactory)
    {
        this.logger = logger;
        this.httpClientFactory = httpClientFactory;
    }

    public async Task<OleDbDriverStatus> CheckAsync()
    {
        // Both architectures are read once and passed to the policy, so the status describes this
        // process and not just the OS.
        var processArchitecture = RuntimeInformation.ProcessArchitecture;
        var osArchitecture = RuntimeInformation.OSArchitecture;

        // The registry probe runs first; the slower provider enumeration runs only when the
        // registry shows no usable DLL.
        var registered = IsRegisteredForProcessBitness(processArchitecture);
        if (!registered)
            registered = await EnumeratorSeesProviderAsync();

        var office32 = Is32BitOfficeInstalled();
        var summary = OleDbDriverPolicy.Describe(registered, processArchitecture, osArchitecture, office32);

        logger.LogInformation("OLEDB driver check: {Summary}", summary);
        // The status carries the architectures and the Office flag, so InstallAsync can pick the
        // installer and decide on the /passive retry without probing again.
        return new OleDbDriverStatus(registered, processArchitecture, osArchitecture, office32, summary);
    }

    public async Task<OleDbInstallOutcome> InstallAsync(Action<string>? onStatus = null)
    {
        // If the provider is already present, the call returns a successful outcome at once and
        // downloads nothing.
        var before = await CheckAsync();
        if (before.Installed)
            return new OleDbInstallOutcome(true, false, false, before.Summary);

        var (url, installerFileName, label) = OleDbDriverPolicy.InstallerFor(before.ProcessArchitecture);
        // Both are declared outside the try so the finally block can release the file and delete
        // the folder on every exit path.
        DirectoryInfo? installerDirectory = null;
        FileStream? installerLock = null;

        try
        {
            // A new, uniquely named temporary folder keeps FileMode.CreateNew below from colliding
            // with a file left by an earlier run.
            installerDirectory = Directory.CreateTempSubdirectory("AlveTro-");
            var installerPath = Path.Combine(installerDirectory.FullName, installerFileName);

            onStatus?.Invoke($"Downloading the {label} Access Database Engine...");
            logger.LogInformation("Downloading the {Label} Access Database Engine from {Url}", label, url);

            byte[] downloadedHash;
            using (var httpClient = httpClientFactory.CreateClient())
            {
                // Caps the download, headers and body together, at five minutes; a timeout throws
                // and is handled by the generic catch.
                httpClient.Timeout = TimeSpan.FromMinutes(5);
                // ResponseHeadersRead lets the body stream to disk in chunks instead of being
                // buffered in memory first.
                using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                await using var source = await response.Content.ReadAsStreamAsync();
                await using var target = new FileStream(installerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[81920];
                int read;
                // Each chunk is hashed and written in the same pass, so downloadedHash covers
                // exactly the bytes that reached the disk.
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read));
                }
                downloadedHash = hash.GetHashAndReset();
            }

            // Hold the installer open for reading only, so it cannot be rewritten
            // or replaced while it runs, and confirm it is the file that was downloaded.
            installerLock = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A mismatch throws InvalidDataException, which the generic catch turns into a failed
            // outcome before any installer runs.
            if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(installerLock), downloadedHash))
                throw new InvalidDataException("The downloaded installer changed on disk before it could be run.");

            // The first attempt is silent; because the process is started with runas, a declined
            // elevation prompt surfaces here as a Win32Exception with code 1223.
            var exitCode = await RunInstallerAsync(installerPath, "/quiet", onStatus);

            // With 32-bit Office present, a failed quiet install gets one
            // retry with /passive.
            if (exitCode != 0 && exitCode != 3010 && before.ThirtyTwoBitOfficePresent)
            {
                logger.LogWarning("OLEDB installer exit {Code} with 32-bit Office present — retrying with /passive", exitCode);
                // The retry's exit code replaces the first one, so InterpretExit only ever sees
                // the last attempt.
                exitCode = await RunInstallerAsync(installerPath, "/passive /norestart", onStatus);
            }

            onStatus?.Invoke("Verifying the OLEDB driver...");
            // Verification reruns the whole CheckAsync, so it uses the same registry and
            // enumerator probes as the first check.
            var verified = (await CheckAsync()).Installed;

            var outcome = OleDbDriverPolicy.InterpretExit(exitCode, verified, before.ThirtyTwoBitOfficePresent, label);
            logger.LogInformation("OLEDB install: exit {Code}, verified {Verified}: {Message}", exitCode, verified, outcome.Message);
            return outcome;
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 is treated as the elevation prompt being declined and is reported
            // with Cancelled set, not as a plain failure.
            logger.LogWarning("UAC elevation was declined for the OLEDB driver install");
            return new OleDbInstallOutcome(false, false, true, "Administrator permission is required to install the driver. The installation was cancelled.");
        }
        catch (Exception exception)
        {
            // Failures in the download, the hash check or starting the installer, and installer
            // timeouts, all end here as an unsuccessful outcome carrying the exception message.
            logger.LogError(exception, "Failed to download or install the OLEDB driver");
            return new OleDbInstallOutcome(false, false, false, $"The driver could not be downloaded or installed: {exception.Message}");
        }
        finally
        {
            // The lock is released before the delete, because the open installer file would stop
            // the folder from being removed.
            installerLock?.Dispose();
            try
            {
                if (installerDirectory is not null && Directory.Exists(installerDirectory.FullName))
                    installerDirectory.Delete(recursive: true);
            }
            catch (Exception exception)
            {
                // A cleanup failure is only logged at debug level and does not change the outcome
                // already returned.
                logger.LogDebug(exception, "Could not remove the downloaded installer {Path}", installerDirectory?.FullName);
            }
        }
    }

    private async Task<int> RunInstallerAsync(string installerPath, string arguments, Action<string>? onStatus)
    {
        // This notice is raised before every run, so a /passive retry shows the permission notice
        // again.
        onStatus?.Invoke("Installing the OLEDB driver (Windows will ask for permission)...");
        logger.LogInformation("Running {Installer} {Arguments}", installerPath, arguments);

        // The runas verb only takes effect with UseShellExecute enabled, which also means the
        // installer's output cannot be redirected.
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = arguments,
            UseShellExecute = true,
            Verb = "runas",
        });

        if (process is null)
            throw new InvalidOperationException("The installer process could not be started.");

        var waitForExit = TimeSpan.FromMinutes(5);
        // The blocking WaitForExit runs on a thread-pool thread so the caller's thread is not held
        // for up to five minutes.
        var exitedInTime = await Task.Run(() => process.WaitForExit(waitForExit));
        if (!exitedInTime)
        {
            // A failed Kill is ignored because the TimeoutException that follows reports the
            // problem; that exception skips the retry and verification in InstallAsync.
            try { process.Kill(); } catch { }
            throw new TimeoutException($"The installer did not finish within {waitForExit.TotalMinutes:F0} minutes.");
        }

        logger.LogInformation("OLEDB installer exited with code {Code}", process.ExitCode);
        return process.ExitCode;
    }

    /// <summary>
    /// Reads the provider's COM server from the same registry view this process
    /// would use, so a 32-bit registration is never reported as available to a
    /// 64-bit process or vice versa.
    /// </summary>
    private static bool IsRegisteredForProcessBitness(Architecture process)
    {
        try
        {
            // Arm64 and X64 processes both read the 64-bit view.
            var view = process == Architecture.X86 ? RegistryView.Registry32 : RegistryView.Registry64;
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var clsid = baseKey.OpenSubKey($@"SOFTWARE\Classes\CLSID\{OleDbDriverPolicy.ProviderClsid}\InprocServer32");
            // The unnamed default value of InprocServer32 holds the DLL path, which can contain
            // environment variables that are expanded before the file is checked.
            var dllPath = clsid?.GetValue(null) as string;
            return !string.IsNullOrEmpty(dllPath) && File.Exists(Environment.ExpandEnvironmentVariables(dllPath));
        }
        catch
        {
            // Any registry or path error counts as not registered, which leaves the answer to the
            // enumerator fallback.
            return false;
        }
    }

    private async Task<bool> EnumeratorSeesProviderAsync()
    {
        // Run on a background thread and give up after 10 seconds so the caller can proceed safely.

        try
        {
            var (completed, result) = await TaskTimeoutHelper.WaitOrTimeoutAsync(
                Task.Run(() =>
                {
                    // The enumeration runs on a background task, and the name comparison below is
                    // exact and case-sensitive.
                    var elements = new OleDbEnumerator().GetElements().AsEnumerable();
                    return elements.Any(x => x.Field<string>("SOURCES_NAME") == OleDbDriverPolicy.Provider);
                }),
                TimeSpan.FromSeconds(10));

            // If the enumeration has not completed within ten seconds, the provider is reported as
            // absent.
            if (!completed)
            {
                logger.LogWarning("OLEDB provider enumeration timed out after 10 seconds");
                return false;
            }

            return result;
        }
        catch (Exception exception)
        {
            // Enumeration errors also count as absent, so CheckAsync still returns a status.
            logger.LogWarning(exception, "OLEDB provider enumeration failed");
            return false;
        }
    }

    /// <summary>
    /// Detects 32-bit Microsoft Office from the Click-to-Run configuration and
    /// from the <c>Outlook\Bitness</c> value of each installed Office version.
    /// </summary>
    private static bool Is32BitOfficeInstalled()
    {
        try
        {
            // A single 64-bit base key serves both the Click-to-Run lookup and the explicit
            // WOW6432Node path below.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            // A Platform value of "x86" in the Click-to-Run configuration, in any letter case, is
            // enough on its own.
            using (var cTR = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
                if (string.Equals(cTR?.GetValue("Platform") as string, "x86", StringComparison.OrdinalIgnoreCase))
                    return true;

            // 32-bit view on a 64-bit OS; the native 64-bit view on a 32-bit OS.
            foreach (var root in new[] { @"SOFTWARE\WOW6432Node\Microsoft\Office", @"SOFTWARE\Microsoft\Office" })
            {
                using var office = hklm.OpenSubKey(root);
                if (office is null) continue;

                // Only subkeys with a dot in the name, such as "16.0", are treated as Office
                // versions; all others are skipped.
                foreach (var version in office.GetSubKeyNames().Where(n => n.Contains('.')))
                {
                    using var outlook = office.OpenSubKey($@"{version}\Outlook");
                    // The first version whose Outlook key reports Bitness "x86" returns true
                    // without checking the rest.
                    if (string.Equals(outlook?.GetValue("Bitness") as string, "x86", StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
        }
        catch
        {
            // Detection only. A failed read must never masquerade as evidence
            // of a 32-bit Office install.
        }

        // Also reached when none of the keys exist.
        return false;
    }
}
