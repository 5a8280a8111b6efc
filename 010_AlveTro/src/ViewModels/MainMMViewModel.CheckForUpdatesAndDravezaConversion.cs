/*
 * Checks for, downloads and installs application updates through an injected IAutoUpdateService,
 * using Velopack, and also runs several store-data maintenance commands. The update paths all
 * follow check, download, mark a pending-update sentinel, show an installing window, then
 * ApplyUpdatesAndRestart. On success the app shuts down; on failure the sentinel is cleared and
 * HandleFailedApply runs. Update state is shared through view-model properties such as
 * UpdatesAreAvailable, IsUpdateReadyToApply and the splash screen helpers. The remaining commands
 * upload support data, rewrite appSettings, gate menu visibility by vendor and store, apply,
 * export and drop the DRAVEZA conversion table, and merge every main table into one temporary
 * multi-store table.
 */
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using DevExpress.Data;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Core.Native;
using DevExpress.Xpf.Docking;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;

using AlveTro.Common.Services;
using AlveTro.Data.Services;
using AlveTro.Database;
using AlveTro.DataImport;
using AlveTro.DataImport.Helpers;
using AlveTro.Extensions;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.AutoUpdate;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Views;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Velopack;
using Application = System.Windows.Application;
using DataColumn = System.Data.DataColumn;
using MainTable = AlveTro.Common.Models.DapperModels.MainTable;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    #region AutoUpdate

    /// <summary>
    /// Runs a headless Velopack check/download/apply at startup (splash-screen driven).
    /// </summary>
    /// <returns>
    /// True when an update was found and an apply was initiated successfully — we're
    /// exiting and Velopack is spawning the new EXE to replace us.
    /// False when the app should continue normal startup (no update, update check error,
    /// or apply attempt failed).
    /// </returns>
    private async Task<bool> AutoApplyUpdateAtStartupAsync()
    {
        // Don't auto-apply during debugging — it would silently replace the debug build.
        if (Debugger.IsAttached) return false;

        // Any exception from the splash, the check, the download or the apply lands in the catch
        // below, which returns false so startup carries on to sign-in.
        try
        {
            ShowSplashScreen();
            SetSplashScreenState("Checking for Updates", "Contacting update server…");

            var autoUpdateService = DI.Get<IAutoUpdateService>();

            // A null result is the guard's timeout signal and is distinct from a failed Result;
            // each outcome is handled separately on the next two lines.
            var result = await StartupUpdateGuard.CheckAsync(autoUpdateService, logger);
            if (result == null) return false; // timed out — proceed to sign-in
            // Only a successful check that found nothing clears the deferral anchor. A failed
            // check returns false without touching it, so an error never counts as proof that no
            // release exists.
            if (!result.IsSuccess || !result.Value.IsUpdateAvailable) { if (result.IsSuccess) ClearUpdateDeferralAnchor(); return false; }

            // The target version is read once, after the check. The same string keys the block
            // check, the failure record, the pending sentinel and the installing window title.
            string targetVersion = autoUpdateService.TargetFullRelease;

            // This machine already failed to install this exact version — don't re-download
            // it on every start. The user updates via the Check-for-Updates prompt.
            if (IsAutoApplyBlockedFor(targetVersion))
            {
                logger.LogWarning("Skipping startup auto-apply of {Version} — this machine has already failed to install it.", targetVersion);
                return false;
            }

            logger.LogInformation("Startup auto-update: downloading {Version}", targetVersion);

            // Download — update the splash with real progress so the user
            // sees the app is working rather than sitting on a silent hang.
            string downloadStatus = $"Downloading AlveTro {targetVersion}";
            _lastReportedUpdatePercent = -1; // reset so a fresh download always reports
            SetSplashScreenState(downloadStatus, "0%");
            SetSplashScreenProgress(0, 100);
            // The same status text is passed to every progress callback, so the splash title stays
            // fixed while ReportDownloadProgress updates the percentage.
            var downloadResult = await StartupUpdateGuard.DownloadAsync(autoUpdateService,
                progress => ReportDownloadProgress(downloadStatus, progress), logger);
            if (downloadResult == null) return false; // timed out — proceed to sign-in
            if (!downloadResult.IsSuccess)
            {
                logger.LogWarning("Startup auto-update download failed: {Error}", downloadResult.ErrorMessage);
                // The failure is recorded against this exact version before returning.
                // IsAutoApplyBlockedFor is also called with a version string, so later starts can
                // check it before downloading again.
                RecordUpdateFailure(targetVersion, downloadResult.ErrorMessage);
                // Fall through to sign-in — don't block startup on an update failure.
                return false;
            }

            // Mark the pending update before applying it.
            UpdatePendingSentinel.Mark(applicationSettingsService, targetVersion);
            // The splash is hidden right after this state is set. From here on, the
            // InstallingUpdateWindow created below is what the user sees.
            SetSplashScreenState($"Installing AlveTro {targetVersion}", "The app will restart automatically…");

            HideSplashScreen();

            // The window is declared outside the dispatcher lambda so the failure path further
            // down can still close it.
            InstallingUpdateWindow? installingWindow = null;
            // DispatcherService.Invoke runs the lambda synchronously on the UI dispatcher, because
            // a WPF window must be created and shown on the UI thread.
            DispatcherService.Invoke(() =>
            {
                installingWindow = new InstallingUpdateWindow(targetVersion);
                installingWindow.Show();
            });

            // Hide the updater's own window while it applies the update.
            _ = HideVelopackWindowAsync();
            // The hide task is not awaited, so it polls for the updater window while this
            // synchronous apply call runs. A successful Result means Velopack has taken over, so
            // the app shuts down and true tells the caller to stop normal startup.
            var applyResult = autoUpdateService.ApplyUpdatesAndRestart();
            if (applyResult.IsSuccess)
            {
                Application.Current.Shutdown();
                return true;
            }

            // Apply failed — close the installing window and let the normal flow continue
            DispatcherService.Invoke(() => installingWindow?.Close());
            UpdatePendingSentinel.Clear(applicationSettingsService);
            HandleFailedApply(autoUpdateService, targetVersion, applyResult.ErrorMessage);
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during startup auto-update");
            return false; // continue normal startup on any error
        }
    }

    /// <summary>
    /// Velopack update flow: check → optional prompt → download → apply/restart.
    ///
    /// showDialog   – true when triggered by the "Check for Updates..." menu item (user-initiated).
    /// backgroundDownload – true to download silently without blocking the user (used on startup
    ///                       to proactively prepare an update while the user is working).
    /// promptForStoppingService – true to offer stopping the background service, which holds the
    ///                       install folder, before the update is installed.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool showSplash = true, bool showDialog = false, bool forceUpdate = false, bool backgroundDownload = false, bool promptForStoppingService = false)
    {
        try
        {
            // The splash appears only when the caller asks for it. Background and menu-driven
            // checks reuse this method with different flag combinations.
            if (showSplash)
            {
                ShowSplashScreen();
                SetSplashScreenState("Checking for Updates", "Contacting update server…");
            }

            var autoUpdateService = DI.Get<IAutoUpdateService>();
            var checkForUpdateResult = await autoUpdateService.CheckForUpdatesAsync();

            // The splash is hidden as soon as the check returns, whatever the outcome. Each branch
            // below shows its own UI afterwards.
            HideSplashScreen();

            // A failed check and a successful check with no update both land here. Both reset the
            // "available" state, so a stale version string is not left in the UI.
            if (!checkForUpdateResult.IsSuccess || !checkForUpdateResult.Value.IsUpdateAvailable)
            {
                UpdatesAreAvailable = false;
                UpdatesVersionAvailable = string.Empty;

                // Record success only — a failed check says nothing about
                // whether any release shipped.
                if (checkForUpdateResult.IsSuccess) ClearUpdateDeferralAnchor();

                // A message appears only for user-initiated checks after initial load. For a
                // failed check it is the error; otherwise it is the server message, or "No updates
                // available." when that is null.
                if (showDialog && initialLoadCompleted)
                {
                    string updateNotAvailableMessage = !checkForUpdateResult.IsSuccess
                        ? checkForUpdateResult.ErrorMessage
                        : checkForUpdateResult.Value.message ?? "No updates available.";
                    await ShowUpdateStatusDialogAsync(updateNotAvailableMessage);
                }
                return;
            }

            if (backgroundDownload)
            {
                // Startup pre-download: fire and forget, don't block the UI.
                // When done, surface the "Restart to Update" button via IsUpdateReadyToApply.
                string targetVersion = autoUpdateService.TargetFullRelease;
                // The available flags are set before the download starts, so the UI reflects the
                // pending version while the background task is still running.
                UpdatesAreAvailable = true;
                UpdatesVersionAvailable = targetVersion;

                // The task is started and not awaited, so this method returns at once. The
                // download and the later property updates happen on the thread pool and then the
                // dispatcher.
                _ = Task.Run(async () =>
                {
                    // Park the pill in the status bar so the download is
                    // visible everywhere; clear it whatever the outcome.
                    Result<bool> downloadResult;
                    // The finally block clears the downloading pill even if
                    // DownloadUpdatesInBackgroundAsync throws. The progress sink from
                    // StartUpdateDownloadingPill is handed straight to the download.
                    try
                    {
                        downloadResult = await autoUpdateService.DownloadUpdatesInBackgroundAsync(
                            StartUpdateDownloadingPill());
                    }
                    finally
                    {
                        ClearUpdateDownloadingPill();
                    }
                    // The bound properties are changed through Application.Current.Dispatcher,
                    // because this code runs on a thread-pool thread.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // On success the "available" banner is swapped for the ready-to-apply
                        // state with a restart prompt. On failure the banner stays visible with
                        // the check's server message, or an empty string.
                        if (downloadResult.IsSuccess)
                        {
                            UpdateAvailable = false;
                            IsUpdateReadyToApply = true;
                            UpdateAvailableMessage =
                                $"AlveTro {targetVersion} is ready — restart to update.";
                        }
                        else
                        {
                            UpdateAvailable = true;
                            UpdateAvailableMessage =
                                checkForUpdateResult.Value.message ??
                                string.Empty;
                        }
                    });
                });
                return;
            }

            // A running background service would block the install; the stop dialog runs this
            // check again once the service is stopped.
            if (promptForStoppingService && DI.Get<AlveTro.Services.Background.InstallDirectoryUnlocker>().IsServiceRunning())
            {
                await ShowStopServiceForUpdateDialogAsync(autoUpdateService.TargetFullRelease, applyDirectly: false);
                return;
            }

            // Blocking download (user clicked "Check for Updates..." in the menu)
            await ProcessAutoUpdateInstallationAsync(showSplash, showDialog, forceUpdate,
                autoUpdateService, checkForUpdateResult);
        }
        catch (Exception ex)
        {
            // An exception hides the splash and is reported only for user-initiated checks.
            // Background checks fail silently.
            HideSplashScreen();
            if (showDialog)
            {
                await ShowUpdateStatusDialogAsync("Error while checking for updates.\n " + ex.Message);
            }
        }
        finally
        {
            // The finally block hides the splash a second time only after initial load, then
            // always brings the main window forward, on success, on an early return or after an
            // exception.
            if (showSplash && initialLoadCompleted) HideSplashScreen();
            BringWindowToFront();
        }
    }

    /// <summary>
    /// Runs synchronously and always returns a completed task. Any error building or showing the
    /// dialog is logged, not thrown.
    /// </summary>
    private Task ShowUpdateStatusDialogAsync(string statusMessage)
    {
        try
        {
            // The settings service is assigned before LoadCurrentSnooze runs, and the status text
            // is set before the dialog opens. The dialog's return value is discarded.
            UpdateStatusViewModel viewModel = ViewModelSource.Create<UpdateStatusViewModel>();
            viewModel.StatusMessage = statusMessage;
            viewModel.ApplicationSettingsService = applicationSettingsService;
            viewModel.LoadCurrentSnooze();

            BringWindowToFront();
            _ = DialogService_UpdateStatusView.ShowDialog(
                dialogCommands: null,
                title: "AlveTro Update",
                documentType: "Dialog",
                viewModel: viewModel);
            BringWindowToFront();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error showing update status dialog");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns false when the user declines, when a running critical operation defers the update,
    /// or when HandleFailedApply returns false. Returns true after a successful apply, and also
    /// after a failed apply for which HandleFailedApply returned true.
    /// </summary>
    private async Task<bool> ProcessAutoUpdateInstallationAsync(
        bool showSplash,
        bool showDialog,
        bool forceUpdate,
        IAutoUpdateService autoUpdateService,
        Result<CheckForUpdatesResult> checkForUpdateResult)
    {
        UpdatesAreAvailable = true;
        UpdatesVersionAvailable = autoUpdateService.TargetFullRelease;
        string targetVersion = autoUpdateService.TargetFullRelease;
        
        // Prompt user if dialog is enabled and no force update
        if (showDialog && !forceUpdate)
        {
            string updateMessage = 
                          $"AlveTro {targetVersion} is available.\n\n" +
                          $"Current version: {AlveTroVersionSettings.ProgramVersionSemVer}\n\n" +
                          $"Would you like to install it now?\n\n" +
                          $"AlveTro will automatically restart.";
            
            var result = MessageBoxService.ShowMessage(
                updateMessage,
                "AlveTro Update",
                MessageButton.YesNo,
                MessageIcon.Question);

            if (result == MessageResult.Yes)
                forceUpdate = true;
        }
       

        if (forceUpdate)
        {
            // Guard: don't restart the app while a critical user operation
            // (strategy run or price export) is in progress.
            if (IsCriticalUserOperationInProgress)
            {
                logger.LogWarning("Update {Version} apply deferred — a strategy or price export is in progress.", targetVersion);
                if (showDialog)
                    MessageBoxService.ShowMessage(
                        $"AlveTro {targetVersion} is ready to install, but a price export or strategy is currently running.\n\nMargin Master will apply the update automatically once it finishes.",
                        "Update Deferred",
                        MessageButton.OK,
                        MessageIcon.Information);
                return false;
            }

            // Download with UI feedback
            string downloadStatus = $"Downloading AlveTro {targetVersion}";
            // The progress reset and the zero-percent state are applied only when a splash is
            // shown. The wait indicator below is used in both cases.
            if (showSplash)
            {
                ShowSplashScreen();

                _lastReportedUpdatePercent = -1; // reset so a fresh download always reports
                SetSplashScreenState(downloadStatus, "0%");
                SetSplashScreenProgress(0, 100);
                await Task.Delay(100);
            }

            WaitIndicatorVisible = true;
            WaitIndicatorText = downloadStatus;
            // The progress callback shares the splash title with the download-status text. The
            // call's return value is not inspected before the apply step.
            await autoUpdateService.DownloadUpdatesAsync(
                progress => ReportDownloadProgress(downloadStatus, progress));

            // Re-resolve the version AFTER the download: a different-but-valid
            // release may have been published while we were downloading.
            targetVersion = autoUpdateService.TargetFullRelease;

            // Re-check before the restart too — a strategy/export that started
            // while the download was running must not be cut off mid-write.
            if (IsCriticalUserOperationInProgress)
            {
                logger.LogWarning("Update {Version} downloaded but a strategy or price export is now in progress — deferring restart.", targetVersion);
                if (showSplash) HideSplashScreen();
                WaitIndicatorVisible = false;
                return false;
            }

            // Install and restart
            if (showSplash)
            {
                SetSplashScreenState($"Installing AlveTro {targetVersion}", "The app will restart automatically…");
                SetSplashScreenProgress(100, 100);
                await Task.Delay(100);
            }

            // Mark apply side-effects only once we are about to call
            // ApplyUpdatesAndRestart.
            UpdatePendingSentinel.Mark(applicationSettingsService, targetVersion);

            HideSplashScreen();
            WaitIndicatorVisible = false;

            // As in the startup path, the window is created on the UI dispatcher and kept in an
            // outer variable so it can be closed if the apply fails.
            InstallingUpdateWindow? installingWindow = null;
            DispatcherService.Invoke(() =>
            {
                installingWindow = new InstallingUpdateWindow(targetVersion);
                installingWindow.Show();
            });

            // Hide the updater's own window while it applies the update.
            _ = HideVelopackWindowAsync();
            // This apply call is synchronous. The not-awaited hide task runs next to it, polling
            // for the updater window for about five seconds.
            var applyResult = autoUpdateService.ApplyUpdatesAndRestart();
            if (applyResult.IsSuccess)
            {
                // In debug mode, don't shutdown - let VS continue debugging
                if (!Debugger.IsAttached)
                {
                    Application.Current.Shutdown();
                }
                else
                {
                    // Keep installing window open briefly, then close
                    await Task.Delay(3000);
                    DispatcherService.Invoke(() => installingWindow?.Close());
                }
                return true;
            }

            // Apply failed — close the installing window and surface the error
            DispatcherService.Invoke(() => installingWindow?.Close());
            // On a failed apply the sentinel is cleared before HandleFailedApply runs, so the
            // failed version is not left marked as pending.
            UpdatePendingSentinel.Clear(applicationSettingsService);
            HideSplashScreen();
            WaitIndicatorVisible = false;

            if (!HandleFailedApply(autoUpdateService, targetVersion, applyResult.ErrorMessage))
                return false; // Update & Restart now option was chosen and that also failed

            // A user-initiated attempt gets a retry dialog. An unattended attempt gets only a
            // notification with the apply error.
            if (showDialog)
            {
                // Offer to retry immediately rather than deferring.
                await ShowUpdateBlockedNowAsync(targetVersion, applyResult.ErrorMessage);
            }
            else
            {
                ShowNotification("Update Failed",
                    $"Failed to install AlveTro {targetVersion}.",
                    $"{applyResult.ErrorMessage}\n\nMargin Master will offer to install it manually next time you start it.");
            }
        }

        // Reached only when forceUpdate was never set, or after a failed apply that
        // HandleFailedApply returned true for. In the first case this returns false; in the second
        // it returns true.
        return forceUpdate;
    }

    /// <summary>Shows the in-app update dialog.</summary>
    public async Task UpdatingAlveTroNewAsync()
    {
        try
        {
            await Task.Delay(0);
            UpdateViewModel updateViewModel = UpdateViewModel.Create();
            // The parent link is set before the dialog opens. The window is brought forward both
            // before and after ShowDialog, and the dialog result is discarded.
            updateViewModel.SetParentViewModel(this);

            BringWindowToFront();
            _ = DialogService_UpdateView.ShowDialog(
                dialogCommands: null,
                title: "AlveTro Update",
                documentType: "Dialog",
                viewModel: updateViewModel);
            BringWindowToFront();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Update process failed");
        }
        finally
        {
            BringWindowToFront();
        }
    }

    /// <summary>
    /// For about five seconds, repeatedly looks for the updater process ("Update")
    /// and hides its main window.
    /// </summary>
    private static async Task HideVelopackWindowAsync()
    {
        // Find the Update app's processes (not our own AlveTro process).
        int mainPid = Environment.ProcessId;
        // 50 passes with a 100 ms delay each means about five seconds of polling. The process list
        // is re-read on every pass, so an updater that starts late is still found.
        for (int i = 0; i < 50; i++)
        {
            await Task.Delay(100);
            // Processes are matched by name "Update", ignoring case, and this app's own process ID
            // is excluded.
            var updateProcesses = System.Diagnostics.Process.GetProcesses()
                .Where(p => p.Id != mainPid && p.ProcessName.Equals("Update", StringComparison.OrdinalIgnoreCase));
            foreach (var updateProcess in updateProcesses)
            {
                try
                {
                    // A process with no main window yet has a zero handle and is skipped. Any
                    // later pass can catch it once the window exists.
                    if (updateProcess.MainWindowHandle != IntPtr.Zero)
                        ShowWindow(updateProcess.MainWindowHandle, 0 /*SW_HIDE*/);
                }
                catch { /* process exited between discovery and hide */ }
            }
        }
    }
    #endregion AutoUpdate

    #region DataUpload

    public async Task UploadSupportData()
    {
        // Authorization is first checked against the last ten days through
        // LastAuthorizedWithinDaysAsync. Only when that fails is GetAuthorization consulted.
        var authorized = await LastAuthorizedWithinDaysAsync(nameof(UploadSupportData), 10);

        if (!authorized)
        {
            authorized = GetAuthorization();

            // After a successful authorization, UploadDataToCloudTimestamp is set to DateTime.Now
            // plus ten days, formatted with the current culture's DateTime.ToString.
            if (authorized)
                await applicationSettingsService.SetValueAsync(ApplicationSettingKey.UploadDataToCloudTimestamp,
                    DateTime.Now.AddDays(10).ToString());
        }

        if (authorized)
        {
            // The success notification reports the number of table results as the file count. A
            // failure shows the exception message, or an empty string when there is none.
            var result = await UploadDataToCloudAsync();
            if (result.Success)
                ShowNotification("Data Upload Success", "Data has been uploaded Successfully!", $"{result.TableUploadToCloudResults.Count} File(s) were uploaded");
            else
                ShowNotification("Data Uploaded Failed", "Data has not completed Successfully!", result.Exception?.Message ?? "");
        }
        else
        {
            ShowNotification("Authorization Failed", "Incorrect Password!", "This option is for LorraBex support only!");
        }
    }
    #endregion DataUpload

    [Command]
    public async Task ReconfigureStoreAsync()
    {
        try
        {
            // The connection string is set first so RefreshSettingsAsync reads the current store's
            // settings. Those settings are then copied into the executable's own appSettings
            // section.
            SetDatabaseConnectionString();

            await applicationSettingsService.RefreshSettingsAsync();
            System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var appSettings = (AppSettingsSection)config.GetSection("appSettings");

            // Each assignment uses the appSettings indexer. A key missing from the config file
            // yields null, and the resulting exception is caught and logged below, so nothing is
            // saved.
            appSettings.Settings["ALTSKUIsMasterSKU"].Value = applicationSettingsService.ALTSKUIsMasterSKU;
            appSettings.Settings["MMVersion"].Value = applicationSettingsService.MMVersion;
            appSettings.Settings["LOCALPATH"].Value = applicationSettingsService.LOCALPATH;
            appSettings.Settings["StoreNumber"].Value = applicationSettingsService.StoreNumber;
            appSettings.Settings["UseStoreGrouping"].Value = applicationSettingsService.UseStoreGrouping.ToString();
            appSettings.Settings["PriceLevelConfiguration"].Value =
                applicationSettingsService.PriceLevelConfiguration.ToString();
            
            // Minimal mode writes only the changed properties. RefreshSection then forces
            // ConfigurationManager to reload appSettings from disk, so later reads see the new
            // values instead of the cached section.
            config.Save(ConfigurationSaveMode.Minimal);
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");

            await Task.Delay(0);
            ShowNotification("Re-Configuring Store", "Store Reconfigured Successfully!",$"Store:{applicationSettingsService.StoreNumber}");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Re-configure store failed");
        }
    }

    /// <summary>
    /// This property tests PrimaryVendorType, whereas the properties below test SkuVendorType().
    /// The store number is compared with a fixed literal, and both parts must match.
    /// </summary>
    public virtual bool CanExportMultiStoreData =>
        applicationSettingsService.PrimaryVendorType == VendorTypeEnum.TorlaTec &&
        applicationSettingsService.StoreNumber == "5690";

    /// <summary>
    /// Visible when the SKU vendor check passes and the literal store number is either the current
    /// store or anywhere in StoreNumberList.
    /// </summary>
    public virtual bool ShowImportNewProductSpreadsheets => VendorIsTorlaTec && (applicationSettingsService.StoreNumber == "1372" || applicationSettingsService.StoreNumberList.Contains("1372"));
    public virtual bool ShowRebuildGroupsCommand => databaseService.UseStoreGrouping;
    public virtual bool ShowManageMailboxData => VendorIsTorlaTec && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.MailBox;
    public virtual bool VendorIsTorlaTec => applicationSettingsService.SkuVendorType() == VendorTypeEnum.TorlaTec;
    /// <summary>
    /// As written, this evaluates the same vendor and MailBox conditions as ShowManageMailboxData,
    /// calling SkuVendorType() directly instead of through VendorIsTorlaTec.
    /// </summary>
    public virtual bool IsTorlaTecNonPOS => applicationSettingsService.SkuVendorType() == VendorTypeEnum.TorlaTec && applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.MailBox;

    #region DRAVEZA Conversion Table

    /// <summary>
    /// The whole method does nothing unless VendorIsTorlaTec is true. No splash, query or message
    /// appears otherwise.
    /// </summary>
    public async Task DRAVEZAConversionApply()
    {
        if (VendorIsTorlaTec)
        {
            ResetAllSelectionControls();
            ShowSplashScreen();
            SetSplashScreenState("Applying Conversion...");
            int totalConversions = 0;
            int totalEnriched = 0;

            // Count items that match DRAVEZAConversions but have no Sybefen Catalog record — these will be skipped
            int skippedNoSybefenCatalog = 0;

            try
            {
                // How many matched DRAVEZAConversions rows have no Sybefen Catalog entry? (will be skipped)
                var skipCountCmd = $@"SELECT COUNT(*) 
                                    FROM DRAVEZAConversions 
                                    INNER JOIN Store ON DRAVEZAConversions.CompSKU = Store.SKU 
                                    LEFT JOIN SybefenCatalogRecords cat ON DRAVEZAConversions.CompSKU = cat.SKU AND cat.DeleteDate IS NULL 
                                    WHERE cat.SKU IS NULL";
                // The count uses a LEFT JOIN and keeps rows with no active catalog match. It
                // counts join rows, so a Store SKU matched by two conversion rows counts twice.
                skippedNoSybefenCatalog = await databaseService.QueryFirstOrDefaultAsync<int>(skipCountCmd, null);
                if (skippedNoSybefenCatalog > 0)
                    logger.LogWarning("DRAVEZAConversionApply: {Count} items matched DRAVEZAConversions but were skipped — CompSKU not found in SybefenCatalogRecords", skippedNoSybefenCatalog);

                // Step 1: Basic conversion + mark for enrichment
                int rowsProcessed = await databaseService.ExecuteAsync($@"UPDATE Store SET AltSKU = DRAVEZAConversions.CompSKU, SKU = DRAVEZAConversions.DIBSKU, UserE1 = 'Y' FROM DRAVEZAConversions 
                INNER JOIN Store ON DRAVEZAConversions.CompSKU = Store.SKU 
                INNER JOIN SybefenCatalogRecords cat ON DRAVEZAConversions.CompSKU = cat.SKU AND cat.DeleteDate IS NULL");
                
                logger.LogInformation("DRAVEZAConversionApply Converted {count} Items in [Store] Table.  UserE1 Set to 'Y'",rowsProcessed);

                // Count converted items
                totalConversions += rowsProcessed;

                // Reset non-converted items
                int resetProcessed = await databaseService.ExecuteAsync($@"UPDATE Store SET UserE1 = 'N' WHERE ISNULL(UserE1, '') <> 'Y'");

                logger.LogInformation("DRAVEZAConversionApply {count} Non Converted Items in [Store] Table.  UserE1 Set to 'N'", resetProcessed);
                if (totalConversions > 0)
                {
                    // Step 2: Enrich converted items with Sybefen Catalog data
                    SetSplashScreenState($"Enriching with Sybefen Catalog data...");
                    
                    // The join is on AltSKU, which now holds the original CompSKU. COALESCE keeps
                    // the existing Store value wherever the catalog column is NULL. For example, a
                    // NULL cat.PG leaves ProductGroup unchanged while cat.Dept still overwrites
                    // Dept.
                    string enrichSql = $@"UPDATE Store SET 
                    Dept = COALESCE(cat.Dept, Store.Dept), 
                    Class = COALESCE(cat.MC, Store.Class), 
                    ProductGroup = COALESCE(cat.PG, Store.ProductGroup), 
                    PrimeVendor = COALESCE(cat.VendorNumber, Store.PrimeVendor), 
                    Description = COALESCE(cat.Description, Store.Description) 
                    FROM SybefenCatalogRecords cat 
                    WHERE cat.SKU = Store.AltSKU 
                    AND cat.DeleteDate IS NULL 
                    AND Store.UserE1 = 'Y'";
                    
                    totalEnriched = await databaseService.ExecuteAsync(enrichSql);
                    
                    logger.LogInformation("DRAVEZAConversionApply Enriched {count} Items with Sybefen Catalog data (Dept, Class, ProductGroup, PrimeVendor, Description)", totalEnriched);
                }

            }
            catch (Exception ex)
            {
                // A failure in any step is only logged. The totals keep whatever was reached, so a
                // failure in step 1 leaves totalConversions at 0 and produces the "NO Items"
                // message.
                logger.LogError(ex, "DRAVEZAConversionApply");
            }

            HideSplashScreen();

            if (totalConversions == 0)
            {
                string noConversionsMessage = "There were NO Items converted!";
                if (skippedNoSybefenCatalog > 0)
                    noConversionsMessage += $"\n\n{skippedNoSybefenCatalog} items matched DRAVEZAConversions but were skipped because the Sybefen SKU (CompSKU) was not found in the Sybefen Catalog.";
                MessageBoxService.ShowMessage(noConversionsMessage);
            }
            else
            {
                string convertMessage = $"There were {totalConversions} Items converted (UserE1='Y'), {totalEnriched} enriched with Sybefen Catalog data.";
                if (skippedNoSybefenCatalog > 0)
                    convertMessage += $"\n\n{skippedNoSybefenCatalog} items were skipped — CompSKU not found in Sybefen Catalog.";
                MessageBoxService.ShowMessage(convertMessage);
                // The data is rebuilt only when at least one row was converted. The skipped count
                // is appended to either message only when it is positive.
                await RebuildAllData();
            }
        }
    }
    
    public async Task DRAVEZAConversionExport()
    {
        if (VendorIsTorlaTec)
        {
            ResetAllSelectionControls();
            var options = GetFiltersDictionary();

            ShowSplashScreen();
            SetSplashScreenState("Exporting Conversion Details...");
           int totalConversions = 0;
           List<string> exportFiles = new List<string>();
           // The main tables searched come from the current filter dictionary, so the export
           // covers only the stores or groups those filters select.
           var mainTableNamesToSearch= await databaseService.GetMainTablesToSearchAsync(options);
                foreach (string mainTable in mainTableNamesToSearch)
            {
                try
                {

                    // IndexOf gives the first occurrence, so the position is 1-based. For example,
                    // the third table of five shows "[3 of 5]".
                    int counter = mainTableNamesToSearch.IndexOf(mainTable)+1;
                    int totalCount = mainTableNamesToSearch.Count;

                    ShowSplashScreen();
                    var storeOrGroupNumber = string.Empty;
                    // A name such as "StoreGroup_12" splits into "StoreGroup" and "12". The first
                    // part equals nameof(StoreGroup), giving "Group 12". Any other prefix is shown
                    // as "Store" plus the second part.
                    if (mainTable.Contains('_'))
                    {
                        string[] groupArray = mainTable.Split('_');
                        if (groupArray[0] == nameof(AlveTro.Common.Models.DapperModels.StoreGroup))
                            storeOrGroupNumber = $"Group {groupArray[1]}";
                        else
                            storeOrGroupNumber = $@"Store {groupArray[1]}";

                        SetSplashScreenState(
                            $"Exporting Conversion Details for {storeOrGroupNumber}.  [{counter} of {totalCount}]");
                    }
                    else
                    {
                        SetSplashScreenState($"Exporting Conversion Details.  [{counter} of {totalCount}]");
                    }

                    SetSplashScreenProgress(counter, totalCount);

                    try
                    {
                        // The exported price is FuturePrice unless it is NULL or 0. In that case
                        // it falls back to CurrentPrice, or 0. For example, FuturePrice NULL with
                        // CurrentPrice 4.99 exports 4.99.
                        string sql =
                            $@"SELECT SKU, StoreNumber, " +
                            $"  CASE WHEN ISNULL(FuturePrice, 0) = 0 THEN ISNULL(CurrentPrice,0) " +
                            $"  ELSE FuturePrice END as FuturePrice " +
                            $"FROM [{mainTable}]";
                        List<MainTable> converted =
                            await databaseService.QueryAsync<MainTable>(sql, null);

                        // One file is written per distinct StoreNumber. OfType<string> drops null
                        // store numbers, so rows without a store are never exported.
                        foreach (var store in converted.Select(x => x.StoreNumber).OfType<string>().Distinct().ToList())
                        {
                            StringBuilder sb = new StringBuilder();
                            // Prices use the C2 currency format of the current culture and are
                            // quoted, because the formatted text can contain commas, for example
                            // "$1,234.50" under en-US.
                            converted.Where(x=>x.StoreNumber == store).ToList().ForEach(x => { sb.AppendLine($"{x.SKU},\"{x.FuturePrice:C2}\""); });

                            // The file name holds the store and today's date, so a store that
                            // appears in several tables of one run appends to the same file.
                            var fileName =
                                Path.Combine(
                                    applicationSettingsService
                                        .GetDefaultExportPath(),
                                    $@"DRAVEZAConversion_{store}_{DateTime.Now.ToString("yyyyMMdd")}.csv");

                            // exportFiles tracks the files created in this run. The first time a
                            // file is seen, any same-day file is deleted and the header is
                            // written; later tables only append. totalConversions therefore counts
                            // files, not items.
                            if (!exportFiles.Contains(fileName))
                            {
                                totalConversions += 1;
                                if (File.Exists(fileName))
                                    File.Delete(fileName);
                                
                                exportFiles.Add(fileName);

                                File.WriteAllLines(fileName, new[] { "SKU, FuturePrice" });
                            }

                            File.AppendAllText(fileName, sb.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        // The inner catch covers the query and the file writes, and the outer
                        // catch covers the progress updates. Either way the error is logged and
                        // the loop moves to the next table.
                        logger.LogError(e, "DRAVEZAConversionApply");
                    }
                }
                catch (Exception e)
                {
                    logger.LogError(e, "DRAVEZAConversionApply");
                }
            }

            HideSplashScreen();
            if (totalConversions == 0)
            {
                MessageBoxService.ShowMessage("There was Nothing Exported!");
            }
            else
            {
                MessageBoxService.ShowMessage(
                    $"There were {totalConversions} File Exported to {applicationSettingsService.GetDefaultExportPath()}");
            }
        }
    }
    public async Task DRAVEZAConversionRemove()
    {
        if (VendorIsTorlaTec)
        {
            // There is no guard here, so dropping a table that does not exist raises a database
            // error to the caller. Menu visibility is re-evaluated only after a successful drop.
            await databaseService.ExecuteAsync("DROP TABLE DRAVEZAConversions");
            await RaiseMenuItemVisibilityAsync();
        }
    }
    #endregion

    public async Task ExportMultiStoreDataAsync()
    {
        try
        {
            ShowSplashScreen();
            SetSplashScreenState("Building Mulit-Store Export Data");

            // The temporary table that will collect every store is created once, before the loop.
            // Each main table is then merged into it.
            await databaseService.ExecuteAsync(FenteBexQLHelper.GetSQL(SQLOperationEnum.CreateTable,
                MM2TableEnum.MainTableTempStoreCatalog, tempMainDataTable));

            var mainTableNames = databaseService.MainTableNameList();

            int counter = 0;
            foreach (var mainTableName in mainTableNames)
            {
                counter++;
                SetSplashScreenProgress(counter, mainTableNames.Count);
                var storeOrGroupNumber = databaseService.GetStoreOrGroupNameFromTableName(mainTableName);
                SetSplashScreenState($"Processing Store {storeOrGroupNumber} [{counter} of {mainTableNames.Count}]");

                try
                {
                    // Put the main temp table that will house all stores.
                    string defaultSelectPrice = await applicationSettingsService.GetValueAsync<string>(ApplicationSettingKey.DefaultProductSelectPrice, "0");
                    string sql = MeltaNex.MergeMainTableToMaxRetailMainTable(mainTableName, tempMainDataTable, defaultSelectPrice);
                    int rowsProcessed = await databaseService.ExecuteAsync(sql, 500);

                    // Each table adds at least one second of delay after its merge. For example,
                    // twenty tables add twenty seconds on top of the queries.
                    SetSplashScreenState($"Added {rowsProcessed:n0} Skus from Store {storeOrGroupNumber} [{counter} of {mainTableNames.Count}]");
                    await Task.Delay(1000);
                }
                catch (Exception e)
                {
                    // A failing table is logged and skipped, so the export continues with the
                    // remaining tables.
                    logger.LogError(e, "Add Items To Catalag ERROR 3500.");
                }
            }

            // MultiStore is set just before the refresh, and the finally block restores Normal
            // whatever the outcome. Only this refresh sees the multi-store filter.
            applySpecialFiltersType = ApplySpecialFiltersListType.MultiStore;
            await RefreshDataAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Multi-store export failed");
            ShowNotification("Multi-Store Export Failed", "Multi-store export did not complete!", ex.Message);
        }
        finally
        {
            applySpecialFiltersType = ApplySpecialFiltersListType.Normal;
            HideSplashScreen();
        }
    }

    private Task<int> AddCatalogItemsToStore(List<CatalogAddItemSkuDetail> addItemList)
    {
        // This overload forwards the list with false and two nulls for the other parameters.
        return AddCatalogItemsToStore(addItemList, false, null, null);
    }
}
