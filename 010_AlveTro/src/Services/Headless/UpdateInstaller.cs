using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Background;
using AlveTro.Services.AutoUpdate;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Headless;

/// <summary>
/// Headless "download and install" path for the silent update.
///
/// Pipeline:
/// 1. Check for the newer release via <see cref="IAutoUpdateService.CheckForUpdatesAsync"/>.
/// 2. If there is one, download it.
/// 3. Apply + relaunch via <see cref="IAutoUpdateService.ApplyUpdatesAndRestart"/> with the
/// <c>--post-update-start-service</c> arg.
///
/// Returns 0 when there's nothing to do (already current) or when an update is applied,
/// or non-zero on a failure.
/// </summary>
public static class UpdateInstaller
{
public static async Task<int> RunAsync(
IServiceProvider services,
BackgroundJobOwnerKind ownerKind = BackgroundJobOwnerKind.Interactive)
{
var logger = services.GetRequiredService<ILogger<AutoUpdate.AutoUpdateService>>();
var statusService = services.GetRequiredService<IBackgroundJobStatusService>();
// Mutual exclusion with any other run of the pipeline.
var lockService = services.GetRequiredService<IBackgroundJobLockService>();
var autoUpdate = services.GetRequiredService<IAutoUpdateService>();

// While an interactive session is present the installed app updates itself.
// Refuse and record a skipped run.
if (InteractiveSessionPresence.IsPresent())
{
logger.LogInformation("Silent update skipped: AlveTro is open and updates itself.");
await SafeCompleteAsync(statusService, BackgroundJobState.Skipped,
"Skipped - AlveTro is open; the app installs updates itself.");
return 0;
}

// The lock handle stays held for the whole run and is released when the method exits, including on
// return paths. The heartbeat callback keeps the job status alive while the lock is held.
await using var lockHandle = await lockService.TryAcquireAsync(
ownerKind,
ct => statusService.HeartbeatAsync(BackgroundJobType.Update, ct));

// A null handle means another run owns the pipeline. This run ends as Skipped without calling
// BeginAsync, so no run-history entry is written.
if (lockHandle is null)
{
logger.LogWarning("Silent update skipped: pipeline lock held by another run.");
await SafeCompleteAsync(statusService, BackgroundJobState.Skipped,
"Skipped — another run held the lock.");
return 0;
}

var startedUtc = DateTime.UtcNow;
var stopwatch = System.Diagnostics.Stopwatch.StartNew();

try
{
await statusService.BeginAsync(BackgroundJobType.Update, ownerKind);
logger.LogInformation("Silent update run starting ({Owner})", ownerKind);

var check = await autoUpdate.CheckForUpdatesAsync();
if (!check.IsSuccess)
{
var message = $"Update check failed: {check.ErrorMessage}";
logger.LogWarning(message);
await CompleteAndRecordAsync(services, statusService, BackgroundJobState.Failed, message,
ownerKind, startedUtc, stopwatch);
return 1;
}

// A successful check with a null value is treated the same as "already current", so it returns 0.
if (check.Value is null || !check.Value.IsUpdateAvailable)
{
logger.LogInformation("No update available.");
// Keep the recorded installed version current even when no update is available.
await SelfHealInstalledVersionAsync(services, logger);
await CompleteAndRecordAsync(services, statusService, BackgroundJobState.Skipped, "No update available.",
ownerKind, startedUtc, stopwatch);
return 0;
}

// A missing target version still lets the download continue. "unknown" then appears in the
// progress text and in the status messages.
var targetVersion = check.Value.TargetFullRelease ?? "unknown";
logger.LogInformation("Silent update: downloading {Version}", targetVersion);

var download = await autoUpdate.DownloadUpdatesAsync(progressPercent =>
{
// Progress writes are fire-and-forget so the download callback never waits on storage. They can
// finish out of order, and a failure in one is not observed.
_ = statusService.UpdateProgressAsync(
BackgroundJobType.Update,
$"Downloading {targetVersion}",
progressPercent,
100);
});

if (!download.IsSuccess)
{
var message = $"Update download failed: {download.ErrorMessage}";
logger.LogError(message);
await CompleteAndRecordAsync(services, statusService, BackgroundJobState.Failed, message,
ownerKind, startedUtc, stopwatch);
return 1;
}

// Success is recorded before the apply because a successful apply relaunches the process and
// nothing after that call is guaranteed to run. If the apply then fails, the Failed entry below
// replaces this Succeeded status and a second history record is appended.
await CompleteAndRecordAsync(services, statusService, BackgroundJobState.Succeeded,
$"Installed update to {targetVersion}.", ownerKind, startedUtc, stopwatch);

logger.LogInformation(
"Silent update: applying {Version} and relaunching to restart the service", targetVersion);
var applyResult = autoUpdate.ApplyUpdatesAndRestart("--post-update-start-service");
if (!applyResult.IsSuccess)
{
var message = $"Apply failed after download: {applyResult.ErrorMessage}";
logger.LogError(message + " — restarting the background service");
// Restore the service at the still-installed version.
Background.BackgroundWindowsServiceController.TryStartServiceNoElevation(
System.TimeSpan.FromSeconds(60),
logger);
// This runs only after the service restart has been attempted, so the stored block version
// describes a service that is running again.
await MarkBlockedByServiceLockAsync(services, autoUpdate, targetVersion, logger);
await CompleteAndRecordAsync(services, statusService, BackgroundJobState.Failed, message,
ownerKind, startedUtc, stopwatch);
return 1;
}

// Reached only if the apply returns success without ending the process. The status was already
// completed as Succeeded above.
return 0;
}
catch (Exception ex)
{
logger.LogError(ex, "Silent update run failed");
await CompleteAndRecordAsync(services, statusService, BackgroundJobState.Failed, ex.Message,
ownerKind, startedUtc, stopwatch);
return 1;
}
}

/// <summary>
/// Records that the background service blocked the silent update, so the next
/// interactive launch can ask the user to stop it. Best effort.
/// </summary>
private static async Task MarkBlockedByServiceLockAsync(
IServiceProvider services,
IAutoUpdateService autoUpdate,
string targetVersion,
ILogger logger)
{
try
{
// Only a result the user can act on needs the stop prompt.
if (!autoUpdate.LastUnlockResult.IsUserActionable)
{
return;
}

// The settings service is optional. When it is not registered, nothing is recorded.
var settings = services.GetService<IApplicationSettingsService>();
if (settings is not null)
{
await settings.SetValueAsync(ApplicationSettingKey.UpdateBlockedByServiceVersion, targetVersion);
logger.LogWarning(
"The background service blocked the silent update to {Target}; the next interactive launch will " +
"ask the user to stop it.",
targetVersion);
}
}
catch (Exception ex)
{
logger.LogDebug(ex, "Could not record the background-service update block");
}
}

private static async Task SelfHealInstalledVersionAsync(
IServiceProvider services, ILogger logger)
{
try
{
// The running exe is already the installed version.
var settings = services.GetService<IApplicationSettingsService>();
if (settings is not null)
{
await settings.SetValueAsync(
ApplicationSettingKey.ServiceInstalledVersion,
AlveTroVersionSettings.ProgramVersionSemVer);
}
}
catch (Exception ex)
{
logger.LogDebug(ex, "Could not refresh the recorded installed version");
}
}

/// <summary>
/// Status completion always comes before the history append. A failure in either one is swallowed,
/// so completion never throws back into the pipeline.
/// </summary>
private static async Task CompleteAndRecordAsync(
IServiceProvider services,
IBackgroundJobStatusService statusService,
BackgroundJobState state,
string message,
BackgroundJobOwnerKind ownerKind,
DateTime startedUtc,
System.Diagnostics.Stopwatch stopwatch)
{
// The stopwatch stops here, so DurationSeconds covers the run up to the first completion. A later
// second call leaves the elapsed time unchanged.
stopwatch.Stop();
await SafeCompleteAsync(statusService, state, message);

// Best-effort run history entry.
try
{
var history = services.GetService<IBackgroundJobRunHistoryService>();
if (history is not null)
{
await history.AppendAsync(new BackgroundJobRunHistoryRecord
{
JobType = BackgroundJobType.Update,
TriggeredBy = ownerKind,
State = state,
StartedUtc = startedUtc,
FinishedUtc = DateTime.UtcNow,
DurationSeconds = stopwatch.Elapsed.TotalSeconds,
Message = message,
AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
ProcessId = Environment.ProcessId,
});
}
}
catch
{
// Run-history persistence is best-effort.
}
}

/// <summary>
/// Exceptions are swallowed here so a status write failure cannot turn a finished run into a thrown
/// error or change its exit code.
/// </summary>
private static async Task SafeCompleteAsync(
IBackgroundJobStatusService statusService,
BackgroundJobState state,
string message)
{
try
{
await statusService.CompleteAsync(BackgroundJobType.Update, state, message);
}
catch
{
// Status persistence is best-effort.
}
}
}
