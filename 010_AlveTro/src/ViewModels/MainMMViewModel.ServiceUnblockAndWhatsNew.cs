/*
 * Handles an update that is blocked because the background service holds the install folder: it
 * asks the user to stop or disable the service, then retries by applying the update directly or by
 * running a full update check again. It also reads the stored update failure state to decide
 * whether auto-apply is blocked, downloads and launches a repair installer, and builds a support
 * report. The same class builds the per-vendor data menu and runs a single-vendor sync inside the
 * interactive pipeline. It also drives the What's New prompt and the version history dialog, and
 * forwards POS import progress to the splash screen. Much of this state lives in
 * applicationSettingsService, where UpdateBlockedByServiceLock holds the version whose install is
 * waiting on the service.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Background;
using AlveTro.Common.Services.Sync;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Models;
using AlveTro.Database.Extensions;
using AlveTro.Extensions;
using AlveTro.Ftp;
using AlveTro.Services;
using AlveTro.Services.AutoUpdate;
using AlveTro.Services.Background;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Views;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(2);
        private static readonly TimeSpan FastPoll = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan IdlePoll = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan CompletionBannerFade = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan MaxUpdateDeferral = TimeSpan.FromDays(7);

        /// <summary>
        /// One row per level: the level key, schema, table name, long and short display masks and
        /// resource key; the third row's schema differs from its level name, so the columns cannot
        /// be derived from one another.
        /// </summary>
        private static readonly (string Level, string Schema, string TableName, string DisplayMask, string ShortMask, string ResxKey)[] LevelModelDefaultNames =
        {
            ("Level1", "Level1", "Level1", "TV Level 1", "TVL1", "TVLevel1"),
            ("Level2", "Level2", "Level2", "TV Level 1.5", "TVL1.5", "TVLevel15"),
            ("Level4", "DRAVEZASugRetail", "Level4", "TV Level 2", "TVL2", "TVLevel2")
        };

        private static readonly TimeSpan SelectionBoxRebuildWaitTimeout = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Shows the stop-service dialog modally and acts on the button the user chose. Only
        /// StopAndInstall and DisableService try to free the folder; any other result leaves the
        /// stored block in place and returns. The retry runs only after the stored block has been
        /// cleared.
        /// </summary>
        private async Task ShowStopServiceForUpdateDialogAsync(string targetVersion, bool applyDirectly)
        {
            // A null or empty target is logged as "(unknown)" so the message always has a value.
            Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, "Asking the user to stop the background service so {Target} can install (running {Running})", (!string.IsNullOrEmpty(targetVersion)) ? targetVersion : "(unknown)", AlveTroVersionSettings.ProgramVersionSemVer);
            var vm = ViewModelSource.Create<StopServiceForUpdateViewModel>();
            vm.RunningVersion = AlveTroVersionSettings.ProgramVersionSemVer;
            vm.TargetVersion = targetVersion;
            // Continuing on the captured context keeps the reads of vm.Result and the later
            // dialogs on the UI thread.
            await ShowModalAsync("AlveTro Update", delegate
            {
                DialogService_StopServiceForUpdateView.ShowDialog((IEnumerable<UICommand>)null, "AlveTro Update", "Dialog", vm);
            }).ConfigureAwait(continueOnCapturedContext: true);
            InstallDirectoryUnlocker installDirectoryUnlocker = DI.Get<InstallDirectoryUnlocker>();
            bool flag;
            switch (vm.Result)
            {
                case StopServiceForUpdateResult.StopAndInstall:
                    flag = installDirectoryUnlocker.TryStopWithElevation();
                    break;
                case StopServiceForUpdateResult.DisableService:
                    flag = installDirectoryUnlocker.DisableService();
                    break;
                // Covers deferral and any other result, including a closed dialog; the setting is
                // untouched, so CheckAndOfferServiceUnblockAsync finds it again on a later start.
                default:
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "User deferred stopping the background service; {Target} stays pending and will be offered again next launch.", targetVersion);
                    return;
            }
            // Both unlock calls report success as a bool; on false nothing is cleared, and the
            // user is told the update stays pending.
            if (!flag)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, "The background service was not stopped; {Target} remains pending.", targetVersion);
                await ShowModalAsync("Service Not Stopped", delegate
                {
                    MessageBoxService.ShowMessage("The AlveTro Background Service could not be stopped, so the update was not installed.\n\nMargin Master will offer this again the next time it starts. If it keeps happening, contact support.", "Update Not Installed", MessageButton.OK, MessageIcon.Warning);
                }).ConfigureAwait(continueOnCapturedContext: true);
            }
            else
            {
                ClearUpdateBlockedByServiceLock();
                await RetryUpdateAfterUnlockAsync(targetVersion, applyDirectly).ConfigureAwait(continueOnCapturedContext: true);
            }
        }

        /// <summary>
        /// Retries the update once the folder is free. With applyDirectly false it reruns the whole
        /// update check with splash, dialog and service prompt. Otherwise it applies the downloaded
        /// update in place.
        /// </summary>
        private async Task RetryUpdateAfterUnlockAsync(string targetVersion, bool applyDirectly)
        {
            if (!applyDirectly)
            {
                await CheckForUpdatesAsync(showSplash: true, showDialog: true, promptForStoppingService: true).ConfigureAwait(continueOnCapturedContext: true);
                return;
            }
            IAutoUpdateService autoUpdate = DI.Get<IAutoUpdateService>();
            Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "Install folder freed — retrying the apply of {Target} in this session", targetVersion);
            // The pending sentinel is marked before the apply and cleared again only on the
            // failure path below.
            UpdatePendingSentinel.Mark(applicationSettingsService, targetVersion);
            Result<bool> apply = autoUpdate.ApplyUpdatesAndRestart();
            if (apply.IsSuccess)
            {
                // Under a debugger the app is not shut down after a successful apply, so the
                // session stays alive for inspection.
                if (!Debugger.IsAttached)
                {
                    System.Windows.Application.Current.Shutdown();
                }
                return;
            }
            UpdatePendingSentinel.Clear(applicationSettingsService);
            // HandleFailedApply decides whether the failure warrants showing the problem dialog
            // now; when it returns false no dialog appears here.
            if (HandleFailedApply(autoUpdate, targetVersion, apply.ErrorMessage))
            {
                await ShowUpdateProblemNowAsync(targetVersion, apply.ErrorMessage).ConfigureAwait(continueOnCapturedContext: true);
            }
        }

        /// <summary>
        /// Returns true only when the stop-service dialog was actually shown. It returns false when
        /// headless, when nothing is stored, or when the block has gone stale. It also returns
        /// false when reading settings or showing the dialog throws, and that error is logged.
        /// </summary>
        private async Task<bool> CheckAndOfferServiceUnblockAsync()
        {
            try
            {
                if (IsHeadless)
                {
                    return false;
                }
                string text = applicationSettingsService.GetValue(ApplicationSettingKey.UpdateBlockedByServiceLock, string.Empty);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return false;
                }
                // Ordinal comparison: the stored target must match the running version exactly. A
                // match means the blocked update is already installed, so the block is cleared.
                if (string.Equals(text, AlveTroVersionSettings.ProgramVersionSemVer, StringComparison.Ordinal))
                {
                    ClearUpdateBlockedByServiceLock();
                    return false;
                }
                // If the service has stopped, the block no longer applies and is dropped without
                // prompting.
                if (!DI.Get<InstallDirectoryUnlocker>().IsServiceRunning())
                {
                    Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "The background service is no longer running — clearing the update block for {Target}.", text);
                    ClearUpdateBlockedByServiceLock();
                    return false;
                }
                // applyDirectly is false here, so a successful unlock leads to a fresh update
                // check rather than an in-place apply.
                await ShowStopServiceForUpdateDialogAsync(text, applyDirectly: false).ConfigureAwait(continueOnCapturedContext: true);
                return true;
            }
            catch (Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(logger, ex, "Error while offering to unblock the background service", Array.Empty<object>());
                return false;
            }
        }

        /// <summary>
        /// Combines the consecutive failure count with the last failed target through
        /// UpdateHealthPolicy. If the state cannot be read it returns false, so the update is still
        /// attempted.
        /// </summary>
        private bool IsAutoApplyBlockedFor(string targetVersion)
        {
            try
            {
                int consecutiveFailures = UpdateHealthState.GetConsecutiveFailures(applicationSettingsService);
                string lastFailureTarget = UpdateHealthState.GetLastFailureTarget(applicationSettingsService);
                return UpdateHealthPolicy.IsAutoApplyBlocked(consecutiveFailures, lastFailureTarget, targetVersion);
            }
            catch (Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger, ex, "Could not read the update failure state — allowing the update attempt", Array.Empty<object>());
                return false;
            }
        }

        /// <summary>
        /// True once consecutive failures reach FailureThreshold (the comparison includes
        /// equality); a read error counts as no outstanding problem.
        /// </summary>
        private bool HasOutstandingUpdateProblem()
        {
            try
            {
                return UpdateHealthState.GetConsecutiveFailures(applicationSettingsService) >= UpdateHealthPolicy.FailureThreshold;
            }
            catch (Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger, ex, "Could not read the update failure count", Array.Empty<object>());
                return false;
            }
        }

        /// <summary>
        /// Downloads a full installer with splash progress and asks the user to confirm. It then
        /// launches the installer and shuts the app down. Download failure falls back to opening
        /// the download page in the browser.
        /// </summary>
        private async Task RunRepairInstallAsync()
        {
            IUpdateRepairService repairService = DI.Get<IUpdateRepairService>();
            ShowSplashScreen();
            // -1 is below any real percentage, so the first progress report of this download never
            // equals the stored value.
            _lastReportedUpdatePercent = -1;
            SetSplashScreenState("Downloading the AlveTro installer", "0%");
            SetSplashScreenProgress(0.0, 100.0);
            Result<string> download = await repairService.DownloadInstallerAsync(delegate (int percent)
            {
                ReportDownloadProgress("Downloading the AlveTro installer", percent);
            }).ConfigureAwait(continueOnCapturedContext: true);
            // The splash is hidden before either outcome's message box is shown.
            HideSplashScreen();
            // A failed result and a successful result with an empty path are both treated as a
            // failed download.
            if (!download.IsSuccess || string.IsNullOrEmpty(download.Value))
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogError(logger, "Repair installer download failed: {Error}", download.ErrorMessage);
                await ShowModalAsync("Download Failed", delegate
                {
                    MessageBoxService.ShowMessage("The installer could not be downloaded.\n\n" + download.ErrorMessage + "\n\nThe download page will now open in your browser. Close AlveTro before running the installer.", "Download Failed", MessageButton.OK, MessageIcon.Warning);
                }).ConfigureAwait(continueOnCapturedContext: true);
                repairService.OpenInstallerInBrowser();
                return;
            }
            string installerPath = download.Value;
            // Starts false, so the install proceeds only when the user answers Yes.
            bool proceed = false;
            await ShowModalAsync("Install Now", delegate
            {
                proceed = MessageBoxService.ShowMessage("The installer has been downloaded to:\n" + installerPath + "\n\nMargin Master will now close so the installer can replace it.\n\nContinue?", "Install AlveTro", MessageButton.YesNo, MessageIcon.Question) == MessageResult.Yes;
            }).ConfigureAwait(continueOnCapturedContext: true);
            if (!proceed)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(logger, "User cancelled the repair install after downloading {Path}", installerPath);
                return;
            }
            // Shutdown happens only after the installer launched. On failure the app stays open
            // and shows the downloaded path for a manual run.
            Result<bool> launch = repairService.LaunchInstaller(installerPath);
            if (!launch.IsSuccess)
            {
                await ShowModalAsync("Install Failed", delegate
                {
                    MessageBoxService.ShowMessage($"The installer could not be started.\n\n{launch.ErrorMessage}\n\n" + $"Close AlveTro and run it manually from:\n{installerPath}", "Install Failed", MessageButton.OK, MessageIcon.Error);
                }).ConfigureAwait(continueOnCapturedContext: true);
            }
            else
            {
                System.Windows.Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Builds a plain-text issue report from the running version, target, failure count, reason
        /// and log folder. A missing target is reported as "(unknown)".
        /// </summary>
        private async Task ContactSupportAboutUpdateAsync(string targetVersion, string reason, int failures)
        {
            string text = string.IsNullOrEmpty(targetVersion) ? "(unknown)" : targetVersion;
            string text2 = "AlveTro is not able to install an update.\n\nRunning version: " + AlveTroVersionSettings.ProgramVersionSemVer + "\nExpected version: " + text + "\n" + $"Consecutive failed attempts: {failures}\n" + "Reason reported by the app: " + reason + "\nLog folder: " + SafeLogFolderPath();
            await SubmitIssueAsync("AlveTro will not update", text2).ConfigureAwait(continueOnCapturedContext: true);
        }

        /// <summary>
        /// Never throws: if the log path lookup fails the error is logged and an empty string goes
        /// into the report.
        /// </summary>
        private string SafeLogFolderPath()
        {
            try
            {
                return PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro);
            }
            catch (Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogDebug(logger, ex, "Could not resolve the application log folder path", Array.Empty<object>());
                return string.Empty;
            }
        }

        /// <summary>
        /// Recomputed on every access from the current primary vendor type, so the menu properties
        /// below follow the settings at read time.
        /// </summary>
        private VendorCatalogSyncPlan CurrentVendorCatalogPlan => applicationSettingsService.GetVendorCatalogSyncPlan(applicationSettingsService.PrimaryVendorType);

        public virtual bool HasAdditionalVendorCatalogs => CurrentVendorCatalogPlan.AdditionalCatalogs.Count > 0;

        /// <summary>
        /// The single-vendor menu entry shows only when the plan has no additional catalogs;
        /// otherwise the per-vendor items take its place.
        /// </summary>
        public virtual bool ShowSingleVendorDataMenu => !HasAdditionalVendorCatalogs;

        /// <summary>
        /// Builds a new read-only list on every read, one item per vendor the plan offers,
        /// captioned "Update &lt;vendor name&gt; Data".
        /// </summary>
        public virtual System.Collections.Generic.IReadOnlyList<VendorCatalogMenuItem> VendorCatalogMenuItems
        {
            get
            {
                var items = new List<VendorCatalogMenuItem>();
                items.AddRange(CurrentVendorCatalogPlan.VendorsToOffer(applicationSettingsService.PrimaryVendorType)
                    .Select(v => new VendorCatalogMenuItem(v, "Update " + new LorraBexVendor(v).Name + " Data")));
                return items.AsReadOnly();
            }
        }

        /// <summary>
        /// Syncs one vendor, runs the post-populate steps, then shows the data aging view. A null
        /// item or a pipeline that cannot start returns without doing anything.
        /// </summary>
        public async Task UpdateSingleVendorDataButton(VendorCatalogMenuItem item)
        {
            if (item == null)
            {
                return;
            }
            if (!await TryBeginInteractivePipelineAsync(BackgroundJobType.VendorSync).ConfigureAwait(continueOnCapturedContext: true))
            {
                return;
            }
            bool completed = false;
            try
            {
                await SyncVendorDataForAsync(item.Vendor).ConfigureAwait(continueOnCapturedContext: true);
                await ProcessStepsAfterPopulateMainDataset().ConfigureAwait(continueOnCapturedContext: true);
                BringWindowToFront();
                await ShowDataAgingViewAsync().ConfigureAwait(continueOnCapturedContext: true);
                // Set only after every step finished, so an exception anywhere above ends the
                // pipeline as "Failed." and then propagates after the finally block.
                completed = true;
            }
            finally
            {
                // Runs on success and failure alike, closing the splash before the pipeline is
                // ended.
                await EnsureSplashClosedAsync("UpdateSingleVendorDataButton").ConfigureAwait(continueOnCapturedContext: true);
                await EndInteractivePipelineAsync(BackgroundJobType.VendorSync, completed, completed ? "Completed." : "Failed.").ConfigureAwait(continueOnCapturedContext: true);
            }
        }

        /// <summary>
        /// The command is enabled only with a non-null item and when the general vendor-data
        /// command is enabled.
        /// </summary>
        public bool CanUpdateSingleVendorDataButton(VendorCatalogMenuItem item)
        {
            return item != null && CanUpdateVendorDataButton();
        }

        public virtual bool ShowWhatsNewAtStartup { get; set; }

        /// <summary>
        /// Called by the DevExpress POCO view model after ShowWhatsNewAtStartup changes, so every
        /// change, including the one from the prompt's checkbox, is written to settings.
        /// </summary>
        protected void OnShowWhatsNewAtStartupChanged()
        {
            applicationSettingsService.SetValue(ApplicationSettingKey.ShowWhatsNewOnStartup, ShowWhatsNewAtStartup);
        }

        /// <summary>
        /// The window is brought to the front before and after the modal dialog. A failure to open
        /// it is logged as a warning and not rethrown.
        /// </summary>
        public void ShowVersionHistory()
        {
            try
            {
                VersionHistoryViewModel viewModel = DI.Get<VersionHistoryViewModel>();
                BringWindowToFront();
                DialogService_VersionHistory.ShowDialog((IEnumerable<UICommand>)null, "Version History", "Dialog", viewModel);
                BringWindowToFront();
            }
            catch (Exception ex)
            {
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning(logger, ex, "Failed to open Version History window", Array.Empty<object>());
            }
        }

        public void ShowWhatsNew()
        {
            whatsNewCoordinator.OpenWhatsNewPage();
        }

        private Task CheckAndShowWhatsNewAsync()
        {
            return whatsNewCoordinator.CheckAndShowWhatsNewAsync(this);
        }

        /// <summary>
        /// The coordinator may call this off the UI thread, so the dialog is marshalled through the
        /// dispatcher before it is shown.
        /// </summary>
        async Task IWhatsNewUi.ShowWhatsNewPromptAsync(string currentVersion)
        {
            await DispatcherService.BeginInvoke(delegate
            {
                ShowWhatsNewPromptDialog(currentVersion);
            });
        }

        /// <summary>
        /// Asks whether to open the version history for the new version. The "do not show again"
        /// checkbox is honoured whichever button closes the dialog.
        /// </summary>
        private void ShowWhatsNewPromptDialog(string currentVersion)
        {
            WhatsNewPromptState whatsNewPromptState = new WhatsNewPromptState
            {
                VersionText = "AlveTro has been updated to version " + currentVersion + ".\n\nWould you like to see what's new?"
            };
            UICommand show = new UICommand
            {
                Caption = "View Version History",
                IsDefault = true
            };
            UICommand close = new UICommand
            {
                Id = System.Windows.MessageBoxResult.Cancel,
                Caption = "Close",
                IsCancel = true
            };
            // The returned command is compared by reference with show; a missing dialog service
            // makes the comparison false, so no history opens.
            if (GetService<IDialogService>("WhatsNewPromptView")?.ShowDialog(new UICommand[] { show, close }, "What's New", whatsNewPromptState) == show)
            {
                ShowVersionHistory();
            }
            if (whatsNewPromptState.DoNotShowAgain)
            {
                ShowWhatsNewAtStartup = false;
            }
        }

        private sealed record LoadedCustomGroupState(string GroupName, string RuleText, List<string> Skus);

        /// <summary>
        /// Forwards POS import progress calls to the splash screen of the owning view model.
        /// </summary>
        private sealed class MainMMProgressAdapter : IPosImportProgress
        {
            private MainMMViewModel viewModel;

            public MainMMProgressAdapter(MainMMViewModel vm)
            {
                viewModel = vm;
            }

            public void ShowSplash(bool visible)
            {
                // Only showing is forwarded; ShowSplash(false) does nothing, so hiding the splash
                // is left to the view model's own code.
                if (visible)
                {
                    viewModel.ShowSplashScreen();
                }
            }

            public void SetStatus(string msg)
            {
                viewModel.SetSplashScreenState(msg);
            }

            /// <summary>
            /// Converts progress to a whole percentage, truncating: p 25 of m 200 gives 12. An m of
            /// zero or less gives 0 instead of dividing by it.
            /// </summary>
            public void SetProgress(double p, double m)
            {
                int percent = (int)(m > 0.0 ? p / m * 100.0 : 0.0);
                viewModel.SetSplashScreenProgress(percent, 100.0);
            }

            public void SetTimeMessage(string msg)
            {
                // Time messages and status messages both write the same splash state line.
                viewModel.SetSplashScreenState(msg);
            }
        }

        // The zone a save targets: the table its Main* rows live in plus the single
        // store or group key whose rule set is being saved.
        private sealed partial record ZonePricingScope(string Table, string Key, bool IsGroup, bool SingleTable)
        {
            /// <summary>
            /// Group scopes filter on StoreGroup and single-store scopes on StoreNumber.
            /// </summary>
            private string ScopeColumn => IsGroup ? "StoreGroup" : "StoreNumber";

            // The zone WHERE filter for this scope, or empty when the save is unscoped.
            public string Where(string alias = "")
            {
                // When the save is not single-table, no zone filter applies and both methods
                // return an empty string.
                if (!SingleTable)
                {
                    return string.Empty;
                }

                // Single quotes in the key are doubled before it is embedded in the SQL literal.
                // The alias is prefixed directly to the bracketed column, so it must include its
                // own separator. For example, a store scope with key 12 and no alias ends with "
                // AND [StoreNumber] = '12'".
                return " AND " + SingleMainTablePolicy.GrainScopeSql(IsGroup, alias)
                    + " AND " + alias + $"[{ScopeColumn}] = '" + Key.Replace("'", "''") + "'";
            }

            // The same filter as a bare condition (no leading " AND ").
            public string ScopeWhere()
            {
                if (!SingleTable)
                {
                    return string.Empty;
                }
                // Where is called without an alias, so this condition is always unqualified; the
                // leading " AND " is then cut off by length.
                string stripped = Where();
                return stripped.Substring(" AND ".Length);
            }
        }
    }
}
