/*
 * Edits, checks and saves the MySQL connection settings behind a DevExpress POCO view model, whose
 * virtual properties become bindable and whose [Command] methods become commands, with CanX
 * methods gating them. The constructor fills the form from the injected connection detail, then
 * from the defaults, then from literals, and reads the remaining options from application
 * settings. SaveAndTest, TroubleshootConnection and RestoreFromCloud all write the form through
 * PersistSettingsAsync before acting on it. The tests, scans and diagnostics share the IsTesting
 * flag and the overlay properties, and each report is shown only after its overlay is cleared.
 */
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Diagnostics;
using System.Text;
using System.Windows;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.DataImport.Services;
using AlveTro.Models.EpicorCompass;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using Microsoft.Extensions.Logging;
using DevExpress.Mvvm;

namespace AlveTro.ViewModels;

[POCOViewModel]
public class MySqlConnectionDetailViewModel : ViewModelBase, IMySqlConnectionDetail
{
    private readonly ILocalNetworkService localNetworkService;
    private readonly ILogger<MySqlConnectionDetailViewModel> logger;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly IMySqlConnectionAvailabilityService mySqlConnectionAvailabilityService;
    private readonly IPosCredentialService posCredentialService;
    private readonly IPosConnectionRestoreCoordinator restoreCoordinator;
    private readonly MySqlConnectionDefaults connectionDefaults;
    /// <summary>
    /// Stays false until the constructor's last line, so that the property assignments made while
    /// loading do not write the same values straight back to application settings.
    /// </summary>
    private bool loaded;
    private bool importEpicorDataUsingMySqlImportManager;
    private bool useMySqlCompass;
    /// <summary>
    /// Kept so that CopyDiagnosticReport can copy the most recent diagnostics after the report
    /// window has closed; it remains null until a troubleshooting run finishes.
    /// </summary>
    private ConnectionDiagnosticReport? lastDiagnosticReport;

    public virtual string Database { get; set; } = string.Empty;
    public virtual string Port { get; set; } = string.Empty;
    public virtual string PrimeVendorPipe { get; set; } = string.Empty;
    public virtual string Pwd { get; set; } = string.Empty;
    public virtual string Server { get; set; } = string.Empty;
    public virtual string Uid { get; set; } = string.Empty;
    /// <summary>
    /// "SslNone" and "PublicKeyRetrieval" change the generated connection string; "Auto" and any
    /// other value add nothing to it.
    /// </summary>
    public virtual string AuthPlugin { get; set; } = "Auto";
    public virtual string TestStepStatus { get; set; } = string.Empty;
    public virtual bool ProgressIsIndeterminate { get; set; } = true;
    public virtual string OverlayTitle { get; set; } = "Testing MySQL Connection...";
    public virtual ObservableCollection<MySqlServerScanResult> DiscoveredServers { get; set; } = [];
    public virtual ObservableCollection<ConnectionDiagnosticStep> DiagnosticSteps { get; set; } = [];
    public virtual string DiagnosticOverallLine { get; set; } = string.Empty;
    public virtual string TestResultServerLine { get; set; } = string.Empty;
    public virtual string TestResultDatabaseLine { get; set; } = string.Empty;
    public virtual string TestResultSummaryLine { get; set; } = string.Empty;
    public virtual ObservableCollection<StoreSkuCount> TestResultStores { get; set; } = [];

    public MySqlConnectionDetailViewModel(
        ILogger<MySqlConnectionDetailViewModel> logger,
        IMySqlCompassLocalDataService mySqlCompassLocalDataService,
        IMySqlConnectionDetail mySqlConnectionDetail,
        IGlobalFileConfigService globalFileConfigService,
        ILocalNetworkService localNetworkService,
        ApplicationSettingsService applicationSettingsService,
        IMySqlConnectionAvailabilityService mySqlConnectionAvailabilityService,
        IPosCredentialService posCredentialService,
        IPosConnectionRestoreCoordinator restoreCoordinator,
        MySqlConnectionDefaults connectionDefaults)
    {
        this.localNetworkService = localNetworkService;
        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
        this.mySqlConnectionAvailabilityService = mySqlConnectionAvailabilityService;
        this.posCredentialService = posCredentialService;
        this.restoreCoordinator = restoreCoordinator;
        this.connectionDefaults = connectionDefaults;

        // Each value comes from the first non-blank source. For example, a detail Server of "   "
        // with a default Server of "db1" gives "db1". If every source is blank, Coalesce returns
        // null and the field becomes empty.
        Server = Coalesce(mySqlConnectionDetail?.Server, connectionDefaults?.Server) ?? string.Empty;
        Uid = Coalesce(mySqlConnectionDetail?.Uid, connectionDefaults?.Uid) ?? string.Empty;
        Pwd = Coalesce(mySqlConnectionDetail?.Pwd, connectionDefaults?.Pwd) ?? string.Empty;
        Port = Coalesce(mySqlConnectionDetail?.Port, connectionDefaults?.Port, "3306") ?? string.Empty;
        Database = Coalesce(mySqlConnectionDetail?.Database, connectionDefaults?.Database, "EAGLEDW") ?? string.Empty;
        // This setter runs while loaded is still false, so it is not persisted here. When the
        // value is false, the setter also clears the dependent import flags.
        UseMySqlCompass = mySqlConnectionDetail?.UseMySqlCompass ?? false;
        if (UseMySqlCompass)
        {
            // Read only when Compass is on, because the UseMySqlCompass setter has already forced
            // this flag off otherwise.
            ImportEpicorDataUsingMySqlImportManager = mySqlConnectionDetail?.ImportEpicorDataUsingMySqlImportManager ?? false;
        }

        UseAverageCost = applicationSettingsService.GetValue(ApplicationSettingKey.UseAverageCost, defaultValue: false);
        ExportMySqlRawData = applicationSettingsService.GetValue(ApplicationSettingKey.ExportMySqlRawData, defaultValue: false);
        PrimeVendorPipe = mySqlConnectionDetail?.PrimeVendorPipe ?? string.Empty;

        AuthPlugin = applicationSettingsService.GetValue(ApplicationSettingKey.MySqlAuthPlugin, defaultValue: "Auto");
        UseMySqlConnector = applicationSettingsService.GetValue(ApplicationSettingKey.UseMySqlConnector, defaultValue: true);

        // From this point on, the change handlers and the UseMySqlCompass setter save each user
        // edit to application settings.
        loaded = true;
    }

    /// <summary>
    /// Returns the first value that is neither null nor whitespace, or null when there is none.
    /// Blank strings are therefore treated the same as missing ones.
    /// </summary>
    private static string? Coalesce(params string?[] values) => Array.Find(values, v => !string.IsNullOrWhiteSpace(v));

    /// <summary>
    /// Formats one connection string key/value pair, quoting the value when it holds characters
    /// that the connection string syntax treats specially.
    /// </summary>
    private static string Kv(string key, string? value)
    {
        var sb = new StringBuilder();
        // Quoting matters for credentials. A password containing a semicolon would otherwise end
        // its pair early and change how the remaining pairs are parsed.
        DbConnectionStringBuilder.AppendKeyValuePair(sb, key, value ?? string.Empty);
        return sb.ToString();
    }

    public virtual bool ShowPassword { get; set; }

    /// <summary>
    /// Server is left as it is, so only the port, database and credentials go back to their
    /// defaults.
    /// </summary>
    [Command]
    public void ResetToDefaults()
    {
        // Port and Database fall back to literals when the defaults are blank. Uid and Pwd use ??
        // instead, so a whitespace default is kept as it is.
        Port = Coalesce(connectionDefaults?.Port, "3306") ?? string.Empty;
        Database = Coalesce(connectionDefaults?.Database, "EAGLEDW") ?? string.Empty;
        Uid = connectionDefaults?.Uid ?? string.Empty;
        Pwd = connectionDefaults?.Pwd ?? string.Empty;
    }

    public virtual string MySqlConnectionString
    {
        get
        {
            // A non-empty raw connection string in settings takes precedence over every field on
            // this form, including AuthPlugin and the timeout.
            var rawConnectionString = applicationSettingsService.GetValue(
                ApplicationSettingKey.MySqlConnectionString,
                defaultValue: string.Empty);
            if (!string.IsNullOrEmpty(rawConnectionString))
            {
                return rawConnectionString;
            }

            var commandTimeout = applicationSettingsService.GetValue(ApplicationSettingKey.MySqlCommandTimeoutSeconds, defaultValue: 600);
            // A zero or negative stored timeout is replaced with 600 seconds, so that the Default
            // Command Timeout value is always positive.
            if (commandTimeout <= 0)
            {
                commandTimeout = 600;
            }

            var baseConnString =
                $"{Kv("Server", Server)};{Kv("Port", Port)};{Kv("Database", Database)};{Kv("Uid", Uid)};{Kv("Pwd", Pwd)};Convert Zero Datetime=true;Connect Timeout=300;Default Command Timeout={commandTimeout}";

            // "PublicKeyRetrieval" adds both options. "Auto" and any unrecognised value leave the
            // base string unchanged.
            return AuthPlugin switch
            {
                "SslNone" => baseConnString + ";SslMode=None",
                "PublicKeyRetrieval" => baseConnString + ";SslMode=None;AllowPublicKeyRetrieval=True",
                _ => baseConnString
            };
        }
    }

    public virtual bool ExportMySqlRawData { get; set; }

    public virtual bool UseAverageCost { get; set; }

    public virtual bool UseMySqlConnector { get; set; }

    /// <summary>
    /// DevExpress calls this by convention after UseMySqlConnector changes. The save is started
    /// without being awaited, so the setter returns immediately.
    /// </summary>
    protected void OnUseMySqlConnectorChanged()
    {
        if (!loaded) return;
        applicationSettingsService.SetValueAsync(ApplicationSettingKey.UseMySqlConnector, UseMySqlConnector.ToString());
    }

    /// <summary>
    /// Follows the same convention as OnUseMySqlConnectorChanged, and the loaded guard skips the
    /// assignment made in the constructor.
    /// </summary>
    protected void OnUseAverageCostChanged()
    {
        if (!loaded) return;
        applicationSettingsService.SetValueAsync(ApplicationSettingKey.UseAverageCost, UseAverageCost.ToString());
    }

    public virtual bool UseMySqlThreeDigitStoreNumbers { get; set; }

    public virtual bool UseMySqlBigLittleReplacement { get; set; }

    /// <summary>
    /// Turning this on clears the three-digit store number and big/little replacement options;
    /// turning it off leaves them as they are.
    /// </summary>
    public virtual bool ImportEpicorDataUsingMySqlImportManager
    {
        get => importEpicorDataUsingMySqlImportManager;
        set
        {
            importEpicorDataUsingMySqlImportManager = value;
            if (importEpicorDataUsingMySqlImportManager)
            {
                UseMySqlThreeDigitStoreNumbers = false;
                UseMySqlBigLittleReplacement = false;
            }

            // The setter is hand-written, so it raises the change notification itself to keep
            // bindings current.
            RaisePropertyChanged(nameof(ImportEpicorDataUsingMySqlImportManager));
        }
    }

    public virtual bool UseMySqlCompass
    {
        get => useMySqlCompass;
        set
        {
            useMySqlCompass = value;
            // Turning Compass off clears all three dependent options. This goes through the
            // ImportEpicor setter, which raises its own notification.
            if (!useMySqlCompass)
            {
                ImportEpicorDataUsingMySqlImportManager = false;
                UseMySqlThreeDigitStoreNumbers = false;
                UseMySqlBigLittleReplacement = false;
            }

            RaisePropertyChanged(nameof(UseMySqlCompass));

            // Only this setting is saved at once. The other Compass-related flags are saved by
            // PersistSettingsAsync.
            if (loaded)
            {
                applicationSettingsService.SetValueAsync(
                    ApplicationSettingKey.UseMySqlCompass,
                    useMySqlCompass.ToString());
            }
        }
    }

    public virtual bool IsTesting { get; set; }
    public virtual bool IsVerified { get; set; }
    public virtual int ProgressPercent { get; set; }
    public virtual MySqlServerScanResult? SelectedDiscoveredServer { get; set; }
    public virtual bool IsNetworkBrowseVisible { get; set; }
    public virtual bool HasDiagnosticReport { get; set; }
    public virtual bool DiagnosticIsError { get; set; }
    public virtual bool HasTestResult { get; set; }
    public virtual bool TestResultIsError { get; set; }

    /// <summary>
    /// Disables the command while any test, scan or diagnostic run has the overlay active, so the
    /// operations cannot overlap.
    /// </summary>
    public bool CanSaveAndTest() => !IsTesting;

    [Command]
    public async Task SaveAndTest()
    {
        string? reportText = null;
        var reportHeadline = string.Empty;
        var reportIsError = false;
        try
        {
            // Clears the previous result before starting, so a failure partway through cannot
            // leave an old success showing.
            IsTesting = true;
            IsVerified = false;
            HasTestResult = false;
            TestResultIsError = false;
            TestResultServerLine = string.Empty;
            TestResultDatabaseLine = string.Empty;
            TestResultSummaryLine = string.Empty;
            TestResultStores.Clear();

            TestStepStatus = "Saving settings...";
            // Normalize dependent flags before persisting so they cannot leave an invalid state.
            if (UseMySqlCompass && ImportEpicorDataUsingMySqlImportManager)
            {
                UseMySqlThreeDigitStoreNumbers = false;
                UseMySqlBigLittleReplacement = false;
            }
            else if (!UseMySqlCompass)
            {
                ImportEpicorDataUsingMySqlImportManager = false;
                UseMySqlThreeDigitStoreNumbers = false;
                UseMySqlBigLittleReplacement = false;
            }

            // Settings are saved before the test, so they are kept even when the connection fails.
            // This is why both report headlines say "settings saved".
            await PersistSettingsAsync();

            // When MySql/Compass is disabled, skip the actual connection test.
            Result<MySqlConnectionTestResult>? connectionTestResult = null;
            var connectionTestSucceeded = false;

            // Returning here still runs the finally block. Because reportText stays null, no
            // report window opens.
            if (!UseMySqlCompass)
            {
                logger.LogInformation("MySql/Compass settings saved (disabled, test skipped)");
                TestStepStatus = "Settings saved. Connection test skipped (MySql/Compass is disabled).";
                return;
            }
            else
            if (Debugger.IsAttached)
            {
                TestStepStatus = "Simulating connection (debugger attached)...";
                await Task.Delay(2000);
                connectionTestSucceeded = true;
            }
            else
            {
                TestStepStatus = "Step 1: Checking TCP port...";
                // The whole connection string is passed, including a raw override from settings if
                // there is one, instead of the separate form fields.
                connectionTestResult = await localNetworkService.TestMySqlConnectionAsync(MySqlConnectionString);
                connectionTestSucceeded = connectionTestResult.IsSuccess;

                // These statuses are temporary. On success they are replaced below by a more
                // specific message.
                if (connectionTestSucceeded &&
                    connectionTestResult.Value is { ConnectedWithNoPassword: true })
                {
                    TestStepStatus = "Connected (no password).";
                }
                else if (connectionTestSucceeded &&
                         connectionTestResult.Value is { SuggestedConnectionString: not null })
                {
                    TestStepStatus = "Connected via fallback.";
                }
                else
                {
                    TestStepStatus = connectionTestSucceeded ? "Connected." : "Connection failed.";
                }
            }

            if (connectionTestSucceeded)
            {
                IsVerified = true;
                // Clears any earlier unavailable mark, so other code can use the connection again.
                mySqlConnectionAvailabilityService.Reset();
                logger.LogInformation("MySql connection test succeeded");
                // Started without being awaited; the discard leaves the report running on its own
                // while the UI continues.
                _ = posCredentialService.ReportConnectionAsync(PosCredentialDescriptor.ForEpicorMySql(
                    Server, Port, Database, Uid, Pwd, AuthPlugin));

                var testValue = connectionTestResult?.Value;
                var hostname = testValue?.ServerHostname ?? Server ?? string.Empty;
                var version = testValue?.ServerVersion ?? string.Empty;
                // Shows the hostname alone when no version is reported. Otherwise the hostname and
                // version are separated by a dash.
                TestResultServerLine = string.IsNullOrEmpty(version)
                    ? hostname
                    : $"{hostname}  —  MySQL {version}";
                TestResultDatabaseLine = testValue?.CurrentDatabase ?? Database ?? string.Empty;

                if (testValue is { StoreSkuCounts.Count: > 0 })
                {
                    // N0 adds group separators in the current culture; for example, 12345 appears
                    // as "12,345".
                    TestResultSummaryLine =
                        $"{testValue.StoreCount} store(s)  —  {testValue.TotalSkuCount:N0} total SKUs";
                    foreach (var store in testValue.StoreSkuCounts)
                    {
                        TestResultStores.Add(store);
                    }
                }
                else
                {
                    TestResultSummaryLine = "Connected — no SKU data found in IN table.";
                }

                // The no-password hint takes priority over any actionable message from the test.
                if (testValue?.ConnectedWithNoPassword == true)
                {
                    TestStepStatus = "Connected with no password. Consider clearing the Password field.";
                }
                else if (testValue?.ActionableMessage != null)
                {
                    TestStepStatus = testValue.ActionableMessage;
                }
                else
                {
                    TestStepStatus = "Connected successfully.";
                }

                TestResultIsError = false;
                HasTestResult = true;

                // Builds the plain-text report, leaving out the Database line when it is empty.
                var successReport = new List<string> { $"Server:    {TestResultServerLine}" };
                if (!string.IsNullOrEmpty(TestResultDatabaseLine))
                {
                    successReport.Add($"Database:  {TestResultDatabaseLine}");
                }
                successReport.Add($"Result:    {TestResultSummaryLine}");
                if (testValue is { StoreSkuCounts.Count: > 0 })
                {
                    successReport.Add(string.Empty);
                    successReport.Add("Stores:");
                    foreach (var store in testValue.StoreSkuCounts)
                    {
                        // The store name is left-aligned in 14 characters and the count
                        // right-aligned in 10, so the rows line up in a monospaced view.
                        successReport.Add($"  {store.Store,-14}{store.SkuCount,10:N0} SKUs");
                    }
                }

                reportText = string.Join(Environment.NewLine, successReport);
                reportHeadline = "✓ Connection successful — settings saved.";
                reportIsError = false;
            }
            else
            {
                // Marks the connection unavailable until a later successful test or diagnostic run
                // resets it.
                mySqlConnectionAvailabilityService.MarkUnavailable("Connection test failed");
                var firstException = connectionTestResult?.Exceptions?.FirstOrDefault();
                // The message is chosen in order: the test's actionable message, then the first
                // exception's message, then a fixed text.
                var errorMessage = connectionTestResult?.Value?.ActionableMessage
                                   ?? firstException?.Message ?? "Connection test failed";
                // Timeouts are logged as errors together with the exception. Other failures are
                // logged as warnings with the message only.
                if (AlveTro.Common.Helper.MySqlErrorHelper.IsCommandTimeout(firstException))
                {
                    logger.LogError(firstException, "MySql connection test timed out: {Error}", errorMessage);
                }
                else
                {
                    logger.LogWarning("MySql connection test failed: {Error}", errorMessage);
                }
                TestStepStatus = "Connection failed.";
                TestResultSummaryLine = errorMessage;
                TestResultIsError = true;
                HasTestResult = true;

                reportText = errorMessage;
                reportHeadline = "✗ Connection failed — settings saved. Verify the details and try again.";
                reportIsError = true;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error during MySql Save & Test");
            // An exception before reportText is set leaves it null, so the user sees only this
            // message box and no report window.
            MessageBox.Show($"Error: {ex.Message}", "Save & Test", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsTesting = false;
        }

        // Runs after the finally block, so the progress overlay is already cleared when the modal
        // report opens.
        if (reportText is not null)
        {
            ShowConnectionReport("Test & Save Connection", reportHeadline, reportText, reportIsError);
        }
    }

    [Command]
    public void SelectDiscoveredServer()
    {
        if (SelectedDiscoveredServer is null)
        {
            return;
        }
        // Copies only the IP address into Server. The port and credentials on the form are left
        // unchanged.
        Server = SelectedDiscoveredServer.IpAddress;
        IsNetworkBrowseVisible = false;
        DiscoveredServers.Clear();
    }

    [Command]
    public void DismissNetworkBrowse()
    {
        IsNetworkBrowseVisible = false;
        DiscoveredServers.Clear();
    }

    public bool CanScanNetwork() => !IsTesting;

    [Command]
    public async Task ScanNetwork()
    {
        var scanTargets = new List<string>();
        // Validates the Server field as a private address; only a valid one is used as the scan
        // target.
        var ipValidation = localNetworkService.BaseIpAddress(Server ?? string.Empty);

        if (!ipValidation.IsSuccess)
        {
            if (MessageBox.Show(
                    $"'{Server}' is not a valid private IP address.\n\nScan using this machine's local network address(es) instead?",
                    "Network Scan", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // Only used when the user agrees, and may add several addresses, each scanned in
                // turn below.
                var localIps = localNetworkService.GetLocalIPAddresses();
                if (localIps?.Count > 0)
                {
                    scanTargets.AddRange(localIps);
                }
            }
        }
        else
        {
            scanTargets.Add(Server);
        }

        // Covers a declined prompt as well as a machine where no local addresses are returned.
        if (scanTargets.Count == 0)
        {
            MessageBox.Show("No addresses to scan.", "Network Scan", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var confirmed = MessageBox.Show(
            $"Scan for MySQL servers on:\n\n\t{string.Join("\n\t", scanTargets)}\n\nThis may take 5–15 seconds.",
            "Network Scan", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirmed != MessageBoxResult.Yes)
        {
            return;
        }

        IsTesting = true;
        OverlayTitle = "Scanning Network for MySQL...";
        // A scan reports real progress, so the bar switches to a percentage until the finally
        // block restores it.
        ProgressIsIndeterminate = false;
        ProgressPercent = 0;
        TestStepStatus = "Scanning network for MySQL...";
        DiscoveredServers.Clear();
        IsNetworkBrowseVisible = false;

        try
        {
            var found = new List<MySqlServerScanResult>();

            foreach (var subnetAddress in scanTargets)
            {
                var result = await localNetworkService.ScanNetworkForMySql(
                    subnetAddress,
                    port: int.TryParse(Port, out var port) ? port : 3306,
                    uid: Uid,
                    pwd: Pwd,
                    200,
                    progressAction: (ProgressEventArgs e) =>
                    {
                        // Progress updates are sent to the UI dispatcher rather than written
                        // directly to the properties.
                        OnUi(() =>
                        {
                            TestStepStatus = e.Message;
                            ProgressPercent = e.Progress;
                        });
                    });

                // A target whose scan fails is skipped without a message, and results from the
                // other targets are still listed.
                if (result.IsSuccess)
                {
                    found.AddRange(result.Value);
                }
            }

            if (found.Count == 0)
            {
                MessageBox.Show("No MySQL servers found on the network.", "Network Scan", MessageBoxButton.OK,
                    MessageBoxImage.Information);
                TestStepStatus = string.Empty;
                return;
            }

            foreach (var item in found)
            {
                DiscoveredServers.Add(item);
            }

            IsNetworkBrowseVisible = true;
            // The found count includes every endpoint returned; the confirmed count includes only
            // those flagged as MySQL.
            var confirmedCount = found.Count(f => f.IsMySqlConfirmed);
            TestStepStatus = $"Found {found.Count} endpoint(s), {confirmedCount} confirmed MySQL. Select one below.";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Network scan error");
            MessageBox.Show($"Scan error: {ex.Message}", "Network Scan", MessageBoxButton.OK, MessageBoxImage.Error);
            TestStepStatus = string.Empty;
        }
        finally
        {
            IsTesting = false;
            // Puts the overlay back in its SaveAndTest state, so the next test shows the default
            // title and an indeterminate bar.
            ProgressIsIndeterminate = true;
            OverlayTitle = "Testing MySQL Connection...";
        }
    }

    public bool CanTroubleshootConnection() => !IsTesting;

    [Command]
    public async Task TroubleshootConnection()
    {
        ConnectionDiagnosticReport? report = null;
        try
        {
            IsTesting = true;
            OverlayTitle = "Running Connection Diagnostics...";
            ProgressIsIndeterminate = false;
            ProgressPercent = 0;
            TestStepStatus = "Starting diagnostics...";

            // Saves the form first, so the diagnostics and saved settings describe the same
            // connection.
            await PersistSettingsAsync();

            var request = new MySqlDiagnosticRequest
            {
                Server = Server,
                Port = int.TryParse(Port, out var diagNumericPort) ? diagNumericPort : 3306,
                Database = Database,
                Uid = Uid,
                Pwd = Pwd,
                ConnectionString = MySqlConnectionString,
                StoreNumber = applicationSettingsService.GetValue(ApplicationSettingKey.StoreNumber, string.Empty),
                MachineName = Environment.MachineName,
                AppVersion = AlveTroVersionSettings.ProgramVersionSemVer
            };

            report = await localNetworkService.RunMySqlDiagnosticsAsync(
                request,
                progressAction: (ProgressEventArgs e) =>
                {
                    OnUi(() =>
                    {
                        TestStepStatus = e.Message;
                        ProgressPercent = e.Progress;
                    });
                });

            lastDiagnosticReport = report;
            TestStepStatus = report.OverallLine;
            // Any overall result other than Fail clears the unavailable mark, just as a successful
            // Save & Test does.
            if (report.Overall != DiagnosticStatus.Fail)
            {
                mySqlConnectionAvailabilityService.Reset();
            }

            logger.LogInformation(
                "MySQL troubleshooter finished: overall={Overall}",
                report.Overall);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error running MySQL troubleshooter");
            MessageBox.Show($"Error running diagnostics: {ex.Message}", "Troubleshoot Connection", MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            IsTesting = false;
            ProgressIsIndeterminate = true;
            OverlayTitle = "Testing MySQL Connection...";
        }

        if (report is not null)
        {
            ShowConnectionReport(
                "Connection Diagnostics",
                report.OverallGlyph + "  " + report.OverallLine,
                report.ToPlainText(),
                isError: report.Overall == DiagnosticStatus.Fail);
        }
    }

    /// <summary>
    /// Stays false until a diagnostic run finishes without throwing.
    /// </summary>
    public bool CanCopyDiagnosticReport() => lastDiagnosticReport is not null;

    [Command]
    public void CopyDiagnosticReport()
    {
        if (lastDiagnosticReport is null)
        {
            return;
        }

        // When the clipboard cannot be set, the user is warned instead of seeing a success status.
        if (AlveTro.Services.ClipboardHelper.TrySetText(lastDiagnosticReport.ToPlainText(), logger))
        {
            TestStepStatus = "Diagnostic report copied to the clipboard.";
            return;
        }

        MessageBox.Show("Could not copy the report — the clipboard is in use by another application.", "Copy Report",
            MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private static void OnUi(Action action)
    {
        // BeginInvoke queues the action and returns at once. When no Application exists, the
        // null-conditional skips it.
        Application.Current?.Dispatcher.BeginInvoke(action);
    }

    private void ShowConnectionReport(string title, string headline, string reportText, bool isError)
    {
        // Every report is logged before being shown: failures as warnings, successes as
        // information.
        if (isError)
        {
            logger.LogWarning("{Title} — {Headline}{NewLine}{Report}",
                title, headline, Environment.NewLine, reportText);
        }
        else
        {
            logger.LogInformation("{Title} — {Headline}{NewLine}{Report}",
                title, headline, Environment.NewLine, reportText);
        }

        AlveTro.Views.ConnectionReportWindow.ShowReport(title, headline, reportText, isError);
    }

    public bool CanRestoreFromCloud() => !IsTesting;

    [Command]
    public async Task RestoreFromCloud()
    {
        // A null result means nothing was picked or fetched, so the form is left untouched.
        var secret = await restoreCoordinator.PickAndFetchAsync("Epicor", "Sql");
        if (secret is null)
        {
            return;
        }

        Server = secret.ServerName ?? string.Empty;
        Database = secret.DatabaseName ?? string.Empty;
        Uid = secret.Username ?? string.Empty;
        Pwd = secret.Password ?? string.Empty;
        // Without a Port extra the current port is kept. A missing AuthPlugin extra, by contrast,
        // resets it to "Auto".
        Port = PosCredentialDescriptor.GetExtra(secret.ExtrasJson, "Port") ?? Port;
        AuthPlugin = PosCredentialDescriptor.GetExtra(secret.ExtrasJson, "AuthPlugin") ?? "Auto";
        // The restored values are saved at once but not tested, so IsVerified is cleared until
        // Save & Test succeeds.
        await PersistSettingsAsync();
        IsVerified = false;
        TestStepStatus = "Connection restored from the cloud. Click Save & Test to verify.";
        logger.LogInformation("Restored Epicor MySQL connection from cloud (Id={Id})", secret.Id);
    }

    private async Task PersistSettingsAsync()
    {
        // Each write is awaited in turn, so the settings are stored in this order.
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.MySqlServer, Server ?? string.Empty);
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.MySqlUserId, Uid ?? string.Empty);
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.MySqlPassword, Pwd ?? string.Empty);
        // A null Port is saved as 3306, the same default used elsewhere in this class.
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.MySqlPort, Port ?? "3306");
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.MySqlDatabase, Database ?? string.Empty);
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.UseMySqlCompass, UseMySqlCompass.ToString());
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.ImportEpicorDataUsingMySqlImportManager, ImportEpicorDataUsingMySqlImportManager.ToString());
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.UseAverageCost, UseAverageCost.ToString());
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.ExportMySqlRawData, ExportMySqlRawData);
        // The expiry is set six hours ahead when raw export is on and six hours in the past when
        // off, so a disabled export already appears expired.
        if (ExportMySqlRawData)
        {
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.ExportMySqlRawDataUntil, DateTime.Now.AddHours(6));
        }
        else
        {
            await applicationSettingsService.SetValueAsync(ApplicationSettingKey.ExportMySqlRawDataUntil, DateTime.Now.AddHours(-6));
        }
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.MySqlPrimeVendorPipe, PrimeVendorPipe ?? string.Empty);
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.MySqlAuthPlugin, AuthPlugin ?? "Auto");
        await applicationSettingsService.SetValueAsync(ApplicationSettingKey.UseMySqlConnector, UseMySqlConnector.ToString());
    }
}
