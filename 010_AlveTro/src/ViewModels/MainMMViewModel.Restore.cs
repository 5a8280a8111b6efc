/*
 * Restores pricing strategies and settings from a local or downloaded cloud backup file, restores
 * databases, tracks the active support issue, and starts point-of-sale imports for the main view
 * model. The cloud and local strategy paths both load the file with LoadBackupFileV3Async and pass
 * it to RestoreStrategyBackupFileV3. That method shows an options dialog and returns a (result,
 * exception) pair with three shapes: result set, exception set, or both null. Callers map these to
 * reinitialization, an error box, or a cancel or failure message. The splash screen is shared
 * state: it is shown before long steps and hidden before any message box. The support-issue
 * methods save the active issue in application settings and copy it into the
 * HasActiveSupportIssue, ActiveSupportIssuePublicId and ActiveSupportIssueTooltip properties.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using DevExpress.Xpf.Utils;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Docking;
using AlveTro.Common;
using DevExpress.Xpf.Core.Native;
using DevExpress.XtraReports.UI;
using DevExpress.XtraPrinting;
using Microsoft.Extensions.Logging;
using DevExpress.Data;
using DevExpress.Mvvm;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Services;
using AlveTro.Views;
using AlveTro.Startup.Services;
using DrawingImage = System.Windows.Media.ImageSource;
using Microsoft.Extensions.Configuration;
using AlveTro.Extensions;

namespace AlveTro.ViewModels;

/// <summary>
/// Main ViewModel for AlveTro application
/// Uses DevExpress MVVM POCO-style with automatic property change notification
/// Follows MVVM pattern: ViewModel contains all business logic, View only handles UI setup
/// </summary>
public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    /// <summary>
    /// Lists strategy backups saved in the cloud that share the current local backup directory GUID.
    /// The user selects one and its JSON content is downloaded and fed through the same restore flow as a local file.
    /// </summary>
    private async Task RestoreStrategyCloud()
    {
        // Every failure after the picker, including download, file write and restore errors, falls
        // into the catch below, so the splash screen is hidden and the user always sees a message
        // rather than an unhandled exception.
        try
        {
            // Show cloud backup picker
            var restorePickerVm = DI.Get<RestoreStrategyFromCloudViewModel>();
            // The picker's entries must be loaded before the dialog opens, because the Restore
            // button's enabled state depends on a selection existing.
            await restorePickerVm.LoadAsync();

            // The command's execute action is empty; its only job is to enable the button through
            // canExecute once an entry is selected. ShowDialog returns the clicked UICommand,
            // which is compared by reference below.
            var restoreCommand = new UICommand
            {
                Caption = "Restore Selected",
                Command = new DelegateCommand(() => { }, canExecuteMethod: () => restorePickerVm.SelectedEntry != null),
                IsDefault = false,
                IsCancel = false
            };

            // Cancel is the default button, so pressing Enter cancels instead of starting a
            // restore.
            var cancelCommand = new UICommand { Caption = "Cancel", IsCancel = true, IsDefault = true };

            var pickerResult = DialogService_RestoreStrategyFromCloud.ShowDialog(
                dialogCommands: new[] { restoreCommand, cancelCommand },
                title: "Restore Strategy from Cloud",
                viewModel: restorePickerVm
            );

            // Any result other than the restore command returns without doing anything, and so
            // does a missing selection. This covers Cancel and closing the window.
            if (pickerResult != restoreCommand || restorePickerVm.SelectedEntry == null)
                return;

            // The Id is captured once, so the download and the temp file name both use the same
            // entry.
            var selectedId = restorePickerVm.SelectedEntry.Id;

            // Download the selected backup JSON from the API
            ShowSplashScreenImmediate("Downloading backup from cloud...");
            // The splash screen is shown before the await so the window signals work while the
            // download runs.
            var json = await apiClientService.GetStrategyBackupJsonAsync(selectedId);

            // Null and empty content are both treated as a failed download, and the splash screen
            // is hidden before the warning appears.
            if (string.IsNullOrEmpty(json))
            {
                HideSplashScreen();
                MessageBoxService.ShowMessage(
                    "Failed to download the selected backup. Please try again.",
                    "Cloud Restore",
                    MessageButton.OK,
                    MessageIcon.Warning
                );
                return;
            }

            // Write to a temp file using the same path/name convention as local backups
            Directory.CreateDirectory(backupService.StrategyFileBackupDirectory);
            // The file name is built from the backup Id, so restoring the same cloud entry again
            // overwrites the earlier temp file. For example, Id 17 gives cloud_restore_17.json in
            // the strategy backup directory.
            var tempPath = System.IO.Path.Combine(backupService.StrategyFileBackupDirectory, $"cloud_restore_{selectedId}.json");
            // Saving to disk lets the file-based loader below detect the format exactly as it does
            // for a file the user picked locally.
            await File.WriteAllTextAsync(tempPath, json);

            // The splash screen is hidden before LoadBackupFileV3Async and the options dialog,
            // because that dialog needs the user's input.
            HideSplashScreen();
            logger.LogInformation("Downloaded cloud strategy backup (id={Id}) to {Path}", selectedId, tempPath);

            // From here, this follows the exact same flow as the local RestoreStrategyLocal method
            var (v3Model, formatVersion, errorMessage) = await backupService.LoadBackupFileV3Async(tempPath);

            // A null model means the loader rejected the file. Its errorMessage, if any, is used
            // in the else branch.
            if (v3Model != null)
            {
                logger.LogInformation("Loaded cloud backup file: {FilePath}, Format: {Format}", tempPath, formatVersion);
                var (restored, exception) = await RestoreStrategyBackupFileV3(v3Model, formatVersion);

                if (restored != null)
                {
                    // A non-null result means the options dialog was confirmed and the service
                    // reported success. The splash screen is still visible from
                    // RestoreStrategyBackupFileV3, so only its text changes here.
                    logger.LogInformation("Cloud strategy restore successful - reinitializing application");
                    SetSplashScreenState("Reinitializing application with restored settings...");
                    // Reinitializing reloads the application state from the database, so the
                    // restored settings take effect before the summary is shown.
                    await ReinitializeForDatabaseChangeAsync();
                    HideSplashScreen();

                    // The D and t format specifiers give a long date and a short time in the
                    // current culture, such as "Monday, March 3, 2025" and "2:05 PM".
                    var backupDate = v3Model.CreateDate;
                    ShowStrategyRestoreCompleteMessage(v3Model, restored,
                        $"Strategy successfully restored from cloud backup dated {backupDate:D} at {backupDate:t}.");
                }
                else if (exception != null)
                {
                    // An exception here either came from the restore service or was created by
                    // RestoreStrategyBackupFileV3 when Success was false. Its message is shown as
                    // is.
                    HideSplashScreen();
                    MessageBoxService.ShowMessage(
                        exception.Message,
                        "Cloud Strategy Restore",
                        MessageButton.OK,
                        MessageIcon.Error
                    );
                }
                else
                {
                    // When both values are null, the options dialog was closed without choosing
                    // Restore Selections.
                    HideSplashScreen();
                    MessageBoxService.ShowMessage(
                        "Restoration cancelled.",
                        "Cloud Strategy Restore",
                        MessageButton.OK,
                        MessageIcon.Information
                    );
                }
            }
            else
            {
                HideSplashScreen();
                // The loader's own error text is preferred; the generic invalid-format text
                // appears only when the loader gave none.
                var failMsg = !string.IsNullOrEmpty(errorMessage)
                    ? $"Cloud restore failed — {errorMessage}"
                    : "Cloud restore failed — invalid file format!";
                MessageBoxService.ShowMessage(
                    failMsg,
                    "Cloud Strategy Restore",
                    MessageButton.OK,
                    MessageIcon.Warning
                );
            }
        }
        catch (Exception ex)
        {
            // The splash screen is hidden unconditionally, because the exception may come from a
            // step that runs before or after it was shown.
            HideSplashScreen();
            logger.LogError(ex, "Error restoring strategy from cloud");
            MessageBoxService.ShowMessage(
                "Error restoring from cloud: " + ex.Message,
                "Cloud Strategy Restore",
                MessageButton.OK,
                MessageIcon.Error
            );
        }
    }

    /// <summary>
    /// Restore a strategy backup from a local file picked by the user
    /// </summary>
    private async Task RestoreStrategyLocal()
    {
        // The dialog service is configured on every call, so earlier settings never carry over to
        // this dialog.
        OpenFileDialogService.Title = "Restore Strategy Backup File";
        // The first filter shows both .json and .zip files, and the loader decides the format from
        // the file itself.
        OpenFileDialogService.Filter = "Backup Files (*.json;*.zip)|*.json;*.zip|JSON Files (*.json)|*.json|ZIP Files (*.zip)|*.zip|All Files (*.*)|*.*";
        OpenFileDialogService.FilterIndex = 0;
        OpenFileDialogService.InitialDirectory = backupService.StrategyFileBackupDirectory;

        // ShowDialog returns false on cancel, and the method then ends without any message.
        if (OpenFileDialogService.ShowDialog())
        {
            // After a confirmed dialog at least one file is selected, so First does not throw
            // here.
            var selectedFile = OpenFileDialogService.Files.First();
            var filePath = selectedFile.GetFullName();

            // Load the backup file with format detection
            var (v3Model, formatVersion, errorMessage) = await backupService.LoadBackupFileV3Async(filePath);

            // The result handling matches RestoreStrategyCloud, except for the message wording and
            // titles.
            if (v3Model != null)
            {
                logger.LogInformation("Loaded backup file: {FilePath}, Format: {Format}", filePath, formatVersion);
                var (restored, exception) = await RestoreStrategyBackupFileV3(v3Model, formatVersion);

                if (restored != null)
                {
                    logger.LogInformation("Strategy restore successful - reinitializing application");
                    SetSplashScreenState("Reinitializing application with restored settings...");
                    // The splash screen left visible by RestoreStrategyBackupFileV3 on success is
                    // reused while the application reinitializes, and then hidden.
                    await ReinitializeForDatabaseChangeAsync();
                    HideSplashScreen();

                    var backupDate = v3Model.CreateDate;
                    ShowStrategyRestoreCompleteMessage(v3Model, restored,
                        $"All settings have been restored as they were on {backupDate:D} at {backupDate:t}.");
                }
                else if (exception != null)
                {
                    HideSplashScreen();
                    MessageBoxService.ShowMessage(
                        exception.Message,
                        "AlveTro Strategy Restore",
                        MessageButton.OK,
                        MessageIcon.Error
                    );
                }
                else
                {
                    // Both values null means the options dialog was not confirmed; this path
                    // reports it as a failure warning.
                    HideSplashScreen();
                    MessageBoxService.ShowMessage(
                        "Restoration Failed!",
                        "AlveTro Strategy Restore",
                        MessageButton.OK,
                        MessageIcon.Warning
                    );
                }
            }
            else
            {
                // No splash screen has been shown on this path yet, so the warning is displayed
                // without hiding one first.
                var failMsg = !string.IsNullOrEmpty(errorMessage)
                    ? "Restoration Failed - " + errorMessage
                    : "Restoration Failed - Invalid File Format!";
                MessageBoxService.ShowMessage(
                    failMsg,
                    "AlveTro Strategy Restore",
                    MessageButton.OK,
                    MessageIcon.Warning
                );
            }
        }
    }

    /// <summary>
    /// Shared story-lead-in + dynamic detail-line message shown after a successful strategy restore.
    /// </summary>
    private void ShowStrategyRestoreCompleteMessage(BackupDataModelV3 model, BackupRestoreResult restored, string leadIn)
    {
        // The completion message has two forms: a warning when no pricing rules were written, or a
        // count summary for the strategies that were restored.
        var noPricing = restored.NoPricingRulesRestored;

        string detail;
        if (noPricing)
        {
            // User asked for pricing strategies but none were applied. Surface that
            // plainly so the user isn't left scratching their head later about
            // "why didn't my strategy come back?"
            logger.LogWarning("Strategy restore applied settings only — no pricing rules were written (file held {FileStrategies} strategy/strategies)",
                model.PricingStrategies?.Count ?? 0);
            detail = "\n\nHowever, NO pricing strategy rules were restored — this backup file contained none, " +
                     "or the Pricing Strategies section was not selected. Your existing strategy rules " +
                     "were left unchanged.\n\nIf you were expecting a strategy back, check that the correct " +
                     "strategy is selected in the strategy list before running it.";
        }
        else
        {
            // N0 adds group separators and no decimals, so 1234 steps shows as "1,234" in an en-US
            // culture. The strategy names are joined with commas, for example "Retail, Wholesale".
            detail =
                $"\n\nRestored {restored.StepsRestored:N0} rule step(s), {restored.CustomGroupsRestored:N0} custom group(s) " +
                $"and {restored.SkuExceptionsRestored:N0} SKU exception(s) for: {string.Join(", ", restored.StrategyNames)}.";
        }

        // The icon follows the same flag as the detail text, so a restore without pricing rules
        // appears as a warning even though the operation succeeded.
        MessageBoxService.ShowMessage(
            leadIn + detail + "\n\nThe application has been reinitialized with the restored settings.",
            "Strategy Restore Complete",
            MessageButton.OK,
            noPricing ? MessageIcon.Warning : MessageIcon.Information
        );
    }

    /// <summary>
    /// Backup Restore Strategy Backup File V3 - New structured format
    /// </summary>
    private async Task<Tuple<BackupRestoreResult, Exception>> RestoreStrategyBackupFileV3(BackupDataModelV3 model, BackupFormatVersion formatVersion)
    {
        // The return pair carries three outcomes: (result, null) on success, (null, exception) on
        // failure, and (null, null) when the dialog is not confirmed.
        try
        {
            var restoreOptionsVm = DI.Get<BackupRestoreStrategyOptionsViewModel>();
            // The options view model is given the backup, its detected format, and the current
            // vendor type and store-grouping setting before the dialog binds to it.
            restoreOptionsVm.InitializeV3ForRestore(model, formatVersion, applicationSettingsService.PrimaryVendorType, databaseService.UseStoreGrouping);

            // The OK command's execute action is empty. canExecute keeps the button disabled until
            // at least one restore section is selected.
            var okCommand = new UICommand
            {
                Caption = "Restore Selections",
                Command = new DelegateCommand<CancelEventArgs>(
                    (args) => { },
                    canExecuteMethod: (args) => restoreOptionsVm.HasSomethingSelected
                ),
                IsCancel = false,
                IsDefault = true
            };

            var cancelCommand = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false
            };

            // The title tells the user when a legacy V1 or V2 file is being restored; any other
            // format gets the plain title.
            var dialogTitle = formatVersion switch
            {
                BackupFormatVersion.V1_Legacy => "Select Restore Options (Legacy V1 Format)",
                BackupFormatVersion.V2_Current => "Select Restore Options (Legacy V2 Format)",
                _ => "Select Restore Options"
            };

            var result = DialogService_BackupRestoreOptions.ShowDialog(
                dialogCommands: [okCommand, cancelCommand],
                title: dialogTitle,
                viewModel: restoreOptionsVm
            );

            // Only the OK command proceeds. Every other result falls through to the final return,
            // producing the (null, null) cancel outcome.
            if (result == okCommand)
            {
                ShowSplashScreenImmediate("Restoring strategy and settings...");
                // The splash screen is deliberately left visible on success, and the caller hides
                // it after reinitializing.
                var restored = await backupService.RestoreBackupDataModelV3Settings(model, restoreOptionsVm.BackupRestoreOptions);
                // A result that is not Success is turned into a generic exception, so callers show
                // an error instead of treating the outcome as cancelled.
                if (!restored.Success)
                {
                    HideSplashScreen();
                    return new Tuple<BackupRestoreResult, Exception>(null, new Exception("Restore operation failed"));
                }
                return new Tuple<BackupRestoreResult, Exception>(restored, null);
            }
        }
        catch (Exception ex)
        {
            // The splash screen is hidden here because the exception may be thrown after
            // ShowSplashScreenImmediate ran.
            HideSplashScreen();
            return new Tuple<BackupRestoreResult, Exception>(null, ex);
        }

        return new Tuple<BackupRestoreResult, Exception>(null, null);
    }

    /// <summary>
    /// Restore Database Backup from Backup Folder and switch to it
    /// </summary>
    public async Task RestoreDatabaseAsync()
    {
        // The outer catch covers errors from the restore window itself. Errors from switching to
        // the restored database are caught separately below, so the user learns the restore itself
        // succeeded.
        try
        {
            var databaseConnectionService = DI.Get<IDatabaseConnectionService>();
            // When no connection string is active, an empty string is passed instead of null.
            var result = await databaseConnectionService.ShowRestoreDatabaseWindowAsync(
                connectionString: connectionStringProvider.ActiveConnectionString ?? string.Empty);

            // The application switches databases only when the restore succeeded and the window
            // reports that the connection changed.
            if (result.Success && result.ConnectionChanged)
            {
                // The fallback values keep the log and the messages readable when the window
                // returns no names. The server falls back to ".".
                var restoredDbName = result.DatabaseName ?? "Unknown";
                var restoredServer = result.ServerName ?? ".";

                logger.LogInformation("Restored database {Database} - switching to it now", restoredDbName);

                ShowSplashScreenImmediate($"Switching to restored database {restoredDbName}...");

                try
                {
                    // OpenDatabaseAsync performs the switch. If it throws, the catch below tells
                    // the user to switch manually and still confirms the restore.
                    await OpenDatabaseAsync(restoredServer, restoredDbName);
                    HideSplashScreen();

                    MessageBoxService.ShowMessage(
                        $"The database '{restoredDbName}' has been successfully restored and is now active.\n\n" +
                        "All data has been loaded from the restored database.",
                        "Restore Complete",
                        MessageButton.OK,
                        MessageIcon.Information
                    );
                }
                catch (Exception switchEx)
                {
                    HideSplashScreen();
                    logger.LogError(switchEx, "Error switching to restored database");
                    MessageBoxService.ShowMessage(
                        $"The database was restored successfully, but there was an error switching to it:\n\n{switchEx.Message}\n\n" +
                        "You can manually switch to it from the Database menu.",
                        "Restore Complete - Manual Switch Required",
                        MessageButton.OK,
                        MessageIcon.Warning
                    );
                }
            }
            else if (result.Success)
            {
                // The restore succeeded, but the current connection stays active. When Success is
                // false, this method shows nothing.
                logger.LogInformation("Restored database {Database} without switching to it", result.DatabaseName);

                MessageBoxService.ShowMessage(
                    $"The database '{result.DatabaseName}' has been restored. Your current database is still active; " +
                    "you can switch to the restored one from the Database menu.",
                    "Restore Complete",
                    MessageButton.OK,
                    MessageIcon.Information
                );
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error restoring database");
            // The splash screen is hidden even if it was never shown, so an error during the
            // switch setup cannot leave it on screen.
            HideSplashScreen();
            MessageBoxService.ShowMessage(
                $"Error restoring database: {ex.Message}",
                "Database Restore Error",
                MessageButton.OK,
                MessageIcon.Error
            );
        }
    }

    /// <summary>
    /// Support Database Restore — paste a public issue link and download that machine's .bak from API blob.
    /// </summary>
    public async Task SupportDatabaseRestoreAsync()
    {
        // The dialog is given no commands of its own. The view model sets DownloadedBakPath when a
        // backup has been downloaded.
        var vm = DI.Get<SupportDatabaseRestoreViewModel>();
        DialogService_SupportDatabaseRestoreView.ShowDialog(
            dialogCommands: null,
            title: "Support Database Restore",
            viewModel: vm);

        // A successful download is only logged here; the application does not switch to the
        // downloaded file in this method.
        if (!string.IsNullOrEmpty(vm.DownloadedBakPath))
        {
            logger.LogInformation("Support database downloaded: {BakPath}", vm.DownloadedBakPath);
        }
    }

    /// <summary>
    /// Become Support Issue User — pick an issue to investigate, download the
    /// latest backup merged with demo stores, and open it as the active working DB.
    /// </summary>
    public async Task ReplicateIssueFilesAsync()
    {
        // The dialog runs modally, and the view model's flags are read only after it closes.
        var vm = DI.Get<ReplicateIssueFilesViewModel>();
        DialogService_ReplicateIssueFilesView.ShowDialog(
            dialogCommands: null,
            title: "Become Support Issue User",
            viewModel: vm);

        // Activate support issue if selected
        if (vm.DatabaseWasRestored)
        {
            // The issue is saved only when a public Id came back, but the database reload below
            // runs whenever a database was restored.
            if (!string.IsNullOrEmpty(vm.IssuePublicId))
            {
                // The three settings keys are saved first, then the in-memory properties are set.
                // A null title is stored as an empty string.
                await applicationSettingsService.SetValueAsync(
                    ApplicationSettingKey.ActiveSupportIssuePublicId, vm.IssuePublicId);
                await applicationSettingsService.SetValueAsync(
                    ApplicationSettingKey.ActiveSupportIssueTitle, vm.IssueTitle ?? "");
                await applicationSettingsService.SetValueAsync(
                    ApplicationSettingKey.ActiveSupportIssueDbId, vm.IssueDbId);
                HasActiveSupportIssue = true;
                ActiveSupportIssuePublicId = vm.IssuePublicId;
                // The tooltip puts the Id and title on the first line above a click hint. For
                // example, Id "I-42" with title "Crash" gives "I-42 — Crash" followed by the hint.
                ActiveSupportIssueTooltip = $"{vm.IssuePublicId} — {vm.IssueTitle}\nClick to open in browser";
                logger.LogInformation("Active support issue set: {PublicId} — {Title}", vm.IssuePublicId, vm.IssueTitle);
            }

            // Reinitializing loads the data from the newly active database, and the splash screen
            // is hidden once that finishes.
            await ReinitializeForDatabaseChangeAsync();
            HideSplashScreen();
        }
    }

    /// <summary>
    /// Begin Working on Issue — pick an issue to investigate (sets active support issue state).
    /// </summary>
    public async Task BeginWorkingOnIssueAsync()
    {
        var vm = DI.Get<BeginWorkingOnIssueViewModel>();
        DialogService_BeginWorkingOnIssueView.ShowDialog(
            dialogCommands: null,
            title: "Begin Working on Issue",
            viewModel: vm);

        // State changes only when the dialog reports completion and a public Id was selected. A
        // completed dialog without an Id changes nothing.
        if (vm.IsCompleted && !string.IsNullOrEmpty(vm.SelectedPublicId))
        {
            // The same three settings keys and properties are set as in ReplicateIssueFilesAsync,
            // but the database is not reloaded.
            await applicationSettingsService.SetValueAsync(
                ApplicationSettingKey.ActiveSupportIssuePublicId, vm.SelectedPublicId);
            await applicationSettingsService.SetValueAsync(
                ApplicationSettingKey.ActiveSupportIssueTitle, vm.SelectedTitle ?? "");
            await applicationSettingsService.SetValueAsync(
                ApplicationSettingKey.ActiveSupportIssueDbId, vm.SelectedDbId);
            HasActiveSupportIssue = true;
            ActiveSupportIssuePublicId = vm.SelectedPublicId;
            ActiveSupportIssueTooltip = $"{vm.SelectedPublicId} — {vm.SelectedTitle}\nClick to open in browser";
            logger.LogInformation("Begin working on issue: {PublicId} — {Title}", vm.SelectedPublicId, vm.SelectedTitle);
            MessageBoxService.ShowMessage(
                $"Now working on issue {vm.SelectedPublicId}.\n\n\"{vm.SelectedTitle}\"\n\n" +
                "When ready, use 'Submit Issue Resolved' to create a PR and mark it ready for testing.",
                "Issue Selected",
                MessageButton.OK,
                MessageIcon.Information);
        }
    }

    /// <summary>
    /// Submit Issue Resolved — commit code, create PR, mark ready for testing.
    /// </summary>
    public async Task SubmitIssueResolvedAsync()
    {
        var vm = DI.Get<SubmitIssueResolvedViewModel>();
        DialogService_SubmitIssueResolvedView.ShowDialog(
            dialogCommands: null,
            title: "Submit Issue Resolved",
            viewModel: vm);

        // Only the in-memory issue properties are cleared here; the three settings keys are not
        // written by this method.
        if (vm.IsCompleted)
        {
            HasActiveSupportIssue = false;
            ActiveSupportIssuePublicId = "";
            ActiveSupportIssueTooltip = "";
            MessageBoxService.ShowMessage(
                $"Issue {vm.IssuePublicId} has been resolved.\n\nPR: {vm.PullRequestUrl}\n\n" +
                "Support team has been notified.",
                "Issue Resolved",
                MessageButton.OK,
                MessageIcon.Information);
        }
    }

    /// <summary>
    /// Backup Restore Strategy Backup File
    /// </summary>
    private async Task<Tuple<bool, Exception>> RestoreStrategyBackupFile(BackupDataModel model)
    {
        // This older variant returns (true, null) on success, (false, exception) on failure, and
        // (false, null) when the dialog is not confirmed, and it uses no splash screen.
        try
        {
            var restoreStrategyOptionsViewModel = DI.Get<BackupRestoreStrategyOptionsViewModel>();
            // Initialize is used for the original model type. The V2 and V3 methods call
            // InitializeV2 and InitializeV3ForRestore instead.
            restoreStrategyOptionsViewModel.Initialize(model, applicationSettingsService.PrimaryVendorType, databaseService.UseStoreGrouping);

            var okCommand = new UICommand
            {
                Caption = "Restore Selections",
                Command = new DelegateCommand<CancelEventArgs>(
                    (args) => { },
                    canExecuteMethod: (args) => restoreStrategyOptionsViewModel.HasSomethingSelected
                ),
                IsCancel = false,
                IsDefault = true
            };

            var cancelCommand = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false
            };

            var result = DialogService_BackupRestoreOptions.ShowDialog(
                dialogCommands: [okCommand, cancelCommand],
                title: "Select Backup Options",
                viewModel: restoreStrategyOptionsViewModel
            );

            if (result == okCommand)
            {
                // A false result from the service is reported as an "Invalid File Format"
                // exception, so the caller can show its message.
                if (!await backupService.RestoreBackupDataModelSettings(model, restoreStrategyOptionsViewModel.BackupRestoreOptions))
                {
                    return new Tuple<bool, Exception>(false, new Exception("Invalid File Format"));
                }
                return new Tuple<bool, Exception>(true, null);
            }
        }
        catch (Exception ex)
        {
            return new Tuple<bool, Exception>(false, ex);
        }

        return new Tuple<bool, Exception>(false, null);
    }

    /// <summary>
    /// Backup Restore Strategy Backup File V2 (with dynamic tables and Store DemoMode)
    /// </summary>
    private async Task<Tuple<bool, Exception>> RestoreStrategyBackupFileV2(BackupDataModelV2 model, BackupFormatVersion formatVersion)
    {
        // The outcomes match RestoreStrategyBackupFile, but a splash screen is shown during the
        // service call and is left visible on success.
        try
        {
            var restoreStrategyOptionsViewModel = DI.Get<BackupRestoreStrategyOptionsViewModel>();
            restoreStrategyOptionsViewModel.InitializeV2(model, formatVersion, applicationSettingsService.PrimaryVendorType, databaseService.UseStoreGrouping);

            var okCommand = new UICommand
            {
                Caption = "Restore Selections",
                Command = new DelegateCommand<CancelEventArgs>(
                    (args) => { },
                    canExecuteMethod: (args) => restoreStrategyOptionsViewModel.HasSomethingSelected
                ),
                IsCancel = false,
                IsDefault = true
            };

            var cancelCommand = new UICommand
            {
                Id = MessageBoxResult.Cancel,
                Caption = "Cancel",
                IsCancel = true,
                IsDefault = false
            };

            // Only V1_Legacy gets the legacy title; every other format version shows the plain
            // one.
            var dialogTitle = formatVersion == BackupFormatVersion.V1_Legacy
                ? "Select Backup Options (Legacy Format)"
                : "Select Backup Options";

            var result = DialogService_BackupRestoreOptions.ShowDialog(
                dialogCommands: [okCommand, cancelCommand],
                title: dialogTitle,
                viewModel: restoreStrategyOptionsViewModel
            );

            if (result == okCommand)
            {
                ShowSplashScreenImmediate("Restoring strategy settings...");
                // On failure the splash screen is hidden before the error pair is returned. On
                // success it stays visible for the caller.
                if (!await backupService.RestoreBackupDataModelV2Settings(model, restoreStrategyOptionsViewModel.BackupRestoreOptions))
                {
                    HideSplashScreen();
                    return new Tuple<bool, Exception>(false, new Exception("Restore operation failed"));
                }
                return new Tuple<bool, Exception>(true, null);
            }
        }
        catch (Exception ex)
        {
            // The splash screen is hidden because the exception may occur after it was shown.
            HideSplashScreen();
            return new Tuple<bool, Exception>(false, ex);
        }

        return new Tuple<bool, Exception>(false, null);
    }

    /// <summary>
    /// Import NCR Counterpoint data
    /// </summary>
    public async Task<bool> ImportNCRCounterpointAsync()
    {
        // The service receives the splash screen methods as callbacks, so it can show and update
        // this window's progress while it imports.
        var ncrService = new NCRCounterpointService(
            ShowSplashScreen,
            SetSplashScreenState,
            SetSplashScreenProgress);

        var ncrDialogVm = DI.Get<NCRViewModel>();
        var importSettings = DI.Get<IImportSettingsProvider>();
        var importDb = DI.Get<IImportDatabaseService>();

        // The result is whatever the NCR service returns. Settings, connection, database and
        // dialog dependencies are resolved here and passed in.
        return await ncrService.ImportStoreDataAsync(
            importSettings,
            connectionStringProvider,
            importDb,
            ncrDialogVm);
    }

    /// <summary>
    /// Import BisTrack SQL data via the BisTrack Direct Connect handler
    /// </summary>
    public async Task<bool> ImportBisTrackSQL()
    {
        ShowSplashScreen();
        SetSplashScreenState("Loading BisTrack SQL Configuration");
        // The progress is set to 1 of 10, so the splash screen shows a small first step before the
        // handler is resolved.
        SetSplashScreenProgress(1, 10);

        // The factory is asked for the BisTrack SQL handler with no extra arguments. A null result
        // means the configuration could not be loaded.
        var handler = await DI.Get<IPosImportHandlerFactory>()
            .ResolveAsync(PointOfSaleSystemTypeEnum.BisTrackSQL, Array.Empty<string>());

        if (handler is null)
        {
            NotifyImportError(
                "Unable to load the BisTrack Direct Connect configuration.\n\n" +
                "Please verify the BisTrack SQL connection in Tools/Options.",
                "BisTrack Import"
            );
            return false;
        }

        // The adapter, built on this view model, is passed to both handler calls as their progress
        // sink.
        var progress = new MainMMProgressAdapter(this);

        // Both calls use CancellationToken.None, so the import cannot be cancelled once it starts.
        var preloaded = await handler.PreloadAsync(
            Array.Empty<string>(),
            progress,
            CancellationToken.None
        );

        // Stores are built only after a successful preload. A failed preload reports an error, and
        // no data is imported.
        if (preloaded)
        {
            await handler.BuildAllStoresAsync(progress, CancellationToken.None);
        }
        else
        {
            NotifyImportError(
                "BisTrack preload failed — no data was imported.\n\n" +
                "Please verify the BisTrack SQL connection and try again.",
                "BisTrack Import"
            );
        }

        HideSplashScreen();
        // The return value is the preload result, so a successful preload returns true whatever
        // BuildAllStoresAsync did, as long as it did not throw.
        return preloaded;
    }
}
