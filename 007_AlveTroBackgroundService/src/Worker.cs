/*
 * Runs a hosted Windows-side scheduler with two concurrent loops: a heartbeat loop that ticks
 * every 20 seconds, and a scheduler loop that evaluates three jobs in order each tick: the
 * scheduled data update, the daily vendor catch-up and the update check. Each evaluation passes a
 * chain of gates (connection string, feature flag, schedule or cutoff, pipeline lock, interactive
 * session, executable path) and returns at the first one that fails, so the next tick starts again
 * from the top. A job that passes every gate is launched headlessly through HeadlessLauncher. The
 * inFlight set marks a job while its launch is awaited. While the pipeline lock is held, the
 * scheduler stops evaluating and polls the lock every 30 seconds instead.
 */
using AlveTro.BackgroundService.Services;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Services.Background;
using AlveTro.Common.Services.Sync;
using Microsoft.Extensions.Logging;

namespace AlveTro.BackgroundService
{
    public sealed class Worker : Microsoft.Extensions.Hosting.BackgroundService
    {
        /// <summary>
        /// Fallback tick length, used as the default passed to the settings store and also when
        /// reading the interval throws.
        /// </summary>
        private const int DefaultTickMinutes = 5;

        /// <summary>
        /// How often WaitWhileBusyAsync re-checks the pipeline lock while it is held.
        /// </summary>
        private static readonly TimeSpan BusyPollInterval = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Heartbeat spacing, independent of the scheduler tick, so heartbeats continue while the
        /// scheduler waits on the lock or on a launched job.
        /// </summary>
        private static readonly TimeSpan HeartbeatPollInterval = TimeSpan.FromSeconds(20);

        private readonly Microsoft.Extensions.Logging.ILogger<Worker> logger;
        /// <summary>
        /// Called on every check rather than cached, so a connection configured after startup is
        /// seen on the next tick; an empty or whitespace result means no database and the jobs
        /// skip.
        /// </summary>
        private readonly Func<string> connectionStringFactory;
        private readonly BackgroundSettingsStore settingsStore;
        private readonly HeadlessLauncher launcher;
        private readonly IBackgroundJobLockService lockService;
        private readonly UpdateFeedChecker feedChecker;
        private readonly ServiceHeartbeat heartbeat;
        private readonly IPendingPipelineWorkService pendingWork;
        /// <summary>
        /// Job types whose launch is currently awaited; every access locks the set itself. The data
        /// update and the vendor catch-up share the DataUpdate entry, so either one being marked
        /// blocks both.
        /// </summary>
        private readonly HashSet<BackgroundJobType> inFlight = new HashSet<BackgroundJobType>();

        public Worker(
            Microsoft.Extensions.Logging.ILogger<Worker> logger,
            Func<string> connectionStringFactory,
            BackgroundSettingsStore settingsStore,
            HeadlessLauncher launcher,
            IBackgroundJobLockService lockService,
            UpdateFeedChecker feedChecker,
            ServiceHeartbeat heartbeat,
            IPendingPipelineWorkService pendingWork)
        {
            this.logger = logger;
            this.connectionStringFactory = connectionStringFactory;
            this.settingsStore = settingsStore;
            this.launcher = launcher;
            this.lockService = lockService;
            this.feedChecker = feedChecker;
            this.heartbeat = heartbeat;
            this.pendingWork = pendingWork;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            logger.LogInformation("AlveTro Background Service started.");

            heartbeat.RequestImmediateCheckin();
            // Started without awaiting so it runs alongside the scheduler; both loops watch the
            // same stoppingToken.
            var heartbeatLoop = RunHeartbeatLoopAsync(stoppingToken);

            try
            {
                await RunSchedulerLoopAsync(stoppingToken).ConfigureAwait(false);
            }
            finally
            {
                logger.LogInformation("AlveTro Background Service stopping.");
                // Waits for the heartbeat loop to end before ExecuteAsync returns; that loop exits
                // on cancellation, so this wait lasts at most one TickAsync or delay.
                await heartbeatLoop.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The schedule migration runs once before the first tick. A stop during migration returns
        /// without ticking, while any other migration failure is logged and the loop runs on the
        /// stored schedules.
        /// </summary>
        private async Task RunSchedulerLoopAsync(CancellationToken stoppingToken)
        {
            try
            {
                await settingsStore.MigrateSchedulesIfNeededAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                logger.LogError(
                    ex,
                    "Schedule migration failed; continuing with the schedules as stored");
            }

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A held lock spends the tick waiting instead; continue jumps back to the busy
                    // check without the tick delay, so evaluation resumes as soon as the lock is
                    // released.
                    var locallyBusy = await SafeIsBusyAsync(stoppingToken).ConfigureAwait(false);
                    if (locallyBusy)
                    {
                        logger.LogInformation(
                            "Processing in progress — pausing schedule checks until it completes.");
                        await WaitWhileBusyAsync(stoppingToken).ConfigureAwait(false);
                        logger.LogInformation(
                            "Processing finished — resuming schedule checks.");
                        continue;
                    }

                    // Each evaluation is awaited before the next starts, so a job launched by the
                    // data update is awaited before the catch-up and update check are considered.
                    await EvaluateDataUpdateAsync(stoppingToken).ConfigureAwait(false);
                    await EvaluateVendorCatchUpAsync(stoppingToken).ConfigureAwait(false);
                    await EvaluateUpdatesAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Background service tick failed");
                }

                // Re-read every tick, so a changed interval applies from the next delay.
                var interval = await GetTickIntervalAsync(stoppingToken).ConfigureAwait(false);
                try
                {
                    await Task.Delay(interval, stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Failures are logged only at debug level and retried after the next 20-second delay;
        /// cancellation from either the tick or the delay ends the loop.
        /// </summary>
        private async Task RunHeartbeatLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await heartbeat.TickAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    logger.LogDebug(ex, "Heartbeat loop iteration failed");
                }

                try
                {
                    await Task.Delay(HeartbeatPollInterval, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// True only when a pending record exists and its State is anything but "Applied". Any
        /// exception, cancellation included, yields false, so an unreadable record never blocks a
        /// job.
        /// </summary>
        private async Task<Boolean> HasParkedRebuildAsync(CancellationToken ct)
        {
            try
            {
                var parked = await pendingWork.GetAsync(ct).ConfigureAwait(false);
                return parked is not null && parked.State != "Applied";
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Could not check for a parked rebuild");
                return false;
            }
        }

        /// <summary>
        /// No connection string means there is no lock to ask about, so this reports not busy; an
        /// exception from the lock query is also treated as not busy and swallowed.
        /// </summary>
        private async Task<bool> SafeIsBusyAsync(CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(connectionStringFactory()))
            {
                return false;
            }

            try
            {
                return await lockService.IsHeldAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Task.Delay throws on stop; the scheduler loop's OperationCanceledException handler
        /// catches that and breaks.
        /// </summary>
        private async Task WaitWhileBusyAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested && await SafeIsBusyAsync(ct).ConfigureAwait(false))
            {
                await Task.Delay(BusyPollInterval, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Example: a stored 0 or negative value becomes 1 minute through Math.Max, and a read
        /// failure gives 5 minutes.
        /// </summary>
        private async Task<TimeSpan> GetTickIntervalAsync(CancellationToken ct)
        {
            var minutes = DefaultTickMinutes;
            try
            {
                minutes = await settingsStore.GetTickIntervalMinutesAsync(DefaultTickMinutes, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Could not read tick interval; using default {Minutes} min", DefaultTickMinutes);
            }

            return TimeSpan.FromMinutes(Math.Max(1, minutes));
        }

        /// <summary>
        /// Gates run in a fixed order: in-flight, connection, feature flag, schedule, pause
        /// setting, lock, interactive session, executable path, then the feed result.
        /// </summary>
        private async Task EvaluateUpdatesAsync(CancellationToken ct)
        {
            lock (this.inFlight)
            {
                if (this.inFlight.Contains(BackgroundJobType.UpdateCheck))
                {
                    return;
                }
            }

            if (string.IsNullOrWhiteSpace(connectionStringFactory()))
            {
                return;
            }

            AlveTro.Common.Services.Background.BackgroundSchedule schedule;
            bool paused;
            try
            {
                var enabled = await settingsStore.GetFeatureEnabledAsync(ct).ConfigureAwait(false);
                if (!enabled)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.LogDebug(
                    ex,
                    "Could not read feature flag; treating as disabled for {JobType}",
                    BackgroundJobType.UpdateCheck);
                return;
            }

            try
            {
                schedule = await settingsStore.GetScheduleAsync(BackgroundJobType.UpdateCheck, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex,
                    "Could not read schedule for {JobType}",
                    BackgroundJobType.UpdateCheck);
                return;
            }

            // Schedules are compared against UTC here, unlike the vendor catch-up, which uses
            // local time.
            if (!schedule.IsDue(DateTime.UtcNow))
            {
                return;
            }

            try
            {
                paused = await settingsStore.GetServiceUpdatesPausedAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Could not read whether service updates are paused; skipping this cycle");
                return;
            }

            if (paused)
            {
                logger.LogInformation(
                    "Update check is due but updates by the background service are paused from Manager; the app updates itself.");
                return;
            }

            // Not wrapped like SafeIsBusyAsync; an exception here reaches the scheduler loop's
            // handler and is logged as a tick failure.
            if (await lockService.IsHeldAsync(ct).ConfigureAwait(false))
            {
                logger.LogInformation(
                    "Update check is due but the pipeline lock is held; will retry next cycle.");
                return;
            }

            // An open interactive session blocks the service-side install entirely for this cycle.
            if (InteractiveSessionPresence.IsPresent())
            {
                logger.LogInformation(
                    "Update is due but AlveTro is open; the app updates itself. Retrying next cycle.");
                return;
            }

            var exePath = launcher.ResolveExePath(await settingsStore.GetExePathAsync(ct).ConfigureAwait(false));
            if (exePath is null)
            {
                logger.LogError(
                    "Cannot locate AlveTro.exe to run the update check. Set AlveTroExePath or ensure the app is installed.");
                return;
            }

            // The marker is advanced before the feed is checked, so it moves even when the check
            // finds nothing new or the launch later fails.
            try
            {
                await settingsStore.SetLastRunUtcAsync(BackgroundJobType.UpdateCheck, DateTime.UtcNow, ct)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Could not advance update last-run marker");
            }

            // A null or whitespace channel falls back to "win".
            var channel = await settingsStore.GetStringAsync(ApplicationSettingKey.ServiceUpdateChannel, ct)
                .ConfigureAwait(false) ?? "win";
            if (string.IsNullOrWhiteSpace(channel))
            {
                channel = "win";
            }

            var installed = await settingsStore.GetStringAsync(ApplicationSettingKey.ServiceInstalledVersion, ct)
                .ConfigureAwait(false);
            // Only a definite "not newer" result stops the install; for example IsNewerAvailable
            // false with Indeterminate true still launches.
            var availability = await feedChecker.CheckAsync(channel, installed, ct).ConfigureAwait(false);
            if (!availability.IsNewerAvailable && !availability.Indeterminate)
            {
                logger.LogInformation("Update check: already up to date ({Installed}).", installed ?? "unknown");
                return;
            }

            lock (this.inFlight)
            {
                this.inFlight.Add(BackgroundJobType.UpdateCheck);
            }

            try
            {
                logger.LogInformation(
                    "Update available ({Latest}); launching silent install.",
                    availability.LatestVersion ?? "unknown");
                await launcher.RunUpdateInstallAsync(exePath, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                logger.LogInformation(
                    "Service stopping to let the update swap complete; installer continues independently.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Silent update launch failed");
            }
            finally
            {
                lock (this.inFlight)
                {
                    this.inFlight.Remove(BackgroundJobType.UpdateCheck);
                }
            }
        }

        /// <summary>
        /// Schedule and options are read together, so a failure reading either one skips the run
        /// for this tick.
        /// </summary>
        private async Task EvaluateDataUpdateAsync(CancellationToken ct)
        {
            lock (this.inFlight)
            {
                if (this.inFlight.Contains(BackgroundJobType.DataUpdate))
                {
                    return;
                }
            }

            if (string.IsNullOrWhiteSpace(connectionStringFactory()))
            {
                logger.LogDebug("No active MM database connection configured yet; skipping the data update.");
                return;
            }

            try
            {
                var enabled = await settingsStore.GetFeatureEnabledAsync(ct).ConfigureAwait(false);
                if (!enabled)
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                logger.LogDebug(
                    ex,
                    "Could not read feature flag; treating as disabled");
                return;
            }

            AlveTro.Common.Services.Background.BackgroundSchedule schedule;
            AlveTro.Common.Services.Background.DataUpdateOptions options;
            try
            {
                schedule = await settingsStore
                    .GetScheduleAsync(BackgroundJobType.DataUpdate, ct).ConfigureAwait(false);
                options = await settingsStore.GetDataUpdateOptionsAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex,
                    "Could not read the data update configuration");
                return;
            }

            // Everything off is effectively "feature disabled" — skip.
            if (DataUpdatePlanner.IsNoOp(options))
            {
                return;
            }

            if (!schedule.IsDue(DateTime.UtcNow))
            {
                return;
            }

            // A vendor data update that would do nothing (vendor already synced) is not run at all.
            if (options.IncludeVendor && !options.IncludePos)
            {
                VendorSyncGuard.Decision guard;
                guard = await settingsStore.GetVendorSyncDecisionAsync(ct).ConfigureAwait(false);

                if (guard.ShouldSkip)
                {
                    logger.LogInformation(
                        "Data update is due but there is nothing to do — {Reason}.",
                        guard.Reason);
                    return;
                }
            }

            // Both must hold to skip; short-circuiting means the parked record is only read when a
            // session is present.
            if (InteractiveSessionPresence.IsPresent() && await HasParkedRebuildAsync(ct).ConfigureAwait(false))
            {
                logger.LogInformation(
                    "Data update is due but a rebuild from the previous run is still waiting for the user; skipping.");
                return;
            }

            // An exception here leaves this method and, through the tick handler, also skips the
            // catch-up and update check for this tick.
            if (await lockService.IsHeldAsync(ct).ConfigureAwait(false))
            {
                logger.LogInformation(
                    "Data update is due but the pipeline lock is held; will retry next cycle.");
                return;
            }

            var exePath = launcher.ResolveExePath(
                await settingsStore.GetExePathAsync(ct).ConfigureAwait(false));
            if (exePath is null)
            {
                logger.LogError(
                    "Cannot locate AlveTro.exe to run the data update. Set AlveTroExePath or ensure the app is installed.");
                return;
            }

            // Marked only around the launch itself; every earlier gate returns without touching
            // the set.
            lock (this.inFlight)
            {
                this.inFlight.Add(BackgroundJobType.DataUpdate);
            }

            try
            {
                logger.LogInformation(
                    "Data update due ({Schedule}); launching. Steps: {Steps}",
                    schedule.Describe(),
                    string.Join(" -> ", DataUpdatePlanner.Plan(options)));
                // The options feed only the log line above; the launcher receives just the
                // executable path, the token and vendorOnly false.
                await launcher.RunDataUpdateAsync(exePath, ct, vendorOnly: false).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Headless launch failed for the data update");
            }
            finally
            {
                lock (this.inFlight)
                {
                    this.inFlight.Remove(BackgroundJobType.DataUpdate);
                }
            }
        }

        /// <summary>
        /// Runs at most once per local calendar day, and only at or after the vendor publication
        /// cutoff time. Example: with a 06:00 cutoff, 05:59 returns; at 06:01 with a last run
        /// yesterday or none, evaluation continues.
        /// </summary>
        private async Task EvaluateVendorCatchUpAsync(CancellationToken ct)
        {
            lock (this.inFlight)
            {
                if (this.inFlight.Contains(BackgroundJobType.DataUpdate))
                {
                    return;
                }
            }

            if (string.IsNullOrWhiteSpace(connectionStringFactory()))
            {
                return;
            }

            try
            {
                var enabled = await settingsStore.GetFeatureEnabledAsync(ct).ConfigureAwait(false);
                if (!enabled)
                {
                    return;
                }

                var options = await settingsStore.GetDataUpdateOptionsAsync(ct).ConfigureAwait(false);
                if (!options.IncludeVendor)
                {
                    return;
                }

                var nowLocal = DateTime.Now;
                var cutoff = await settingsStore.GetVendorPublicationCutoffAsync(ct).ConfigureAwait(false);
                if (nowLocal.TimeOfDay < cutoff)
                {
                    return;
                }

                DateTime? lastCatchUp = await settingsStore
                    .GetVendorCatchUpLastRunDateAsync(ct)
                    .ConfigureAwait(false);
                // A null last-run date never equals today, so a first catch-up proceeds.
                if (lastCatchUp == nowLocal.Date)
                {
                    return;
                }

                var guard = await settingsStore.GetVendorSyncDecisionAsync(ct).ConfigureAwait(false);
                // When there is nothing to sync, today is recorded anyway so later ticks return
                // early until the date changes.
                if (guard.ShouldSkip)
                {
                    await settingsStore
                        .SetVendorCatchUpLastRunDateAsync(nowLocal.Date, ct)
                        .ConfigureAwait(false);
                    return;
                }

                // A parked rebuild or held lock returns without recording the date, so the
                // catch-up is retried on later ticks the same day.
                if (InteractiveSessionPresence.IsPresent()
                    && await HasParkedRebuildAsync(ct).ConfigureAwait(false))
                {
                    return;
                }

                if (await lockService.IsHeldAsync(ct).ConfigureAwait(false))
                {
                    return;
                }

                var exePath = launcher.ResolveExePath(
                    await settingsStore.GetExePathAsync(ct).ConfigureAwait(false));
                if (exePath is null)
                {
                    logger.LogError(
                        "Cannot locate AlveTro.exe for the vendor catch-up.");
                    return;
                }

                // Recorded before launching, so a failed launch is not retried until the next day.
                await settingsStore
                    .SetVendorCatchUpLastRunDateAsync(nowLocal.Date, ct)
                    .ConfigureAwait(false);
                logger.LogInformation(
                    "Vendor data published since the last sync — running the daily catch-up. {Reason}",
                    guard.Reason);

                lock (this.inFlight)
                {
                    this.inFlight.Add(BackgroundJobType.DataUpdate);
                }

                // No catch at this level: failures go to the outer handlers after the in-flight
                // mark is removed.
                try
                {
                    await launcher.RunDataUpdateAsync(exePath, ct, vendorOnly: true)
                        .ConfigureAwait(false);
                }
                finally
                {
                    lock (this.inFlight)
                    {
                        this.inFlight.Remove(BackgroundJobType.DataUpdate);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the scheduler loop's handler ends the loop instead of this being
                // logged as a catch-up failure.
                throw;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Vendor catch-up evaluation failed");
            }
        }
    }
}
