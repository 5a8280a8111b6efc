/*
 * Downloads the full installer and starts it so that it replaces the program folder.
 * DownloadInstallerAsync streams the file into the user's Downloads folder, or the temp folder if
 * that is missing, reports whole-number percentages, and returns the saved path. Callers then pass
 * that path to LaunchInstaller. LaunchInstaller first stops the background service and, if it was
 * running, saves a setting so the next startup restarts it. Then it starts the installer through
 * the shell. OpenInstallerInBrowser is a fallback that opens the same URL in the browser. Errors
 * are logged and returned as results or false instead of being thrown.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Services.Background;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace AlveTro.Services.AutoUpdate;

/// <summary>
/// Downloads the full installer from the fixed public URL and launches it, for repairing an install
/// that auto-update cannot fix (corrupted <c>current</c> folder / staged package): the full package
/// replaces the program folder.
/// </summary>
public class UpdateRepairService : IUpdateRepairService
{
    private readonly ILogger<UpdateRepairService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Used only to save the background-service restart setting in StopBackgroundServiceForInstall.
    /// </summary>
    private readonly IApplicationSettingsService _applicationSettingsService;

    // Fixed public location of the full installer. Not taken from the API.
    private const string SetupUrl = "https://lorrabex.blob.core.windows.net/alvetroautoupdate/AlveTro-win-Setup.exe";
    /// <summary>
    /// The file name is fixed, so every download goes to the same path and replaces the previous
    /// copy.
    /// </summary>
    private const string SetupFileName = "AlveTro-win-Setup.exe";

    public UpdateRepairService(
        ILogger<UpdateRepairService> logger,
        IHttpClientFactory httpClientFactory,
        IApplicationSettingsService applicationSettingsService)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _applicationSettingsService = applicationSettingsService;
    }

    /// <inheritdoc />
    public string InstallerUrl => SetupUrl;

    /// <inheritdoc />
    public async Task<Result<string>> DownloadInstallerAsync(Action<int>? progress = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var targetPath = Path.Combine(GetDownloadsFolder(), SetupFileName);
            // If the old copy cannot be deleted, this is only logged, because File.Create below
            // truncates an existing file anyway.
            TryDelete(targetPath);

            _logger.LogInformation("Downloading repair installer from {Url} to {Path}", SetupUrl, targetPath);

            using var client = _httpClientFactory.CreateClient();
            // A new client is made for each download, so setting this long timeout changes no
            // other HttpClient.
            client.Timeout = TimeSpan.FromMinutes(15);

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in chunks rather than held in memory. A non-success status throws here, and the
            // catch below turns it into a failure.
            using var response = await client.GetAsync(SetupUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // This is null when the server sends no length, and then no progress is reported at
            // all.
            var total = response.Content.Headers.ContentLength;
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = File.Create(targetPath))
            {
                var buffer = new byte[81920];
                long written = 0;
                var lastPercent = -1;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    written += read;

                    if (progress != null && total is > 0)
                    {
                        // The multiplication is done in long to avoid overflow on large files. For
                        // example, 12,500,000 of 50,000,000 bytes gives 1,250,000,000 / 50,000,000
                        // = 25. Reporting only when the percent changes gives the callback at most
                        // 101 calls.
                        var percent = (int)(written * 100 / total.Value);
                        if (percent != lastPercent)
                        {
                            lastPercent = percent;
                            progress(percent);
                        }
                    }
                }
            }

            // This check runs after both streams are disposed, so the length on disk includes all
            // written bytes.
            var info = new FileInfo(targetPath);
            if (!info.Exists || info.Length == 0)
            {
                _logger.LogError("Repair installer download produced an empty file at {Path}", targetPath);
                return Result<string>.Failure("The installer download was empty. Please try again.");
            }

            _logger.LogInformation("Repair installer downloaded: {Path} ({SizeMB:N1} MB)", targetPath, info.Length / 1024d / 1024d);
            return Result<string>.Success(targetPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download the repair installer from {Url}", SetupUrl);
            // Cancellation also ends up here as a failure result, because
            // OperationCanceledException is an Exception.
            return Result<string>.Failure(ex);
        }
    }

    /// <inheritdoc />
    public Result<bool> LaunchInstaller(string installerPath)
    {
        try
        {
            // Only the file's existence is checked; the path is expected to come from
            // DownloadInstallerAsync.
            if (!File.Exists(installerPath))
            {
                _logger.LogError("Repair installer not found at {Path}", installerPath);
                return Result<bool>.Failure("The downloaded installer could not be found.");
            }

            // Let the installer replace this (locked) program folder.
            StopBackgroundServiceForInstall();

            _logger.LogInformation("Launching repair installer {Path} — AlveTro will now close", installerPath);

            // Success means only that the process was started; this method does not wait for the
            // installer.
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to launch the repair installer at {Path}", installerPath);
            return Result<bool>.Failure(ex);
        }
    }

    /// <inheritdoc />
    public bool OpenInstallerInBrowser()
    {
        try
        {
            // Passing the URL through the shell opens it in the default browser. Any failure
            // returns false instead of throwing.
            Process.Start(new ProcessStartInfo(SetupUrl) { UseShellExecute = true });
            _logger.LogInformation("Opened the installer download URL in the default browser");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to open the installer download URL in the browser");
            return false;
        }
    }

    /// <summary>
    /// Stops the background service before the repair installer runs, so its files (and the program
    /// folder being overwritten) are not locked. Non-elevated.
    /// </summary>
    private void StopBackgroundServiceForInstall()
    {
        // If the stop attempt fails, the method just returns and the launch still goes ahead, with
        // only a warning logged.
        if (!BackgroundWindowsServiceController.TryStopServiceNoElevation(TimeSpan.FromSeconds(60), out var stopped, _logger))
        {
            _logger.LogWarning("Could not stop the background service before the repair install — the installer may fail to replace the program folder.");
            return;
        }

        // stopped is false when the service was not running, so no restart setting is needed.
        if (!stopped)
        {
            return; // already stopped — nothing to restart afterwards
        }

        // Leave a sentinel so the next startup re-launches the service.
        try
        {
            // If this write fails, only a warning is logged; the service stays stopped and the
            // install still goes ahead.
            _applicationSettingsService.SetValue(ApplicationSettingKey.BackgroundServiceRestartOnStartup, true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not record the background-service restart sentinel");
        }
    }

    /// <summary>
    /// User Downloads folder (best place for the installer), falling back to the temp folder.
    /// </summary>
    private static string GetDownloadsFolder()
    {
        // When the profile path is empty or has no Downloads folder, the system temp path is used.
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(userProfile))
        {
            var downloads = Path.Combine(userProfile, "Downloads");
            if (Directory.Exists(downloads))
            {
                return downloads;
            }
        }

        return Path.GetTempPath();
    }

    /// <summary>
    /// Errors are logged at debug level only, because a leftover file does not stop the download.
    /// </summary>
    private void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not delete the previous installer download at {Path}", path);
        }
    }
}
