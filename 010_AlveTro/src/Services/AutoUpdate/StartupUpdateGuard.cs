using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Models;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.AutoUpdate;

/// <summary>
/// Runs the startup update probe fail-open: never on the startup path without a hard bound.
///
/// Something holding HTTPS connections open (commonly endpoint security doing HTTPS inspection)
/// can make a plain <c>await CheckForUpdatesAsync()</c> hang startup. So the probe and the
/// background download are raced against deadlines and simply given up on: a machine that cannot
/// reach the feed still starts, and the periodic update check tries again later.
/// </summary>
internal static class StartupUpdateGuard
{
    /// <remarks>
    /// How long the startup download may report no progress before it is treated as stalled.
    /// </remarks>
    internal const int DownloadStallSeconds = 90;

    /// <remarks>
    /// How long startup waits for the feed probe before continuing without it.
    /// </remarks>
    internal static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(60);

    /// <remarks>
    /// Wall-clock backstop for the background download started at startup, so a stuck
    /// download cannot be waited on indefinitely.
    /// </remarks>
    internal static readonly TimeSpan DownloadBackstop = TimeSpan.FromMinutes(15);

    /// <param name="autoUpdateService">Instance or Lead — both stage updates in the background.</param>
    internal static async Task<Result<CheckForUpdatesResult>?> CheckAsync(
        IAutoUpdateService autoUpdateService,
        ILogger logger)
    {
        // The probe takes no token, so a timeout only stops waiting for it.
        var (completed, result) = await TaskTimeoutHelper
            .WaitOrTimeoutAsync(autoUpdateService.CheckForUpdatesAsync(), CheckTimeout)
            .ConfigureAwait(false);

        if (completed)
        {
            return result;
        }

        logger.LogWarning(
            "Startup update check did not answer within {Seconds}s — continuing startup without it. The periodic check will try again.",
            (int)CheckTimeout.TotalSeconds);
        // Null means "no answer in time", as distinct from a Result that reports a failed check.
        return null;
    }

    /// <param name="autoUpdateService">Instance or Lead — both stage updates in the background.</param>
    /// <param name="onProgress">Forwarded the download's progress; also counted as a heartbeat below.</param>
    internal static async Task<Result<bool>?> DownloadAsync(
        IAutoUpdateService autoUpdateService,
        Action<int> onProgress,
        ILogger logger)
    {
        // Heartbeat: every progress report counts. Counting invocations rather than comparing
        // values means a re-reported percentage still shows the download is alive.
        long progressSignal = 0;

        var download = autoUpdateService.DownloadUpdatesAsync(percent =>
        {
            // The watchdog reads this counter concurrently, so both the increment and the read go
            // through Interlocked.
            Interlocked.Increment(ref progressSignal);
            onProgress(percent);
        });

        using var stalled = new CancellationTokenSource();
        // Started only after the download exists, since it polls that task for completion.
        var watchdog = WatchForStallAsync(download, () => Interlocked.Read(ref progressSignal), stalled, logger);

        // The stall token ends the wait early. A stall and the backstop both end up in the same
        // null result.
        try
        {
            // Two independent guards, on purpose: the wall-clock backstop bounds the whole thing,
            // while the watchdog gives up promptly when progress STOPS rather than after 15 minutes.
            var (completed, result) = await TaskTimeoutHelper
                .WaitOrTimeoutAsync(download, DownloadBackstop, stalled.Token)
                .ConfigureAwait(false);

            if (completed)
            {
                return result;
            }

            logger.LogWarning(
                "Startup update download abandoned — continuing startup without it. The periodic check will retry, and the incomplete package is purged before the next attempt.");
            // Null covers both the 15-minute backstop and a watchdog stall.
            return null;
        }
        finally
        {
            // Either way the watchdog's job is over: the download finished, or it was given up on.
            stalled.Cancel();
            // Cancel first, then await, so the watchdog has exited before the using disposes the
            // token source. Its cancellation is caught inside, so this await does not throw for
            // it.
            await watchdog.ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Cancels <paramref name="stalled"/> once <paramref name="download"/> has reported no
    /// progress for <see cref="DownloadStallSeconds"/>.
    /// </summary>
    private static async Task WatchForStallAsync(
        Task download,
        Func<long> readProgressSignal,
        CancellationTokenSource stalled,
        ILogger logger)
    {
        // The stall rule lives in DownloadStallWatch: this loop only supplies the pacing and the
        // side effects.
        var watch = new AlveTro.Common.Helper.DownloadStallWatch(DownloadStallSeconds);
        // Seeds the watch with the current count, so only reports after this point count as new
        // progress.
        watch.Reset(readProgressSignal());

        // Polls once per second.
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            // An already-settled download skips the tick; one that settles mid-wait is seen right
            // after it.
            while (!download.IsCompleted && await timer.WaitForNextTickAsync(stalled.Token).ConfigureAwait(false))
            {
                // The download may have finished during the tick wait; a finished download must
                // not be judged stalled.
                if (download.IsCompleted)
                {
                    break;
                }

                if (watch.Tick(readProgressSignal()))
                {
                    logger.LogWarning(
                        "Startup update download has reported no progress for {Seconds}s — treating it as stalled so startup can continue. Something on this machine (commonly endpoint security doing HTTPS inspection) may be holding the connection open.",
                        DownloadStallSeconds);
                    // Cancelling ends the caller's wait and also wakes this loop's tick wait.
                    stalled.Cancel();
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // The download settled (or the caller gave up) while we were waiting.
        }
        catch (ObjectDisposedException)
        {
            // Race on the timer during shutdown is harmless — there is nothing left to guard.
        }
    }
}
