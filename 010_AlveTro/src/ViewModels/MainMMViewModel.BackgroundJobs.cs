/*
 * Drives the main window's background-job banner and the in-app side of the background pipeline.
 * Each status poll marks the pipeline busy while any job is live, shows progress for a live
 * non-interactive job, raises a one-time badge for jobs that finished after monitoring began,
 * retunes the poll timer, then checks for parked rebuild work awaiting the user. The banner flags,
 * lastBadgeRecord and completedReloadJobType are shared state read by the click handler, which
 * applies the rebuild, reloads the grid or opens the status window. Interactive runs pair
 * TryBeginInteractivePipelineAsync with EndInteractivePipelineAsync, which hold the interactive
 * lock and write status and history.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.UI.Interactivity;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Core.DataPager;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Grid;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Services.Background;
using AlveTro.Data;
using AlveTro.Database;
using AlveTro.Services;
using AlveTro.Services.Database;
using AlveTro.Views.Popups;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Policy;
using System.ServiceProcess;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Path = System.IO.Path;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// View Model for the main AlveTro window responsible for orchestrating
    /// data imports, filtering, automation, and system actions for point-of-sale (POS) and vendor data pipelines.
    /// </summary>
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        /// <summary>
        /// One poll pass over all job status records; each step below depends on the same snapshot,
        /// so the banner, busy flag and poll interval stay consistent with each other.
        /// </summary>
        private async Task PollBackgroundJobStatusAsync()
        {
            try
            {
                var statuses = await BackgroundJobStatusService.GetAllAsync();
                // Interactive runs count here too, so the busy flag covers imports started in this
                // window as well as the background service.
                var anyLive = statuses.Any(r => r.IsLive(StaleAfter));
                // Remembered so AdjustPollInterval keeps polling fast for 30 seconds after the
                // last live job disappears.
                if (anyLive) lastPipelineActiveUtc = DateTime.UtcNow;
                SetPipelineBusy(anyLive);

                // Only the first live job started outside this window gets a progress banner; a
                // live interactive run sets the busy flag but shows no banner.
                var liveStatus = statuses.FirstOrDefault(r => r.TriggeredBy != BackgroundJobOwnerKind.Interactive &&
                                                              r.IsLive(StaleAfter));
                if (liveStatus != null)
                {
                    lastBadgeRecord = liveStatus;
                    BackgroundJobBannerText = BuildBannerText(liveStatus);
                    BackgroundJobBannerTooltip = $"A background {JobNoun(liveStatus.JobType).ToLowerInvariant()} update is running. Click for live status.";
                    BackgroundJobBannerIsSuccess = false;
                    BackgroundJobBannerIsError = false;
                    BackgroundJobBannerIsActionRequired = false;
                    BackgroundJobBannerVisible = true;
                    // A running job replaces any pending "click to load" state, so a click on this
                    // banner opens the status window instead of reloading.
                    completedReloadJobType = null;
                }

                // Looks for newly finished non-interactive jobs; only Succeeded or Failed records
                // with a finish time qualify.
                foreach (var r in statuses)
                {
                    if (r.TriggeredBy == BackgroundJobOwnerKind.Interactive) continue;
                    if (r.FinishedUtc == null) continue;
                    if (r.State != BackgroundJobState.Succeeded && r.State != BackgroundJobState.Failed) continue;

                    var finishedUtc = r.FinishedUtc.Value;
                    // A job counts as seen when its finish time is no later than the last one
                    // recorded for that job type.
                    var alreadySeen = lastSeenFinishedUtc.TryGetValue(r.JobType, out var seen) && seen >= finishedUtc;
                    // Recorded before the skip checks below, so a completion is marked seen even
                    // when it is skipped, and a later poll will not badge it.
                    lastSeenFinishedUtc[r.JobType] = finishedUtc;

                    if (alreadySeen) continue;
                    // Completions older than monitorStartedUtc belong to before this session and
                    // are left to the startup notice.
                    if (finishedUtc < monitorStartedUtc) continue;
                    // While a job is live its progress banner wins; the completion is still marked
                    // seen above, so it does not reappear afterwards.
                    if (liveStatus != null) continue;

                    ShowCompletionBadge(r);
                }

                // With nothing live and no success, error or action-required flag, the banner is
                // hidden. Success and error banners fade once CompletionBannerFade has passed
                // since they were shown; the action-required banner never fades here.
                if (liveStatus == null && !BackgroundJobBannerIsSuccess && !BackgroundJobBannerIsError && !BackgroundJobBannerIsActionRequired)
                    BackgroundJobBannerVisible = false;
                else if (liveStatus == null && (BackgroundJobBannerIsSuccess || BackgroundJobBannerIsError) &&
                         DateTime.UtcNow - completedBannerShownUtc > CompletionBannerFade)
                    ClearBackgroundBadge();

                // Called with anyLive so the interval reflects this pass, including any badge just
                // raised.
                AdjustPollInterval(anyLive);

                // Runs last so an action-required badge is only considered after live and
                // completion banners have been settled.
                await CheckForParkedRebuildAsync();
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only; the next poll simply tries again.
                logger?.LogDebug(ex, "Background job status poll failed");
            }
        }

        /// <summary>
        /// Only acts on a change, so repeated polls with the same state do no work.
        /// </summary>
        private void SetPipelineBusy(bool busy)
        {
            if (IsPipelineBusy == busy) return;
            IsPipelineBusy = busy;
            // Makes WPF re-query CanExecute on commands, so controls bound to IsPipelineBusy
            // enable or disable right away.
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Nothing to do until the timer exists.
        /// </summary>
        private void AdjustPollInterval(bool anyLive)
        {
            if (backgroundJobTimer == null) return;
            // The conditional binds last: fast polling is chosen when a job is live, when one was
            // live within the last 30 seconds, or when a success or error banner is showing (so
            // its fade is timed promptly); otherwise idle polling.
            var intervalWanted = (anyLive || DateTime.UtcNow - lastPipelineActiveUtc < TimeSpan.FromSeconds(30)) ||
                                 (BackgroundJobBannerIsSuccess || BackgroundJobBannerIsError) ? FastPoll : IdlePoll;
            // Assigned only on change, avoiding a needless reset of the timer.
            if (backgroundJobTimer.Interval != intervalWanted)
                backgroundJobTimer.Interval = intervalWanted;
        }

        /// <summary>
        /// Turns one finished record into a success or error badge and stamps
        /// completedBannerShownUtc, which the poll uses to fade it.
        /// </summary>
        private void ShowCompletionBadge(BackgroundJobStatusRecord r)
        {
            lastBadgeRecord = r;
            completedBannerShownUtc = DateTime.UtcNow;

            if (r.State == BackgroundJobState.Succeeded)
            {
                BackgroundJobBannerIsSuccess = true;
                BackgroundJobBannerIsError = false;

                // An installed app update has no data to load, so no reload is armed and a click
                // just dismisses it.
                if (r.JobType == BackgroundJobType.Updates)
                {
                    completedReloadJobType = null;
                    BackgroundJobBannerText = "App Update installed";
                    BackgroundJobBannerTooltip = "A new app version was installed in the background.";
                }
                else
                {
                    // Arms a reload: BackgroundJobBadgeClicked rebuilds selection boxes and
                    // reapplies filters only while this is set.
                    completedReloadJobType = r.JobType;
                    // For the combined data job the wording comes from which sides were refreshed;
                    // other jobs use JobNoun.
                    var label = r.JobType == BackgroundJobType.DataUpdate
                        ? Common.Services.Background.BackgroundRunSides.Noun(r.SidesRefreshed, r.JobType, PosSystemLabel)
                        : JobNoun(r.JobType);
                    BackgroundJobBannerText = $"New {label} ready — click to load";
                    BackgroundJobBannerTooltip = $"A background {label.ToLowerInvariant()} update just finished. Your on-screen data is still the previous version — click to load the new data into the grid.";
                }
            }
            else
            {
                // A failure never arms a reload; clicking an error badge falls through to the
                // status window.
                completedReloadJobType = null;
                BackgroundJobBannerIsSuccess = false;
                BackgroundJobBannerIsError = true;
                var noun = JobNoun(r.JobType);
                BackgroundJobBannerText = $"{noun} update failed — click for details";
                BackgroundJobBannerTooltip = $"The background {noun.ToLowerInvariant()} update failed. Click to see details.";
            }

            BackgroundJobBannerVisible = true;
        }

        /// <summary>
        /// Resets every flag and the armed reload, leaving the banner fully idle for the next poll
        /// to repopulate.
        /// </summary>
        private void ClearBackgroundBadge()
        {
            BackgroundJobBannerVisible = false;
            BackgroundJobBannerIsSuccess = false;
            BackgroundJobBannerIsError = false;
            BackgroundJobBannerIsActionRequired = false;
            completedReloadJobType = null;
        }

        /// <summary>
        /// Click handling follows the banner's state in priority order: action-required applies the
        /// parked rebuild, success dismisses and optionally reloads, anything else (live or error)
        /// opens the status window.
        /// </summary>
        [Command]
        public async Task BackgroundJobBadgeClicked()
        {
            try
            {
                if (BackgroundJobBannerIsActionRequired)
                {
                    await ApplyParkedRebuildAsync();
                    return;
                }

                if (BackgroundJobBannerIsSuccess)
                {
                    // Read before ClearBackgroundBadge, which nulls completedReloadJobType.
                    var reload = completedReloadJobType != null;
                    ClearBackgroundBadge();
                    if (reload)
                    {
                        // Selection boxes are rebuilt before filters are applied so the filters
                        // run against the new lists.
                        await BuildSelectionBoxesAsync();
                        await ApplyFiltersAsync();
                    }
                    return;
                }

                ShowBackgroundJobStatusWindow();
            }
            catch (Exception ex)
            {
                // Any failure in the chosen action is logged and not rethrown to the UI command.
                logger?.LogError(ex, "Background badge click failed");
            }
        }

        [Command]
        public void DismissBackgroundBadge()
        {
            ClearBackgroundBadge();
        }

        /// <summary>
        /// Opens a non-modal status window owned by the main window, focused on the job behind the
        /// current badge.
        /// </summary>
        private void ShowBackgroundJobStatusWindow()
        {
            try
            {
                // With no badge record (for example after the action-required badge, which clears
                // it) the window opens on the Vendor job.
                var preferred = lastBadgeRecord?.JobType ?? BackgroundJobType.Vendor;
                var statusService = serviceProvider.GetRequiredService<IBackgroundJobStatusService>();
                var owner = Application.Current?.MainWindow;
                var window = new BackgroundJobStatusWindow(statusService, preferred, JobNoun(preferred))
                {
                    Owner = owner
                };
                window.Show();
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Could not open background job status window");
            }
        }

        /// <summary>
        /// Example: a Vendor job with blank CurrentPhase and ProgressTotal 0 reads "Vendor Data
        /// Updating — working"; with phase "Importing" and progress 3 of 10 it reads "Vendor Data
        /// Updating — Importing (3/10)".
        /// </summary>
        private string BuildBannerText(BackgroundJobStatusRecord r)
        {
            var noun = RunningLabel(r.JobType);
            var phase = string.IsNullOrWhiteSpace(r.CurrentPhase) ? "working" : r.CurrentPhase;
            if (r.ProgressTotal <= 0) return $"{noun} — {phase}";
            return $"{noun} — {phase} ({r.ProgressCurrent}/{r.ProgressTotal})";
        }

        /// <summary>
        /// The POS noun uses PosSystemLabel, so it reads "POS Data" when no system is configured;
        /// unlisted job types fall back to "Background Job".
        /// </summary>
        private string JobNoun(BackgroundJobType jobType) => jobType switch
        {
            BackgroundJobType.Vendor => "Vendor Data",
            BackgroundJobType.Pos => $"{PosSystemLabel} Data",
            BackgroundJobType.DataUpdate => "Data",
            BackgroundJobType.Updates => "App Update",
            _ => "Background Job"
        };

        /// <summary>
        /// Progress wording for a job that is still running. An app update reads as installing; any other job as updating.
        /// </summary>
        private string RunningLabel(BackgroundJobType jobType) => jobType == BackgroundJobType.Updates
            ? "Installing App Update"
            : $"{JobNoun(jobType)} Updating";

        /// <summary>
        /// None and Unknown read as "POS"; any other system shows its enum name. Any exception
        /// while reading the setting also yields "POS", so banner text never fails on it.
        /// </summary>
        private string PosSystemLabel
        {
            get
            {
                try
                {
                    var system = applicationSettingsService.PointOfSaleSystemType;
                    return system == PointOfSaleSystemTypeEnum.None || system == PointOfSaleSystemTypeEnum.Unknown
                        ? "POS" : system.ToString();
                }
                catch { return "POS"; }
            }
        }

        /// <summary>
        /// Returns false only when the interactive lock is held elsewhere; headless runs, a
        /// disabled background feature and lock errors all return true so the run proceeds.
        /// </summary>
        private async Task<bool> TryBeginInteractivePipelineAsync(BackgroundJobType jobType)
        {
            if (IsHeadless) return true;
            // Cleared so EndInteractivePipelineAsync skips status, history and lock release for
            // this run.
            if (!BackgroundFeatureEnabled) { interactiveLockHandle = null; return true; }

            try
            {
                // These are set before the lock result is known, so even a refused start leaves
                // the job type set, counts reset and the stopwatch restarted.
                CurrentPipelineJobType = jobType;
                interactiveLockHandle = await BackgroundJobLockService.TryAcquireAsync(BackgroundJobOwnerKind.Interactive);
                ResetLastRunCounts();
                interactiveRunStartedUtc = DateTime.UtcNow;
                interactiveRunStopwatch.Restart();

                // A null handle means another owner holds the lock; the splash is hidden first so
                // the message is visible, then the window is raised.
                if (interactiveLockHandle == null)
                {
                    HideSplashScreen();
                    MessageBoxService.ShowMessage("A background data update is currently running. Please wait for it to finish before importing.", "Background Update In Progress", MessageButton.OK, MessageIcon.Information);
                    BringWindowToFront();
                    return false;
                }

                // The status record is begun only after the lock is held, so the poll sees this
                // run as live and interactive.
                await BackgroundJobStatusService.BeginAsync(jobType, BackgroundJobOwnerKind.Interactive);
                return true;
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Interactive pipeline lock unavailable; proceeding without it");
                // If the lock was acquired before the failure it is released, and the handle is
                // nulled so the end step does not record status or history for this run.
                var heldHandle = interactiveLockHandle;
                interactiveLockHandle = null;
                if (heldHandle != null)
                {
                    try { await heldHandle.DisposeAsync(); }
                    catch (Exception disposeEx) { logger?.LogDebug(disposeEx, "Interactive pipeline lock release failed"); }
                }
                return true;
            }
        }

        /// <summary>
        /// Maps a success flag to Succeeded or Failed for the overload below.
        /// </summary>
        private Task EndInteractivePipelineAsync(BackgroundJobType jobType, bool success, string message) =>
            EndInteractivePipelineAsync(jobType,
                success ? BackgroundJobState.Succeeded : BackgroundJobState.Failed, message);

        /// <summary>
        /// Must follow a true result from TryBeginInteractivePipelineAsync; it finishes the status
        /// record, appends a history row and always releases the lock.
        /// </summary>
        private async Task EndInteractivePipelineAsync(BackgroundJobType jobType, BackgroundJobState state, string message)
        {
            interactiveRunStopwatch.Stop();
            var success = state == BackgroundJobState.Succeeded;

            logger?.LogInformation(
                "Interactive pipeline ending: job={JobType} success={Success} elapsed={Elapsed:0.0}s splashState={SplashState}",
                jobType, success, interactiveRunStopwatch.Elapsed.TotalSeconds, SafeSplashState());

            try
            {
                try
                {
                    // Status and history are written only when this run holds the lock, matching
                    // the status record begun at start.
                    if (interactiveLockHandle != null)
                    {
                        await BackgroundJobStatusService.CompleteAsync(jobType, state, message);

                        // The record counts come from the LastRun values reset at start, and the
                        // duration from the stopwatch stopped above.
                        await BackgroundJobRunHistoryService.AppendAsync(new BackgroundJobRunHistoryRecord
                        {
                            JobType = jobType,
                            TriggeredBy = BackgroundJobOwnerKind.Interactive,
                            State = state,
                            StartedUtc = interactiveRunStartedUtc,
                            FinishedUtc = DateTime.UtcNow,
                            DurationSeconds = interactiveRunStopwatch.Elapsed.TotalSeconds,
                            Message = message,
                            RecordsRead = LastRunRecordsRead,
                            RecordsAdded = LastRunRecordsAdded,
                            RecordsUpdated = LastRunRecordsUpdated,
                            RecordsDeleted = LastRunRecordsDeleted,
                            AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                            ProcessId = Environment.ProcessId
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Bookkeeping failures are logged at debug level and do not stop the lock
                    // release below.
                    logger?.LogDebug(ex, "Interactive pipeline status/history completion failed");
                }
            }
            finally
            {
                // In the finally block so the lock is released even if completion or history
                // fails; nulling it lets the next run start clean.
                if (interactiveLockHandle != null)
                {
                    await interactiveLockHandle.DisposeAsync();
                    interactiveLockHandle = null;
                }

                logger?.LogInformation(
                    "Interactive pipeline ended: job={JobType} splashState={SplashState}",
                    jobType, SafeSplashState());
            }
        }

        /// <summary>
        /// Resolved with GetService, which returns null when the service is not registered; every
        /// caller then does nothing.
        /// </summary>
        private Common.Services.Background.IPendingPipelineWorkService PendingWorkService =>
            serviceProvider.GetService<Common.Services.Background.IPendingPipelineWorkService>();

        private async Task CheckForParkedRebuildAsync()
        {
            // Skipped while a rebuild is being applied, a pipeline or strategy run is active, or
            // background work is off, so the badge cannot appear mid-run.
            if (applyingParkedRebuild || IsHeadless || !BackgroundFeatureEnabled ||
                IsPipelineBusy || strategyRunInProgress) return;

            var service = PendingWorkService;
            if (service == null) return;

            Common.Services.Background.PendingPipelineWork work;
            try { work = await service.GetAsync(); }
            catch (Exception ex)
            {
                logger?.LogDebug(ex, "Could not read parked rebuild work");
                return;
            }

            // Work counts as waiting only when it exists, is not marked "Applied" and lists at
            // least one step.
            var waiting = work != null && work.State != "Applied" && work.StepList().Count > 0;
            if (!waiting)
            {
                // Once the work is gone or applied, a leftover action-required banner is removed;
                // other banners are left alone.
                if (BackgroundJobBannerIsActionRequired) ClearBackgroundBadge();
                return;
            }

            ShowUpdateReadyBadge(work);
        }

        private void ShowUpdateReadyBadge(Common.Services.Background.PendingPipelineWork work)
        {
            // Already showing, so repeated polls do not rewrite the banner.
            if (BackgroundJobBannerIsActionRequired) return;

            // Clearing the record and the armed reload keeps this badge from being treated as a
            // completion.
            lastBadgeRecord = null;
            completedReloadJobType = null;
            BackgroundJobBannerIsSuccess = false;
            BackgroundJobBannerIsError = false;
            BackgroundJobBannerIsActionRequired = true;
            BackgroundJobBannerText = "Click to update data";
            // The tooltip mentions the pricing strategy only when the parked work asks for it.
            BackgroundJobBannerTooltip = work.ExecuteStrategy
                ? "New vendor and point-of-sale data has been downloaded. Click to rebuild your tables and selection lists and re-run your pricing strategy. Your data on screen is unchanged until you do."
                : "New vendor and point-of-sale data has been downloaded. Click to rebuild your tables and selection lists. Your data on screen is unchanged until you do.";
            BackgroundJobBannerVisible = true;
        }

        /// <summary>
        /// Applies the parked rebuild in this process after the user confirms, under the
        /// interactive lock.
        /// </summary>
        private async Task ApplyParkedRebuildAsync()
        {
            var service = PendingWorkService;
            if (service == null) return;

            Common.Services.Background.PendingPipelineWork work;
            // Re-read at click time because the work may have changed or been applied since the
            // badge appeared.
            try { work = await service.GetAsync(); }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Could not read the parked rebuild to apply it");
                return;
            }

            if (work == null || work.State == "Applied" || work.StepList().Count == 0)
            {
                ClearBackgroundBadge();
                return;
            }

            // The strategy question is asked when the work requests it or a strategy is active,
            // since the rebuild clears future prices.
            var willRunStrategy = work.ExecuteStrategy ||
                                  !string.IsNullOrWhiteSpace(globalFileConfigService.ActiveStrategyName);

            var runStrategy = false;
            if (willRunStrategy)
            {
                var choice = await ShowMessageAsync(
                    "New data has been downloaded.\n\nUpdating rebuilds your tables and selection lists and clears future prices, so your pricing strategy will need to run again.\n\nYes — update and run the pricing strategy\nNo — update the data only\nCancel — not now",
                    "Update Data", MessageButton.YesNoCancel, MessageIcon.Question, MessageResult.Yes);

                // Cancel, or a dialog closed without a choice, leaves the work parked and the
                // badge in place.
                if (choice == MessageResult.Cancel || choice == MessageResult.None) return;
                runStrategy = choice == MessageResult.Yes;
            }
            else
            {
                var choice = await ShowMessageAsync(
                    "New data has been downloaded.\n\nUpdating rebuilds your tables and selection lists and clears future prices.\n\nUpdate now?",
                    "Update Data", MessageButton.YesNo, MessageIcon.Question, MessageResult.Yes);

                if (choice != MessageResult.Yes) return;
            }

            // Makes CheckForParkedRebuildAsync stand aside while this runs; reset in the outer
            // finally on every path.
            applyingParkedRebuild = true;
            try
            {
                // If another owner holds the lock the user has already been told, so this simply
                // returns.
                if (!await TryBeginInteractivePipelineAsync(BackgroundJobType.Data)) return;

                var succeeded = false;
                try
                {
                    logger?.LogInformation("Applying the parked rebuild in place: {Steps} (strategy={Strategy})",
                        work.StepNames, runStrategy);

                    // The parked steps are queued again and then drained, so the same
                    // post-processing runs here.
                    RestoreQueuedPostProcessingSteps(work.StepList());

                    await DrainPostProcessingAsync();

                    if (runStrategy)
                        await ExecuteStrategyForBackgroundRunAsync();

                    succeeded = true;
                }
                finally
                {
                    // Ends the interactive run whether or not the steps threw; on an exception
                    // succeeded stays false, then the exception reaches the outer catch.
                    await EndInteractivePipelineAsync(BackgroundJobType.Data, succeeded,
                        succeeded ? "Data update applied." : "Data update failed.");
                }

                // Reached only after a successful run, so failed work stays parked and the badge
                // returns on a later poll.
                try
                {
                    await service.MarkAppliedAsync();
                    await service.ClearAsync();
                }
                catch (Exception ex)
                {
                    // A failure to clear is only logged; the rebuild itself has already been
                    // applied.
                    logger?.LogWarning(ex, "Could not clear the parked rebuild after applying it");
                }

                ClearBackgroundBadge();
                // Reapplies filters so the grid shows the rebuilt data.
                await ApplyFiltersAsync();

                ShowNotification("Data Update Applied",
                    "Your tables and selection lists have been rebuilt.",
                    runStrategy ? "Your pricing strategy was re-run." : string.Empty);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Applying the parked rebuild failed");
                NotifyImportError($"The data update could not be completed.\n\n{ex.Message}", "Update Data", ex);
            }
            finally
            {
                applyingParkedRebuild = false;
            }
        }

        /// <summary>
        /// Called once at startup. Reports the most recent background data update that finished within the last day,
        /// unless a parked rebuild is still waiting to be applied.
        /// </summary>
        internal async Task NotifyBackgroundUpdateOnStartupAsync()
        {
            // Reports only in an interactive session with background work enabled.
            if (IsHeadless || !BackgroundFeatureEnabled) return;

            try
            {
                var statuses = await BackgroundJobStatusService.GetAllAsync();
                // Picks the newest successful non-interactive run, excluding app updates.
                var last = statuses
                    .Where(r => r.TriggeredBy != BackgroundJobOwnerKind.Interactive &&
                                r.State == BackgroundJobState.Succeeded &&
                                r.FinishedUtc != null &&
                                r.JobType != BackgroundJobType.Updates)
                    .OrderByDescending(r => r.FinishedUtc)
                    .FirstOrDefault();

                if (last == null) return;

                // A negative value means the finish time lies ahead of the current clock.
                var ago = DateTime.UtcNow - last.FinishedUtc.Value;
                // Nothing done recently — stay quiet.
                if (ago < TimeSpan.Zero || ago > TimeSpan.FromDays(1)) return;

                // Leave a waiting rebuild's own notice in place rather than burying it.
                var park = PendingWorkService;
                if (park != null)
                {
                    // Unlike the poll, a read failure here is not caught locally and ends the
                    // whole notice through the outer catch.
                    var waiting = await park.GetAsync();
                    if (waiting != null && waiting.State != "Applied" && waiting.StepList().Count > 0) return;
                }

                // Example: a run that finished 90 minutes ago is described as "an hour ago".
                var elapsed = DescribeElapsed(ago);

                lastBadgeRecord = last;
                // No reload is armed, so a click only dismisses this badge;
                // completedBannerShownUtc lets the poll fade it later.
                completedReloadJobType = null;
                completedBannerShownUtc = DateTime.UtcNow;
                BackgroundJobBannerIsActionRequired = false;
                BackgroundJobBannerIsError = false;
                BackgroundJobBannerIsSuccess = true;

                // A run that refreshed no sides is reported as a check that found the data already
                // current.
                var unchanged = AlveTro.Common.Services.Background.BackgroundRunSides.IsNone(last.SidesRefreshed);
                var noun = AlveTro.Common.Services.Background.BackgroundRunSides.Noun(
                    last.SidesRefreshed, last.JobType, PosSystemLabel);

                if (unchanged)
                {
                    BackgroundJobBannerText = $"Data checked {elapsed} — already current";
                    BackgroundJobBannerTooltip = $"The background service checked this store's data {elapsed} and found it already up to date.";
                }
                else
                {
                    BackgroundJobBannerText = $"{noun} updated {elapsed}";
                    BackgroundJobBannerTooltip = $"The background service updated this store's {noun.ToLowerInvariant()} {elapsed}, while AlveTro was closed.";
                }

                BackgroundJobBannerVisible = true;

                ShowNotification(
                    unchanged ? "Data Already Current" : $"{noun} Updated in the Background",
                    unchanged
                        ? $"The background service checked {elapsed}; nothing had changed."
                        : $"Your {noun.ToLowerInvariant()} was updated {elapsed}.",
                    "AlveTro was closed, so the run finished on its own.");
            }
            catch (Exception ex)
            {
                // Any failure leaves the startup quiet, with only a debug log.
                logger?.LogDebug(ex, "Could not report the last background update");
            }
        }

        /// <summary>
        /// Examples: 45 seconds gives "just now", 45 minutes "45 minutes ago", 90 minutes "an hour
        /// ago", 5 hours 30 minutes "5 hours ago"; 24 hours or more gives "yesterday".
        /// </summary>
        private static string DescribeElapsed(TimeSpan ago)
        {
            if (ago < TimeSpan.FromMinutes(2)) return "just now";
            if (ago < TimeSpan.FromHours(1)) return $"{(int)ago.TotalMinutes} minutes ago";
            if (ago < TimeSpan.FromHours(2)) return "an hour ago";
            if (ago < TimeSpan.FromHours(24)) return $"{(int)ago.TotalHours} hours ago";
            return "yesterday";
        }

        /// <summary>
        /// Folds the retired Vendor and POS schedule settings into the single Data Update job.
        /// </summary>
        internal async Task MigrateBackgroundSchedulesIfNeededAsync()
        {
            try
            {
                // Empty stored values are passed to the migrator as null, so it sees an unset key
                // the same as a missing one.
                var readKey = new Func<string, Task<string>>(async key =>
                {
                    var json = await applicationSettingsService.GetValueAsync<string>(key, string.Empty);
                    return string.IsNullOrEmpty(json) ? null : json;
                });

                var writeKey = new Func<string, string, Task>(async (key, value) =>
                {
                    await applicationSettingsService.SetValueAsync<string>(key, value);
                });

                // The migrator reads and writes settings only through these two delegates.
                var result = await AlveTro.Common.Services.Background.BackgroundScheduleMigrator.MigrateAsync(readKey, writeKey);

                // Other results are not logged.
                if (result == AlveTro.Common.Services.Background.BackgroundScheduleMigrator.Result.Migrated)
                    logger?.LogInformation("Migrated the retired Vendor/POS schedules into the Data Update job.");
            }
            catch (Exception ex)
            {
                // Failure is logged and startup continues.
                logger?.LogWarning(ex, "Could not migrate the retired background schedules");
            }
        }

        /// <summary>
        /// Makes sure the background service account can access the database. Runs on a background task so it never
        /// holds up startup.
        /// </summary>
        internal void EnsureBackgroundServiceDatabaseAccess()
        {
            // Not run in headless mode.
            if (IsHeadless) return;

            // Fire and forget: the task is not awaited, and its exceptions are caught inside so
            // none escape unobserved.
            Task.Run(async () =>
            {
                try
                {
                    await Services.Background.ServiceAccountDatabaseAccess.EnsureAsync(
                        Common.Models.DatabaseConnections.LoadSettings().ActiveMM3ConnectionString, logger);
                }
                catch (Exception ex)
                {
                    logger?.LogDebug(ex, "Background-service database access check failed");
                }
            });
        }

        /// <summary>
        /// Performs a database backup.
        /// </summary>
        public async Task BackupDatabaseAsync()
        {
            logger.LogInformation("Starting Database Backup Process");
            // Delegates to the overload of the same name, passing true for both of its flags.
            await BackupDatabaseAsync(true, true);
        }

        /// <summary>
        /// Performs a backup of the existing strategy.
        /// </summary>
        public async Task BackupStrategyAsync()
        {
            logger.LogInformation("Starting Strategy Backup Process");
            // Delegates to the local strategy backup routine.
            await Backup_BackupStrategyLocal();
        }
    }
}
