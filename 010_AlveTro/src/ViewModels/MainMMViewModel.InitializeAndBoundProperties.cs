using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Grid;
using DevExpress.Xpf.LayoutControl;
using DevExpress.XtraReports.UI;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.Data;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Models.Menu;
using AlveTro.Services;
using AlveTro.Services.AutoUpdate;
using AlveTro.Services.Background;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.Headless;
using AlveTro.Services.Screenshots;
using AlveTro.Services.Theming;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using DialogServiceExtensions = DevExpress.Mvvm.DialogServiceExtensions;
#pragma warning disable CA1416
namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    public async Task InitializeAsync()
    {
        // This is set before any awaits, so code that checks the window state during the long
        // startup sequence already sees the window as loaded.
        windowLoaded = true;

        // Start background job monitoring
        StartBackgroundJobMonitor();

        // Make sure the just-upgraded background service's cached EXE path points at
        // THIS install (the Setup installer captured the temp install folder).
        // Imported before the update check and self-heals at every startup, so a
        // background DownloadUpdates run always downloads under the real data folder.
        PersistExePathForBackgroundService();

        // Migrate v7 data-import schedules to the v8 pipeline (old rows are disabled,
        // never deleted), ahead of startup catchup — which retires the disabled rows
        // instead of blindly honoring them.
        await MigrateBackgroundSchedulesIfNeededAsync();

        // Grant NETWORK SERVICE access to MMData ONCE here (Windows Integrated auth
        // + a DB principal) while the foreground app holds an elevation token — NOT
        // later while running as the background service. Doing it later from the
        // lower-privileged NETWORK SERVICE logon was blocked as an unauthorized
        // security-principal change and never converged.
        EnsureBackgroundServiceDatabaseAccess();

        // Grant NETWORK SERVICE start/stop rights on its own control service (RPSSvc)
        // so the app and background service can heal "service stopped" without
        // administrative elevation — see BackgroundWindowsServiceController.
        EnsureBackgroundServiceStartStopGrant();

        // One-time relocation of the v8 background-service registration off the
        // corrupt Application\Background folder onto a real version path.
        EnsureBackgroundServiceRelocated();

        // Show splash during startup animation
        ShowSplashScreen();
        // The splash text is set before the 200 ms delay below, so the first frame the splash
        // paints shows this state.
        SetSplashScreenState("Loading AlveTro");

        // Reveal checkpoint — let the splash paint before any blocking work below so it
        // shows the loading state instead of a stale "Cleaning Up Background Data" left
        // over from the prior update job (whose status row keeps a 24 h recent-result window).
        await Task.Delay(200);

        // This runs before the sentinel and failure reads below, so they see the stored health
        // state in its current form.
        MigrateUpdateHealthState();

        // Heal a stale "update failed" record once the app has actually moved off the
        // version that failed (the failure handler used to relaunch a major upgrade and
        // re-pollute it). Awaited so the banner below sees the cleared state.
        ReconcileObsoleteUpdateFailures();

        // If a self-applied update is pending (the app was relaunched to finish it),
        // never re-enter the auto-update flow — that is what used to loop the app into
        // installing one update after another every ~8 minutes. The sentinel survives
        // a *failed* swap (Velopack leaves it), so asking Velopack for the update again
        // would just produce the same misleading "already current" reply. Compare the
        // version it recorded with the version actually running:
        //   * they match   → the swap succeeded; clear the sentinel and carry on.
        //   * they differ  → the swap did not take effect; surface it and back off.
        string? pendingVersion = UpdateHealthState.GetPendingVersion(applicationSettingsService);
        // Set for every pending-update outcome, whether success, stale or failed swap. It keeps
        // the startup auto-apply branch below from running and routes this session to the timed
        // check instead.
        bool selfApplyPending = false;
        if (!string.IsNullOrEmpty(pendingVersion))
        {
            // This must be read before the sentinel is cleared on the next line, because clearing
            // wipes the recorded-from version that the classification needs.
            string? recordedFrom = UpdateHealthState.GetPendingFromVersion(applicationSettingsService);

            // Clearing the sentinel up front makes the one-shot banner cues below fire
            // at most once; recordedFrom is held locally for the classification.
            UpdatePendingSentinel.Clear(applicationSettingsService);

            // This is the version of the running binaries. It is compared with the recorded
            // pending version to tell whether the relaunch really moved onto the new build.
            var actualVersion = AlveTroVersionSettings.ProgramVersionSemVer;

            // There are three outcomes. Succeeded means the running version matches the pending
            // one. Stale means the machine moved past the recorded-from version some other way.
            // Anything else is treated as a swap that did not take effect.
            switch (UpdateHealthPolicy.ClassifyPendingUpdate(pendingVersion, recordedFrom, actualVersion))
            {
                case PendingUpdateOutcome.Succeeded:
                    logger.LogInformation(
                        "Successfully updated to {Version} — skipping startup auto-apply to prevent update chaining",
                        pendingVersion);

                    // Recording success here clears any earlier failure state, so the banner logic
                    // later in startup does not keep showing an outdated failure.
                    RecordUpdateSuccess();
                    break;

                case PendingUpdateOutcome.Stale:
                    // The machine already moved past recordedFrom before this relaunch,
                    // so the swap landed via another path. Not a swap failure — adopting
                    // pendingVersion as success here is what fakes a failed install and
                    // gets it auto-reported to support.
                    logger.LogInformation(
                        "Discarding a stale pending-update sentinel for {Expected} (recorded while on {From}, now running {Actual}) — the machine was updated by another path.",
                        pendingVersion,
                        recordedFrom,
                        actualVersion);

                    // A stale sentinel also counts as success. Recording it as a failure would
                    // report an install problem that never happened on this machine.
                    RecordUpdateSuccess();
                    break;

                // The default branch covers every outcome not listed above, so any outcome added
                // later is treated as a failed swap unless it gets its own case.
                default:
                    // The log is only raised to error level when this machine has already failed
                    // the same target version. A first no-op swap is often finished by the next
                    // launch, so it is only logged as a warning.
                    if (UpdateHealthPolicy.ShouldReportSwapNoOp(UpdateHealthState.GetLastFailureTarget(applicationSettingsService), pendingVersion))
                    {
                        logger.LogError(
                            "Update to {Expected} did not take effect — still running {Actual}, and this machine has already failed that same version. The install directory was most likely locked during the swap. Skipping startup auto-apply.",
                            pendingVersion,
                            actualVersion);
                    }
                    else
                    {
                        logger.LogWarning(
                            "Update to {Expected} has not taken effect yet — still running {Actual}. Skipping startup auto-apply; the swap often completes on the next launch.",
                            pendingVersion,
                            actualVersion);
                    }

                    // This is recorded whichever log level was chosen, so the failure target is in
                    // place for the repeat check the next time the swap does not land.
                    RecordUpdateFailure(pendingVersion, UpdateFailureReasonSwapNoOp);
                    break;
            }

            // This is set after the switch, so it covers all three outcomes. Only the absence of a
            // sentinel lets the normal startup update check run.
            selfApplyPending = true;

            // Deliberately NOT calling CheckForUpdatesSync again: that re-runs Velopack
            // against the live install, which is the exact thing that was just half-done.
        }

        // The first launch after a self-update leaves the background service stopped
        // (the updater's ServicesMgmt stops it because the bundled service copy locks
        // the install folder). Start it here, un-elevated — the whole purpose of the
        // NETWORK SERVICE grant. Any failure is non-fatal: the service itself restarts
        // with the machine.
        if (applicationSettingsService.GetValue(ApplicationSettingKey.BackgroundServiceStartPending, false))
        {
            // The flag is cleared before the start attempt. If the start throws or times out, the
            // next launch does not try again; the service is then left to come back with the
            // machine.
            applicationSettingsService.SetValue<bool>(ApplicationSettingKey.BackgroundServiceStartPending, false);
            try
            {
                logger.LogInformation("Restarting the background service that the update stopped");
                // The wait is bounded at 60 seconds. Startup is blocked for at most that long
                // before the splash moves on.
                BackgroundWindowsServiceController.TryStartServiceNoElevation(TimeSpan.FromSeconds(60), logger);
            }
            catch (Exception svcEx)
            {
                logger.LogWarning(svcEx, "Post-update background service start failed");
            }
        }

        // Check for updates once at startup - no periodic timer to avoid constant CPU/network usage
        // Skip for debugger, and for a session that is applying a self-update (see above)
        if (!selfApplyPending && !Debugger.IsAttached && !ScreenshotMode.IsActive)
        {
            // The startup auto-apply runs only when the user has not set updates to manual and has
            // not snoozed them. Either of those choices sends startup to the non-blocking update
            // pill instead.
            if (!applicationSettingsService.GetValue(ApplicationSettingKey.HasDismissedPatchNotes, false)
                && !IsAutoUpdateSnoozed())
            {
                // Splash already shows during startup, so don't show it again during Velopack's download/apply
                // This handles cases like preferences changed by newer versions of the app
                if (await AutoApplyUpdateAtStartupAsync())
                {
                    // This returns before ProcessPostStartupAsync, so the database is never loaded
                    // in a session that is about to restart for the update.
                    return; // Application is restarting to apply update
                }
            }
            else
            {
                // User has dismissed patch notes and explicitly set updates to "Manual", or
                // chose to snooze. Honor it: no BackgroundUpdateCheck on the visible startup
                // path either (a background check that auto-downloads would just re-lock the
                // install folder over the user's head). Instead surface a non-blocking
                // single-click pill under the hamburger so multiple waiting updates can be
                // applied without the full Help/Preferences menu.
                SurfaceSnoozedUpdatePillAsync();
            }
        }
        else if (selfApplyPending && !Debugger.IsAttached)
        {
            // After a pending self-update, start the periodic timer instead of checking now
            StartAutoUpdateTimer(TimeSpan.FromMinutes(10));
        }

        // Only continue startup when no auto-update is in progress.
        // If an update was applied, the app is already restarting — no point loading the database.
        await ProcessPostStartupAsync();
    }

    public virtual string? ApplicationThemeName
    {
        // A null stored name is reported as an empty string, so bindings never receive null.
        get => applicationSettingsService.ActiveThemeName ?? string.Empty;
        set
        {
            // Any requested name is mapped to a deployed theme or the default before it is stored
            // or applied. Because of this, the saved setting and the live theme can never name a
            // theme that is missing from disk.
            var validatedThemeName = DeployedThemeService.ResolveDeployedOrDefault(value);
            applicationSettingsService.ActiveThemeName = validatedThemeName;
            ApplicationThemeHelper.ApplicationThemeName = validatedThemeName;
            RaisePropertyChanged(nameof(ApplicationThemeName));
        }
    }

    public virtual ObservableCollection<ApplicationThemeViewModel> ApplicationThemeNames
    {
        get
        {
            // The list is built lazily on first access and then cached. Themes deployed after that
            // point, or a changed active theme, are not picked up by this collection.
            if (applicationThemeNames == null)
            {
                // Names in this block list are never offered, even when they are deployed.
                string[] themeBlockList = ["TouchlineDark"];

                // Names containing ';' are filtered out, along with blocked names and names whose
                // theme files are not deployed. The current theme is compared case-insensitively
                // to decide which entry starts checked.
                var themeModels = new List<Theme>(Theme.Themes)
                    .Where(x =>
                        !x.Name.Contains(';')
                        && !themeBlockList.Contains(x.Name)
                        // BL-81: only offer themes whose .ad/.ast pair was actually deployed,
                        // so no menu entry can fall back onto Office2019Colorful.
                        && DeployedThemeService.IsDeployed(x.Name))
                    .Select(x => ApplicationThemeViewModel.Create(
                        x.Name,
                        x.Name.Equals(applicationSettingsService.ActiveThemeName, StringComparison.OrdinalIgnoreCase)))
                    .ToList();

                foreach (var appThemeModel in themeModels)
                {
                    // Each entry is subscribed once, when the cached list is built. The handler is
                    // what applies a newly checked theme.
                    appThemeModel.OnIsCheckedChanged += SelectedThemeIsChanged;
                }

                applicationThemeNames = new ObservableCollection<ApplicationThemeViewModel>(themeModels);
            }

            return applicationThemeNames;
        }
    }

    public virtual bool AreWindowsMoveable { get; set; }

    public virtual bool BackgroundDataProcessing
    {
        get => applicationSettingsService.GetValue(ApplicationSettingKey.BackgroundOperationsEnabled, false);
        set
        {
            // The flag is stored as the text of the bool, but read back through the typed GetValue
            // with a default of false.
            applicationSettingsService.SetValue(ApplicationSettingKey.BackgroundOperationsEnabled, value.ToString());
            RaisePropertyChanged(nameof(BackgroundDataProcessing));
        }
    }

    public virtual bool BottomLoading { get; set; }

    public object? Cancel { get; private set; }

    public virtual bool CanEditPlusMinus { get; set; }

    public virtual MainTableViewModel? CurrentMainTableItem { get; set; }

    public virtual DXTabItem? CurrentTab { get; set; }

    public virtual bool DRAVEZAConversionMenuIsVisible
    {
        get
        {
            // This query only runs for the matching vendor type. Any query failure hides the menu
            // instead of surfacing an error.
            if (VendorIsTorlaTec)
            {
                try
                {
                    // It looks for a user table named DRAVEZAConversions. The menu is visible only
                    // when that table exists in the connected database.
                    var existingDRAVEZATables = databaseService.Query<string>("SELECT name FROM sys.tables WHERE type = N'U' AND Name = 'DRAVEZAConversions'") ?? [];
                    return existingDRAVEZATables.ToList().Count > 0; // found conversion draveza converions table
                }
                catch (Exception)
                {
                    // ignored
                }
            }

            return false;
        }
    }

    public bool EnhancementsMenuVisible
    {
        get
        {
            // Default enhancements hidden for end users; visible on support machines (dev/QA) by default
            bool showByDefault = IsSupportMachine; // support machines default to show; clients default hidden
            // The stored setting always wins. The support-machine status only decides the default,
            // so it matters only while nothing has been stored.
            return applicationSettingsService.GetValue(ApplicationSettingKey.EnhancementsMenuVisible, showByDefault);
        }
    }

    public virtual MainTableViewModel? FocusedRow { get; set; }

    public virtual bool ForceRoundingChecked { get; set; }
    public virtual bool FtpFilesExportVisible => CanFtpFilesExport();
    public virtual bool FtpFilesImportVisible => CanFtpFilesImport();
    public virtual FuturePricePanelViewModel FuturePricePanel { get; set; }

    public virtual string FutureSpecificCostBreakValue
    {
        get => futureSpecificCostBreakValue;
        set
        {
            futureSpecificCostBreakValue = value;
            RaisePropertyChanged(nameof(FutureSpecificCostBreakValue));
            // Changing the value also rewrites the display text of the matching price-level entry,
            // so the picker shows the value that was entered.
            var setToCostBreakObject = PriceLevelList.Where(x => x.PriceLevelEnum == SetToPriceLevelEnum.CostBreak).FirstOrDefault();
            setToCostBreakObject.DisplayText = $"Cost Break: {futureSpecificCostBreakValue}";
        }
    }

    public virtual string FutureSpecificMarginValue
    {
        get => futureSpecificMarginValue;
        set
        {
            futureSpecificMarginValue = value;
            // The margin is shown with a percent sign appended, for example "Margin: 35%".
            var setToMarginObject = PriceLevelList.Where(x => x.PriceLevelEnum == SetToPriceLevelEnum.Margin).FirstOrDefault();
            setToMarginObject.DisplayText = $"Margin: {futureSpecificMarginValue}%";
            RaisePropertyChanged(nameof(FutureSpecificMarginValue));
        }
    }

    public virtual string FutureSpecificSkuValue
    {
        get => futureSpecificSkuValue;
        set
        {
            futureSpecificSkuValue = value;
            var setToSkuObject = PriceLevelList.Where(x => x.PriceLevelEnum == SetToPriceLevelEnum.Sku).FirstOrDefault();
            setToSkuObject.DisplayText = $"Sku: {futureSpecificSkuValue}";
            RaisePropertyChanged(nameof(FutureSpecificSkuValue));
        }
    }
    public virtual bool FutureSpecificValuePercentVisible { get; set; }

    public virtual bool FutureSpecificValueSkuVisible { get; set; }
    /// <summary>
    /// Each H property returns the history-month label for its offset. H0 uses offset 0 and H12
    /// uses offset 12.
    /// </summary>
    public virtual string H0 => HistoryMonth(0);

    public virtual string H1 => HistoryMonth(1);

    public virtual string H10 => HistoryMonth(10);

    public virtual string H11 => HistoryMonth(11);

    public virtual string H12 => HistoryMonth(12);

    public virtual string H2 => HistoryMonth(2);

    public virtual string H3 => HistoryMonth(3);

    public virtual string H4 => HistoryMonth(4);

    public virtual string H5 => HistoryMonth(5);

    public virtual string H6 => HistoryMonth(6);

    public virtual string H7 => HistoryMonth(7);

    public virtual string H8 => HistoryMonth(8);

    public virtual string H9 => HistoryMonth(9);
    public virtual bool IsSupportMachine { get; set; }

    public virtual bool ShowPricingEquationAnalysis { get; set; }
    public virtual bool HasActiveSupportIssue { get; set; }
    public virtual bool HasAvailableAppointments { get; set; }
    public virtual bool HasOpenSupportIssues { get; set; }
    public virtual bool HasAnySupportIssues { get; set; }
    public virtual int OpenSupportIssueCount { get; set; }
    public virtual bool HasSingleOpenIssue { get; set; }
    public virtual bool HasMultipleOpenIssues { get; set; }

    private async Task CheckIsSupportMachineAsync()
    {
        try
        {
            // Only a hash of the machine name is sent to the server. The server compares that hash
            // against its list of support machines.
            var machineHash = HashMachineName(Environment.MachineName);
            var endpoint = $"/api/support/machines/check/{machineHash}";
            var serverUrl = await apiClientService.GetServerUrlAsync(endpoint);

            // Call server API to check if machine hash is in SupportMachines table
            // Pattern: ContactIssueCreationService.SearchConfigurationItemsAsync() - uses IHttpClientFactory
            var httpClientFactory = serviceProvider.GetRequiredService<IHttpClientFactory>();
            // The client is created per call and disposed with this method. The 10 second timeout
            // keeps an unreachable server from holding up startup.
            using var httpClient = httpClientFactory.CreateClient("CustomSSL");
            httpClient.Timeout = TimeSpan.FromSeconds(10); // Quick check, don't wait forever

            using var response = await httpClient.GetAsync(serverUrl);

            var isSupportMachine = false;
            // A failed HTTP status, or a body that does not parse as a bool, leaves the result at
            // false. The machine is then treated as a normal client.
            if (response.IsSuccessStatusCode)
            {
                var content = await response.Content.ReadAsStringAsync();

                // API returns plain boolean: "true" or "false" (as JSON string)
                if (bool.TryParse(content.Trim('"'), out var result))
                {
                    // The body may arrive as a JSON string, for example "\"true\"". The
                    // surrounding quotes are trimmed before parsing.
                    isSupportMachine = result;
                }
            }

            IsSupportMachine = isSupportMachine;
            // The result is also persisted in settings so that other parts of the app can read it
            // without repeating the network check.
            applicationSettingsService.IsSupportMachine = isSupportMachine;

            // Show Pricing Equation Analysis menu for real support machines
            ShowPricingEquationAnalysis = IsSupportMachine;

            // Check for active support issues (support machines only, non-blocking)
            if (IsSupportMachine)
            {
                var stored = applicationSettingsService.GetValue<string>(ApplicationSettingKey.ActiveSupportIssueId, "");
                // An active issue exists only when a non-empty ID is stored. The tooltip pairs
                // that ID with the stored title, which may be empty.
                HasActiveSupportIssue = !string.IsNullOrEmpty(stored);

                if (HasActiveSupportIssue)
                {
                    ActiveSupportIssuePublicId = stored;
                    var title = applicationSettingsService.GetValue<string>(ApplicationSettingKey.ActiveSupportIssueTitle, "");
                    ActiveSupportIssueTooltip = $"{stored} — {title}\nClick to open in browser";

                    // Note: resolution polling and new-activity banner are handled separately
                    // in App.ProcessPostStartupAsync so they include rejected issues too
                }
            }
            else
            {
                // Not a support machine — clear residual data from any prior support session
                var stored = applicationSettingsService.GetValue<string>(ApplicationSettingKey.ActiveSupportIssueId, "");
                // Clearing happens only when an ID is present, which avoids writes on every
                // startup for ordinary machines.
                if (!string.IsNullOrEmpty(stored))
                {
                    logger.LogInformation("Non-support machine: clearing stale ActiveSupportIssueId ({IssueId})", stored);
                    await applicationSettingsService.SetValueAsync(ApplicationSettingKey.ActiveSupportIssueId, "");
                    await applicationSettingsService.SetValueAsync(ApplicationSettingKey.ActiveSupportIssueTitle, "");
                    await applicationSettingsService.SetValueAsync(ApplicationSettingKey.ActiveSupportIssueStatus, 0);
                }
            }
        }
        catch (Exception ex)
        {
            // On any exception, only IsSupportMachine is reset. The pricing-analysis menu flag and
            // the persisted setting keep whatever values they had before.
            logger.LogDebug(ex, "Support machine check failed — defaulting to false");
            IsSupportMachine = false;
        }
    }

    private static string HashMachineName(string machineName) => SupportMachineAuth.Hash(machineName);

    public virtual bool HasNewIssueActivity { get; set; }

    [Command]
    public void CatalogLookup()
    {
        try
        {
            var viewModel = DI.Get<CatalogLookupViewModel>();

            DialogServiceExtensions.ShowDialog(DialogService_CatalogLookupView, (IEnumerable<UICommand>?)null, "Catalog Lookup", viewModel);

            // Cleanup runs after the modal dialog returns, so the lookup view model's resources
            // are released once the dialog closes.
            viewModel.Cleanup(); // All Isolated models

            BringWindowToFront();

        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to open Catalog Lookup screen");
            MessageBoxService.Show("Failed to open Catalog Lookup. Please try again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

    }

    [Command]
    public async Task OpenSupportIssuesInBrowserAsync()
    {
        try
        {
            // Only the first open issue is opened. With no open issues, the method returns without
            // doing anything.
            var firstIssue = OpenSupportIssues.FirstOrDefault();
            if (firstIssue is null)
                return;

            await ViewIssueDetailsAsync(firstIssue.PublicId);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to open support issues page");
        }
    }

    private void ShowConfirmIssueFixDialog(int issueId, string publicId, string title)
    {
        var viewModel = DI.Get<ConfirmIssueFixViewModel>();
        viewModel.IssueId = issueId;
        viewModel.IssuePublicId = publicId;
        viewModel.IssueTitle = title;

        DialogServiceExtensions.ShowDialog(
            DialogService_ConfirmIssueFixView,
            (IEnumerable<UICommand>?)null,
            "Verify Issue Fix",
            viewModel);

        // Feedback messages and the cache refresh happen only when the dialog was completed.
        // Closing the dialog some other way shows nothing and changes nothing.
        if (viewModel.IsCompleted)
        {
            if (viewModel.WasConfirmed)
            {
                _ = MessageBoxService.Show(
                    $"Thank you! Issue {publicId} has been confirmed as fixed.",
                    "Fix Confirmed",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                _ = MessageBoxService.Show(
                    $"Issue {publicId} has been sent back to the development team for further investigation.",
                    "Feedback Submitted",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }

            // Immediately refresh the open issues cache
            _ = RefreshOpenSupportIssuesAsync();
        }
    }

    // --- "Issue Fixed But Still Broken" — submit without email verification ---

    private void ShowUserResolveDialog(int issueId, string publicId, string title)
    {
        var viewModel = DI.Get<SubmitUserIssueResolvedViewModel>();
        viewModel.IssueId = issueId;
        viewModel.IssuePublicId = publicId;
        viewModel.IssueTitle = title;

        DialogServiceExtensions.ShowDialog(
            DialogService_SubmitUserIssueResolvedView,
            (IEnumerable<UICommand>?)null,
            "Submit Issue Resolved",
            viewModel);

        if (viewModel.IsCompleted)
        {
            _ = MessageBoxService.Show(
                $"Thank you! Issue {publicId} has been marked as resolved.",
                "Issue Resolved",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Immediately refresh the open issues cache
            _ = RefreshOpenSupportIssuesAsync();
        }
    }

    [Command]
    public async Task OpenActiveSupportIssueAsync()
    {
        try
        {
            var publicId = ActiveSupportIssuePublicId;
            if (string.IsNullOrEmpty(publicId))
                return;

            await OpenAuthenticatedUrlAsync($"/support/ticket/{publicId}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to open active support issue page");
        }
    }

    [Command]
    public async Task ExecuteIssueMenuActionAsync(SupportIssueMenuItem action)
    {
        // Action keys other than "view", "update" and "resolve" are ignored without any error.
        if (action == null) return;

        switch (action.ActionKey)
        {
            case "view":
                await ViewIssueDetailsAsync(action.PublicId);
                break;
            case "update":
                await UpdateSpecificIssueAsync(action.PublicId);
                break;
            case "resolve":
                await SubmitSpecificIssueResolvedByUserAsync(action.PublicId);
                break;
        }
    }

    [Command]
    public async Task ViewIssueDetailsAsync(string publicId)
    {
        try
        {
            if (string.IsNullOrEmpty(publicId))
                return;

            await OpenAuthenticatedUrlAsync($"/support/ticket/{publicId}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to open issue details for {PublicId}", publicId);
        }
    }

    /// <summary>
    /// Gets a magic link for the authenticated user and opens the destination in the default browser.
    /// Falls back to the bare URL if the magic link request fails (e.g. offline or API error).
    /// </summary>
    private async Task OpenAuthenticatedUrlAsync(string targetPath)
    {
        // A null magic link falls back to the plain portal URL. In that case the browser opens the
        // page without being signed in.
        var url = await apiClientService.GetMagicLinkAsync(targetPath)
            ?? $"https://www.pricing-portal.example{targetPath}";
        // Shell execute is required so that the URL opens in the default browser instead of being
        // run as a program.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    [Command]
    public async Task ViewSupportIssueHistoryAsync()
    {
        try
        {
            await OpenAuthenticatedUrlAsync("/support/store-history");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to open support issue history page");
        }
    }

    [Command]
    public async Task MyAlveTroAsync()
    {
        // Inbox content is handled by the separate InboxMessagePollingService — no action needed here.
        await Task.CompletedTask;
    }


    public virtual bool IsOffline { get; set; }

    public virtual bool IsOfflineLicenseMode { get; set; }

    public virtual int OfflineLicenseDaysRemaining { get; set; }

    /// <summary>
    /// The banner is hidden once the remaining days reach zero, even while offline license mode is
    /// still on.
    /// </summary>
    public bool ShowOfflineLicenseBanner => IsOfflineLicenseMode && OfflineLicenseDaysRemaining > 0;

    public virtual bool PosDataIsStale { get; set; }

    public bool ShowPosDataStaleBanner => PosDataIsStale && !string.IsNullOrEmpty(PosDataStaleMessage);

    public virtual bool LicenseExpired { get; set; }

    public virtual string? LoadedSavedSelectionName
    {
        get => loadedSavedSelectionName;
        set
        {
            loadedSavedSelectionName = value;
            // Visibility depends on this name, so both property changes are raised together.
            RaisePropertiesChanged(nameof(LoadedSavedSelectionName), nameof(LoadedSavedSelectionNameVisible));
        }
    }

    public virtual bool LoadedSavedSelectionNameVisible => !string.IsNullOrEmpty(LoadedSavedSelectionName);

    public virtual mainTable? MainCurrentTable { get; set; }

    public virtual int MainGridFocusedRowHandle { get; set; }

    public virtual int MainGridTopRowIndex { get; set; }

    public virtual ObservableCollection<GridColumn> MainTableColumns
    {
        get => mainTableColumns ??= new ObservableCollection<GridColumn>();
        set => mainTableColumns = value;
    }

    public virtual ObservableCollection<MainTableViewModel> MainTableList { get; set; }

    public virtual IList VisibleData { get; set; }

    public new IMessageBoxService MessageBoxService
    {
        get
        {
            // Headless paths — the MiniReportGenerator runner (--screenshots/--exec) and
            // -Noninteractive runs — and App Store-demo screenshot mode render without a
            // visible window, so the prompt has no surface to appear on. Answer with a safe,
            // non-destructive choice — the value a [DefaultButton] would resolve to — and log
            // it. Nothing in those modes is an intended answer from the presenter.
            if (IsHeadless || ScreenshotMode.IsActive)
            {
                // The headless service is created once and reused for every later prompt in
                // headless or screenshot mode.
                return headlessMessageBoxService ??= new HeadlessMessageBoxService(logger);
            }

            return this.GetService<IMessageBoxService>();
        }
    }

    public virtual bool MiddleLoading { get; set; }

    public virtual string MnuCatalogItemAdd_Text
    {
        get
        {
            try
            {
                var skuVendorType = applicationSettingsService.SkuVendorType();
                switch (skuVendorType)
                {
                    case VendorTypeEnum.Sybefen:
                        // For this vendor type and point-of-sale system, the catalog item is added
                        // to history instead, which is why the label differs.
                        if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.MyExecMyRevWork)
                        {
                            return "Add Catalog Item to History";
                        }
                        return $"Add {applicationSettingsService.PrimaryVendorNameShort} Item from Catalog";
                    case VendorTypeEnum.Hajoca:
                    case VendorTypeEnum.Michaels:
                    case VendorTypeEnum.PorterPaint:
                        return $"Add {applicationSettingsService.PrimaryVendorNameShort} Item from Catalog";
                    default:
                        return "Add Item from Catalog";
                }
            }
            catch (Exception)
            {
                // ignored
            }

            // This is reached only when reading the settings throws. The generic label is then
            // used.
            return "Add Item from Catalog";
        }
    }

    public virtual bool NoDecreasesChecked { get; set; }

    public virtual decimal PlusMinusUnits { get; set; }

    public virtual string? POSStoreNumberMatchUpText
    {
        get
        {
            // The store-manager setting takes priority over the point-of-sale specific labels.
            if (databaseService.UseStoreManagerInfo)
            {
                return "Store Manager";
            }
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.OpenBravo)
            {
                return "Manage Mi9 POS/Vendor Store Matchup";
            }
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor)
            {
                return "Manage Epicor POS/Vendor Store Info";
            }

            return "POS/Vendor Store MatchUp";
        }
    }
    public virtual bool POSStoreNumberMatchUpIsVisible => true;
    public virtual bool SybefenZoneStoreMatchUpIsVisible
    {
        get
        {
            // Sybefen zone store matchup applies ONLY to VelleRex (real vendor OR demo/QA Sybefen impersonation).
            if (!VendorIsVelleRex) return false;

            // Suppressed when StoreManager is used for matching.
            if (databaseService.UseStoreManagerInfo) return false;

            // Suppressed for Epicor POS.
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Epicor) return false;

            return true;
        }
    }
}
