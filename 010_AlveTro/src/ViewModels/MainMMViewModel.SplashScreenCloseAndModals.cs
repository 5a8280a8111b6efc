/*
 * Closes the startup splash before any modal dialog opens, and also covers the license check, the
 * offline-license and POS-freshness banners, batch SKU loading, and a few grid and database
 * helpers for the main view model. EnsureSplashClosedAsync records a close request in
 * _splashArming, closes the splash on the UI thread, then polls WaitForSplashClosedAsync for up to
 * 2 s. It feeds the result back into _splashArming, and ApplySplashArming turns that into a
 * running or stopped heartbeat; repeated failures lead to ReleaseSplashInputBlock. ShowModalAsync,
 * and ShowMessageAsync through it, run that close and then EnsureOwnerNotTopmostAsync before the
 * dialog is shown. EnableSplashScreenCancel and EscalateStalledSplashToCancelable both attach a
 * CancelAction to the extended splash view model, guarded by its CancelPending flag.
 */
using DevExpress.Mvvm;
using DevExpress.Utils;
using DevExpress.Xpf.Grid;
using DevExpress.XtraGrid;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DXSplashScreen;
using AlveTro.Helper;
using AlveTro.Helper.Views;
using AlveTro.Services;
using AlveTro.Startup.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {
        // Closes the splash screen, verifies the close and escalates if it stays on screen.
        private async Task EnsureSplashClosedAsync([System.Runtime.CompilerServices.CallerMemberName] string caller = "")
        {
            // In headless mode there is no splash to close, so only the busy flag is reset;
            // _splashArming is not told about a close request and nothing is verified.
            if (IsHeadless)
            {
                IsBusy = false;
                return;
            }

            // The busy bookkeeping is cleared and _splashArming records the close request before
            // the close is queued. The verification further down reports back into that same
            // request.
            _pendingBusy = false;
            busyDebouncer.Cancel();
            _splashArming.OnCloseRequested();
            // Send priority puts the close ahead of normally queued dispatcher work. Awaiting it
            // means the wait and verification below start only after these close calls have run.
            await BeginInvokeOnUiAsync(() =>
            {
                try
                {
                    var svc = SplashScreenService;
                    // With no splash service nothing is closed and IsBusy stays as it was. The
                    // verification below still runs.
                    if (svc == null) return;

                    // Close is called only while the splash is on screen, but CloseAll(force) runs
                    // either way.
                    if (IsSplashOnScreen()) svc.Close();
                    try
                    {
                        DevExpress.Xpf.Core.SplashScreenManager.CloseAll(force: true);
                    }
                    catch (Exception cex)
                    {
                        // If CloseAll throws, the view model and busy state are still reset below.
                        logger?.LogWarning(cex, "SplashScreenManager.CloseAll(force) failed during teardown (caller={Caller}).", caller);
                    }

                    // If Close or Reset throws, control jumps to the outer catch and IsBusy is not
                    // cleared. Only a failing CloseAll is tolerated inline.
                    if (svc.ViewModel is DXSplashScreenViewModelEx vm) vm.Reset();
                    IsBusy = false;
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "EnsureSplashClosedAsync: Close() threw (caller={Caller}).", caller);
                }
            }, DispatcherPriority.Send).ConfigureAwait(true);

            // Verify the close within 2s.
            var closed = await WaitForSplashClosedAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(true);
            // The close counts as verified when the state reached Closed in time or the splash is
            // no longer on screen, and in both cases no live DX splash remains. For example, a
            // timed-out wait with IsSplashOnScreen false and HasLiveDxSplash false still verifies,
            // while a Closed state with a live DX splash does not.
            _splashArming.OnCloseVerified((closed || !IsSplashOnScreen()) && !HasLiveDxSplash());
            ApplySplashArming();

            // After a failed verification the heartbeat stays started through ApplySplashArming,
            // and _splashArming.CloseAttempts keeps counting across calls.
            if (_splashArming.IsSplashOnScreen)
            {
                logger.LogWarning(
                    "SPLASH DID NOT CLOSE within 2s — state={State}, caller={Caller}, attempt={Attempt}. Reaper left armed to retry. A modal opened now would be unreachable.",
                    SafeSplashState(), caller, _splashArming.CloseAttempts);

                // After three failed attempts, release the input block so the app stays usable.
                if (_splashArming.ShouldEscalate(3))
                    ReleaseSplashInputBlock();
            }
        }

        // Arms or disarms the reaper from the verified close result.
        private void ApplySplashArming()
        {
            // _splashVisible mirrors the arming state. The heartbeat runs only while the watchdog
            // is armed, so a verified close stops it.
            _splashVisible = _splashArming.IsSplashOnScreen;
            if (_splashArming.IsWatchdogArmed) StartSplashHeartbeat();
            else StopSplashHeartbeat();
        }

        // Failsafe: re-enables the owner window and clears Topmost if EnsureSplashClosedAsync cannot
        // verify the close, so a modal can still be opened and used.
        private void ReleaseSplashInputBlock()
        {
            try
            {
                // There are two catch levels: the inner one covers failures while touching the
                // window on the dispatcher, and the outer one covers a failure of
                // ExecuteOnDispatcher itself.
                ExecuteOnDispatcher(() =>
                {
                    try
                    {
                        var window = System.Windows.Application.Current?.MainWindow;
                        // Without a main window there is nothing to unblock, and no warning is
                        // logged.
                        if (window == null) return;
                        if (!window.IsEnabled) window.IsEnabled = true;
                        if (window.Topmost) window.Topmost = false;
                        // Activate runs after Enabled and Topmost are corrected, so the owner
                        // comes forward in a state the user can interact with.
                        window.Activate();
                        logger.LogWarning(
                            "SPLASH INPUT BLOCK RELEASED after {Attempts} failed closes — the splash may remain on screen, but the app is usable. Phase: '{Phase}'.",
                            _splashArming.CloseAttempts, _lastLoggedSplashStatus);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogError(ex, "ReleaseSplashInputBlock: could not re-enable the owner window.");
                    }
                }, DispatcherPriority.Normal);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "ReleaseSplashInputBlock failed.");
            }
        }

        // Adds a Cancel action to a still-visible splash that lets the user return to the application.
        private void EscalateStalledSplashToCancelable()
        {
            if (IsHeadless) return;

            ExecuteOnDispatcher(() =>
            {
                DXSplashScreenViewModel viewModel = SplashScreenService?.ViewModel;
                var vm = viewModel as DXSplashScreenViewModelEx;
                if (vm == null) return;

                // AllowCancel is always turned on, but an existing CancelAction, such as one set
                // by EnableSplashScreenCancel, is kept. An operation's own cancel behaviour is
                // therefore not replaced by this dismissal prompt.
                vm.AllowCancel = true;
                if (vm.CancelAction != null) return;
                vm.CancelAction = () =>
                {
                    // CancelPending blocks a second prompt once the user has agreed. Answering No
                    // leaves it false, so the prompt can be shown again on the next click.
                    if (vm.CancelPending) return;
                    var result = System.Windows.MessageBox.Show(
                        "This is taking longer than usual. Return to the application?\n\n"
                        + "Any work already in progress will continue in the background.",
                        "Still Working",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes)
                    {
                        return;
                    }
                    vm.CancelPending = true;
                    vm.Status = "Returning to AlveTro...";
                    // This path only closes the splash. It never cancels CancellationTokenSource,
                    // so the running work continues, as the prompt text says. The returned task is
                    // discarded.
                    _ = EnsureSplashClosedAsync("UserDismissedLongRunningSplash");
                };
            }, DispatcherPriority.Normal);
        }

        /// <summary>
        /// Re-reads the splash state on the UI thread every 25 ms until it reads Closed or the
        /// timeout passes. With the 2 s timeout used above, that is at most about 80 polls, and
        /// fewer in practice because each poll also waits for the dispatcher. Returns false on
        /// timeout, and true at once in headless mode.
        /// </summary>
        private async Task<bool> WaitForSplashClosedAsync(TimeSpan timeout)
        {
            if (IsHeadless)
            {
                return true;
            }

            var sw = Stopwatch.StartNew();
            while (sw.Elapsed < timeout)
            {
                var isClosed = false;
                await BeginInvokeOnUiAsync(() =>
                {
                    // The state is read inside the dispatcher callback and passed out through the
                    // captured isClosed variable. The await finishes before the variable is
                    // checked.
                    isClosed = SafeSplashState() == DevExpress.Mvvm.SplashScreenState.Closed;
                }, DispatcherPriority.Send).ConfigureAwait(true);

                if (isClosed)
                {
                    return true;
                }

                await Task.Delay(25).ConfigureAwait(true);
            }

            return false;
        }

        /// <summary>
        /// The order is to close the splash, clear Topmost on the owner, and then open the dialog
        /// on the UI thread. The dialog is opened even when EnsureSplashClosedAsync could not
        /// verify the close; in that case only its warning and escalation have happened.
        /// </summary>
        private async Task ShowModalAsync(string title, Action showDialog)
        {
            await EnsureSplashClosedAsync("modal:" + title).ConfigureAwait(true);
            await EnsureOwnerNotTopmostAsync(title).ConfigureAwait(true);
            logger.LogInformation("Splash closed (verified: {State}) — opening modal '{Title}'", SafeSplashState(), title);
            try
            {
                await BeginInvokeOnUiAsync(showDialog, DispatcherPriority.Send).ConfigureAwait(true);
            }
            finally
            {
                // Because this is a finally block, the owner window is brought to front even when
                // showDialog throws. The exception still propagates to the caller.
                logger.LogInformation("Modal '{Title}' closed", title);
                BringWindowToFront();
            }
        }

        // Clears Topmost on the owner window so a modal cannot open behind it.
        private Task EnsureOwnerNotTopmostAsync(string title) => BeginInvokeOnUiAsync(() =>
        {
            try
            {
                var window = System.Windows.Application.Current?.MainWindow;
                // The property pattern matches only a non-null window whose Topmost is true. A
                // missing or non-topmost window returns without logging.
                if (window is not { Topmost: true }) return;
                window.Topmost = false;
                logger.LogWarning("Owner window was still Topmost when opening modal '{Title}' — cleared it so the dialog cannot open behind it.", title);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "EnsureOwnerNotTopmost failed for modal '{Title}'.", title);
            }
        }, DispatcherPriority.Send);

        private async Task<MessageResult> ShowMessageAsync(string text, string caption, MessageButton button = MessageButton.OK, MessageIcon icon = MessageIcon.None, MessageResult defaultResult = MessageResult.None)
        {
            // The closure writes result on the UI thread, and it is read only after ShowModalAsync
            // completes. If ShowMessage throws, the exception propagates and result is never
            // returned.
            MessageResult result = MessageResult.None;
            await ShowModalAsync(caption, () =>
            {
                result = MessageBoxService.ShowMessage(text, caption, button, icon, defaultResult);
            }).ConfigureAwait(true);
            return result;
        }

        /// <summary>
        /// Makes the current splash cancellable. Clicking Cancel optionally asks for confirmation,
        /// then cancels CancellationTokenSource once.
        /// </summary>
        private void EnableSplashScreenCancel(string operationName = "this operation", bool promptToConfirm = true, string confirmationText = null)
        {
            // Cancel is enabled after splash is up, so CancellationTokenSource is likely non-null -- make sure it is
            RenewCancellationTokenSource();
            // The token source is renewed before the service check, so it is renewed even when
            // there is no splash to attach a cancel button to.
            if (SplashScreenService == null) return;

            DXSplashScreenViewModel viewModel = SplashScreenService.ViewModel;

            // A view model of the base type is replaced by a new extended instance so that
            // AllowCancel and CancelAction exist. Nothing from the old instance is copied across.
            if (viewModel is not DXSplashScreenViewModelEx viewModel_EX)
            {
                viewModel_EX = new DXSplashScreenViewModelEx();
                SplashScreenService.ViewModel = viewModel_EX;
            }

            viewModel_EX.AllowCancel = true;
            // Unlike EscalateStalledSplashToCancelable, this always overwrites any existing
            // CancelAction. operationName, promptToConfirm and confirmationText are captured as
            // given at this call.
            viewModel_EX.CancelAction = () =>
            {
                // Idempotent against double-click before the splash actually closes.
                if (viewModel_EX.CancelPending) return;

                // The default prompt is built from operationName; for example, "the import" gives
                // "Are you sure you want to cancel the import?". confirmationText replaces that
                // whole sentence, and with promptToConfirm false the first click cancels straight
                // away.
                if (promptToConfirm)
                {
                    var result = System.Windows.MessageBox.Show(
                        confirmationText ?? $"Are you sure you want to cancel {operationName}?",
                        "Cancel", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes) return;
                }

                // CancelPending and the status are set before Cancel runs, so a second click
                // during cancellation returns early. Both stay set even when Cancel throws.
                viewModel_EX.CancelPending = true;
                viewModel_EX.Status = "Cancelling...";
                try
                {
                    // The property is read at click time, so this cancels whichever token source
                    // is current then.
                    CancellationTokenSource?.Cancel();
                }
                catch (ObjectDisposedException)
                {
                    // CTS already disposed by an in-flight cancellation path.
                }
            };
        }

        /// <summary>
        /// Returns the abbreviated month name, in the current culture, for the month that lies the
        /// given number of months before now. For example, 2 while in January gives the name of
        /// November of the previous year, and 0 gives the current month. Negative values move
        /// forward.
        /// </summary>
        private string HistoryMonth(int month)
        {
            DateTime dtHistoryPriceDate = DateTime.Now;
            dtHistoryPriceDate = dtHistoryPriceDate.AddMonths(month*-1);
            return dtHistoryPriceDate.ToString("MMM");
        }

        /// <summary>
        /// Scans the OLE DB providers reported on this machine for one whose SOURCES_NAME contains
        /// the ACE provider name. Any exception from the enumeration is swallowed and reported as
        /// not installed.
        /// </summary>
        private bool IsOLEDBInstalled()
        {
            try
            {
                OleDbEnumerator RT_OleDbEnum = new OleDbEnumerator();
                foreach (DataRow dr_T_OLERow in RT_OleDbEnum.GetElements().Rows)
                {
                    // The ?? false turns a null name into no match instead of a null result.
                    if (dr_T_OLERow["SOURCES_NAME"].ToString()?.Contains("Microsoft.ACE.OLEDB") ?? false)
                    {
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Sets LicenseExpired and DoButtonsWork and returns true only in demo mode, or for a valid
        /// license that was encrypted and stored. Every other path ends at return false.
        /// </summary>
        private async Task<bool> LicenseApprovedAsync(AlveTro.Common.Models.ApplicationLicenseSettings license)
        {
            // Demo mode skips validation and storage entirely and enables the buttons.
            if (AlveTro.Extensions.DI.Get<IDemoModeService>().IsInDemoMode)
            {
                LicenseExpired = false;
                DoButtonsWork = true;
                return true;
            }

            if (license == null)
            {
                // Validation may still be in flight; re-validate once before declaring no license.
                AlveTro.Common.Models.ApplicationLicenseSettings revalidated = null;
                try
                {
                    var revalidation = await AlveTro.Extensions.DI.Get<ILicenseValidationService>().ValidateLicenseAsync();
                    // On a valid result the license is taken from
                    // applicationSettingsService.ApplicationLicense, not from the result object.
                    // If that is still null, the flow continues as if no license was found.
                    revalidated = revalidation.IsValid ? applicationSettingsService.ApplicationLicense : null;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Re-validating a missing license failed");
                }

                if (revalidated != null)
                {
                    logger.LogInformation("License was not loaded yet; re-validation found a license for store {StoreNumber}",
                        revalidated.StoreNumber);
                    // revalidated is non-null here, so the nested call goes to the else branch and
                    // cannot recurse again.
                    return await LicenseApprovedAsync(revalidated);
                }

                LicenseExpired = true;
                DoButtonsWork = false;

                // The error is shown on the UI dispatcher and awaited before return false. The
                // buttons are already disabled at this point.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    return MessageBoxService.Show("ERROR: No Valid License Found!  Please contact LorraBex customer support.");
                });
            }
            else
            {
                // Do a license check
                if (license.IsValid && license.LicenseStatusType == AlveTro.Common.Models.LicenseStatusType.Valid)
                {
                    // The license is serialized to JSON and encrypted before it is stored under
                    // the License key. The old display options are deleted only after that store
                    // completes.
                    var encryptResult = EncryptionHelper.Encrypt(JsonConvert.SerializeObject(license));
                    // If encryption does not succeed, nothing is stored, both flags are left as
                    // they were, and the method reaches return false.
                    if (encryptResult.IsSuccess)
                    {
                        string updatedLicense = encryptResult.Value;
                        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.License, updatedLicense);

                        // Remove the old display values
                        await this.globalFileConfigService.DeleteOptionsAsync(new[] { "MMEXPRDATE", "MMCALLDATE", "MMLASTDATE", "MMSTORECOUNT" });

                        LicenseExpired = false;
                        DoButtonsWork = true;

                        // Refresh offline license status display after license validation
                        UpdateOfflineLicenseModeDisplay();
                        RaisePropertiesChanged(nameof(IsDemoLicense));
                        return true;
                    }
                }
                else
                {
                    // An invalid license, or one whose status is not Valid, disables the buttons.
                    // The splash is then hidden before ProcessApplicationLicenseError runs on the
                    // UI thread.
                    DoButtonsWork = false;
                    LicenseExpired = true;

                    await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        HideSplashScreen();
                        ProcessApplicationLicenseError();
                    });
                }
            }

            return false;
        }
        

        /// <summary>
        /// Updates the public properties for offline license mode display.
        /// </summary>
        private void UpdateOfflineLicenseModeDisplay()
        {
            // Copies both values from applicationSettingsService before building the message. For
            // example, offline mode with 5 days left gives "Offline License Mode - 5 days until
            // revalidation required".
            IsOfflineLicenseMode = applicationSettingsService.IsOfflineLicenseMode;
            OfflineLicenseDaysRemaining = applicationSettingsService.OfflineLicenseDaysRemaining;

            if (IsOfflineLicenseMode)
            {
                OfflineLicenseModeMessage = $"Offline License Mode - {OfflineLicenseDaysRemaining} days until revalidation required";
                // The level check skips building the log entry when Information is disabled.
                if (logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Information))
                    logger.LogInformation("Application running in offline license mode. {DaysRemaining} days remaining.", OfflineLicenseDaysRemaining);
            }
            else
            {
                OfflineLicenseModeMessage = string.Empty;
            }

            // All four names are raised together in both branches, so a banner bound to any of
            // them refreshes along with the message.
            RaisePropertiesChanged(nameof(IsOfflineLicenseMode), nameof(OfflineLicenseDaysRemaining), nameof(OfflineLicenseModeMessage), nameof(ShowOfflineLicenseBanner));
        }

        /// <summary>
        /// Updates the POS data freshness notice after the startup import runs. When the import could not reach
        /// the POS, surfaces the last successful import time so an operator can see how stale the data is.
        /// </summary>
        private async Task UpdatePosDataFreshnessDisplayAsync(bool importFailed)
        {
            try
            {
                if (!importFailed)
                {
                    // A successful import clears both the stale flag and the message.
                    PosDataIsStale = false;
                    PosDataStaleMessage = string.Empty;
                }
                else
                {
                    // DateTime.MinValue is the fallback when no import time is stored, so a value
                    // at or below it means no import was ever recorded.
                    var lastImport = applicationSettingsService.GetValue(ApplicationSettingKey.ImportEndDateTime, DateTime.MinValue);
                    if (lastImport <= DateTime.MinValue)
                    {
                        PosDataIsStale = true;
                        PosDataStaleMessage = "Could not reach your point of sale — no previous import is available.";
                    }
                    else
                    {
                        // Compares calendar dates, not elapsed time. A last import at 23:00
                        // yesterday read at 01:00 today gives 1, "yesterday", and a gap of 3 dates
                        // gives "3 days ago". A stored date later than today gives a negative
                        // value and reads "today".
                        var relativeDay = (DateTime.Now.Date - lastImport.Date).TotalDays;
                        string relativeDayText = relativeDay <= 0 ? "today"
                            : relativeDay == 1 ? "yesterday" : $"{(int)relativeDay} days ago";
                        PosDataIsStale = true;
                        // The day and month names follow the current culture.
                        PosDataStaleMessage = $"Could not reach your point of sale — showing data from your last import, {lastImport:dddd, MMMM d} at {lastImport:h:mm tt} ({relativeDayText}).";
                    }
                    logger.LogInformation("POS data marked stale: {Message}", PosDataStaleMessage);
                }

                // Notifications are raised for both branches. If anything above throws, the
                // warning is logged and no notification is raised.
                RaisePropertiesChanged(nameof(PosDataIsStale), nameof(PosDataStaleMessage), nameof(ShowPosDataStaleBanner));
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not update the POS data freshness banner");
            }

            // No other await occurs in this method, so it completes synchronously.
            await Task.CompletedTask;
        }

        /// <summary>
        /// Refreshes the notice where no import result is at hand. force shows the failed attempt
        /// although no import ran; showDashWhenUnknown does too, with a dash for a last import date
        /// that is not known. Otherwise the data counts as current, and an unchanged notice is only
        /// published again when forcePublish is set.
        /// </summary>
        private async Task UpdatePosDataFreshnessDisplayAsync(bool force = false, bool forcePublish = false, bool showDashWhenUnknown = false)
        {
            // force or showDashWhenUnknown count as a failed import. Otherwise the call does
            // nothing unless forcePublish is set or the data is currently marked stale, and in
            // those cases the stale notice is cleared.
            bool importFailed = force || showDashWhenUnknown;
            if (!importFailed && !forcePublish && !PosDataIsStale)
            {
                return;
            }

            // A single bool argument binds to the importFailed overload, because that overload
            // needs no default parameters. That is why this call does not recurse into the current
            // one.
            await UpdatePosDataFreshnessDisplayAsync(importFailed);
            // Only with showDashWhenUnknown and no recorded import is the "no previous import"
            // text replaced by the dash version, with a second notification.
            if (showDashWhenUnknown && applicationSettingsService.GetValue(ApplicationSettingKey.ImportEndDateTime, DateTime.MinValue) <= DateTime.MinValue)
            {
                PosDataStaleMessage = "Could not reach your point of sale — last import: —";
                RaisePropertiesChanged(nameof(PosDataStaleMessage), nameof(ShowPosDataStaleBanner));
            }
        }

        /// <summary>
        /// Loads the batch's export rows, queries the main tables in groups of SKUs for each store,
        /// and replaces future prices and change dates with the batch's values. The results are
        /// then shown as the main list.
        /// </summary>
        private async Task LoadBatchSkus(int BatchId, DateTime batchCreateDate)
        {
            bool alteredPrices = false;
            bool loadFailed = false;

            try
            {
                List<AlveTro.Common.Models.EntitiesOld.mainTable> skuDetails = new List<AlveTro.Common.Models.EntitiesOld.mainTable>();

                // Create a base SELECT SQL statement
                System.Text.StringBuilder selectSql = new System.Text.StringBuilder();
                selectSql.AppendLine($@"SELECT * ");
                // Doubled braces in this interpolated verbatim string produce literal braces, so
                // the text keeps the {mainTableName} placeholder that each table query replaces.
                selectSql.AppendLine($@"FROM [{{mainTableName}}] ");

                // start with a new SKU SQL statement
                System.Text.StringBuilder skuSql = new System.Text.StringBuilder();
                List<string> skusInGroup = new List<string>();

                ShowSplashScreen();
                SetSplashScreenState("Loading Batch Items");

                // Get a list of the main tables to search
                List<string> mainTablesToSearch = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());

                // BatchId is passed to the script as its only variable. A null script falls back
                // to an empty string.
                List<ScriptVariable> scriptVariables = new List<ScriptVariable>(1) { new ScriptVariable() { Variable = "DRAVEZAMailBox_ExportBatchID", Value = BatchId.ToString() } };
                string exportBatchScript = await sqlScriptService.LoadScriptAsync("DRAVEZA_LoadMailboxBatchItems", "", scriptVariables) ?? string.Empty;

                // Get the Data for the Export Batch
                List<AlveTro.Common.Models.DapperModels.DRAVEZAMailboxExportDataModel> exportBatchData = await databaseService.QueryAsync<AlveTro.Common.Models.DapperModels.DRAVEZAMailboxExportDataModel>(exportBatchScript) ?? new List<AlveTro.Common.Models.DapperModels.DRAVEZAMailboxExportDataModel>();
                // Member numbers are de-duplicated in first-seen order. For example, with 3 stores
                // the second one shows "[2 of 3]".
                List<string> uniqueBatchStores = exportBatchData.Select(x => x.MemberNumber).Distinct().ToList();
                foreach (string batchStore in uniqueBatchStores)
                {
                    SetSplashScreenState($"Loading Store {batchStore} [{uniqueBatchStores.IndexOf(batchStore) + 1} of {uniqueBatchStores.Count()}]");
                    // Single quotes are doubled so the value fits inside the quoted SQL literal. A
                    // null store number stays null.
                    string escapedBatchStore = batchStore?.Replace("'", "''");

                    // Load the SKUs for this store from the Batch Export
                    List<AlveTro.Common.Models.DapperModels.DRAVEZAMailboxExportDataModel> BatchStoreData = exportBatchData.Where(x => x.MemberNumber == batchStore).ToList();

                    foreach (var batchItem in BatchStoreData)
                    {
                        // Progress restarts at 1 for each store, out of that store's row count.
                        SetSplashScreenProgress(BatchStoreData.IndexOf(batchItem) + 1, BatchStoreData.Count());

                        // Add the item to the group in the SKU SQL statement
                        skusInGroup.Add(batchItem.ItemNumber);
                        string escapedItemNumber = batchItem.ItemNumber?.Replace("'", "''");
                        // Only the first SKU in a group has no OR. Two items A and B give " SKU =
                        // 'A' OR SKU = 'B' ", which is wrapped in parentheses below.
                        if (skuSql.Length > 0)
                        {
                            skuSql.AppendLine($" OR SKU = '{escapedItemNumber}' ");
                        }
                        else
                        {
                            skuSql.AppendLine($" SKU = '{escapedItemNumber}' ");
                        }

                        // Execute the SQL statement in groups
                        if (skusInGroup.Count() >= SKU_BATCH_SIZE)
                        {
                            // Once a group reaches SKU_BATCH_SIZE it is queried against every main
                            // table for this store. For example, with a size of 100, a store with
                            // 250 items runs two grouped queries here and one for the last 50
                            // after the loop.
                            System.Text.StringBuilder mainGroupSelectSql = new System.Text.StringBuilder();
                            mainGroupSelectSql.Append(selectSql);
                            mainGroupSelectSql.Append($@"WHERE StoreNumber='{escapedBatchStore}' AND ({skuSql})");

                            foreach (string mainTable in mainTablesToSearch)
                            {
                                // Each table query is synchronous. Rows from every table are
                                // appended, so a SKU found in several tables appears several
                                // times.
                                var rtn_resultData = databaseService.Query<AlveTro.Common.Models.EntitiesOld.mainTable>(mainGroupSelectSql.ToString().Replace("{mainTableName}", mainTable)) ?? new List<AlveTro.Common.Models.EntitiesOld.mainTable>();

                                skuDetails.AddRange(rtn_resultData);
                            }

                            // Starting fresh means the next group again begins without OR.
                            skuSql = new System.Text.StringBuilder();
                            skusInGroup = new List<string>();
                        }
                    }

                    // Flushes the leftover group, and the reset leaves the builder empty for the
                    // next store.
                    if (skusInGroup.Count() > 0)
                    {
                        System.Text.StringBuilder mainGroupSelectSql = new System.Text.StringBuilder();
                        mainGroupSelectSql.Append(selectSql);
                        mainGroupSelectSql.Append($@"WHERE StoreNumber='{escapedBatchStore}' AND ({skuSql})");

                        foreach (string mainTable in mainTablesToSearch)
                        {
                            var rtn_resultData = databaseService.Query<AlveTro.Common.Models.EntitiesOld.mainTable>(mainGroupSelectSql.ToString().Replace("{mainTableName}", mainTable)) ?? new List<AlveTro.Common.Models.EntitiesOld.mainTable>();

                            skuDetails.AddRange(rtn_resultData);
                        }

                        skuSql = new System.Text.StringBuilder();
                        skusInGroup = new List<string>();
                    }
                }

                foreach (var item in skuDetails)
                {
                    // Each result row is matched to its export row by SKU and store, ignoring
                    // case; the first match wins.
                    var skuDetail = exportBatchData.Where(x => x.ItemNumber.Equals(item.SKU, StringComparison.OrdinalIgnoreCase) && x.MemberNumber.Equals(item.StoreNumber, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (skuDetail != null)
                    {
                        // A price is flagged only when the current price is positive and differs
                        // from the batch price. For example, current 4.99, stored future 5.49 and
                        // batch 5.29 set the future price to 5.29 and the flag to true, while a
                        // current price of 0 is updated without the flag.
                        if (item.FuturePrice != skuDetail.FuturePrice)
                        {
                            item.FuturePrice = skuDetail.FuturePrice;
                            if (item.CurrentPrice > 0 && item.CurrentPrice != skuDetail.FuturePrice)
                                alteredPrices = true;
                        }
                        // The change date is set on every matched row, even when the future price
                        // was already equal.
                        item.LastPriceChange = batchCreateDate;
                    }
                }

                // Update the UI
                MainTableListType = MainTableListTypeEnum.BatchSkus;
                // The list is assigned only after every query has finished, so a failure leaves
                // the previous list in place.
                MainTableList = GenerateMainTableViewModelsFrommainTableList(skuDetails);

                // Reset The Store Summary Change Statistics
                StoreChangeSummaries = new ObservableCollection<StoreChangeSummary>();
            }
            catch (Exception ex)
            {
                // Failures are logged and remembered instead of rethrown, so the splash is still
                // hidden and the error message is shown after it.
                logger?.LogError(ex, "Loading SKUs for batch {BatchId} failed.", BatchId);
                loadFailed = true;
            }

            // Hidden outside the try, so the splash closes even when loading fails and the
            // exception is caught.
            HideSplashScreen();

            if (loadFailed)
            {
                // Both messages appear only after the splash is hidden. A load failure and the
                // price notice can both show.
                MessageBoxService.ShowMessage("The items for this Batch could not be loaded.", "Batch Load Failed", DevExpress.Mvvm.MessageButton.OK, MessageIcon.Error);
            }

            if (alteredPrices)
            {
                MessageBoxService.ShowMessage("Some of the Future Prices loaded for this Batch MAY be different from the Future Prices currently in place.  This is because the Loaded Batch Pricing reflects the Future Price established when the batch was created.", "Batch Pricing Loaded", DevExpress.Mvvm.MessageButton.OK, MessageIcon.Information);
            }
        }

        /// <summary>
        /// Builds the static column only for the mi9_100_ItemName field type and returns null for
        /// any other type.
        /// </summary>
        private async Task< GridColumn> AddStaticMi9GridColumnAsync(ColumnViewInfo columnViewInfo)
        {
            await Task.Delay(0);

            if (columnViewInfo.MainTableFieldType == MainTableFieldTypeEnum.mi9_100_ItemName)
            {
                GridColumn staticModelColumn = new GridColumn();
                staticModelColumn.Name = "Static1ViewModel";
                staticModelColumn.FieldName = "Static1ViewModel";
                staticModelColumn.Visible = true;
                staticModelColumn.AllowEditing = DefaultBoolean.True;
                staticModelColumn.Header = string.Empty;
                staticModelColumn.AllowColumnFiltering = DefaultBoolean.False;
                staticModelColumn.AllowSorting = DefaultBoolean.True;
                // With Custom sort mode, the grid takes the row order from its custom sorting
                // handler rather than from the cell values.
                staticModelColumn.SortMode = ColumnSortMode.Custom;
                staticModelColumn.HorizontalHeaderContentAlignment = System.Windows.HorizontalAlignment.Center;
                staticModelColumn.AllowAutoFilter = false;
                staticModelColumn.AllowIncrementalSearch = false;
                // The column takes the VisibleIndex of the field it accompanies.
                staticModelColumn.VisibleIndex = columnViewInfo.VisibleIndex;
                staticModelColumn.AllowSearchPanel = DefaultBoolean.False;

                // Set Standard Templates
                staticModelColumn.CellTemplate = (System.Windows.DataTemplate)System.Windows.Application.Current.Resources["Static1ViewModelMi9CellTemplate"];
                staticModelColumn.HeaderTemplate = (System.Windows.DataTemplate)System.Windows.Application.Current.Resources["Static1ViewModelMi9HeaderTemplate"];

                // Set the column width
                staticModelColumn.Width = 170;

                return staticModelColumn;
            }

            // If we haven't been able to load a template yet, return nothing
            return null;
        }

        /// <summary>
        /// Returns null for every point of sale except Mi9.
        /// </summary>
        private async Task<GridColumn> AddStaticGridColumnAsync(ColumnViewInfo columnViewInfo)
        {
            // At this time, we only need to add a static column  if the point of sale is MI9
            if (this.applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9)
            {
                return await AddStaticMi9GridColumnAsync(columnViewInfo);
            }

            return null;
        }

        // Whether the catalog vendor uses the SKU-exception icon column.
        private bool IsExceptionIconVendor()
        {
            // Only these three vendor types return true.
            VendorTypeEnum vendorType = applicationSettingsService.CatalogVendorType();
            return vendorType == VendorTypeEnum.HALO
                || vendorType == VendorTypeEnum.FIE
                || vendorType == VendorTypeEnum.AUA;
        }

        private async Task<bool> AnyMainTableHasLockValueAsync()
        {
            try
            {
                // Tables are checked in the order returned, and the check stops at the first table
                // with a non-null Lock.
                foreach (var table in await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>()))
                {
                    // TOP 1 1 returns 1 when a row exists. With no rows the result is the default
                    // int 0, which does not count.
                    if (await databaseService.QueryFirstOrDefaultAsync<int>($"SELECT TOP 1 1 FROM [{table}] WHERE [Lock] IS NOT NULL") == 1)
                        return true;
                }
            }
            catch (Exception ex)
            {
                // Returns false on query failure.
                logger.LogWarning(ex, "MM-1283: failed checking for SKU-exception lock values; skipping auto-show of the '*' column");
            }
            return false;
        }
    }

    
}
