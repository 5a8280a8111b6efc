using System.Diagnostics;

using Microsoft.Extensions.Logging;

namespace AlveTro.BackgroundService.Services;

/// <summary>
/// Starts the desktop app (AlveTro.exe) without a window to run one job, exactly as a scheduled
/// task does: <c>AlveTro.exe --headless {command}</c>. The app does the work itself and takes the
/// pipeline lock, so the service never runs a second copy of the import logic.
/// </summary>
public sealed class HeadlessLauncher
{
    public const string ExeName = "AlveTro.exe";

    // The exit codes of the app's HeadlessRunner.
    private const int ExitSuccess = 0;
    private const int ExitLocked = 2;

    private readonly ILogger<HeadlessLauncher> logger;

    public HeadlessLauncher(ILogger<HeadlessLauncher> logger) => this.logger = logger;

    /// <summary>
    /// The configured path when that file exists, else AlveTro.exe beside the service or one folder
    /// up; null when none is found.
    /// </summary>
    public string? ResolveExePath(string? configuredPath)
    {
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            var path = configuredPath.Trim().Trim('"');
            if (File.Exists(path))
            {
                return path;
            }

            logger.LogWarning("The configured AlveTro path {Path} does not exist; looking beside the service.", path);
        }

        var serviceDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        foreach (var directory in new[] { serviceDirectory, Path.GetDirectoryName(serviceDirectory) })
        {
            if (string.IsNullOrEmpty(directory)) continue;

            var candidate = Path.Combine(directory, ExeName);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    public Task RunUpdateInstallAsync(string exePath, CancellationToken ct) =>
        RunHeadlessAsync(exePath, "install-updates", vendorOnly: false, ct);

    public Task RunDataUpdateAsync(string exePath, CancellationToken ct, bool vendorOnly) =>
        RunHeadlessAsync(exePath, "data-update", vendorOnly, ct);

    /// <summary>
    /// Runs one headless command (<c>data-update</c>, <c>import-vendor</c>, <c>import-pos</c> or
    /// <c>install-updates</c>) and waits for the app to exit. Cancelling stops the wait only: the
    /// app, and an installer it started, carry on by themselves.
    /// </summary>
    public async Task RunHeadlessAsync(string exePath, string command, bool vendorOnly, CancellationToken ct)
    {
        var arguments = BuildArguments(command, vendorOnly);
        var startInfo = new ProcessStartInfo(exePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory,
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }

        logger.LogInformation("Launching {Exe} {Arguments}", exePath, string.Join(' ', arguments));
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"{exePath} could not be started.");

        await process.WaitForExitAsync(ct).ConfigureAwait(false);

        switch (process.ExitCode)
        {
            case ExitSuccess:
                logger.LogInformation("Headless {Command} finished.", command);
                break;
            case ExitLocked:
                logger.LogInformation("Headless {Command} skipped: another run held the pipeline lock.", command);
                break;
            default:
                throw new InvalidOperationException($"Headless {command} exited with code {process.ExitCode}.");
        }
    }

    /// <summary>
    /// The command line HeadlessRunner reads: the headless switch, the command word, the
    /// scheduled-launch marker and, for a vendor-only pass, the vendor-only switch.
    /// </summary>
    internal static IReadOnlyList<string> BuildArguments(string command, bool vendorOnly)
    {
        var arguments = new List<string> { "--headless", command, "--background" };
        if (vendorOnly)
        {
            arguments.Add("--vendor-only");
        }

        return arguments;
    }
}
