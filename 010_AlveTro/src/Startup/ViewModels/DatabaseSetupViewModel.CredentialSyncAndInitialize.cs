using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AlveTro.Data.Entities.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Data;
using Dapper;
using AlveTro.Services;
using About = AlveTro.Common.Models.DapperModels.About;
using SqlServerInstance = AlveTro.Common.Models.SqlServerInstance;

namespace AlveTro.Startup.ViewModels;

public partial class DatabaseSetupViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Validate that credentials contain all required store information
    /// </summary>
    private bool ValidateRequiredCredentials(Dictionary<string, string> credentials, string databaseName)
    {
        // All three fields must be present and non-blank; a key that exists with a blank value
        // counts as missing here, yet LoadPartialCredentials below still applies it.
        bool hasStoreNumber = credentials.ContainsKey("STORENUMBER") && !string.IsNullOrWhiteSpace(credentials["STORENUMBER"]);
        bool hasPosType = credentials.ContainsKey("POSTYPE") && !string.IsNullOrWhiteSpace(credentials["POSTYPE"]);
        bool hasVendorType = credentials.ContainsKey("VENDORTYPE") && !string.IsNullOrWhiteSpace(credentials["VENDORTYPE"]);

        if (!hasVendorType || !hasStoreNumber || !hasPosType)
        {
            IsExistingDatabaseWithCredentials = false;
            DatabaseConfigStatusMessage = "⚠ This database is missing store information (Vendor, Store Number, or POS System). Click Connect to enter it.";
            StatusMessage = string.Empty;
            IsStatusError = false;
            LastRunDate = string.Empty;
            _logger.LogWarning("Database {DatabaseName} has incomplete credentials", databaseName);

            // Still populate values that DID exist so the user isn't staring at blanks.
            LoadPartialCredentials(credentials);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Pull whatever store fields exist in GlobalFileConfig, even when the credential set is
    /// incomplete, so a store number that exists in the database is still shown.
    /// </summary>
    private void LoadPartialCredentials(Dictionary<string, string> credentials)
    {
        // Only key presence is checked, so a blank STORENUMBER still clears the unverified flag
        // and shows an empty store number taken from the database.
        if (credentials.ContainsKey("STORENUMBER"))
        {
            // The value came from the database, not from a name parse, so it is marked verified
            // and a later save is allowed to write it back.
            _storeNumberIsUnverified = false;
            StoreNumber = credentials["STORENUMBER"];
        }

        if (credentials.ContainsKey("VENDORTYPE"))
        {
            ApplyVendor(credentials);
        }

        if (credentials.ContainsKey("POSTYPE"))
        {
            ApplyPosSystem(credentials);
        }
    }

    /// <summary>
    /// Synchronize credentials between GlobalFileConfig and About/ApplicationSettings tables
    /// </summary>
    private async Task SynchronizeCredentialsAsync(
        SqlConnection connection,
        Dictionary<string, string> credentials,
        Dictionary<string, string> aboutCredentials,
        Dictionary<string, string> globalFileConfigCredentials)
    {
        // Any failure here is logged and rethrown to the save, though About or ApplicationSettings
        // may be left partly written when one statement fails midway.
        try
        {
            // A stamped identity CONTRADICTING the database is exactly the corruption this routine
            // must never write back — it would make the mistake the new "master truth".
            bool doNotMirrorStoreIdentityIntoAbout = StoreIdentityRepairPolicy.IdentityContradictsDatabase(
                StoreIdentityRepairPolicy.ParseDatabaseVendor(credentials.GetValueOrDefault("PrimaryVendorId")),
                StoreIdentityRepairPolicy.ParseDatabaseVendor(aboutCredentials.GetValueOrDefault("PrimaryVendorId")));

            if (doNotMirrorStoreIdentityIntoAbout)
            {
                _logger.LogWarning(
                    "Not synchronizing store identity to About: vendor {IncomingVendor} store {IncomingStore} "
                    + "contradicts About's vendor {AboutVendor} store {AboutStore}. "
                    + "The user will be asked to confirm the store at startup.",
                    credentials.GetValueOrDefault("PrimaryVendorId"), credentials.GetValueOrDefault("STORENUMBER"),
                    aboutCredentials.GetValueOrDefault("PrimaryVendorId"), aboutCredentials.GetValueOrDefault("StoreNumber"));
            }

            // Sync About table
            var aboutUpdates = new List<About>();

            // Store number: only when not blocked by the contradiction above.
            if (!doNotMirrorStoreIdentityIntoAbout && credentials.ContainsKey("STORENUMBER"))
            {
                if (!aboutCredentials.ContainsKey("StoreNumber") ||
                    aboutCredentials["StoreNumber"] != credentials["STORENUMBER"])
                {
                    aboutUpdates.Add(new About
                    {
                        Setting = "StoreNumber",
                        Value = credentials["STORENUMBER"],
                        ComputerName = Environment.MachineName
                    });
                }
            }

            // Vendor: mirrored as the integer VendorId. Blocked by the same contradiction check.
            if (!doNotMirrorStoreIdentityIntoAbout && credentials.ContainsKey("PrimaryVendorId"))
            {
                if (!aboutCredentials.ContainsKey("PrimaryVendorId") ||
                    aboutCredentials["PrimaryVendorId"] != credentials["PrimaryVendorId"])
                {
                    aboutUpdates.Add(new About
                    {
                        Setting = "PrimaryVendorId",
                        Value = credentials["PrimaryVendorId"],
                        ComputerName = Environment.MachineName
                    });
                }
            }

            if (credentials.ContainsKey("RSCCODE"))
            {
                if (!aboutCredentials.ContainsKey("RSCCode") ||
                    aboutCredentials["RSCCode"] != credentials["RSCCODE"])
                {
                    aboutUpdates.Add(new About
                    {
                        Setting = "RSCCode",
                        Value = credentials["RSCCODE"],
                        ComputerName = Environment.MachineName
                    });
                }
            }

            if (credentials.ContainsKey("POSTYPE"))
            {
                if (!aboutCredentials.ContainsKey("POSSystem_Name") ||
                    aboutCredentials["POSSystem_Name"] != credentials["POSTYPE"])
                {
                    aboutUpdates.Add(new About
                    {
                        Setting = "POSSystem_Name",
                        Value = credentials["POSTYPE"],
                        ComputerName = Environment.MachineName
                    });
                }
            }

            // Insert/Update About table
            foreach (var update in aboutUpdates)
            {
                // The query checks for the row and then writes it, so an About row is never
                // duplicated for a Setting when the table is touched only by this routine, and a
                // rerun with identical values yields no update because the comparison above drops
                // unchanged settings.
                await connection.ExecuteAsync(
                    @"
                IF EXISTS (SELECT 1 FROM About WHERE Setting = @Setting)
                    UPDATE About SET Value = @Value, ComputerName = @ComputerName WHERE Setting = @Setting
                ELSE
                    INSERT INTO About (Setting, Value, ComputerName) VALUES (@Setting, @Value, @ComputerName)",
                    update);

                _logger.LogInformation("Synchronized {Setting} to About table: {Value}",
                    update.Setting, update.Value);
            }

            // Store the store's identity properties in the ApplicationSettings table (the CANONICAL
            // place). It is an upsert keyed by name, so it's safe to rewrite every time.
            var settingUpdates = new List<(string Setting, string Value)>();
            AddSettingUpdate(settingUpdates, credentials, "STORENUMBER", "StoreNumber");
            AddSettingUpdate(settingUpdates, credentials, "VENDORTYPE", "LorraBexVendor");
            AddSettingUpdate(settingUpdates, credentials, "RSCCODE", "RSC");

            // POS is orthogonal to which store the database contains, so it is mirrored even on a
            // contradiction. Different vendors name the same POS differently ("MMS" vs "Store Systems
            // MMS"); translate GlobalFileConfig's name into the canonical name the application reads.
            if (credentials.TryGetValue("POSTYPE", out var posName))
            {
                // A POS name that CanonicalName does not recognise leaves PointOfSaleSystem
                // untouched rather than writing an unknown name, while About still receives the
                // raw POSTYPE text above.
                var canonicalPos = PointOfSale.CanonicalName(posName);
                if (canonicalPos != null)
                {
                    settingUpdates.Add(("PointOfSaleSystem", canonicalPos));
                }
                else
                {
                    _logger.LogWarning(
                        "Not synchronizing PointOfSaleSystem: '{PosType}' is not a recognized point of sale", posName);
                }
            }

            AddSettingUpdate(settingUpdates, credentials, "STORENAME", "StoreName");

            foreach (var (setting, value) in settingUpdates)
            {
                // ApplicationSettings rows are rewritten on every call even when the value is
                // unchanged, so LastUpdate moves forward each time this runs; ValueType and
                // CreateDate are set only when the row is first inserted.
                await connection.ExecuteAsync(@"
                IF EXISTS (SELECT 1 FROM ApplicationSettings WHERE [Setting] = @Setting)
                    UPDATE ApplicationSettings SET [Value] = @Value, LastUpdate = GETDATE() WHERE [Setting] = @Setting
                ELSE
                    INSERT INTO ApplicationSettings ([Setting], [Value], ValueType, CreateDate, LastUpdate)
                    VALUES (@Setting, @Value, 'string', GETDATE(), GETDATE())",
                    new { Setting = setting, Value = value });

                _logger.LogInformation("Synchronized {Setting} to ApplicationSettings: {Value}", setting, value);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Error synchronizing credentials between tables");
            throw;
        }
    }

    /// <summary>
    /// Load additional database information like LastRun date
    /// </summary>
    private async Task LoadAdditionalDatabaseInfoAsync(SqlConnection connection)
    {
        // Load LastRun date from GlobalFileConfig (only if not already set)
        if (string.IsNullOrEmpty(LastRunDate) || LastRunDate == "Never")
        {
            // The newest of the LASTRUN, STORE and VENDOR date rows is taken by highest ID, so
            // whichever was written last wins, not the latest date.
            var lastInventoryDateString = await connection.QueryFirstOrDefaultAsync<string>(
                @"
                SELECT TOP 1 [Value]
                FROM GlobalFileConfig
                WHERE Section = 'DATA' 
                  AND Name = 'DATES'
                  AND [Key] IN ('LASTRUN', 'STORE', 'VENDOR')
                ORDER BY ID DESC");

            if (!string.IsNullOrEmpty(lastInventoryDateString) &&
                DateTime.TryParse(lastInventoryDateString, out DateTime lastInventoryDate))
            {
                // 12-hour format with AM/PM, e.g. 2024-03-05 02:07:09 PM; an unparseable or
                // missing value shows "Never".
                LastRunDate = lastInventoryDate.ToString("yyyy-MM-dd hh:mm:ss tt");
                _logger.LogInformation("Loaded LastRun from GlobalFileConfig: {LastRun}", lastInventoryDate);
            }
            else
            {
                LastRunDate = "Never";
            }
        }
    }

    /// <summary>
    /// Handle errors when loading database credentials
    /// </summary>
    private void HandleDatabaseCredentialsError(Exception ex, string databaseName)
    {
        _logger.LogError(ex, "Error loading database credentials from {DatabaseName}", databaseName);
        IsExistingDatabaseWithCredentials = false;
        // The store number falls back to a guess parsed from the database name, which the save
        // path treats as unverified.
        TryParseStoreInfoFromDatabaseName(databaseName);
        DatabaseConfigStatusMessage = $"❌ Error reading database: {ex.Message}";
        StatusMessage = $"❌ Error reading database: {ex.Message}";
        IsStatusError = true;
        LastRunDate = string.Empty;
    }

    /// <summary>
    /// Save current store information and credentials to the selected existing database.
    /// Called when the user clicks Connect on an existing database that is missing or has stale
    /// store identity so the identity survives the next launch.
    /// </summary>
    public async Task SaveStoreCredentialsToExistingDatabaseAsync()
    {
        if (string.IsNullOrEmpty(SelectedExistingDatabase))
        {
            _logger.LogWarning("Cannot save store credentials - no database selected");
            return;
        }

        // The store number was parsed from the database name alone because the database could not
        // be opened when the form was loaded. A name parse is a guess; writing that guess back to the
        // database and to About would make a wrong identity look consistent. Refusing here keeps any
        // contradiction visible at the next startup, which identifies the real store and repairs it there.
        if (_storeNumberIsUnverified)
        {
            _logger.LogWarning(
                "Skipping store-credential save for {DatabaseName} — store number '{StoreNumber}' is unverified " +
                "(parsed from a database name that could not be opened)",
                SelectedExistingDatabase, StoreNumber);
            return;
        }

        try
        {
            _logger.LogInformation("Saving store credentials to existing database: {DatabaseName}", SelectedExistingDatabase);

            using var connection = await OpenDatabaseConnectionAsync(SelectedExistingDatabase);

            // Build credentials dictionary from current selections
            var credentials = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (!string.IsNullOrWhiteSpace(StoreNumber))
            {
                credentials["STORENUMBER"] = StoreNumber;
            }

            // Vendor: stored as the integer VendorId, mirrored into VENDORTYPE for existing
            // GlobalFileConfig-based consumers.
            if (SelectedVendor != null)
            {
                // PrimaryVendorId and VENDORTYPE are derived from the same VendorId so the two
                // stay consistent; a VendorId with no named enum member gives VENDORTYPE its
                // number as text.
                credentials["PrimaryVendorId"] = SelectedVendor.VendorId.ToString();
                credentials["VENDORTYPE"] = ((VendorTypeEnum)SelectedVendor.VendorId).ToString();
            }

            if (SelectedRsc != null && !string.IsNullOrWhiteSpace(SelectedRsc.Code))
            {
                credentials["RSCCODE"] = SelectedRsc.Code;
            }

            if (SelectedPosSystem != null)
            {
                credentials["POSTYPE"] = SelectedPosSystem.DisplayName;
            }

            if (!string.IsNullOrWhiteSpace(StoreName))
            {
                credentials["STORENAME"] = StoreName;
            }

            // Load current credentials from both tables to check for conflicts
            var aboutCredentials = await LoadAboutTableCredentialsAsync(connection);
            var globalFileConfigCredentials = await LoadGlobalFileConfigCredentialsAsync(connection);

            // Synchronize credentials - ensure About table gets updated
            await SynchronizeCredentialsAsync(connection, credentials, aboutCredentials, globalFileConfigCredentials);

            // Cache the credentials for the service
            CacheCredentials(SelectedExistingDatabase);

            _logger.LogInformation("Successfully saved store credentials to database: {DatabaseName}", SelectedExistingDatabase);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving store credentials to database: {DatabaseName}", SelectedExistingDatabase);
            // Rethrown after logging so the Connect action can show the failure; a missing
            // selection or an unverified store number returns quietly instead.
            throw;
        }
    }

    /// <summary>
    /// Adds a name/value pair to the update list when the credentials contain a non-blank value.
    /// </summary>
    private static void AddSettingUpdate(
        List<(string Setting, string Value)> updates,
        Dictionary<string, string> credentials,
        string credentialKey,
        string settingName)
    {
        if (credentials.TryGetValue(credentialKey, out var value) && !string.IsNullOrWhiteSpace(value))
        {
            updates.Add((settingName, value));
        }
    }


    /// <summary>
    /// Event handler for window ContentRendered - loads data after UI is visible
    /// </summary>
    private async Task OnContentRenderedAsync()
    {
        // Skip if already initialized from connection string
        if (_isInitializedFromConnectionString)
        {
            _logger.LogInformation("Skipping OnContentRenderedAsync - already initialized from connection string");
            return;
        }

        IsBusy = true;
        BusyMessage = "Initializing...";
        
        // Let the UI render first before doing any async work
        // This ensures window is visible with loading state
        await Task.Delay(50);
        
        try
        {
            // Check if we've been pre-configured with a server name
            if (SelectedServer != null)
            {
                // Already configured externally - store the pre-selected server name
                var preSelectedServerName = SelectedServer.ServerName;
                
                BusyMessage = "Loading reference data...";
                await LoadReferenceDataAsync();
                
                BusyMessage = "Loading SQL Server instances...";
                await LoadCachedOrScanLocalAsync();
                
                // Try to match the pre-selected server to an available instance
                var matchingServer = AvailableServers.FirstOrDefault(s =>
                    s.ServerName.Equals(preSelectedServerName, StringComparison.OrdinalIgnoreCase));

                if (matchingServer != null)
                {
                    SelectedServer = matchingServer;
                    _logger.LogInformation(
                        "Pre-selected server {ServerName} found in available servers list",
                        preSelectedServerName);
                }
                else if (IsGenericLocalPlaceholder(preSelectedServerName) &&
                         AvailableServers.Count > 0)
                {
                    // A generic local placeholder - the value we type into the server box
                    // meaning "this machine". The scan already ran and returns real instance
                    // names (".\SQLEXPRESS", "HOST" or "HOST\SQLEXPRESS"), so the scan's result
                    // is the right answer - a placeholder string has no instance behind it.
                    if (SelectedServer == null || !AvailableServers.Contains(SelectedServer))
                    {
                        SelectedServer = AvailableServers[0];
                    }
                    _logger.LogInformation(
                        "Generic local placeholder '{Placeholder}' — keeping scan-selected server '{ServerName}'",
                        preSelectedServerName, SelectedServer.ServerName);
                }
                else if (IsGenericLocalPlaceholder(preSelectedServerName))
                {
                    // Placeholder with nothing to substitute (fresh box, scan found nothing) -
                    // show the install button rather than a phantom server that won't connect.
                    SelectedServer = null;
                    _logger.LogInformation(
                        "Generic local placeholder '{Placeholder}' with no instances found — showing install button",
                        preSelectedServerName);
                }
                else
                {
                    SelectedServer = new SqlServerInstance
                    {
                        ServerName = preSelectedServerName,
                        IsLocal =
                            preSelectedServerName.Equals(".", StringComparison.OrdinalIgnoreCase) ||
                            preSelectedServerName.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
                            preSelectedServerName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                    };

                    // Inserted at the front so a server the scan could not see still appears and
                    // stays selectable.
                    AvailableServers.Insert(0, SelectedServer);

                    _logger.LogInformation(
                        "Pre-selected server {ServerName} not found in scan, added manually",
                        preSelectedServerName);
                }

                // FIRST: Load databases from the pre-selected server
                // Any AlveTro database on this server is using it
                if (SelectedServer != null)
                {
                    BusyMessage = "Loading databases from selected server...";
                    await LoadExistingDatabasesAsync();

                    // On first run, run the SSMS scanner in the background.
                    if (IsFirstRun)
                    {
                        DetectSsmsInBackgroundAsync();
                    }
                }
                
                // FALLBACK: Only if no AlveTro databases found on the selected server
                // and we have multiple instances to try, switch to one that has them
                bool hasAlveTroDb = ExistingDatabases.Any(db =>
                    db.Contains("AlveTro", StringComparison.OrdinalIgnoreCase));

                // Only on first run, so a configured database's server is never switched away from
                // silently, and never away from a new instance, which is empty by design.
                if (IsFirstRun && !IsNewInstance && !hasAlveTroDb && AvailableServers.Count > 1)
                {
                    _logger.LogInformation(
                        "Pre-selected server {ServerName} has no AlveTro databases, checking other instances...",
                        preSelectedServerName);

                    var betterServer = await FindBestServerWithAlveTroDbAsync();

                    if (betterServer != null && !betterServer.ServerName.Equals(preSelectedServerName, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogInformation(
                            "Switching from {OldServer} to {NewServer} which has AlveTro databases",
                            preSelectedServerName, betterServer.ServerName);

                        SelectedServer = betterServer;

                        // Reload databases from the better server
                        BusyMessage = "Loading databases from selected server...";
                        await LoadExistingDatabasesAsync();
                    }
                }
                
                // Pre-select the current database if specified
                if (!string.IsNullOrEmpty(_preSelectedDatabaseName))
                {
                    var matchingDatabase = ExistingDatabases.FirstOrDefault(db => 
                        db.Equals(_preSelectedDatabaseName, StringComparison.OrdinalIgnoreCase));
                    
                    if (matchingDatabase != null)
                    {
                        _logger.LogInformation("Pre-selecting current database: {DatabaseName}", matchingDatabase);
                        BusyMessage = "Loading store information from database...";

                        // Set SelectedExistingDatabase - this triggers the setter which loads credentials and determines IsFirstRun
                        SelectedExistingDatabase = matchingDatabase;

                        // Give UI time to update
                        await Task.Delay(100);
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Pre-selected database {DatabaseName} not found in available databases",
                            _preSelectedDatabaseName);
                    }
                }

                if (HasValidServerConnection)
                {
                    _logger.LogInformation(
                        "Server {ServerName} fully initialized and ready", SelectedServer?.ServerName ?? "(none)");
                }
                else
                {
                    _logger.LogWarning(
                        "Server {ServerName} could not be reached; setup window is waiting on the user",
                        SelectedServer?.ServerName ?? "(none)");
                }
            }
            else
            {
                // No pre-selected server - do normal search
                BusyMessage = "Loading SQL Server instances...";
                await LoadCachedOrScanLocalAsync();
                
                BusyMessage = "Loading reference data...";
                await LoadReferenceDataAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during initialization");
            StatusMessage = $"Initialization error: {ex.Message}";
            IsStatusError = true;
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
            _logger.LogInformation("Database setup window initialization complete");
        }
    }
    
    /// <summary>
    /// Pre-configure with server name before first run - no UI access allowed
    /// </summary>
    public async Task InitializeAsync(string serverName, bool useWindowsAuth, string userName = null, string password = null, string currentDatabaseName = null)
    {
        IsBusy = true;
        BusyMessage = "Initializing database setup...";
        
        // Just store configuration - don't load anything yet
        // The loading will happen in OnContentRenderedAsync when window is shown
        SelectedServer = new SqlServerInstance
        {
            ServerName = serverName,
            IsLocal = serverName.Equals(".", StringComparison.OrdinalIgnoreCase) ||
                      serverName.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
                      serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
        };
        UseWindowsAuthentication = useWindowsAuth;
        UserName = userName ?? string.Empty;
        Password = password ?? string.Empty;
        _preSelectedDatabaseName = currentDatabaseName;
        // No current database means this is a first run, which enables the SSMS scan and the
        // server fallback search.
        IsFirstRun = string.IsNullOrEmpty(currentDatabaseName);
        
        _logger.LogInformation("DatabaseSetupViewModel initialized with server: {ServerName}, database: {DatabaseName}", 
            serverName, currentDatabaseName ?? "(none)");
        
        // NOTE: Don't call IsBusy = false here - OnContentRenderedAsync will handle it
    }
    
    /// <summary>
    /// Fast initialization from connection string - skips host scanning since we already know the server
    /// </summary>
    public async Task InitializeFromConnectionStringAsync(string connectionString)
    {
        IsBusy = true;
        BusyMessage = "Initializing...";
        // Set first so OnContentRenderedAsync skips its own scan even when this initialization
        // then fails.
        _isInitializedFromConnectionString = true;
        
        try
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            // SqlConnectionStringBuilder gives an empty DataSource rather than null when none is
            // set, so this fallback applies only if it does return null.
            var serverName = builder.DataSource ?? ".";
            var currentDatabaseName = builder.InitialCatalog;
            var useWindowsAuth = builder.IntegratedSecurity;
            var userName = builder.UserID;
            var password = builder.Password;
            
            _logger.LogInformation("Fast initialization from connection string. Server: {Server}, Database: {Database}", 
                serverName, currentDatabaseName ?? "(none)");
            
            // Create a SQL instance from the connection string without scanning
            SelectedServer = new SqlServerInstance
            {
                ServerName = serverName,
                IsLocal = serverName.Equals(".", StringComparison.OrdinalIgnoreCase) ||
                          serverName.Equals("(local)", StringComparison.OrdinalIgnoreCase) ||
                          serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)
            };
            AvailableServers.Add(SelectedServer);
            
            UseWindowsAuthentication = useWindowsAuth;
            UserName = userName;
            Password = password;
            _preSelectedDatabaseName = currentDatabaseName;
            
            // Load reference data and databases in parallel
            BusyMessage = "Loading reference data and databases...";
            
            var refDataTask = LoadReferenceDataAsync();
            var dbListTask = LoadExistingDatabasesAsync();
            
            // Both loads run together; if either throws, the database list may already be partly
            // filled when the catch runs.
            await Task.WhenAll(refDataTask, dbListTask);
            
            // If we have a current database, pre-select it
            if (!string.IsNullOrEmpty(currentDatabaseName))
            {
                var matchingDb = ExistingDatabases.FirstOrDefault(db => 
                    db.Equals(currentDatabaseName, StringComparison.OrdinalIgnoreCase));
                
                if (matchingDb != null)
                {
                    BusyMessage = "Loading store information...";
                    SelectedExistingDatabase = matchingDb;
                }
            }
            
            _logger.LogInformation("Fast initialization complete. {DatabaseCount} databases loaded.", ExistingDatabases.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during fast initialization from connection string");
            StatusMessage = $"Initialization error: {ex.Message}";
            IsStatusError = true;
        }
        finally
        {
            IsBusy = false;
            BusyMessage = string.Empty;
        }
    }

    /// <summary>
    /// Load existing databases from selected SQL Server instance
    /// If a preselected server is set, only that server is tried - no fallback to "." or "localhost"
    /// </summary>
    private async Task LoadExistingDatabasesAsync()
    {
        // Require explicit server selection - no fallback
        if (SelectedServer == null)
        {
            DatabaseConfigStatusMessage = "Please select a SQL Server first";
            StatusMessage = "Please select a SQL Server first";
            IsStatusError = true;
            return;
        }
        
        // Track if we were called standalone (not during initial busy state)
        bool wasAlreadyBusy = IsBusy;
        if (!wasAlreadyBusy)
        {
            IsBusy = true;
            BusyMessage = "Loading databases from server...";
        }
        
        // Remember what was selected so we can restore it after the list is rebuilt.
        // SelectedExistingDatabase = null wipes the connect-button state (e.g. after a failed
        // connection attempt left the button grey) because the setter was called, so re-setting
        // the same value is needed to trigger LoadDatabaseCredentialsAsync and re-evaluate IsConnectButtonAvailable.
        var previouslySelectedDatabase = SelectedExistingDatabase;

        // Show a loading indicator inside the Configure Database section while we query SQL,
        // so the user does not see a misleading "Cannot connect" error during a slow timeout.
        IsValidating = true;
        DatabaseConfigStatusMessage = "Loading databases from server...";
        StatusMessage = string.Empty;
        IsStatusError = false;
        // Clearing first makes the later reassignment a real change, so the setter runs again and
        // re-evaluates the connect button.
        SelectedExistingDatabase = null;
        LastRunDate = string.Empty;
        IsExistingDatabaseWithCredentials = false;

        try
        {
            // Small delay to ensure UI updates before starting query.
            await Task.Delay(500); // Longer delay to ensure "Loading databases from server..." is visible

            // Checked again after the delay because the selection can change while awaiting.
            if (SelectedServer == null)
            {
                DatabaseConfigStatusMessage = "No server selected";
                HasValidServerConnection = false;
                return;
            }
        
            var connectionString = new SqlConnectionStringBuilder
            {
                DataSource = SelectedServer.ServerName,
                InitialCatalog = "master",
                IntegratedSecurity = UseWindowsAuthentication,
                TrustServerCertificate = true
            };

            if (!UseWindowsAuthentication)
            {
                connectionString.UserID = UserName;
                connectionString.Password = Password;
            }
            
            using var connection = new SqlConnection(connectionString.ConnectionString);
            await connection.OpenAsync();
            
            // Confirmed connection - set flag
            HasValidServerConnection = true;
            
            using var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT name
                FROM sys.databases
                WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb')
                ORDER BY name";
            
            // Cleared only after connecting, so a failed connection falls to the catch blocks,
            // which clear the list there.
            ExistingDatabases.Clear();
            using var reader = await command.ExecuteReaderAsync();
            
            while (await reader.ReadAsync())
            {
                ExistingDatabases.Add(reader.GetString(0));
            }

            // Restore the previously selected database if it is still present in the refreshed list.
            // Assigning back the exact same instance ensures the ComboBox highlights it too.
            if (!string.IsNullOrEmpty(previouslySelectedDatabase))
            {
                var restoredDatabase = ExistingDatabases.FirstOrDefault(db =>
                    db.Equals(previouslySelectedDatabase, StringComparison.OrdinalIgnoreCase));

                if (restoredDatabase != null)
                {
                    _logger.LogInformation("Restoring previously selected database: {DatabaseName}", restoredDatabase);
                    SelectedExistingDatabase = restoredDatabase;
                }
            }

            DatabaseConfigStatusMessage = $"Found {ExistingDatabases.Count} database(s) on server {ServerName}";
            IsStatusError = false;
            
            _logger.LogInformation("Loaded {Count} databases from server {Server}", ExistingDatabases.Count, ServerName);
        }
        catch (SqlException ex)
        {
            _logger.LogError(ex, "Error loading databases from server");
            // SQL errors get a described message, while other exceptions show the raw message.
            string localizedMessage = await DescribeConnectionFailureAsync(ex);
            DatabaseConfigStatusMessage = localizedMessage;
            StatusMessage = localizedMessage;
            IsStatusError = true;
            HasValidServerConnection = false;  // Server is not valid if we can't even query it
            ExistingDatabases.Clear();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading databases from server");
            DatabaseConfigStatusMessage = $"Error loading databases: {ex.Message}";
            StatusMessage = $"Error loading databases: {ex.Message}";
            IsStatusError = true;
            HasValidServerConnection = false;
            ExistingDatabases.Clear();
        }
        finally
        {
            IsValidating = false;
            if (!wasAlreadyBusy)
            {
                IsBusy = false;
                BusyMessage = string.Empty;
            }
        }
    }

    /// <summary>
    /// Open a connection to a specific AlveTro database
    /// </summary>
    internal async Task<SqlConnection> OpenDatabaseConnectionAsync(string databaseName)
    {
        // Uses ServerName, not SelectedServer, unlike the database listing, and returns an open
        // connection the caller must dispose.
        var connectionString = new SqlConnectionStringBuilder
        {
            DataSource = ServerName,
            InitialCatalog = databaseName,
            IntegratedSecurity = UseWindowsAuthentication,
            TrustServerCertificate = true
        };

        if (!UseWindowsAuthentication)
        {
            connectionString.UserID = UserName;
            connectionString.Password = Password;
        }

        var connection = new SqlConnection(connectionString.ConnectionString);
        await connection.OpenAsync();
        return connection;
    }
}
