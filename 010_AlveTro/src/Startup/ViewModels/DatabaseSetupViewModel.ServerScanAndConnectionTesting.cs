using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.SqlClient;
using AlveTro.Common.Models;
using AlveTro.Startup.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTro.Startup.Views;
using AlveTro.ViewModels.Presenters.SqlConfiguration;


namespace AlveTro.Startup.ViewModels;

public partial class DatabaseSetupViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Three-way failure-message resolver.
    /// Distinguishes "no SQL Server installed at all" from "installed but stopped" from
    /// "running but connection refused".
    /// Pure function: no I/O, no logging — easy to unit-test.
    /// </summary>
    internal static string DescribeConnectionFailure(SqlServiceDiagnostics diagnostics, int errorNumber, string rawMessage)
    {
        // Order matters: the "not installed" and "not running" checks come before the SQL error
        // number, because with no running service the error number says little about the real
        // cause.
        if (!diagnostics.AnyServicesInstalled)
        {
            return "Connection failed — no SQL Server is installed on this computer.";
        }

        if (!diagnostics.AnyServicesRunning)
        {
            var serviceNames = string.Join(", ", diagnostics.Services.Select(s => s.DisplayName));
            // No service names gives no suffix, avoiding an empty "()" in the message.
            var serviceSuffix = string.IsNullOrWhiteSpace(serviceNames) ? string.Empty : $" ({serviceNames})";
            return $"SQL Server is installed but not running{serviceSuffix}. Click \"Start SQL Server Service\" below, or start it from Windows Services.";
        }

        // -1 is the client-side timeout; 18456 is SQL Server's login failure; anything else falls
        // back to the raw driver message.
        return errorNumber switch
        {
            -1 => "Connection timeout. SQL Server is running but not responding.",
            2 => "Network path not found. Please verify the server name.",
            53 => "Could not connect. Please verify the server name and that remote connections are allowed.",
            18456 => "Login failed. Please check your username and password.",
            _ => $"Connection failed: {rawMessage}"
        };
    }

    /// <summary>
    /// Checks if SQL Server services are installed and running
    /// </summary>
    private async Task CheckAndReportSqlServicesAsync()
    {
        try
        {
            var diagnostics = await _sqlServerScanner.CheckSqlServerServicesAsync();

            HasSqlServiceInstalled = diagnostics.AnyServicesInstalled;
            SqlServiceStatusMessage = diagnostics.DiagnosticMessage;

            _logger.LogInformation(
                "SQL Service diagnostics: Installed={Installed}, Running={Running}, Message={Message}",
                diagnostics.AnyServicesInstalled,
                diagnostics.AnyServicesRunning,
                diagnostics.DiagnosticMessage
            );
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to check SQL Server services");
            // Clearing the message on failure hides a stale or partial diagnostic rather than
            // showing one that may be wrong.
            SqlServiceStatusMessage = string.Empty;
        }
    }


    /// <summary>
    /// Attempts a quick connection to the server's master database and queries
    /// for any databases with "AlveTro" in the name. Returns the list of
    /// matching database names, or an empty list if the probe fails, times out,
    /// or finds nothing.
    /// </summary>
    private async Task<List<string>> ProbeForAlveTroDatabasesAsync(SqlServerInstance server)
    {
        try
        {
            // Build the probe connection string explicitly so it doesn't inherit
            // SelectedServer state — probes run across ALL discovered instances
            // concurrently and must not bleed credentials/database between them.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = server.ServerName,
                InitialCatalog = "master",
                IntegratedSecurity = UseWindowsAuthentication,
                TrustServerCertificate = true,
                ConnectTimeout = 3
            };

            // SQL authentication credentials are only added when Windows authentication is off;
            // otherwise IntegratedSecurity alone decides the login.
            if (!UseWindowsAuthentication)
            {
                builder.UserID = UserName;
                builder.Password = Password;
            }

            using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync();

            // Case-insensitive substring match covers AlveTro_Default,
            // AlveTro_StoreXYZ, and any other naming variant.
            using var command = connection.CreateCommand();
            // The LIKE pattern escapes the underscore with [_] because a bare _ matches any single
            // character.
            command.CommandText = @"
                SELECT name FROM sys.databases
                WHERE name LIKE '%AlveTro%'
                   OR name LIKE '%Margin[_]Master%'
                ORDER BY name";
            command.CommandTimeout = 3;

            var databases = new List<string>();
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                databases.Add(reader.GetString(0));
            }

            _logger.LogInformation(
                "Probed {ServerName}: found {Count} AlveTro database(s)",
                server.ServerName, databases.Count);

            return databases;
        }
        catch (Exception ex)
        {
            // Non-fatal: server might be slow, blocked, or misconfigured.
            // Return empty so it sorts to the bottom rather than disappearing.
            _logger.LogDebug(ex, "Probe failed for {ServerName} — skipping", server.ServerName);
            // A failed probe returns an empty list, never null, so callers can read Count without
            // a null check.
            return new List<string>();
        }
    }

    /// <summary>
    /// Probes all discovered server instances concurrently for AlveTro
    /// databases and returns the first instance that has any. Returns null
    /// if there is only one instance, or no instance has AlveTro DBs.
    /// </summary>
    private async Task<SqlServerInstance?> FindBestServerWithAlveTroDbAsync()
    {
        // With zero or one instance there is nothing to choose between, so no probes run and the
        // caller keeps its own default.
        if (AvailableServers.Count <= 1)
            return null;

        _logger.LogInformation(
            "Multiple instances found ({Count}), probing for AlveTro databases...",
            AvailableServers.Count);

        // Snapshot the list before probing so the concurrent probes enumerate a fixed set even if
        // AvailableServers changes while they await.
        var serversToProbe = AvailableServers.ToList();
        var probeTasks = serversToProbe.Select(async server =>
            (server, dbs: await ProbeForAlveTroDatabasesAsync(server)));

        var results = await Task.WhenAll(probeTasks);
        // Task.WhenAll keeps results in the same order as serversToProbe, so FirstOrDefault picks
        // the earliest listed instance that has a match, not the fastest to answer. With three
        // instances where only the second and third hold databases, the second wins.
        var best = results.FirstOrDefault(r => r.dbs.Count > 0);

        // results are value tuples, so when nothing matches FirstOrDefault yields default with a
        // null server and empty dbs; checking best.server is how "no match" is detected.
        if (best.server != null)
        {
            _logger.LogInformation(
                "Smart selection: {ServerName} has AlveTro databases: {Databases}",
                best.server.ServerName, string.Join(", ", best.dbs));
            return best.server;
        }

        _logger.LogInformation("No instance has AlveTro databases — falling back to default selection");
        return null;
    }

    private async Task ExecuteScanLocalAsync()
    {
        // Detect if called from ExecuteScanNetworkAsync (which owns the outer flags)
        var wasAlreadyBusy = IsBusy;

        if (!wasAlreadyBusy)
        {
            IsBusy = true;
            BusyMessage = "Scanning local PC for SQL Server instances...";
        }

        IsScanning = true;
        DatabaseConfigStatusMessage = "Scanning local PC for SQL Server instances...";
        StatusMessage = string.Empty;

        try
        {
            var serversFound = await _sqlServerScanner.ScanLocalServerAsync();

            foreach (var instance in serversFound)
            {
                // Names are compared case-insensitively so rescans, or a local plus network scan,
                // never add the same instance twice.
                if (!AvailableServers.Any(s => s.ServerName.Equals(instance.ServerName, StringComparison.OrdinalIgnoreCase)))
                {
                    AvailableServers.Add(instance);
                }
            }

            if (AvailableServers.Count > 0)
            {
                NoSqlServerFound = false;

                if (AvailableServers.Count == 1)
                {
                    // Only one instance — auto-select it
                    SelectedServer = AvailableServers[0];
                    DatabaseConfigStatusMessage = $"Found 1 SQL Server instance on local PC";
                    _logger.LogInformation("Local scan found 1 instance, auto-selected: {ServerName}", SelectedServer.ServerName);

                    // Update busy message only if the caller owns the busy state
                    if (wasAlreadyBusy) BusyMessage = "Loading databases from selected server...";
                    await LoadExistingDatabasesAsync();
                }
                else if (SelectedServer == null)
                {
                    // Multiple instances, nothing selected yet - probe each for
                    // AlveTro databases and pick the one that has them.
                    var smartBest = await FindBestServerWithAlveTroDbAsync();
                    // With no database match the first listed instance is used, so a selection is
                    // always made once the list is non-empty.
                    SelectedServer = smartBest ?? AvailableServers[0];
                    DatabaseConfigStatusMessage = $"Found {AvailableServers.Count} SQL Server instance(s) on local PC";
                    _logger.LogInformation("Multiple instances found, auto-selected: {ServerName} (smart={IsSmart})",
                        SelectedServer.ServerName, smartBest != null);

                    if (wasAlreadyBusy) BusyMessage = "Loading databases from selected server...";
                    await LoadExistingDatabasesAsync();
                }
                else
                {
                    // Server already selected, just show count
                    DatabaseConfigStatusMessage = $"Found {AvailableServers.Count} SQL Server instance(s) on local PC";
                }

                _logger.LogInformation("Local scan completed, {Count} total instances in list", AvailableServers.Count);
            }
            else
            {
                // No servers found - clear state and check services
                SelectedServer = null;
                NoSqlServerFound = true;
                DatabaseConfigStatusMessage = $"No SQL Server instances found on local PC";
                // Warning level — a fresh-PC, no-SQL-Express install is an expected first-run
                // state, not an error.
                _logger.LogWarning("No SQL Server instances found on local PC");

                // Check SQL Server services status
                await CheckAndReportSqlServicesAsync();
            }
        }
        catch (Exception ex)
        {
            // Handle errors gracefully - don't crash the app
            _logger.LogError(ex, "Error scanning for local SQL Server instances");
            DatabaseConfigStatusMessage = "Error scanning for SQL Server instances";
            StatusMessage = $"Error during scan: {ex.Message}";
            IsStatusError = true;
        }
        finally
        {
            IsScanning = false;
            // Only the owner of the busy state clears it; IsScanning is always reset because this
            // method set it unconditionally.
            if (!wasAlreadyBusy)
            {
                IsBusy = false;
                BusyMessage = string.Empty;
            }
        }
    }

    /// <summary>
    /// This scan always owns the busy state, so the finally block clears it unconditionally.
    /// </summary>
    private async Task ExecuteScanNetworkAsync()
    {
        IsBusy = true;
        BusyMessage = "Scanning network for SQL Server instances... (this may take 10-30 seconds)";
        IsScanning = true;

        DatabaseConfigStatusMessage = "Scanning network for SQL Server instances... (this may take 10-30 seconds)";
        StatusMessage = string.Empty;

        try
        {
            var networkInstances = await _sqlServerScanner.ScanNetworkServersAsync();

            // Add network instances to list (avoid duplicates)
            foreach (var instance in networkInstances)
            {
                if (!AvailableServers.Any(s => s.ServerName.Equals(instance.ServerName, StringComparison.OrdinalIgnoreCase)))
                {
                    AvailableServers.Add(instance);
                }
            }

            if (AvailableServers.Count > 0)
            {
                NoSqlServerFound = false;
                
                if (AvailableServers.Count == 1)
                {
                    // Only one instance found - auto-select it
                    SelectedServer = AvailableServers[0];
                    DatabaseConfigStatusMessage = $"Found 1 SQL Server instance";
                    _logger.LogInformation("Network scan found 1 instance, auto-selected: {ServerName}", SelectedServer.ServerName);
                    
                    // Automatically load databases for the single instance
                    BusyMessage = "Loading databases from selected server...";
                    await LoadExistingDatabasesAsync();
                }
                else if (SelectedServer == null)
                {
                    // Multiple instances but nothing currently selected - auto-select first one
                    SelectedServer = AvailableServers[0];
                    // Local and network counts are derived from IsLocal; for example 4 instances
                    // with 1 local report "1 local and 3 network".
                    var localCount = AvailableServers.Count(s => s.IsLocal);
                    var networkCount = AvailableServers.Count - localCount;
                    DatabaseConfigStatusMessage = $"Found {localCount} local and {networkCount} network SQL Server instance(s)";
                    _logger.LogInformation("Multiple instances found, auto-selected first: {ServerName}", SelectedServer.ServerName);
                    
                    BusyMessage = "Loading databases from selected server...";
                    await LoadExistingDatabasesAsync();
                }
                else
                {
                    // User already selected an instance, just show the count
                    var localCount = AvailableServers.Count(s => s.IsLocal);
                    var networkCount = AvailableServers.Count - localCount;
                    DatabaseConfigStatusMessage = $"Found {localCount} local and {networkCount} network SQL Server instance(s)";
                }

                _logger.LogInformation("Network scan completed, {TotalCount} total instances in list", AvailableServers.Count);
            }
            else
            {
                // No servers found - clear state and check services
                SelectedServer = null;
                NoSqlServerFound = true;
                DatabaseConfigStatusMessage = $"No SQL Server instances found";
                // Warning level — a fresh-PC, no-SQL-Express install is an expected first-run
                // state, not an error.
                _logger.LogWarning("No SQL Server instances found on local PC or network");

                // Check SQL Server services status
                await CheckAndReportSqlServicesAsync();
            }
        }
        catch (Exception ex)
        {
            // Handle errors gracefully - don't crash the app
            _logger.LogError(ex, "Error scanning for network SQL Server instances");
            DatabaseConfigStatusMessage = "Error scanning for SQL Server instances";
            StatusMessage = $"Error during network scan: {ex.Message}";
            IsStatusError = true;
        }
        finally
        {
            IsScanning = false;
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    /// <summary>
    /// Opens the SQL Server installation dialog
    /// </summary>
    private async Task InstallSqlExpressAsync()
    {
        try
        {
            _logger.LogInformation("Opening SQL Server Express installation dialog");

            // Open the SQL configuration dialog
            await _sqlConfigurationPresenter.ShowSqlConfigurationAsync("No SQL Server instance was found. Use this dialog to install SQL Server Express.", null);

            // After the dialog closes, re-scan for instances
            _logger.LogInformation("SQL install dialog closed, re-scanning for SQL Server instances");
            // After the dialog closes a local rescan runs, so a fresh install shows up without the
            // user pressing Scan.
            await ExecuteScanLocalAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error opening SQL Server Express installation dialog");
            DatabaseConfigStatusMessage = $"Error: {ex.Message}";
            IsStatusError = true;
        }
    }

    /// <summary>
    /// Attempts to start all SQL Server services that are currently stopped.
    /// Requires elevation.
    /// </summary>
    private async Task StartSqlServiceAsync()
    {
        IsBusy = true;
        BusyMessage = "Starting SQL Server service...";
        StatusMessage = string.Empty;
        IsStatusError = false;

        try
        {
            _logger.LogInformation("Attempting to start SQL Server service(s)");

            var diagnostics = await _sqlServerScanner.CheckSqlServerServicesAsync();
            // Every service not reporting "Running" is tried, whatever its other status; the
            // comparison ignores case.
            var toStart = diagnostics.Services.Where(s => !s.Status.Equals("Running", StringComparison.OrdinalIgnoreCase)).ToList();

            bool anyStarted = false;
            foreach (var svc in toStart)
            {
                _logger.LogInformation("Starting service: {ServiceName}", svc.ServiceName);
                var result = await TryStartWindowsServiceAsync(svc.ServiceName);
                if (result)
                {
                    _logger.LogInformation("Service started: {ServiceName}", svc.ServiceName);
                    anyStarted = true;
                }
                else
                {
                    _logger.LogWarning("Failed to start service: {ServiceName}", svc.ServiceName);
                }
            }

            // Success means at least one service started; others may still have failed and are
            // only logged.
            if (anyStarted)
            {
                DatabaseConfigStatusMessage = "SQL Server service started. Scanning for instances...";
                // The short pause gives a just-started instance time to accept connections before
                // the rescan tries it.
                await Task.Delay(1500);
                // The local rescan runs while IsBusy is still true, so it leaves busy-state
                // cleanup to this method's finally block.
                await ExecuteScanLocalAsync();
            }
            else
            {
                StatusMessage = "Could not start SQL Server service. Try running AlveTro as Administrator, or start the service manually from Windows Services (services.msc).";
                IsStatusError = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error starting SQL Server service");
            StatusMessage = $"Error starting service: {ex.Message}";
            IsStatusError = true;
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    private async Task<bool> TryStartWindowsServiceAsync(string serviceName)
    {
        // ServiceController calls block, with WaitForStatus waiting up to 30 seconds, so they run
        // off the UI thread.
        return await Task.Run(() =>
        {
            try
            {
                using var controller = new ServiceController(serviceName);
                // An already running service counts as success without calling Start.
                if (controller.Status == ServiceControllerStatus.Running)
                    return true;

                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                // Status is read again after waiting; if the service is not yet Running it returns
                // false.
                return controller.Status == ServiceControllerStatus.Running;
            }
            catch (Exception ex)
            {
                // Any failure, such as missing rights or an unknown service name, becomes false so
                // the caller can try the remaining services.
                _logger.LogWarning(ex, "Could not start service {ServiceName}", serviceName);
                return false;
            }
        });
    }

    /// <summary>
    /// Runs SSMS detection on a background thread so the UI stays responsive.
    /// Only called when IsFirstRun.
    /// </summary>
    private async Task DetectSsmsInBackgroundAsync()
    {
        try
        {
            var ssmsService = _serviceProvider.GetService<ISsmsDetectionService>();
            // The detection service is optional; when it is not registered the banner stays
            // unchanged.
            if (ssmsService == null) return;

            var info = await ssmsService.DetectAsync();
            SsmsStatus = info.Status;
            // Unknown statuses show an empty string, not a stale value.
            SsmsVersionDisplay = info.Status switch
            {
                SsmsDetectionStatus.NotInstalled => "Not installed",
                SsmsDetectionStatus.NeedsUpgrade => $"v{info.Version} installed — v22 recommended",
                SsmsDetectionStatus.UpToDate => $"v{info.Version} ✓",
                _ => string.Empty
            };
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "SSMS detection background task failed");
        }
    }

    /// <summary>
    /// Tests the connection to the selected SQL Server
    /// </summary>
    private async Task TestConnectionAsync()
    {
        if (SelectedServer == null)
        {
            DatabaseConfigStatusMessage = "Please select a SQL Server first";
            IsStatusError = true;
            return;
        }

        IsBusy = true;
        BusyMessage = "Testing connection...";
        DatabaseConfigStatusMessage = "Testing connection...";
        StatusMessage = string.Empty;
        IsStatusError = false;

        try
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = SelectedServer.ServerName,
                InitialCatalog = "master",
                IntegratedSecurity = UseWindowsAuthentication,
                TrustServerCertificate = true,  // Allow connection with self-signed certificates
                ConnectTimeout = 10  // 10 second timeout for connection attempts
            };

            // For SQL authentication, blank credentials stop the test before any connection
            // attempt; this return still runs the finally that clears IsBusy.
            if (!UseWindowsAuthentication)
            {
                if (string.IsNullOrWhiteSpace(UserName) || string.IsNullOrWhiteSpace(Password))
                {
                    DatabaseConfigStatusMessage = "Please enter username and password";
                    IsStatusError = true;
                    return;
                }
                builder.UserID = UserName;
                builder.Password = Password;
            }

            using var connection = new SqlConnection(builder.ConnectionString);
            await connection.OpenAsync();

            // Mark connection as valid — enables the Create/Add/Activate button
            HasValidServerConnection = true;

            // Get server info if not already available
            if (string.IsNullOrEmpty(SelectedServer.Version))
            {
                var (instanceVersion, instanceEdition) = await Task.Run(() =>
                    _sqlServerScanner.GetServerInfo(SelectedServer.ServerName));

                SelectedServer.Version = instanceVersion;
                SelectedServer.Edition = instanceEdition;
            }

            // Show version warning on the already-selected card (don't replace the server name header)
            SelectedServerVersionWarning = GetVersionWarning(SelectedServer.Version, SelectedServer.SqlEdition);

            // Show shared-server caution if this is a default instance (MSSQLSERVER root)
            SharedServerWarning = GetSharedServerWarning(SelectedServer);

            DatabaseConfigStatusMessage = $"✓ Connection successful to {SelectedServer.DisplayName ?? SelectedServer.ServerName}";
            IsStatusError = false;

            // Load existing databases now that we have a valid connection
            BusyMessage = "Loading databases from selected server...";
            await LoadExistingDatabasesAsync();

            // Kick off SSMS detection in the background — banner updates progressively.
            // Only on first run.
            if (IsFirstRun)
                _ = DetectSsmsInBackgroundAsync();

            _logger.LogInformation("Successfully tested connection to {ServerName}", SelectedServer.ServerName);
        }
        catch (SqlException sqlEx)
        {
            _logger.LogError(sqlEx, "SQL connection test failed for {ServerName}", SelectedServer.ServerName);

            // Provide helpful error messages based on SQL error codes
            HasValidServerConnection = false; // Connection failed, disable Add/Activate button
            IsStatusError = true;

            // The SQL path builds its message from the service diagnostics and the error number;
            // the generic path below only shows the exception text.
            DatabaseConfigStatusMessage = "✗ " + await DescribeConnectionFailureAsync(sqlEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Connection test failed for {ServerName}", SelectedServer.ServerName);
            DatabaseConfigStatusMessage = $"✗ Connection failed: {ex.Message}";
            IsStatusError = true;
            HasValidServerConnection = false; // Connection failed, disable Add/Activate button
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    private void ApplyCredentialsToViewModel(Dictionary<string, string> credentials)
    {
        // Each field is applied separately so a missing key leaves only that field unchanged.
        ApplyStoreNumber(credentials);
        ApplyVendor(credentials);
        ApplyRsc(credentials);
        ApplyPosSystem(credentials);
        ApplyStoreName(credentials);
    }

    private void ApplyStoreNumber(Dictionary<string, string> credentials)
    {
        // A missing or blank value keeps the current StoreNumber and its unverified flag as they
        // are.
        if (credentials.TryGetValue("STORENUMBER", out var storeNumber) && !string.IsNullOrWhiteSpace(storeNumber))
        {
            // The flag is cleared before the property is set, so anything reacting to StoreNumber
            // already sees it as verified.
            _storeNumberIsUnverified = false;
            StoreNumber = storeNumber;
            _logger.LogInformation("Using StoreNumber: {StoreNumber}", StoreNumber);
        }
        else
        {
            _logger.LogWarning("StoreNumber not found in credentials");
        }
    }
}
