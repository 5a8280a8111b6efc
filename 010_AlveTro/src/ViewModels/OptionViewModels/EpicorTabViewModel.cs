using AlveTro.ViewModels.OptionViewModels.Base;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services;
using AlveTro.Models.EpicorCompass;
using DevExpress.Mvvm.DataAnnotations;
using Microsoft.Extensions.Logging;
using AlveTro.Views;
using System.Windows;
using AlveTro.Common.Services;
namespace AlveTro.ViewModels.OptionViewModels;

using AlveTro.Common.Enums;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

/// <summary>
/// Epicor POS options tab. POCO view-model with FTP connection settings, import options,
/// store numbering preferences and the connection-testing commands.
/// </summary>
[POCOViewModel]
public class EpicorTabViewModel : OptionsTabViewModelBase, IOptionsTabSettings
{
    #region Fields

    private readonly ILogger<EpicorTabViewModel> logger;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly MySqlConnectionDetailViewModel mySqlViewModel;
    private readonly IPosCredentialService posCredentialService;
    private readonly IPosConnectionRestoreCoordinator restoreCoordinator;
    private readonly ILocalNetworkService localNetworkService;

    public EpicorTabViewModel(
        ILogger<EpicorTabViewModel> logger,
        ApplicationSettingsService applicationSettingsService,
        MySqlConnectionDetailViewModel mySqlViewModel,
        IPosCredentialService posCredentialService,
        IPosConnectionRestoreCoordinator restoreCoordinator,
        ILocalNetworkService localNetworkService)
    {
        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
        this.mySqlViewModel = mySqlViewModel;
        this.posCredentialService = posCredentialService;
        this.restoreCoordinator = restoreCoordinator;
        this.localNetworkService = localNetworkService;
    }

    #endregion

    #region Properties

    /// <summary>
    /// Inner MySQL view-model, exposed for direct XAML binding to its fields.
    /// </summary>
    public MySqlConnectionDetailViewModel InnerViewModel => mySqlViewModel;

    /// <summary>
    /// FTP server IP address.
    /// </summary>
    public virtual string FtpIpAddress { get; set; }

    /// <summary>
    /// FTP port number.
    /// </summary>
    public virtual string FtpPort { get; set; }

    /// <summary>
    /// FTP username.
    /// </summary>
    public virtual string FtpUsername { get; set; }

    /// <summary>
    /// FTP password.
    /// </summary>
    public virtual string FtpPassword { get; set; }

    /// <summary>
    /// Whether to use secure FTP. Defaults to true.
    /// </summary>
    public virtual bool UseSecureFtp { get; set; }

    /// <summary>
    /// Server type options for Epicor POS FTP path (Linux vs SCO UNIX).
    /// </summary>
    public virtual List<string> ServerTypes { get; }

    /// <summary>
    /// Selected server type for Epicor POS FTP path.
    /// </summary>
    public virtual string SelectedServerType { get; set; }

    /// <summary>
    /// True while a connection test is in flight — guards re-entry and drives the status icon.
    /// </summary>
    public virtual bool IsTesting { get; set; }

    /// <summary>
    /// True once the FTP configuration has been successfully tested; cleared when any FTP
    /// connection input changes so a stale "verified" badge can't survive an edit.
    /// </summary>
    public virtual bool IsVerified { get; set; }

    /// <summary>
    /// 0..100 percentage of the current test phase. Bound to the overlay progress bar.
    /// </summary>
    public virtual int ProgressPercent { get; set; }

    /// <summary>
    /// When True, the overlay's progress bar runs as an indeterminate animation; when False
    /// it shows the exact <see cref="ProgressPercent"/>.
    /// </summary>
    public virtual bool ProgressIsIndeterminate { get; set; }

    /// <summary>
    /// Title line shown in the overlay.
    /// </summary>
    public virtual string OverlayTitle { get; set; }

    /// <summary>
    /// Live sub-step status rendered in the overlay.
    /// </summary>
    public virtual string TestStepStatus { get; set; }

    /// <summary>
    /// Whether to use BCP files for Epicor imports.
    /// </summary>
    public virtual bool EpicorUseBcpFiles { get; set; }

    /// <summary>
    /// Whether to intermittently stream Epicor data to product API during import.
    /// </summary>
    public virtual bool EpicorUseStreamingImport { get; set; }

    /// <summary>
    /// Gets the list of available store numbering display modes.
    /// Used for populating the store number format combobox.
    /// </summary>
    public virtual List<KeyValuePair<string, StoreNumberDisplayMode>> StoreNumberDisplayOptions { get; }

    /// <summary>
    /// Gets or sets the selected store numbering display mode.
    /// Controls how store numbers are formatted throughout the UI.
    /// </summary>
    public virtual StoreNumberDisplayMode SelectedStoreNumberDisplayMode { get; set; }

    /// <summary>
    /// Gets the list of store number sorting preferences for selection box entries.
    /// Used for populating the store number sorting combobox.
    /// </summary>
    public virtual List<KeyValuePair<string, StoreNumberSortPreference>> StoreNumberSortOptions { get; }

    /// <summary>
    /// Gets or sets the selected sorting preference for store number entries.
    /// </summary>
    public virtual StoreNumberSortPreference SelectedStoreNumberSortPreference { get; set; }

    #endregion

    #region Property Change Handlers

    /// <summary>
    /// Any FTP IP address edit invalidates a prior verification.
    /// </summary>
    protected void OnFtpIpAddressChanged()
    {
        if (_isLoading) return;
        // Editing any FTP field clears the verified badge, but loading or restoring values does
        // not clear it here.
        IsVerified = false;
    }

    /// <summary>
    /// Any FTP port edit invalidates a prior verification.
    /// </summary>
    protected void OnFtpPortChanged()
    {
        if (_isLoading) return;
        IsVerified = false;
    }

    /// <summary>
    /// Any FTP username edit invalidates a prior verification.
    /// </summary>
    protected void OnFtpUsernameChanged()
    {
        if (_isLoading) return;
        IsVerified = false;
    }

    /// <summary>
    /// Any FTP password edit invalidates a prior verification.
    /// </summary>
    protected void OnFtpPasswordChanged()
    {
        if (_isLoading) return;
        IsVerified = false;
    }

    /// <summary>
    /// Any SSL toggle invalidates a prior verification (it changes the FTP transport),
    /// and persists the new value.
    /// </summary>
    protected void OnUseSecureFtpChanged()
    {
        if (_isLoading) return;
        IsVerified = false;
        // Only the secure-FTP flag and server type are saved on change. The IP, port, username and
        // password are saved when diagnostics run or a restore happens.
        applicationSettingsService.SetValueAsync(ApplicationSettingKey.UseSecureFtp, UseSecureFtp);
    }

    /// <summary>
    /// Persists the server type: SCO stores "S", Linux stores "L".
    /// </summary>
    protected void OnSelectedServerTypeChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValueAsync(
            ApplicationSettingKey.WinSystemType,
            SelectedServerType == "SCO" ? "S" : "L");
    }

    /// <summary>
    /// Called when Epicor use BCP files setting changes.
    /// </summary>
    protected void OnEpicorUseBcpFilesChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValue(ApplicationSettingKey.UseBcpFilesForEpicorImport, EpicorUseBcpFiles);
    }

    /// <summary>
    /// Called when Epicor streaming import setting changes.
    /// </summary>
    protected void OnEpicorUseStreamingImportChanged()
    {
        if (_isLoading) return;
        applicationSettingsService.SetValueAsync(ApplicationSettingKey.UseIntermittentStreamingImport, EpicorUseStreamingImport);
    }

    /// <summary>
    /// Called when selected store numbering mode changes.
    /// Persists to ApplicationSettings and invalidates cached selection boxes.
    /// </summary>
    protected void OnSelectedStoreNumberDisplayModeChanged()
    {
        if (_isLoading) return;

        // Persist to ApplicationSettings
        applicationSettingsService.SetValueAsync(
            ApplicationSettingKey.StoreNumberDisplayMode,
            SelectedStoreNumberDisplayMode);

        // Force Selection Box regeneration on next load
        RequiresSelectionBoxRebuild = true;
    }

    /// <summary>
    /// Called when selected store number sorting preference changes.
    /// Persists to ApplicationSettings and invalidates cached selection boxes.
    /// </summary>
    protected void OnSelectedStoreNumberSortPreferenceChanged()
    {
        if (_isLoading) return;

        // Persist to ApplicationSettings
        applicationSettingsService.SetValueAsync(
            ApplicationSettingKey.StoreNumberSortPreference,
            SelectedStoreNumberSortPreference);

        // Force Selection Box regeneration on next load
        RequiresSelectionBoxRebuild = true;
    }
    #endregion

    #region Methods

    // Test Connection and Troubleshoot Connection both run the same FTP diagnostics;
    // they differ only in whether a passing run also counts as a verification.
    // Warnings do not require attention, so they verify.
    public Task TestAndSaveConnection() => RunFtpDiagnosticsToReportAsync(markVerified: true, overlayTitle: "Running FTP Diagnostics...");

    /// <summary>
    /// Indicates whether a diagnostic run is currently possible.
    /// </summary>
    public bool CanTroubleshootConnection()
    {
        return !IsTesting;
    }

    /// <summary>
    /// Runs the FTP diagnostics and shows the report without marking the connection verified.
    /// </summary>
    [Command]
    public Task TroubleshootConnection() => RunFtpDiagnosticsToReportAsync(markVerified: false, overlayTitle: "Running Connection Diagnostics...");

    /// <summary>
    /// Runs the multi-step FTP diagnostics through <see cref="ILocalNetworkService"/> and opens
    /// the readable report.
    ///
    /// <paramref name="markVerified"/> is true for the "will this sync work?" action: the run
    /// only counts if the overall result isn't a Failure (a Warning still verifies).
    /// </summary>
    private async Task RunFtpDiagnosticsToReportAsync(bool markVerified, string overlayTitle)
    {
        // Nothing is persisted or run without a server address.
        if (string.IsNullOrWhiteSpace(FtpIpAddress))
        {
            MessageBox.Show(
                "Please enter an FTP IP address.",
                "FTP Connection",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // Persist current field values so the next FTP-touching call uses them.
        applicationSettingsService.SetValue(ApplicationSettingKey.FtpIpAddress, FtpIpAddress ?? string.Empty);
        applicationSettingsService.SetValue(ApplicationSettingKey.FtpUsername, FtpUsername ?? string.Empty);
        applicationSettingsService.SetValue(ApplicationSettingKey.FtpPassword, FtpPassword ?? string.Empty);
        applicationSettingsService.SetValue(ApplicationSettingKey.FtpPort, FtpPort ?? string.Empty);

        ConnectionDiagnosticReport report = null;
        try
        {
            IsTesting = true;
            // Only a verifying run clears the badge up front, so a failed or thrown run can't
            // leave an old "verified" badge showing.
            if (markVerified) IsVerified = false;
            ProgressIsIndeterminate = false;
            ProgressPercent = 0;
            OverlayTitle = overlayTitle;
            TestStepStatus = "Starting diagnostics...";

            var request = new FtpDiagnosticRequest
            {
                Server = FtpIpAddress,
                Port = int.TryParse(FtpPort, out var port) ? port : 21,
                Username = FtpUsername,
                Password = FtpPassword,
                UseSecureFtp = UseSecureFtp,
                ServerType = SelectedServerType,
                StoreNumber = applicationSettingsService.GetValue(ApplicationSettingKey.StoreNumber, string.Empty),
                MachineName = Environment.MachineName,
                AppVersion = AlveTroVersionSettings.ProgramVersionSemVer,
            };

            report = await localNetworkService.RunFtpDiagnosticsAsync(
                request,
                e => OnUi(() =>
                {
                    TestStepStatus = e.Message;           // sub-step for the overlay
                    ProgressPercent = e.Progress;         // exact % where the engine reports it
                }));

            // Any result other than Fail counts as verified, so a Warning still verifies.
            var verified = report.Overall != DiagnosticStatus.Fail;
            if (markVerified)
            {
                IsVerified = verified;
                if (verified)
                {
                    // The credentials are only reported to the cloud when the run both verifies
                    // and passes; the call is fire-and-forget.
                    _ = posCredentialService.ReportConnectionAsync(PosCredentialDescriptor.ForEpicorFtp(
                        host: FtpIpAddress,
                        port: FtpPort,
                        username: FtpUsername,
                        password: FtpPassword,
                        useSecureFtp: UseSecureFtp,
                        serverType: SelectedServerType));
                }
            }

            logger.LogInformation("FTP diagnostics finished: overall={Overall}", report.Overall);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error running FTP diagnostics");
            MessageBox.Show(
                $"Error running FTP diagnostics: {ex.Message}",
                "FTP Connection",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsTesting = false;
            // The overlay goes back to an indeterminate bar for the next use.
            ProgressIsIndeterminate = true;
        }

        // The report is shown after the finally block, so the overlay is already gone; nothing is
        // shown after an exception.
        if (report is not null)
        {
            ConnectionReportWindow.ShowReport(
                "FTP Connection Diagnostics",
                $"{report.OverallGlyph}  {report.OverallLine}",
                report.ToPlainText(),
                isError: report.Overall == DiagnosticStatus.Fail);
        }
    }

    /// <summary>
    /// If no Application is running, the update is skipped.
    /// </summary>
    private static void OnUi(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);

    /// <summary>
    /// Indicates whether a cloud restore is currently possible (not while an FTP test is running).
    /// </summary>
    public bool CanRestoreFtpFromCloud()
    {
        return !IsTesting;
    }

    /// <summary>
    /// Restores the most recently connected Epicor FTP credentials saved in the cloud and applies
    /// them to the form (IP, username, password, port, secure-FTP flag, server type) and to
    /// the underlying application settings.
    /// </summary>
    [Command]
    public async Task RestoreFtpFromCloud()
    {
        // A null secret means nothing was fetched, and the form is left unchanged.
        var secret = await restoreCoordinator.PickAndFetchAsync("Epicor", "Ftp");
        if (secret is null) return;

        // Unlike the TorlaTec restore, _isLoading is not set here, so each change handler runs.
        // The secure-FTP flag and server type save themselves through those handlers.
        FtpIpAddress = secret.ServerName;
        FtpUsername = secret.Username;
        FtpPassword = secret.Password;
        // A missing port keeps the current value, while a missing server type resets to "Linux"
        // and a missing secure flag resets to true.
        FtpPort = PosCredentialDescriptor.GetExtra(secret.ExtrasJson, "Port") ?? FtpPort;
        UseSecureFtp = PosCredentialDescriptor.GetExtraBool(secret.ExtrasJson, "UseSecureFtp", defaultValue: true);
        SelectedServerType = PosCredentialDescriptor.GetExtra(secret.ExtrasJson, "ServerType") ?? "Linux";

        // Persist immediately so later FTP calls use the new values.
        applicationSettingsService.SetValue(ApplicationSettingKey.FtpIpAddress, FtpIpAddress ?? string.Empty);
        applicationSettingsService.SetValue(ApplicationSettingKey.FtpUsername, FtpUsername ?? string.Empty);
        applicationSettingsService.SetValue(ApplicationSettingKey.FtpPassword, FtpPassword ?? string.Empty);
        applicationSettingsService.SetValue(ApplicationSettingKey.FtpPort, FtpPort ?? string.Empty);

        // Cleared until the operator runs Test & Save — the cached creds may be a touch
        // stale (the FTP server may have rotated the password) so we want a fresh
        // verification before sync runs again.
        IsVerified = false;

        logger.LogInformation("Restored Epicor FTP connection from cloud (Id={Id})", secret.Id);

        MessageBox.Show(
            "FTP connection restored from the cloud. Click Test & Save Connection to verify.",
            "Restore Connection",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Loads Epicor POS settings.
    /// </summary>
    public async Task LoadSettingsAsync()
    {
        IsBusy = true;
        _isLoading = true;

        try
        {
            if (SingleMainTableOption != null)
            {
                // This option is loaded before the FTP fields only when it is set.
                await SingleMainTableOption.LoadAsync();
            }

            // Load FTP settings
            FtpIpAddress = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.FtpIpAddress, string.Empty);
            FtpPort = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.FtpPort, string.Empty);
            FtpUsername = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.FtpUsername, string.Empty);
            FtpPassword = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.FtpPassword, string.Empty);
            UseSecureFtp = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.UseSecureFtp, defaultValue: true);

            var winSystemType = await applicationSettingsService
                .GetValueAsync(
                    ApplicationSettingKey.WinSystemType,
                    "L");
            // Only "S" maps to SCO, and any other stored value shows as Linux; this is the reverse
            // of OnSelectedServerTypeChanged.
            SelectedServerType = winSystemType == "S" ? "SCO" : "Linux";

            if (InnerViewModel.UseMySqlCompass == true)
            {

                // While _isLoading is set, the MySQL state from the inner view model is written
                // straight into settings.
                applicationSettingsService.SetValue(ApplicationSettingKey.UseMySqlCompass, true);
                InnerViewModel.ImportEpicorDataUsingMySqlImportManager = true;

            }
            EpicorUseBcpFiles = applicationSettingsService.GetValue(
                ApplicationSettingKey.UseBcpFilesForEpicorImport, false);

            EpicorUseStreamingImport = applicationSettingsService.GetValue(
                ApplicationSettingKey.UseIntermittentStreamingImport, false);

            // Load store numbering display mode preference
            SelectedStoreNumberDisplayMode = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.StoreNumberDisplayMode,
                StoreNumberDisplayMode.NumericOnly);

            // Load store number sorting preference for pricing selection dropdown
            SelectedStoreNumberSortPreference = await applicationSettingsService.GetValueAsync(
                ApplicationSettingKey.StoreNumberSortPreference,
                default(StoreNumberSortPreference));

            logger.LogDebug("Epicor settings loaded");
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a failed load can leave the form partly filled.
            logger.LogError(ex, "Error loading Epicor settings");
        }
        finally
        {
            _isLoading = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Saves Epicor POS settings.
    /// </summary>
    public Task SaveSettingsAsync()
    {
        // Settings are saved on each property change
        return Task.CompletedTask;
    }

    #endregion
}
