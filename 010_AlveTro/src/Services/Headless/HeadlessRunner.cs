using DevExpress.Mvvm;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Background;
using AlveTro.Common.Services.Sync;
using AlveTro.Services.Screenshots;
using AlveTro.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AlveTro.Services.Headless;

/// <summary>
/// Runs AlveTro's data pipelines from the command line instead of from the window,
/// so the same work drives windowed use, scheduled background runs (Layer 2) and a
/// Task Scheduler backup job.
///
/// <para>The rule this file exists to enforce: <b>no second copy of the logic</b>. A cron
/// command may run the whole app (<c>--data-update</c>) when nothing is open, but it must
/// never re-implement imports or strategy execution in a stripped-down project. Drift
/// between two project files is how backup jobs corrupt production tables.</para>
/// </summary>
public static class HeadlessRunner
{
    // Exit codes for `headless-test`. Kept distinct so a Task Scheduler trigger can tell
    // "already running, that's fine" apart from a genuine failure.
    public const int ExitSuccess = 0;
    public const int ExitFailed = 1;
    public const int ExitLocked = 2;
    public const int ExitBadCommand = 3;

    /// <summary>
    /// Runs one headless command via <see cref="MainMMViewModel"/>'s own methods — the same
    /// code path a button click takes. Returns a process exit code.
    ///
    /// <para>Composed pipelines (<c>data-update</c>) strike Store Manager once at the end via
    /// <see cref="MainMMViewModel.DrainPostProcessingAsync"/>, exactly as the
    /// Data Import / Data Update buttons do — the auto-init that used to run at the tail of
    /// each individual import is suppressed via
    /// <see cref="MainMMViewModel.SuppressPostProcessingDrain"/>.</para>
    ///
    /// <para><paramref name="ownerKind"/> is <see cref="BackgroundJobOwnerKind.Scheduled"/>
    /// for anything the cron (via <c>--background</c>) launches, and
    /// <see cref="BackgroundJobOwnerKind.Manual"/> when the user runs a command from the
    /// window's own drop-down.</para>
    /// </summary>
    public static async Task<int> RunAsync(
        IServiceProvider services,
        HeadlessCommand command,
        BackgroundJobOwnerKind ownerKind = BackgroundJobOwnerKind.Scheduled,
        bool vendorOnly = false)
    {
        var logger = services.GetRequiredService<ILogger<MainMMViewModel>>();

        if (command == HeadlessCommand.None)
        {
            logger.LogError("Headless runner invoked with no command.");
            return ExitBadCommand;
        }

        if (command == HeadlessCommand.InstallUpdates)
        {
            // Self-owned lifecycle: pauses any Layer 2 run instead of colliding with the
            // pipeline lock. See UpdateInstaller.RunAsync for why this is not the
            // acquire-then-complete shape below.
            return await UpdateInstaller.RunAsync(services, ownerKind);
        }

        // This mapping must stay in step with LaunchContext.Job in ApplyLaunchContext and with the
        // last-run keys in RecordRunAsync. ImportPos maps to DataUpdate while DataUpdate maps to
        // CombinedUpdate, so the names are crossed on purpose. Commands not listed (Screenshot,
        // Parity, Record, PostUpdateStartService) also fall to DataUpdate, and the switch below
        // does nothing for them, so they report "Completed successfully".
        var jobType = command switch
        {
            HeadlessCommand.DataUpdate => BackgroundJobType.CombinedUpdate,
            HeadlessCommand.ImportVendor => BackgroundJobType.VendorSync,
            _ => BackgroundJobType.DataUpdate // ImportPos → DataUpdate, the explorer's POS segment
        };

        var statusService = services.GetRequiredService<IBackgroundJobStatusService>();

        BackgroundJobLockHandle? lockHandle = await services.GetRequiredService<IBackgroundJobLockService>()
            .TryAcquireAsync(ownerKind, ct => statusService.HeartbeatAsync(jobType, ct));

        // A null handle means another run holds the pipeline lock. A skip is still written to the
        // status row, so the monitor reports it and the process exits with ExitLocked rather than
        // ExitFailed.
        if (lockHandle is null)
        {
            logger.LogWarning("Headless run skipped: pipeline lock held by another run ({Command}).",
                command);
            await SafeCompleteAsync(statusService, jobType, BackgroundJobState.Skipped,
                "Skipped — another import was already running.");
            return ExitLocked;
        }

        var startedUtc = DateTime.UtcNow;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        string? sidesRefreshed = null; // which side(s) moved — for the monitor's Sides column

        try
        {
            var viewModel = services.GetRequiredService<MainMMViewModel>();
            viewModel.IsHeadless = true;
            viewModel.CurrentPipelineJobType = jobType;
            viewModel.PersistExePathForBackgroundService();
            // This runs before BeginAsync and outside the inner catch. If it throws, the exception
            // passes the status and history writes, and the finally only releases the lock.
            await viewModel.MigrateBackgroundSchedulesIfNeededAsync();

            // Progress goes to the same per-job row the window's background monitor reads,
            // so a headless run and a window run both drive the same panel.
            viewModel.HeadlessReporter = new DbHeadlessProgressReporter(statusService, jobType, logger);

            // Counts are summed across every pipeline this run touches (POS, then Vendor) —
            // start from zero.
            viewModel.ResetLastRunCounts();

            BackgroundJobState finalState;
            string message;

            try
            {
                await statusService.BeginAsync(jobType, ownerKind);
                logger.LogInformation("Headless run starting: {Command} ({Owner})", command, ownerKind);

                // Default to a clean completion. DataUpdate overrides this when vendor data
                // turns out to be already current — that outcome is reported as the phrase
                // below, not as "Completed successfully" (which reads as "did work").
                var outcome = DataUpdateOutcome.Completed;

                switch (command)
                {
                    case HeadlessCommand.DataUpdate:
                        (outcome, sidesRefreshed) = await RunDataUpdateAsync(services, viewModel, logger, vendorOnly);
                        break;

                    // Same code paths as the buttons.
                    case HeadlessCommand.ImportVendor:
                        await viewModel.UpdateVendorData();
                        sidesRefreshed = "Vendor";
                        break;

                    case HeadlessCommand.ImportPos:
                        await viewModel.ImportPOSData();
                        sidesRefreshed = "POS";
                        break;
                }

                // A parked or nothing-to-do outcome still counts as Completed and exits 0; the
                // difference shows only in the message.
                finalState = BackgroundJobState.Succeeded;

                message = outcome switch
                {
                    // The file is already on disk; the schedule is what's deferred.
                    DataUpdateOutcome.Parked => "Data downloaded; waiting for the user to apply the rebuild.",
                    // Vendor data was already current and no other step was configured —
                    // this ran end-to-end and changed nothing. Say so plainly.
                    DataUpdateOutcome.NothingToDo => "Data already current; nothing to do.",
                    _ => "Completed successfully."
                };

                logger.LogInformation("Headless run completed: {Command} ({Outcome})", command, outcome);
            }
            catch (Exception ex)
            {
                finalState = BackgroundJobState.Failed;
                message = ex.Message;
                logger.LogError(ex, "Headless run failed: {Command}", command);
            }

            stopwatch.Stop();

            // The status and history writes sit outside the inner try/catch, so the result they
            // record is the one set above. Both swallow their own errors, so the exit code
            // reflects only the pipeline outcome.
            await SafeCompleteAsync(statusService, jobType, finalState, message, sidesRefreshed);
            await RecordRunAsync(services, jobType, ownerKind, startedUtc, stopwatch.Elapsed,
                finalState, message, viewModel, logger);

            return finalState == BackgroundJobState.Succeeded ? ExitSuccess : ExitFailed;
        }
        finally
        {
            // The lock is released even when a status or history write throws. The handle is
            // non-null here because the null case returned earlier.
            await lockHandle.DisposeAsync();
        }
    }

    /// <summary>
    /// One data update. Checks options-by-data first so an all-off or already-current run
    /// says so in its message instead of starting an import at all — an unattended job that
    /// "succeeds" having only phoned the FTP server is misleading in THE RUNS LIST.
    /// </summary>
    private static async Task<(DataUpdateOutcome Outcome, string? Sides)> RunDataUpdateAsync(
        IServiceProvider services, MainMMViewModel viewModel, ILogger logger, bool vendorOnly = false)
    {
        var options = await ReadDataUpdateOptionsAsync(services);

        // --vendor-only: the POS import is left out of this pass.
        if (vendorOnly && options.IncludePos)
        {
            logger.LogInformation("Data update: vendor-only run; the POS import is not part of this pass.");
            // A new options object is built rather than one property being changed; only
            // IncludePos is cleared and the other two flags are carried over.
            options = new DataUpdateOptions
            {
                IncludePos = false,
                IncludeVendor = options.IncludeVendor,
                ExecuteStrategy = options.ExecuteStrategy
            };
        }

        // This checks the configured options before the vendor guard runs, so an all-off setup is
        // reported as a configuration problem and not as "already current".
        if (DataUpdatePlanner.IsNoOp(options))
        {
            logger.LogWarning("Data update ran with nothing configured to do — check the Options screen.");
            return (DataUpdateOutcome.NothingToDo, "None");
        }

        // The up-to-date gate: it stops a nightly run from redoing the import when the
        // vendor hasn't published anything new.
        if (options.IncludeVendor)
        {
            var guard = await viewModel.EvaluateVendorSyncGuardAsync();
            if (guard.ShouldSkip)
            {
                logger.LogInformation("Data update: skipping the vendor sync — {Reason}.", guard.Reason);
                // Only the vendor import is dropped. POS and strategy steps planned from the
                // remaining flags still run, and with nothing else left the plan comes back empty
                // below.
                options = new DataUpdateOptions
                {
                    IncludePos = options.IncludePos,
                    IncludeVendor = false,
                    ExecuteStrategy = options.ExecuteStrategy
                };
            }
        }

        var plan = DataUpdatePlanner.Plan(options);

        // The plan can be empty even after IsNoOp passed, because the vendor guard above may have
        // removed the only configured step.
        if (plan.Count == 0)
        {
            logger.LogInformation(
                "Data update has nothing to do — vendor data is already current and no other step is configured.");
            return (DataUpdateOutcome.NothingToDo, "None");
        }

        logger.LogInformation("Data update plan: {Plan}", string.Join(" -> ", plan));

        // Outcome gate: what actually moved, for the monitor's Sides column (POS / Vendor
        // / Both). A consent-parked vendor-only run reports "Vendor" — the rebuild that
        // eventually applies hasn't happened yet at this point.
        var sides = BackgroundRunSides.Compose(
            plan.Contains(DataUpdateStep.ImportVendor),
            plan.Contains(DataUpdateStep.ImportPos));

        // Sequential by design: "stop trying when an imported file is corrupt" only
        // works if a failure actually stops the chain.
        // Imports (POS, vendor) never strike Store Manager themselves — they queue that
        // work, and the pipeline drains it ONCE after the final import. Suppression ends
        // before the final drain: the run's one Store Manager pass must actually run.
        viewModel.SuppressPostProcessingDrain = true;
        try
        {
            // Steps run in the planner's order and one at a time; an exception ends the loop and
            // no later step runs.
            foreach (var step in plan)
            {

            switch (step)
            {
                case DataUpdateStep.ImportPos:
                    logger.LogInformation("Data update: importing point-of-sale data");
                    await viewModel.ImportPOSData();
                    break;

                case DataUpdateStep.ImportVendor:
                    logger.LogInformation("Data update: syncing vendor data");
                    await viewModel.UpdateVendorData();
                    break;

                case DataUpdateStep.RecalculateStores:
                    if (InteractiveSessionPresence.IsPresent())
                    {
                        // When a user session is present the loop returns here, so
                        // RecalculateStores and every later step in the plan, ExecuteStrategy
                        // included, are left undone. The outer finally still clears the
                        // suppression flag.
                        await ParkRebuildForConsentAsync(services, viewModel, options, logger);
                        return (DataUpdateOutcome.Parked, sides);
                    }

                    // An earlier background pass may have imported new data and parked the
                    // rebuild because AlveTro was open. Merge that parked work here
                    // so this pass rebuilds it too.
                    await MergeParkedWorkAsync(services, viewModel, logger);

                    logger.LogInformation("Data update: rebuilding data and selection lists");
                    // Suppression is lifted only at this point; if it were still true the drain
                    // below would do nothing and the imported data would never be rebuilt.
                    viewModel.SuppressPostProcessingDrain = false; // let the one real pass run
                    await viewModel.DrainPostProcessingAsync();
                    break;

                case DataUpdateStep.ExecuteStrategy:
                    logger.LogInformation("Data update: executing the pricing strategy");
                    // This WRITES pricing data, and nothing on a headless run sets the
                    // window's Y/N gate, so the destructive phase is declared here for the
                    // duration of the step. Try/finally so a throw can't leave the session
                    // gate open.
                    await viewModel.SetStrategyPhaseDestructiveAsync(true);
                    try
                    {
                        await viewModel.ExecuteStrategyForBackgroundRunAsync();
                    }
                    finally
                    {
                        await viewModel.SetStrategyPhaseDestructiveAsync(false);
                    }
                    break;
            }
        }
        }
        finally
        {
            // This resets the flag on every exit path: a normal finish, a throw from an import,
            // and the early return for a parked rebuild. A stuck true would stop later
            // button-driven imports from ever draining.
            viewModel.SuppressPostProcessingDrain = false;
        }
        return (DataUpdateOutcome.Completed, sides);
    }

    /// <summary>
    /// Merges work a background run parked while AlveTro was open. Runs at the
    /// top of the rebuild step so the SAME process imports AND rebuilds, no matter how
    /// long the user left the window open. No-ops when nothing is parked.
    /// </summary>
    private static async Task MergeParkedWorkAsync(
        IServiceProvider services, MainMMViewModel viewModel, ILogger logger)
    {
        var parkService = services.GetService<IPendingPipelineWorkService>();
        if (parkService is null)
            return;

        try
        {
            var parked = await parkService.GetAsync();
            // Parked work that is already applied or has no steps is left in place and not merged.
            if (parked is null || parked.State == "Applied" || parked.StepList().Count == 0)
                return;

            logger.LogInformation("Merging a previously parked rebuild into this run: {Steps}", parked.StepNames);
            viewModel.RestoreQueuedPostProcessingSteps(parked.StepList());
            // The work is marked applied before it is cleared, so if ClearAsync fails the next
            // merge sees "Applied" and skips it. It does not run a second time.
            await parkService.MarkAppliedAsync();
            await parkService.ClearAsync();
        }
        catch (Exception ex)
        {
            // Never let a merge probe break the run that's doing the actual work.
            logger.LogWarning(ex, "Could not merge previously parked rebuild work");
        }
    }

    /// <summary>
    /// Parks the rebuild for the next consent-bearing run. The data is ingested either
    /// way; what's deferred is the (potentially long, risky) processing + strategy
    /// execution, which only happens when someone is there to accept the changes.
    /// </summary>
    private static async Task ParkRebuildForConsentAsync(
        IServiceProvider services, MainMMViewModel viewModel,
        DataUpdateOptions options, ILogger logger)
    {
        var parkService = services.GetService<IPendingPipelineWorkService>();
        if (parkService is null)
        {
            // Skip rather than guess: an unrecorded park would strand data with no way to
            // surface the consent.
            logger.LogWarning(
                "AlveTro is open and the pending-work store is unavailable; skipping the rebuild.");
            return;
        }

        // The journal lists exactly what THIS run queued.
        var steps = viewModel.QueuedPostProcessingStepNames();

        await parkService.SaveAsync(new PendingPipelineWork
        {
            Token = Guid.NewGuid().ToString("N"),
            StepNames = string.Join(",", steps),
            ExecuteStrategy = options.ExecuteStrategy,
            State = "PendingConsent",
            CreatedUtc = DateTime.UtcNow
        });

        logger.LogInformation(
            "AlveTro is open — data ingested, rebuild parked for consent ({Count} step(s), strategy={Strategy}).",
            steps.Count, options.ExecuteStrategy);
    }

    private static async Task<DataUpdateOptions> ReadDataUpdateOptionsAsync(IServiceProvider services)
    {
        // Read the same settings the window uses, rather than duplicating a selection UI
        // or inventing CLI flags that would drift from it.
        var settings = services.GetRequiredService<IApplicationSettingsService>();
        // Settings are read synchronously; this await only keeps the method async.
        await Task.CompletedTask;

        return new DataUpdateOptions
        {
            IncludePos = settings.GetValue<bool>(ApplicationSettingKey.BackgroundIncludePos, false),
            IncludeVendor = settings.GetValue<bool>(ApplicationSettingKey.BackgroundIncludeVendor, false),
            // The pricing-strategy gate. Default OFF: a user who has not opted in never gets
            // a strategy step, so a background run leaves their existing strategy as it was.
            ExecuteStrategy = settings.GetValue<bool>(ApplicationSettingKey.BackgroundExecuteStrategy, false)
        };
    }

    /// <summary>
    /// Records one row in <c>BackgroundJobRunHistory</c> and advances the job's
    /// last-run marker. Shared by completed and failed runs.
    ///
    /// <para>The counts are the last Pipeline Explorer capture, so they're "as of the last
    /// run".</para>
    /// </summary>
    private static async Task RecordRunAsync(
        IServiceProvider services, BackgroundJobType jobType, BackgroundJobOwnerKind ownerKind,
        DateTime startedUtc, TimeSpan duration, BackgroundJobState state, string message,
        MainMMViewModel viewModel, ILogger logger)
    {
        try
        {
            // Best-effort: the LOCAL Data DB may not be reachable yet this early (fresh
            // install). History is an audit log; the lock + job-status write above is what
            // prevents overlap, so never let an audit insert break the run itself.
            var history = services.GetService<IBackgroundJobRunHistoryService>();
            if (history is not null)
            {
                await history.AppendAsync(new BackgroundJobRunHistoryRecord
                {
                    JobType = jobType,
                    TriggeredBy = ownerKind,
                    State = state,
                    StartedUtc = startedUtc,
                    FinishedUtc = DateTime.UtcNow,
                    DurationSeconds = duration.TotalSeconds,
                    Message = message,
                    RecordsRead = viewModel.LastRunRecordsRead,
                    RecordsAdded = viewModel.LastRunRecordsAdded,
                    RecordsUpdated = viewModel.LastRunRecordsUpdated,
                    RecordsDeleted = viewModel.LastRunRecordsDeleted,
                    AppVersion = AppVersion(),
                    ProcessId = Environment.ProcessId
                });
            }

            // "Last Run" advances on every recorded run, success or not.
            var settings = services.GetService<IApplicationSettingsService>();
            if (settings is not null)
            {
                // The nullable cast on the first arm gives the whole switch an
                // ApplicationSettingKey? type, which lets the default arm be null.
                var lastRunKey = jobType switch
                {
                    BackgroundJobType.CombinedUpdate => (ApplicationSettingKey?)ApplicationSettingKey.Bkgrd_LastRun_DataUpdate,
                    BackgroundJobType.VendorSync => ApplicationSettingKey.Bkgrd_LastRun_VendorSync,
                    BackgroundJobType.DataUpdate => ApplicationSettingKey.Bkgrd_LastRun_PosImport,
                    BackgroundJobType.InstallUpdates => ApplicationSettingKey.Bkgrd_LastRun_InstallUpdates,
                    _ => null
                };

                if (lastRunKey.HasValue)
                    await settings.SetValueAsync(lastRunKey.Value, DateTime.UtcNow);
                else
                    // A new BackgroundJobType with no mapping here would never advance and
                    // would therefore re-launch on every single scheduler tick. Make that loud.
                    logger.LogError(
                        "No last-run setting is mapped for job type {JobType}. Its schedule will never advance and the job will re-launch on every tick.",
                        jobType);
            }
        }
        catch (Exception ex)
        {
            // This is logged at Debug because a missing history row must not be noisy or fatal;
            // the lock and status row are what stop runs from overlapping.
            logger.LogDebug(ex, "Could not record run history / last-run marker");
        }
    }

    private static string? AppVersion() =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();

    private static async Task SafeCompleteAsync(IBackgroundJobStatusService statusService,
        BackgroundJobType jobType, BackgroundJobState state, string? message, string? sidesRefreshed = null)
    {
        try
        {
            await statusService.CompleteAsync(jobType, state, message, sidesRefreshed);
        }
        catch
        {
            // Status is informational; never let it turn a successful import into a failure.
        }
    }

    /// <summary>
    /// Reads the command from <c>--name</c> switches (<c>--data-update</c>,
    /// <c>--import-vendor</c>, <c>--import-pos</c>) OR a bare word (<c>data-update</c>).
    /// The first argument that names a command wins. Returns <see cref="HeadlessCommand.None"/>
    /// when no command is present.
    /// </summary>
    public static HeadlessCommand ParseCommand(string[] args)
    {
        if (args is null)
            return HeadlessCommand.None;

        foreach (var raw in args)
        {
            // Leading dashes and slashes are stripped, so "--data-update", "/dataupdate" and
            // "data-update" all match. A null element would throw here.
            switch (raw.Trim().TrimStart('-', '/').ToLowerInvariant())
            {
                case "data-update" or "dataupdate":
                    return HeadlessCommand.DataUpdate;
                case "import-vendor" or "importvendor":
                    return HeadlessCommand.ImportVendor;
                case "import-pos" or "importpos":
                    return HeadlessCommand.ImportPos;
                case "install-updates" or "installupdates":
                    return HeadlessCommand.InstallUpdates;
                case "post-update-start-service" or "postupdatestartservice":
                    return HeadlessCommand.PostUpdateStartService;
                case "screenshots" or "screenshot" or "doc-screenshots":
                    return HeadlessCommand.Screenshot;
                case "parity":
                    return HeadlessCommand.Parity;
                case "record-lessons" or "record":
                    return HeadlessCommand.Record;
            }
        }

        return HeadlessCommand.None;
    }

    /// <summary>
    /// <c>--single-table=on|off</c>, the grouping/rebuild overrides and the strategy
    /// filter for <c>--parity</c>. Switch values are on/off (true/false, yes/no, 1/0).
    /// </summary>
    public static ParityOptions ParseParityOptions(string[] args)
    {
        bool? singleTableMode = null, storeManagerGrouping = null;
        string? strategyFilter = null, outputPath = null;
        bool initStoreManager = false, syncVendor = false,
            rebuildAnalytics = false, runStrategy = true;

        bool ParseSwitch(string value, string key) => value.ToLowerInvariant() switch
        {
            "on" or "true" or "yes" or "1" => true,
            "off" or "no" or "false" or "0" => false,
            _ => throw new ArgumentException($"--{key} must be on or off, not '{value}'.")
        };

        foreach (var raw in args ?? [])
        {
            var arg = raw.Trim().TrimStart('-', '/');
            var idx = arg.IndexOf('=');
            // Arguments with no '=', or with '=' as the first character, are skipped, so bare
            // flags such as "--parity" are never read as options.
            if (idx <= 0) continue;

            var key = arg[..idx].ToLowerInvariant();
            // Surrounding quotes are trimmed, so --out="C:\a b" gives C:\a b. Keys the switch does
            // not know are ignored, and a repeated key takes its last value.
            var value = arg[(idx + 1)..].Trim().Trim('"');
            switch (key)
            {
                case "single-table" or "singletable":
                    singleTableMode = ParseSwitch(value, key);
                    break;
                case "grouping" or "store-grouping":
                    storeManagerGrouping = ParseSwitch(value, key);
                    break;
                case "strategy":
                    strategyFilter = value;
                    break;
                case "init-store-manager" or "initstoremanager":
                    initStoreManager = ParseSwitch(value, key);
                    break;
                case "sync-vendor" or "syncvendor":
                    syncVendor = ParseSwitch(value, key);
                    break;
                case "rebuild":
                    rebuildAnalytics = ParseSwitch(value, key);
                    break;
                case "run-strategy" or "run":
                    runStrategy = ParseSwitch(value, key);
                    break;
                case "out" or "output":
                    outputPath = value;
                    break;
            }
        }

        return new ParityOptions(singleTableMode, storeManagerGrouping, strategyFilter,
            initStoreManager, syncVendor, rebuildAnalytics, runStrategy, outputPath);
    }

    /// <summary>
    /// <c>--manifest=&lt;path&gt;</c> &amp; optional <c>--only=id[,id…]</c> for <c>--screenshot</c>:
    /// UI screenshots driven by a manifest.
    /// </summary>
    public static ScreenshotOptions ParseScreenshotOptions(string[] args)
    {
        string? manifest = null, outPath = null;
        string[] only = [];
        foreach (var raw in args ?? [])
        {
            var arg = raw.Trim().TrimStart('-', '/');
            var idx = arg.IndexOf('=');
            if (idx <= 0) continue;
            var key = arg[..idx].ToLowerInvariant();
            var value = arg[(idx + 1)..].Trim().Trim('"');
            switch (key)
            {
                case "manifest":
                    manifest = value;
                    break;
                case "out" or "output":
                    outPath = value;
                    break;
                case "only":
                    // Empty entries are dropped, so "--only=a,,b," gives ["a","b"]. Leaving out
                    // --only gives an empty array rather than null.
                    only = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(manifest))
            throw new ArgumentException("--screenshot needs --manifest=<path to a screenshot manifest .json>.");

        // A blank --out becomes null, so the consumer can tell "not given" apart from an empty
        // path.
        return new ScreenshotOptions(manifest, string.IsNullOrWhiteSpace(outPath) ? null : outPath, only);
    }

    /// <summary>
    /// <c>--record --lesson=&lt;id|number|all&gt; --out=&lt;folder&gt; [--fps=15] [--action-ms=800]
    /// [--height=1200]</c>. Both required switches are checked here so a half-typed command fails with a
    /// usage message instead of recording into the void.
    /// </summary>
    public static RecordOptions ParseRecordOptions(string[] args)
    {
        string? lesson = null, outDir = null, stagingDb = null, lessonDb = null;
        int fps = 15, actionMs = 800, height = 1200;
        foreach (var raw in args ?? [])
        {
            var arg = raw.Trim().TrimStart('-', '/');
            var idx = arg.IndexOf('=');
            if (idx <= 0) continue;
            var key = arg[..idx].ToLowerInvariant();
            var value = arg[(idx + 1)..].Trim().Trim('"');
            switch (key)
            {
                case "lesson":
                    lesson = value;
                    break;
                case "staging":
                    stagingDb = string.IsNullOrWhiteSpace(value) ? null : value;
                    break;
                case "lessons":
                    lessonDb = string.IsNullOrWhiteSpace(value) ? null : value;
                    break;
                case "output" or "out":
                    outDir = value;
                    break;
                case "fps":
                    // A non-numeric, zero or negative value keeps the default. For example,
                    // --fps=0 leaves the rate at 15.
                    if (int.TryParse(value, out var f) && f > 0) fps = f;
                    break;
                case "action-ms" or "actionms":
                    if (int.TryParse(value, out var a) && a > 0) actionMs = a;
                    break;
                case "height":
                    if (int.TryParse(value, out var h) && h > 0) height = h;
                    break;
            }
        }

        if (string.IsNullOrWhiteSpace(lesson))
            throw new ArgumentException("--record needs --lesson=<lesson id, number, or 'all'>.");
        if (string.IsNullOrWhiteSpace(outDir))
            throw new ArgumentException("--record needs --out=<folder to write frames into>.");

        return new RecordOptions(lesson, outDir, fps, actionMs, height, stagingDb, lessonDb);
    }

    /// <summary>
    /// Publishes who this run is for, before the host starts and therefore before any
    /// singleton is constructed — so a database connection formed during construction
    /// is formed under the right name.
    ///
    /// <para>The headless INTERACTIVE commands (screenshot, record) are attributed to the
    /// user, like a manual run.</para>
    /// </summary>
    public static void ApplyLaunchContext(HeadlessCommand command, string[] args)
    {
        if (command == HeadlessCommand.None)
        {
            // Reset explicitly: in a test process RunAsync is called directly, and a
            // prior test's context would otherwise leak into this one.
            LaunchContext.Source = AppLaunchSource.Desktop;
            LaunchContext.Job = null;
            LaunchContext.IsHeadless = false;
            return;
        }

        // The job names match the jobType mapping in RunAsync, so the connection name and the
        // status rows agree.
        LaunchContext.IsHeadless = true;

        LaunchContext.Job = command switch
        {
            HeadlessCommand.DataUpdate => BackgroundJobType.CombinedUpdate.ToString(),
            HeadlessCommand.ImportVendor => BackgroundJobType.VendorSync.ToString(),
            HeadlessCommand.ImportPos => BackgroundJobType.DataUpdate.ToString(),
            HeadlessCommand.InstallUpdates => BackgroundJobType.InstallUpdates.ToString(),
            _ => null // the remaining commands carry no job type
        };

        LaunchContext.Source = command switch
        {
            // Called by the service, into a process the user never sees.
            HeadlessCommand.InstallUpdates => AppLaunchSource.Service,
            HeadlessCommand.Screenshot
                or HeadlessCommand.Record => AppLaunchSource.Manual,
            _ when ParseOwnerKind(args) == BackgroundJobOwnerKind.Manual => AppLaunchSource.Manual,
            _ => AppLaunchSource.Service // scheduled external runs — the kiosk EXE
        };
    }

    /// <summary>
    /// Whether this run was triggered by a person (<c>--manual</c>) or by the schedule.
    /// Anything without <c>--manual</c> is attributed to the schedule.
    /// </summary>
    public static BackgroundJobOwnerKind ParseOwnerKind(string[] args)
    {
        if (args is not null)
        {
            foreach (var raw in args)
            {
                var arg = raw.Trim().TrimStart('-', '/');
                // The match must be exact apart from case, so "--manual=true" is not treated as
                // manual.
                if (arg.Equals("manual", StringComparison.OrdinalIgnoreCase))
                    return BackgroundJobOwnerKind.Manual;
            }
        }

        return BackgroundJobOwnerKind.Scheduled;
    }

    public static bool ParseVendorOnly(string[] args)
    {
        if (args is not null)
        {
            foreach (var raw in args)
            {
                var arg = raw.Trim().TrimStart('-', '/');
                // The same prefix stripping as ParseCommand applies, so "--vendor-only" and
                // "/vendoronly" both match.
                if (arg.Equals("vendor-only", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("vendoronly", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    private enum DataUpdateOutcome
    {
        Completed,
        Parked,
        NothingToDo
    }
}
