/*
 * Runs the background auto-update cycle and applies future-price actions to the main pricing
 * tables, along with the splash-screen heartbeat that watches long operations. An update check
 * decides whether to skip, download silently, force the install, or prompt, based on settings, an
 * active critical operation, the snooze window and a persisted deferral anchor, then re-arms the
 * timer. The snooze, deferral anchor and target version are all stored through
 * applicationSettingsService, so they carry over between runs. The price path takes control tokens
 * out of the action list, resolves the tables and filters, and runs the SQL per table or through a
 * single target SKU. The heartbeat loop runs on a PeriodicTimer off the UI thread and sends all UI
 * changes back through the dispatcher.
 */
using DevExpress.Mvvm;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.DXSplashScreen;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.AutoUpdate;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        #region FutureActionLogic

        private async Task ExecuteAutoUpdateTaskSafeAsync()
        {
            // Any exception lands in the catch below, which only logs; the timer restart at the
            // end is then skipped, so no next check is scheduled from this call.
            try
            {
                // Check if auto-update is enabled in settings
                bool autoUpdateEnabled = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.AutoUpdateEnabled, true);
                // Disabled auto-update returns without restarting the timer, so checking stops
                // until something else starts the timer again.
                if (!autoUpdateEnabled)
                    return;

                // A running strategy or price export defers the whole check, including the
                // download, to the next interval instead of risking a restart that would kill that
                // work.
                if (IsCriticalUserOperationInProgress)
                {
                    logger.LogInformation("Auto-update check skipped: a strategy or price export is in progress. Will retry next interval.");
                    StartAutoUpdateTimer(GetNextAutoUpdateInterval());
                    return;
                }

                // Snooze suppresses the AUTO-APPLY prompt, not the silent download. The user
                // finishes their work and restarts when THEY choose; snooze only prevents
                // being interrupted, not being denied the update.
                bool snoozed = IsAutoUpdateSnoozed();

                // The snooze state above is read before RecordAutoUpdateCheckTime runs, so the
                // snooze window is measured from the previous check rather than from this one.
                IAutoUpdateService autoUpdateService = Extensions.DI.Get<IAutoUpdateService>();
                // The check time is recorded whether or not the check succeeded, which also moves
                // the reference point IsAutoUpdateSnoozed uses next time.
                Result<CheckForUpdatesResult> checkForUpdateResult = await autoUpdateService.CheckForUpdatesAsync();
                RecordAutoUpdateCheckTime();

                // A failed check falls through both branches: the deferral anchor is left alone
                // and only the timer is restarted.
                if (checkForUpdateResult.IsSuccess && checkForUpdateResult.Value.IsUpdateAvailable)
                {
                    // Start the deferral clock on first SUCCESSFUL detection only.
                    RecordUpdateDeferralAnchorIfNeeded(autoUpdateService.TargetFullRelease);

                    // The finally always clears the pill; if the download throws, the exception
                    // goes on to the outer catch and downloadResult is never read.
                    Result<bool> downloadResult;
                    try
                    {
                        // StartUpdateDownloadingPill runs before the download starts, so the pill
                        // appears at once and the returned callback then reports progress into it.
                        downloadResult = await autoUpdateService.DownloadUpdatesInBackgroundAsync(
                            StartUpdateDownloadingPill());
                    }
                    finally
                    {
                        // Clear on success OR failure so the pill never sticks around
                        ClearUpdateDownloadingPill();
                    }

                    // The target version is read after the download so the UI text, the
                    // blocked-version check and the deferral log all refer to the same release.
                    string targetVersion = autoUpdateService.TargetFullRelease;

                    // Marshal the UI work to the dispatcher.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // On success the title bar switches from "update available" to "ready to
                        // apply"; on failure it falls back to showing the check message, with null
                        // turned into an empty string.
                        if (downloadResult.IsSuccess)
                        {
                            UpdateAvailable = false;
                            IsUpdateReadyToApply = true;
                            UpdateAvailableMessage = $"AlveTro {targetVersion} is ready — restart to update.";
                            ShowNotification("Update Ready", $"AlveTro {targetVersion} has been downloaded.", "Click \"Update Ready\" in the title bar to restart.");
                        }
                        else
                        {
                            UpdateAvailable = true;
                            UpdateAvailableMessage = checkForUpdateResult.Value.message ?? string.Empty;
                        }
                    });

                    // A build that already failed to install here must not be auto-installed.
                    // The update is already downloaded above, so the user can still apply it by hand
                    // from the title bar; only the unattended path is withheld.
                    if (IsAutoApplyBlockedFor(targetVersion))
                    {
                        // This guard comes after the UI update, so a blocked version still shows
                        // as ready while only the unattended install and prompt are skipped.
                        logger.LogWarning(
                            "Not auto-applying {Version} — this machine has already failed to install it. " +
                            "The update stays available to apply manually; use Repair Install if it keeps failing.",
                            targetVersion);
                        StartAutoUpdateTimer(GetNextAutoUpdateInterval());
                        return;
                    }

                    // Opting in to install-now lets the prompt appear even during a snooze; it
                    // does not skip the prompt itself.
                    bool defaultToInstallNow = applicationSettingsService.GetValue<bool>(ApplicationSettingKey.AutoUpdateDefaultToInstallNow, false);

                    // Hard deferral cap — beyond this an unapplied update is applied automatically.
                    if (IsUpdateDeferralExpired() && downloadResult.IsSuccess)
                    {
                        // The deferral cap is checked before the snooze branch, so once expired it
                        // forces the install whatever the snooze or install-now settings say.
                        StopAutoUpdateTimer();
                        logger.LogInformation(
                            "Update {Version} deferred beyond {Days}-day limit — applying automatically.",
                            targetVersion, MaxUpdateDeferral.TotalDays);

                        // Dispatcher.InvokeAsync with an async lambda returns an operation
                        // wrapping a Task; the first await gets that Task and the second waits for
                        // the install to finish on the UI thread.
                        await await Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            return await ProcessAutoUpdateInstallationAsync(
                                showSplash: true,
                                showDialog: false,
                                forceUpdate: true,
                                autoUpdateService,
                                checkForUpdateResult);
                        });
                    }
                    // Bypass snooze when the user opted in to installing now; otherwise prompt
                    // whenever NOT snoozed.
                    else if ((defaultToInstallNow || !snoozed) && downloadResult.IsSuccess)
                    {
                        // The timer is stopped while the dialog is open so no second check starts
                        // under it; after the dialog returns, control reaches the restart below.
                        StopAutoUpdateTimer();
                        await await Application.Current.Dispatcher.InvokeAsync(async () =>
                        {
                            await ShowUpdateSnoozeDialogAsync(targetVersion, autoUpdateService, checkForUpdateResult);
                        });
                    }
                }
                else if (checkForUpdateResult.IsSuccess)
                {
                    // Up to date — any stored deferral anchor belongs to a version already installed.
                    ClearUpdateDeferralAnchor();
                }

                // Reached after both install and prompt branches, after a snoozed or failed
                // download, and after an up-to-date result, so the timer is re-armed on all of
                // these paths.
                StartAutoUpdateTimer(GetNextAutoUpdateInterval());
            }
            catch (Exception ex)
            {
                // Errors are logged as warnings only and never reach the timer or dispatcher
                // caller.
                logger.LogWarning(ex, "Error during auto-update check");
            }
        }

        // Builds the progress tick handed to the silent installer. Each report is forwarded
        // to the UI pill, but only when the percent changes, so the dispatcher isn't flooded.
        private Action<int> StartUpdateDownloadingPill()
        {
            // Captured by the returned closure, so the percent filter lives as long as this one
            // download; -1 makes sure the first report, even 0, gets through.
            int lastPercent = -1;
            // Example: reports of 5, 5, 6 produce the initial text plus two updates, "… 5%" and "…
            // 6%"; the repeated 5 is dropped.
            SetUpdateDownloadingPill(true, "Installing update…");
            return percent =>
            {
                if (percent == lastPercent)
                    return;
                lastPercent = percent;
                SetUpdateDownloadingPill(true, $"Installing update… {percent}%");
            };
        }

        /// <summary>
        /// Queued through the same BeginInvoke path as the progress updates, so it is posted after
        /// any progress already sent and leaves the pill hidden.
        /// </summary>
        private void ClearUpdateDownloadingPill() => SetUpdateDownloadingPill(false, string.Empty);

        /// <summary>
        /// Posts without waiting, so callers on background threads never block on the UI thread.
        /// </summary>
        private void SetUpdateDownloadingPill(bool visible, string text)
        {
            try
            {
                // A null Application.Current skips the update entirely; exceptions from reaching
                // the dispatcher are logged at debug level and not rethrown.
                Application.Current?.Dispatcher.BeginInvoke(() =>
                {
                    IsUpdateDownloading = visible;
                    UpdateDownloadingText = text;
                });
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Could not update the download pill (dispatcher unavailable)");
            }
        }

        // After a snooze expires at startup, re-detect any pending update, download it silently
        // in the background, and surface the "Update Ready — restart" pill.
        private async Task SurfaceSnoozedUpdatePillAsync()
        {
            try
            {
                // Unlike the timed check, this path does not record a check time, show a
                // notification, auto-apply, or restart the timer; it only makes the ready state
                // visible.
                IAutoUpdateService autoUpdateService = Extensions.DI.Get<IAutoUpdateService>();
                Result<CheckForUpdatesResult> checkForUpdateResult = await autoUpdateService.CheckForUpdatesAsync();
                // A failed check leaves the deferral anchor alone; only a successful "no update"
                // result clears it.
                if (!checkForUpdateResult.IsSuccess || !checkForUpdateResult.Value.IsUpdateAvailable)
                {
                    if (checkForUpdateResult.IsSuccess)
                        ClearUpdateDeferralAnchor();
                    return;
                }

                // Start the deferral clock on first SUCCESSFUL detection only.
                RecordUpdateDeferralAnchorIfNeeded(autoUpdateService.TargetFullRelease);

                // Same pill pattern as the timed check: the finally clears the pill even when the
                // download throws into the catch below.
                Result<bool> downloadResult;
                try
                {
                    downloadResult = await autoUpdateService.DownloadUpdatesInBackgroundAsync(
                        StartUpdateDownloadingPill());
                }
                finally
                {
                    ClearUpdateDownloadingPill();
                }

                string targetVersion = autoUpdateService.TargetFullRelease;
                // The view-model properties are set on the UI thread; on a failed download the
                // update is still shown as available, with the check message.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (downloadResult.IsSuccess)
                    {
                        UpdateAvailable = false;
                        IsUpdateReadyToApply = true;
                        UpdateAvailableMessage = $"AlveTro {targetVersion} is ready — restart to update.";
                    }
                    else
                    {
                        UpdateAvailable = true;
                        UpdateAvailableMessage = checkForUpdateResult.Value.message ?? string.Empty;
                    }
                });
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Error surfacing snoozed update pill at startup");
            }
        }

        // Deferral tracking ──────────────────────────────────────────────────────────────────
        //
        // The hard cap starts when an UPDATE IS DETECTED, recorded exactly once.

        private void RecordUpdateDeferralAnchorIfNeeded(string targetVersion)
        {
            // The anchor is written only while empty, so repeated detections keep the first
            // timestamp and the deferral cap keeps counting from it.
            string existing = applicationSettingsService.GetValue<string>(
                ApplicationSettingKey.UpdateFirstDeferredAt, string.Empty);
            // Stored as a round-trip "o" timestamp so it can be read back exactly by the deferral
            // policy.
            if (string.IsNullOrEmpty(existing))
            {
                applicationSettingsService.SetValue(
                    ApplicationSettingKey.UpdateFirstDeferredAt, DateTime.Now.ToString("o"));
            }

            // Remember which version the deferral clock is tracking.
            if (!string.IsNullOrWhiteSpace(targetVersion))
            {
                // The version is overwritten on every detection while the anchor is kept, so a
                // newer release found later inherits the older start time.
                applicationSettingsService.SetValue(
                    ApplicationSettingKey.UpdateDeferralTargetVersion, targetVersion);
            }
        }

        /// <summary>
        /// Both values are reset together; an empty anchor lets RecordUpdateDeferralAnchorIfNeeded
        /// start a fresh clock on the next detection.
        /// </summary>
        private void ClearUpdateDeferralAnchor()
        {
            applicationSettingsService.SetValue(ApplicationSettingKey.UpdateFirstDeferredAt, string.Empty);
            applicationSettingsService.SetValue(ApplicationSettingKey.UpdateDeferralTargetVersion, string.Empty);
        }

        /// <summary>
        /// Hands the raw stored anchor string, the current local time and MaxUpdateDeferral to
        /// UpdateDeferralPolicy, which decides expiry, including for an empty anchor.
        /// </summary>
        private bool IsUpdateDeferralExpired() =>
            AlveTro.Services.AutoUpdate.UpdateDeferralPolicy.IsExpired(
                applicationSettingsService.GetValue<string>(ApplicationSettingKey.UpdateFirstDeferredAt, string.Empty),
                DateTime.Now,
                MaxUpdateDeferral);

        // AUTO-APPLY gate, not download gate — see the note above the call site.
        private bool IsAutoUpdateSnoozed()
        {
            // An empty setting or "None" means no snooze is active.
            string lastReminderSetting = applicationSettingsService.GetValue<string>(
                ApplicationSettingKey.AutoUpdateLastReminderAt, string.Empty);
            if (string.IsNullOrEmpty(lastReminderSetting) || lastReminderSetting == "None")
                return false;

            // The snooze window is measured from the last recorded check time, not from when the
            // snooze was chosen.
            string lastCheckTimeStr = applicationSettingsService.GetValue<string>(
                ApplicationSettingKey.AutoUpdateLastCheckTime, string.Empty);
            if (string.IsNullOrEmpty(lastCheckTimeStr))
                return false;

            // An unparseable timestamp counts as not snoozed, so the prompt may appear rather than
            // being suppressed.
            if (!DateTime.TryParse(lastCheckTimeStr, out DateTime lastCheckTime))
                return false;

            TimeSpan snoozeInterval = GetSnoozeTimeSpan(lastReminderSetting);
            // Example: "1Day" with the last check 3 hours ago gives 3h < 24h, so snoozed; an
            // unrecognised setting gives zero and reads as not snoozed unless the stored time is
            // in the future.
            return (DateTime.Now - lastCheckTime) < snoozeInterval;
        }

        private void RecordAutoUpdateCheckTime()
        {
            // Written in round-trip "o" format, which DateTime.TryParse in IsAutoUpdateSnoozed
            // reads back.
            applicationSettingsService.SetValue(ApplicationSettingKey.AutoUpdateLastCheckTime, DateTime.Now.ToString("o"));
        }

        private static TimeSpan GetSnoozeTimeSpan(string intervalStr)
        {
            // Matching is exact and case-sensitive; any other string, "None" included, maps to
            // TimeSpan.Zero.
            return intervalStr switch
            {
                "1Hour" => TimeSpan.FromHours(1),
                "1Day" => TimeSpan.FromDays(1),
                "1Week" => TimeSpan.FromDays(7),
                _ => TimeSpan.Zero
            };
        }

        /// <summary>
        /// The update heartbeat cadence in HOURS. 1 / 2 / 4 are fixed cadences, measured
        /// from the LAST CHECK (the timer restarts on every tick). 8 and above anchor the
        /// next check to tomorrow's 08:00 and switch to the daily fixed-time cadence (99).
        /// </summary>
        private TimeSpan GetNextAutoUpdateInterval()
        {
            // Once the daily mode (99) is set it stays set, and every later call returns a flat 6
            // hours.
            if (autoUpdateIntervalHours == 99)
                // Register several ticks per day in the daily fixed-time cadence.
                return TimeSpan.FromHours(6);

            // Rounds the setting up to a supported cadence and writes it back: 0 or 1 becomes 1, 3
            // becomes 4, 5 through 98 become 8, and a negative value becomes 1.
            autoUpdateIntervalHours = autoUpdateIntervalHours switch
            {
                <= 1 => 1,
                <= 2 => 2,
                <= 4 => 4,
                _ => 8
            };

            // Example: a setting of 3 was raised to 4 above, so the next check runs in 4 hours.
            if (autoUpdateIntervalHours < 8)
                return TimeSpan.FromHours(autoUpdateIntervalHours);

            DateTime now = DateTime.Now;
            // Example: at 22:00 the target is tomorrow 08:00, so the returned delay is 10 hours.
            DateTime target = now.Date.AddDays(1).AddHours(8);
            if (now >= target) target = target.AddDays(1);
            // Switches to daily mode, so later calls take the 6-hour branch at the top.
            autoUpdateIntervalHours = 99;
            return target - now;
        }

        /// <summary>
        /// True while a user- or auto-launched operation either has the blocking splash up or
        /// is running off-thread behind the queued progress. An auto-update restart during one
        /// of these would kill that operation, so the auto-update defers until this is false.
        /// </summary>
        private bool IsCriticalUserOperationInProgress => executingStrategy || _priceExportInProgress;

        /// <summary>
        /// Takes control tokens ("ACTIONROUNDING~", "ACTIONLOCK~", "ACTIONSTRATEGYSTEP~",
        /// "ACTIONADDSUBTRACT", "ACTIONNODECREASES") out of the caller's own list, then applies the
        /// remaining actions either to every resolved table or, for "ACTIONLEVEL~SKU", through one
        /// target SKU. Errors end up in result.Exception instead of being thrown.
        /// </summary>
        private async Task<ApplyFuturePriceActionsResult> ApplyFuturePriceActionsAsync(List<string> futurePriceActionList, bool autoRefresh, Dictionary<string, List<string>> filtersDictionary = null, List<string> mainTableNamesToSearch = null)
        {
            // -1 marks "not computed": it stays -1 after an early exception, and recordsChanged
            // also stays -1 on the set-to-SKU path.
            int recordsUpdated = -1;
            int recordsChanged = -1;
            ApplyFuturePriceActionsResult result = new ApplyFuturePriceActionsResult();
            try
            {
                // During a strategy run the caller owns the splash, so every splash call here is
                // gated on executingStrategy.
                if (!executingStrategy)
                {
                    ShowSplashScreen();
                    SetSplashScreenState("Applying Pricing Rules");
                }

                bool applyRounding = false;
                // Without an ACTIONROUNDING token the active scheme name is passed on, but
                // applyRounding stays false unless a points add/subtract option turns it on.
                string roundingName = roundingSchemeService.ActiveSchemeName ?? string.Empty;
                string roundingAction = futurePriceActionList.FirstOrDefault(x => x.StartsWith("ACTIONROUNDING", StringComparison.OrdinalIgnoreCase));
                if (roundingAction != null)
                {
                    // Tokens use '~' between key and value, so "ACTIONROUNDING~Name" yields
                    // "Name"; a token with no '~' would throw here and end in the catch.
                    roundingName = roundingAction.Split('~')[1];
                    futurePriceActionList.RemoveValue(roundingAction, StringComparison.OrdinalIgnoreCase, true);
                    applyRounding = true;
                }

                string lockIcon = string.Empty;
                // The same key~value split gives the lock icon, which is passed to the SQL step
                // for each table.
                string lockAction = futurePriceActionList.FirstOrDefault(x => x.StartsWith("ACTIONLOCK", StringComparison.OrdinalIgnoreCase));
                if (lockAction != null)
                {
                    lockIcon = lockAction.Split('~')[1];
                    futurePriceActionList.RemoveValue(lockAction, StringComparison.OrdinalIgnoreCase, true);
                }

                string stepName = string.Empty;
                string stepAction = futurePriceActionList.FirstOrDefault(x => x.StartsWith("ACTIONSTRATEGYSTEP", StringComparison.OrdinalIgnoreCase));
                if (stepAction != null)
                {
                    stepName = stepAction.Split('~')[1];
                    futurePriceActionList.RemoveValue(stepAction, StringComparison.OrdinalIgnoreCase, true);
                }
                else
                {
                    // With no explicit step token, the loaded saved selection name becomes the
                    // step name, or empty when none is loaded.
                    stepName = LoadedSavedSelectionName ?? string.Empty;
                }

                // The full option string is still passed on as plusminusOption after being taken
                // out of the list; only its "POIN" substring also forces rounding on.
                string plusminusOption = futurePriceActionList.FirstOrDefault(x => x.StartsWith("ACTIONADDSUBTRACT", StringComparison.OrdinalIgnoreCase));
                if (plusminusOption != null)
                {
                    futurePriceActionList.RemoveValue(plusminusOption, StringComparison.OrdinalIgnoreCase, true);
                    if (plusminusOption.Contains("POIN"))
                        applyRounding = true;
                }

                // Only the presence of this token matters; any value after it is ignored.
                string noDecreasesAction = futurePriceActionList.FirstOrDefault(x => x.StartsWith("ACTIONNODECREASES", StringComparison.OrdinalIgnoreCase));
                bool noDecreases = false;
                if (noDecreasesAction != null)
                {
                    futurePriceActionList.RemoveValue(noDecreasesAction, StringComparison.OrdinalIgnoreCase, true);
                    noDecreases = true;
                }

                // Cleared so a refresh below can be detected: if MainTableList is non-null
                // afterwards, it holds freshly loaded rows.
                MainTableList = null;

                // Callers may pass a filter set and table list (for example, per strategy step);
                // otherwise both come from the current UI selection.
                if (filtersDictionary == null)
                    filtersDictionary = GetFiltersDictionary();

                if (mainTableNamesToSearch == null)
                    mainTableNamesToSearch = await databaseService.GetMainTablesToSearchAsync(filtersDictionary);

                logger.LogInformation("ApplyFuturePriceActionsAsync: Tables=[{Tables}], FilterKeys=[{FilterKeys}]",
                    string.Join(", ", mainTableNamesToSearch), string.Join(", ", filtersDictionary.Keys));

                // An empty table list is only logged; the loop below then does nothing and reports
                // 0 updated.
                if (mainTableNamesToSearch.Count == 0)
                {
                    logger.LogWarning("ApplyFuturePriceActionsAsync: mainTableNamesToSearch is EMPTY. Filter keys: [{FilterKeys}]. This will result in 0 records updated.",
                        string.Join(", ", filtersDictionary.Keys));
                }

                // Tables are resolved from the full filter set first; only then are the dictionary
                // and list passed to RemoveStoreRoutingFilters, and that same dictionary object
                // feeds the SQL and counts.
                databaseService.RemoveStoreRoutingFilters(filtersDictionary, mainTableNamesToSearch);

                // The set-to-SKU path replaces the per-table loop entirely and fills only the
                // updated count from its result.
                string setToSkuAction = futurePriceActionList.FirstOrDefault(x => x.StartsWith("ACTIONLEVEL~SKU", StringComparison.OrdinalIgnoreCase));
                if (setToSkuAction != null)
                {
                    ApplyFuturePriceSetToSkuResult setToSkuResult = await ApplyFuturePriceSetToSkuAsync(futurePriceActionList, filtersDictionary, recordsUpdated, applyRounding, roundingName, lockIcon, stepName, plusminusOption, noDecreases, mainTableNamesToSearch, setToSkuAction);
                    if (setToSkuResult.TargetSkuFound)
                    {
                        recordsUpdated = setToSkuResult.SkusUpdated;
                    }
                    else
                    {
                        // A missing target SKU is reported as a result exception plus flag,
                        // leaving recordsUpdated at -1.
                        result.Exception = new Exception(setToSkuResult.LogMessage);
                        result.TargetSkuNotFound = true;
                    }
                }
                else
                {
                    // Reset to 0 so the per-table totals can be added up.
                    recordsUpdated = 0;
                    recordsChanged = 0;
                    foreach (string mainTableName in mainTableNamesToSearch)
                    {
                        // Cancellation stops before the next table; totals from tables already
                        // done are kept and returned.
                        if (IsCancellationRequestedSafe)
                            break;

                        // Example: with 3 tables, the progress reads "[1 of 4]" through "[3 of
                        // 4]", since the count is list size plus one.
                        int tableNumber = mainTableNamesToSearch.IndexOf(mainTableName) + 1;
                        int tableCount = mainTableNamesToSearch.Count + 1;
                        if (!executingStrategy)
                            SetSplashScreenProgress(tableNumber, tableCount);

                        string tableDescription = DescribeMainTable(mainTableName).Item1;
                        if (!executingStrategy)
                            SetSplashScreenState($"Setting Future Price for {tableDescription}.  [{tableNumber} of {tableCount}]");

                        // The token-stripped list goes to every table, so each table gets the same
                        // actions.
                        Result<int> sqlResult = await ApplyFuturePriceSqlAsync(filtersDictionary, mainTableName, futurePriceActionList, stepName: stepName, applyRounding: applyRounding, roundingName: roundingName, plusminusOption: plusminusOption, marginSnapshotRequest: null, noDecreases: noDecreases, lockIcon: lockIcon);
                        if (sqlResult.IsSuccess)
                        {
                            int skusAffected = sqlResult.Value;
                            // The changed count is a separate COUNT query after the update,
                            // counting rows whose future price now differs from the current price.
                            int skusChanged = await GetSkusWithFPChangeFromCP(mainTableName, filtersDictionary);
                            recordsUpdated += skusAffected;
                            recordsChanged += skusChanged;
                        }
                        else
                        {
                            // A failing table records its first exception and the loop goes on; a
                            // later failure overwrites it, so only the last one is reported.
                            result.Exception = sqlResult.Exceptions?.FirstOrDefault() ?? new Exception("Error Processing");
                        }
                    }
                }

                if (autoRefresh)
                {
                    // An active critical-pricing view is reloaded with its own options and where
                    // clause instead of a general refresh.
                    if (SybefenCriticalPricingApplyWhere != null && _sybefenCriticalPricingOptions != null)
                        await LoadSybefenCriticalPricingListAsync(_sybefenCriticalPricingOptions, SybefenCriticalPricingApplyWhere, false, null);
                    else
                        await RefreshDataAsync();
                }

                if (!executingStrategy)
                    HideSplashScreen();

                // After a refresh the reported count becomes the number of loaded rows, replacing
                // the summed SQL counts.
                if (autoRefresh && MainTableList != null)
                    recordsUpdated = MainTableList.Count;
            }
            catch (Exception ex)
            {
                // Any failure, including a token parse error, is stored on the result and logged
                // instead of being thrown to the caller.
                result.Exception = ex;
                MethodBase method = MethodBase.GetCurrentMethod();
                logger.LogError(ex, (method.ReflectedType?.Name ?? string.Empty) + "." + method.Name);
            }

            // Repeats the hide so the exception path also takes the splash down.
            if (!executingStrategy)
                HideSplashScreen();

            result.RecordsUpdated = recordsUpdated;
            result.RecordWithFPChangeFromCP = recordsChanged;
            return result;
        }

        private async Task<ApplyFuturePriceSetToSkuResult> ApplyFuturePriceSetToSkuAsync(List<string> futurePriceActionList, Dictionary<string, List<string>> filters, int recordsUpdated, bool applyRounding, string roundingName, string lockIcon, string stepName, string plusminusOption, bool noDecreases, List<string> mainTableNamesToSearch, string SetToSku)
        {
            // "ACTIONLEVEL~SKU" is 15 characters, so the rest of the token is the SKU, with
            // trailing '|' removed.
            string Sku = SetToSku.Substring(15).TrimEnd('|');
            ApplyFuturePriceSetToSkuResult result = new ApplyFuturePriceSetToSkuResult(Sku);
            foreach (string mainTableName in mainTableNamesToSearch)
            {
                // Same "[n of count+1]" progress as the main loop; this loop has no cancellation
                // check.
                int tableNumber = mainTableNamesToSearch.IndexOf(mainTableName) + 1;
                int tableCount = mainTableNamesToSearch.Count + 1;
                if (!executingStrategy)
                    SetSplashScreenProgress(tableNumber, tableCount);

                // Example: "StoreGroup_12" becomes "Group 12", "Store_5" becomes "Store 5", and a
                // name without '_' is shown as it is.
                string[] nameParts = mainTableName.Split('_');
                string tableDescription = string.Empty;
                if (nameParts.Length > 1)
                    tableDescription = nameParts[0] == "StoreGroup" ? "Group " + nameParts[1] : "Store " + nameParts[1];
                else
                    tableDescription = nameParts[0];

                if (!executingStrategy)
                    SetSplashScreenState($"Setting Future Price for {tableDescription}.  [{tableNumber} of {tableCount}]");

                // Only the first matching row is used; a null query result is treated as no rows,
                // so the table is marked not found.
                mainTable targetRow = (await databaseService.QueryAsync<mainTable>($"SELECT * FROM [{mainTableName}] WHERE SKU=@Sku", new { Sku }, 600, false)
                    ?? new List<mainTable>()).FirstOrDefault();
                if (targetRow == null)
                {
                    result.SetSkuNotFound(mainTableName);
                    continue;
                }

                // The future price is used when positive, otherwise the current price (0 when
                // null); example: future null and current 4.99 give "ACTIONLEVEL~SKU4.99".
                decimal targetPrice = (targetRow.FuturePrice ?? 0m) > 0m
                    ? targetRow.FuturePrice.Value
                    : targetRow.CurrentPrice.GetValueOrDefault();

                string levelAction = $"ACTIONLEVEL~SKU{targetPrice}";
                // The old level token is swapped for the resolved price on every table, so the
                // caller's list ends up with the last table's price token.
                string existingLevelAction = futurePriceActionList.FirstOrDefault(x => x.StartsWith("ACTIONLEVEL~SKU", StringComparison.OrdinalIgnoreCase));
                if (existingLevelAction != null)
                    futurePriceActionList.RemoveValue(existingLevelAction, StringComparison.OrdinalIgnoreCase, true);
                futurePriceActionList.Add(levelAction);

                // Each table is levelled to the price found in that same table, not to one shared
                // price.
                Result<int> sqlResult = await ApplyFuturePriceSqlAsync(filters, mainTableName, futurePriceActionList, stepName: stepName, applyRounding: applyRounding, roundingName: roundingName, plusminusOption: plusminusOption, marginSnapshotRequest: null, noDecreases: noDecreases, lockIcon: lockIcon);
                if (sqlResult.IsSuccess)
                {
                    // Overwrites rather than adds, so the value passed to SetTargetSkuFound is
                    // this table's count alone.
                    recordsUpdated = sqlResult.Value;
                    result.SetTargetSkuFound(mainTableName, recordsUpdated);
                }
                else
                {
                    // A SQL failure is only logged; it does not mark the SKU as not found or stop
                    // the remaining tables.
                    logger.LogError("Error applying future price SQL for SKU {Sku} in table {MainTableName}", Sku, mainTableName);
                }
            }
            return result;
        }

        private string ResolveApplyWhereSql(Dictionary<string, List<string>> filters)
        {
            // A critical-pricing where clause, when set, takes the place of the selection-derived
            // filter.
            return SybefenCriticalPricingApplyWhere ?? selectionService.WhereMainTableSQL(filters, "");
        }

        private async Task<int> GetSkusWithFPChangeFromCP(string mainTableName, Dictionary<string, List<string>> filters)
        {
            string whereSql = ResolveApplyWhereSql(filters);
            string sql;
            // Null prices count as 0, so rows with a positive future price that differs from the
            // current price are counted; example: current null, future 3 counts, but future 0 or
            // equal prices do not.
            if (string.IsNullOrEmpty(whereSql))
                sql = "SELECT COUNT(*) FROM [" + mainTableName + "] WHERE (ISNULL(CurrentPrice,0) <> ISNULL(FuturePrice,0)) AND (ISNULL(FuturePrice,0) > 0)";
            else
                sql = $"SELECT COUNT(*) FROM [{mainTableName}] WHERE {whereSql} AND (ISNULL(CurrentPrice,0) <> ISNULL(FuturePrice,0)) AND (ISNULL(FuturePrice,0) > 0)";
            // Uses a 600 timeout for the count; the value returned by the query is passed back
            // unchanged.
            return await databaseService.QueryFirstOrDefaultAsync<int>(sql, null, 600);
        }

        /// <summary>
        /// The single-main-table layout gets a longer timeout value (3600) than the per-table
        /// layout (300).
        /// </summary>
        private int PricingStepCommandTimeout => databaseService.UseSingleMainTable ? 3600 : 300;
        #endregion //FutureActionLogic

        #region SplashScreenTimerLogic
        /// <summary>
        /// Each timer tick either resets state (splash hidden), counts toward reaping a stranded
        /// splash (visible but not busy), or tracks phase stalls and refreshes the elapsed-time
        /// sub-status (busy).
        /// </summary>
        private async Task RunSplashHeartbeatAsync(PeriodicTimer timer, CancellationToken cancellationToken)
        {
            // ConfigureAwait(false) keeps the loop off the UI thread; UI changes go through
            // EnsureSplashClosedAsync, SetSplashSubStatus and ExecuteOnDispatcher.
            try
            {
                // Stall detection compares the CURRENT phase string to the last one observed.
                while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                {
                    // Not visible -> nothing to reap or report.
                    if (!_splashVisible)
                    {
                        // Hiding resets all stall tracking, so the next show starts counting from
                        // zero.
                        _strandedTicks = 0;
                        _phaseStallWatch.Reset(_lastLoggedSplashStatus);
                        _splashStallEscalated = false;
                        continue;
                    }

                    if (!_pendingBusy)
                    {
                        // Visible with no busy intent. A transient show/commit race clears within a
                        // tick, so reaping a single observation would kill a real card. Count
                        // consecutive observations and reap only on a sustained strand; a tick that
                        // finds the splash down or busy back on resets the count.
                        _strandedTicks++;
                        // Five consecutive stranded ticks are needed; one busy or hidden tick in
                        // between resets the count.
                        if (_strandedTicks >= 5)
                        {
                            logger.LogWarning(
                                "STRANDED SPLASH detected by heartbeat (visible {Ticks}s with no busy intent) — reaping. Last phase: '{Phase}'.",
                                _strandedTicks, _lastLoggedSplashStatus);
                            // Reset before closing, so a splash that is still up on the next tick
                            // needs another five ticks before it is reaped again.
                            _strandedTicks = 0;
                            EnsureSplashClosedAsync("SplashHeartbeatReaper");
                        }
                        continue;
                    }

                    // Any busy tick ends a stranded streak.
                    _strandedTicks = 0;

                    // The phase is the last logged splash status; Tick reports whether it has
                    // stayed the same long enough to count as stalled.
                    bool phaseStalled = _phaseStallWatch.Tick(_lastLoggedSplashStatus);

                    // Re-arm the escalation once the stall has CLEARED (a phase change), so a
                    // later, separate operation can escalate too.
                    if (_phaseStallWatch.UnchangedTicks == 0)
                        _splashStallEscalated = false;
                    else if (phaseStalled && !_splashStallEscalated)
                    {
                        logger.LogWarning(
                            "LONG-RUNNING SPLASH detected by heartbeat (phase unchanged for {Ticks}s while busy) — escalating to cancelable, NOT reaping. Phase: '{Phase}'.",
                            _phaseStallWatch.UnchangedTicks, _lastLoggedSplashStatus);
                        _splashStallEscalated = true;
                        EscalateStalledSplashToCancelable();
                    }

                    // Example: 1h 2m 3s shows as "1:02:03", while 75 seconds shows as "1:15".
                    TimeSpan elapsed = _splashElapsed.Elapsed;
                    string elapsedText = elapsed.TotalHours >= 1
                        ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
                        : $"{elapsed.Minutes}:{elapsed.Seconds:D2}";
                    // Once a busy splash is escalated to cancelable, swap the benign
                    // "still working" for a reassuring message + hint.
                    SetSplashSubStatus(_splashStallEscalated
                        ? "Still working (" + elapsedText + ") - this is taking longer than usual. Use Cancel to stop."
                        : "still working (" + elapsedText + ")");
                }
            }
            catch (OperationCanceledException)
            {
                // Normal teardown.
            }
            catch (ObjectDisposedException)
            {
                // Same teardown, landing after the timer was disposed.
            }
            catch (InvalidOperationException ex)
            {
                // Someone else is mid-await on this PeriodicTimer — stand down.
                logger?.LogWarning(ex, "Splash heartbeat stopped unexpectedly.");
            }
            catch (Exception ex)
            {
                // Fail open: the reaper dying must never bring anything else down with it.
                logger?.LogError(ex,
                    "Splash heartbeat died unexpectedly — the reaper is re-armed on the next show.");
            }
            finally
            {
                // Only the task that still owns the timer clears it, and a still-visible
                // splash gets its watchdog re-armed on the dispatcher.
                if (ReferenceEquals(_splashHeartbeatTimer, timer))
                    _splashHeartbeatTimer = null;

                // Only a splash still on screen is re-armed, and only if the dispatcher-side state
                // still shows the watchdog armed and the splash visible.
                if (_splashVisible)
                {
                    ExecuteOnDispatcher(() =>
                    {
                        // Runs on the dispatcher so the arming state is only changed on the UI
                        // thread.
                        _splashArming.OnHeartbeatDied();
                        if (_splashArming.IsWatchdogArmed && _splashArming.IsSplashOnScreen)
                            StartSplashHeartbeat();
                    }, DispatcherPriority.Normal);
                }
            }
        }

        /// <summary>
        /// Safe to call from the heartbeat thread; it returns at once when headless or when the
        /// splash view model is not the extended type.
        /// </summary>
        private void SetSplashSubStatus(string subStatus)
        {
            if (IsHeadless || SplashScreenService?.ViewModel is not DXSplashScreenViewModelEx)
                return;

            // Runs on the dispatcher. The windowLoaded gate is belt-and-suspenders against
            // a late tick landing during a hide that's closing the window underneath us.
            ExecuteOnDispatcher(() =>
                {
                    // The type check is repeated inside the dispatcher call because the view model
                    // may have changed between posting and running.
                    if (!windowLoaded)
                        return;
                if (SplashScreenService?.ViewModel is DXSplashScreenViewModelEx vmEx)
                    vmEx.SubStatus = subStatus;
            }, DispatcherPriority.Normal);
        }

        #endregion //SplashScreenTimerLogic
    }
}
