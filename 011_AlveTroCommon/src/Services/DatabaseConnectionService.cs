using Dapper;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Common.Services
{
    /// <summary>
    /// Holds one in-memory model of the settings file. Every change is written back immediately
    /// through SaveToFile, which also deduplicates entries and enforces a single active database.
    /// </summary>
    public class DatabaseConnectionService : IDatabaseConnectionService
    {
        private readonly ILogger<DatabaseConnectionService> logger;
        private readonly IDemoModeService _demoModeService;
        private readonly JsonSerializerOptions _jsonOptions;
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// The field is volatile so a model published by one thread is seen by others without
        /// taking the load lock. It is replaced as a whole and never set back to null.
        /// </summary>
        private volatile DatabaseConnectionsModel? _model;

        // Cached values for performance
        private string? _cachedActiveMM3DatabaseName;
        private string? _cachedActiveMM3ServerName;
        private SqlServer? _cachedActiveMM3SqlServer;

        // Store the file in one fixed location, independent of location of run from.
        private string _filePath => Path.Combine(
            PathHelper.GetCommonApplicationDataLorraBexApplicationPath(Enums.LorraBexApplicationType.AlveTro),
            "DatabaseConnections.json");

        public event EventHandler<string?>? ActiveConnectionStringChanged;

        /// <summary>
        /// Serializes first-load work. A second concurrent loader would double-write the
        /// settings file — and its validate-fix-save path can then save a corrected model over
        /// a just-fixed one. <c>_model</c> stays published until the replacement is fully
        /// loaded, so readers keep the previous snapshot instead of seeing null mid-load.
        /// </summary>
        private readonly SemaphoreSlim _loadLock = new(1, 1);

        /// <summary>
        /// Bounded wait for the load lock on the synchronous path. The timeout is a last
        /// resort — better than blocking forever.
        /// </summary>
        private static readonly TimeSpan SyncLoadWaitLimit = TimeSpan.FromSeconds(10);
        
        // Track last known active connection string to detect changes
        private string _lastKnownActiveConnectionString = string.Empty;
        
        // Lock for thread-safe cache access
        private readonly object _cacheLock = new object();

        /// <summary>
        /// No file access happens here. The settings file is read on first use, so constructing the
        /// service through dependency injection does not block.
        /// </summary>
        public DatabaseConnectionService(ILogger<DatabaseConnectionService> logger,
            IServiceProvider serviceProvider,
            IDemoModeService demoModeService)
        {
            this.logger = logger;
            _serviceProvider = serviceProvider;
            _demoModeService = demoModeService;
            // Configure JSON options
            _jsonOptions = new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = null, // Keep PascalCase
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
            };
            
            // Model is loaded lazily on first access (EnsureLoaded) to avoid blocking DI construction.
        }

        public string SettingsFilePath => _filePath;

        #region configuration interface methods

        /// <summary>
        /// authMode 0 means integrated security and 1 means SQL login. Any other value gives a
        /// string with neither integrated security nor credentials.
        /// </summary>
        public string BuildConnectionString(string serverName, string databaseName,int authMode = 0, string? userName = null, string? password = null)
        {
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = databaseName,
                IntegratedSecurity = (authMode == 0),
                TrustServerCertificate = true
            };

            if (authMode == 1)
            {
                builder.UserID = userName;
                builder.Password = password;
            }

            return builder.ConnectionString;
        }

        /// <summary>
        /// Ensures the model is loaded from file (lazy initialization).
        /// Uses SemaphoreSlim to avoid blocking DI container construction.
        /// </summary>
        private async Task EnsureLoadedAsync()
        {
            // This is a lock-free fast path. Once _model is non-null it is never set back to null,
            // so every later call skips the semaphore.
            if (_model == null)
            {
                await _loadLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Double-check after acquiring lock
                    if (_model == null)
                    {
                        // _model is assigned only after LoadAsync has fully returned, so readers
                        // never see a half-built model.
                        _model = await LoadAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    _loadLock.Release();
                }
            }
        }

        /// <summary>
        /// Synchronous version of EnsureLoadedAsync for use in synchronous methods.
        /// Prefer EnsureLoadedAsync when possible to avoid .Result blocking.
        /// 
        /// Bounded wait: synchronous callers occasionally use <c>.Wait()</c>/<c>.Result</c> and could
        /// deadlock against a concurrently-loading async caller. If the lock is not acquired within
        /// <see cref="SyncLoadWaitLimit"/>, we load WITHOUT the lock — a possible duplicate load beats
        /// a hung UI thread, and <c>_model</c> is only ever a fully-built snapshot (published after load).
        /// </summary>
        private void EnsureLoaded()
        {
            if (_model == null)
            {
                // The timeout makes Wait return false instead of throwing. The bypass path below
                // therefore runs without the lock and must not call Release.
                bool acquired = _loadLock.Wait(SyncLoadWaitLimit);
                if (!acquired)
                {
                    logger.LogWarning("DatabaseConnections load lock not acquired within {Limit}s — loading without the lock to avoid a UI stall", SyncLoadWaitLimit.TotalSeconds);
                    // The model is re-checked in case the lock holder published it while this
                    // thread was waiting.
                    if (_model == null)
                    {
                        _model = Load();
                    }
                    // Return here because the lock was never taken, so the finally block below
                    // must not release it.
                    return;
                }

                try
                {
                    // Double-check after acquiring lock
                    if (_model == null)
                    {
                        _model = Load();
                    }
                }
                finally
                {
                    _loadLock.Release();
                }
            }
        }

        /// <summary>
        /// Gets the active connection string for a specific application
        /// </summary>
        private string GetActiveConnectionString(string applicationId)
        {
            // Find the active database for the application id across servers
            var activeServer = _model?.SqlServers.FirstOrDefault(s => s.SqlServerDatabases?.Any(db => db.ApplicationId.Equals(applicationId, StringComparison.OrdinalIgnoreCase) && db.Active) == true);
            var activeDatabase = activeServer?.SqlServerDatabases?.FirstOrDefault(db => db.ApplicationId.Equals(applicationId, StringComparison.OrdinalIgnoreCase) && db.Active);
            // If no MM3 database is active, an empty string is returned rather than null. Callers
            // comparing against _lastKnownActiveConnectionString rely on this.
            if (activeServer == null || activeDatabase == null)
            {
                return string.Empty;
            }

            // If a connection string is already present on the database entry, return it
            if (!string.IsNullOrEmpty(activeDatabase.ConnectionString))
                return activeDatabase.ConnectionString;

            // Otherwise build from server and sqlserverdatabase fields
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = activeServer.ServerName,
                InitialCatalog = activeDatabase.DatabaseName,
                IntegratedSecurity = activeDatabase.AuthenticationMode == SqlAuthenticationMode.WindowsAuthentication
            };

            if (activeDatabase.AuthenticationMode == SqlAuthenticationMode.SQLServerAuthentication)
            {
                builder.UserID = activeDatabase.UserName;
                builder.Password = activeDatabase.Password;
            }

            // The certificate is trusted so connections to servers with self-signed certificates,
            // such as local Express instances, do not fail validation.
            builder.TrustServerCertificate = true;

            return builder.ConnectionString;
        }

        /// <summary>
        /// Clears the cached values when configuration changes
        /// </summary>
        private void ClearCache()
        {
            lock (_cacheLock)
            {
                _cachedActiveMM3DatabaseName = null;
                _cachedActiveMM3ServerName = null;
                _cachedActiveMM3SqlServer = null;
            }
        }

        public async Task<string> GetActiveMM3ConnectionStringAsync()
        {
            await EnsureLoadedAsync().ConfigureAwait(false);
            return GetActiveConnectionString("MM3");
        }

        public async Task<string> GetActiveMM3DatabaseNameAsync()
        {
            await EnsureLoadedAsync().ConfigureAwait(false);
            
            // Cache the database name to avoid repeated lookups
            // Always re-read from model if cache is null (don't cache null results permanently)
            lock (_cacheLock)
            {
                if (_cachedActiveMM3DatabaseName != null)
                    return _cachedActiveMM3DatabaseName;
                
                // This lookup starts from the server's ActiveMM3 flag and then looks for the
                // active MM3 database on that server. GetActiveConnectionString instead searches
                // every server for an active MM3 database, so the two can disagree if the flags
                // are out of step.
                _cachedActiveMM3DatabaseName = _model?.SqlServers.FirstOrDefault(s => s.ActiveMM3)
                    ?.SqlServerDatabases.FirstOrDefault(d => d.Active && d.ApplicationId.Equals("MM3", StringComparison.OrdinalIgnoreCase))?.DatabaseName;
                
                return _cachedActiveMM3DatabaseName;
            }
        }

        public async Task<string> GetActiveMM3ServerNameAsync()
        {
            await EnsureLoadedAsync().ConfigureAwait(false);
            
            lock (_cacheLock)
            {
                if (_cachedActiveMM3ServerName != null)
                    return _cachedActiveMM3ServerName;
                
                var rawName = _model.SqlServers.FirstOrDefault(s => s.ActiveMM3)?.ServerName;
                // A "." server name is reported as the local machine name. A null result is
                // stored, but the null check above treats it as "not cached", so the lookup is
                // repeated on the next call.
                _cachedActiveMM3ServerName = rawName == "." ? Environment.MachineName : rawName;
                
                return _cachedActiveMM3ServerName;
            }
        }

        public async Task<List<DatabaseMenuItem>> GetDatabaseMenuItemsAsync()
        {
            await EnsureLoadedAsync().ConfigureAwait(false);
            
            var menuItems = new List<DatabaseMenuItem>();

            // A "." server is mapped to the machine name before counting. For example, servers "."
            // and "PC1" on machine PC1 count as one distinct server. ".\\SQLEXPRESS" is not mapped
            // and counts separately from "PC1\\SQLEXPRESS".
            var hasMultipleServers = _model.SqlServers.Select(s => s.ServerName == "." ? Environment.MachineName : s.ServerName).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1;
            // Demo mode is read once per call, so every item in this list is filtered under the
            // same mode.
            var isNonDemo = !_demoModeService.IsInDemoMode;

            foreach (var server in _model.SqlServers)
            {
                if (server.SqlServerDatabases != null && server.SqlServerDatabases.Any())
                {
                    foreach (var database in server.SqlServerDatabases)
                    {
                        if (string.IsNullOrWhiteSpace(database.DatabaseName))
                            continue;
                        
                        // Filter out demo databases in non-demo mode
                        if (isNonDemo)
                        {
                            // The match is on a substring. Any name containing "_Demo_" in any
                            // letter case is hidden, for example "Shop_DEMO_2".
                            if (database.DatabaseName.Contains("_Demo_", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                        }
                        
                        var menuItem = DatabaseMenuItem.Create(database, server.ServerName, database.Active, hasMultipleServers);
                        menuItems.Add(menuItem);
                    }
                }
            }

            // A descending sort on a boolean puts the checked (active) item first. Entries that
            // tie on LastConnected fall back to server name and then database name, both ordinal
            // under the default comparer.
            return menuItems
                .OrderByDescending(m => m.IsChecked)
                .ThenByDescending(m => m.LastConnected)
                .ThenBy(m => m.ServerName)
                .ThenBy(m => m.DatabaseName)
                .ToList();
        }

        public string GetActiveMM3ConnectionString()
        {
            EnsureLoaded();
                     
            return GetActiveConnectionString("MM3");
        }

        public string GetActiveMM3DatabaseName()
        {
            EnsureLoaded();
            
            // Cache the database name to avoid repeated lookups
            lock (_cacheLock)
            {
                if (_cachedActiveMM3DatabaseName != null)
                    return _cachedActiveMM3DatabaseName;
                
                _cachedActiveMM3DatabaseName = _model?.SqlServers.FirstOrDefault(s => s.ActiveMM3)
                    ?.SqlServerDatabases.FirstOrDefault(d => d.Active && d.ApplicationId.Equals("MM3", StringComparison.OrdinalIgnoreCase))?.DatabaseName;
                return _cachedActiveMM3DatabaseName;
            }
        }

        public string GetActiveMM3ServerName()
        {
            EnsureLoaded();
            
            lock (_cacheLock)
            {
                if (_cachedActiveMM3ServerName != null)
                    return _cachedActiveMM3ServerName;

                var rawName = _model?.SqlServers.FirstOrDefault(s => s.ActiveMM3)?.ServerName;
                
                _cachedActiveMM3ServerName = rawName == "." ? Environment.MachineName : rawName;
                return _cachedActiveMM3ServerName;
            }
        }

        public List<DatabaseMenuItem> GetDatabaseMenuItems()
        {
            EnsureLoaded();

            var menuItems = new List<DatabaseMenuItem>();

            // Determine if we have multiple distinct servers to decide whether to show server names
            var hasMultipleServers = _model?.SqlServers.Select(s => s.ServerName == "." ? Environment.MachineName : s.ServerName)
                                                      .Distinct(StringComparer.OrdinalIgnoreCase)
                                                      .Count() > 1;

            // Check if we're in non-demo mode
            var isNonDemo = !_demoModeService.IsInDemoMode;

            foreach (var server in _model.SqlServers)
            {
                if (server.SqlServerDatabases != null && server.SqlServerDatabases.Any())
                {
                    foreach (var database in server.SqlServerDatabases)
                    {
                        if (string.IsNullOrWhiteSpace(database.DatabaseName))
                            continue;

                        // Filter out demo databases in non-demo mode
                        if (isNonDemo)
                        {
                            if (database.DatabaseName.Contains("_Demo_", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                        }

                        // Create menu item using helper
                        var menuItem = DatabaseMenuItem.Create(database, server.ServerName, database.Active, hasMultipleServers);
                        
                        menuItems.Add(menuItem);
                    }
                }
            }

            // Sort by IsChecked first, then by LastConnected (most recent first), then by server name, then database name
            return menuItems
                .OrderByDescending(m => m.IsChecked)
                .ThenByDescending(m => m.LastConnected)
                .ThenBy(m => m.ServerName)
                .ThenBy(m => m.DatabaseName)
                .ToList();
        }

        /// <summary>
        /// Cached ActiveMM3SqlServer to avoid repeated FirstOrDefault calls.
        /// 
        /// Edge case: When multiple servers have ActiveMM3=true, returns the first one found.
        /// </summary>
        public SqlServer ActiveMM3SqlServer
        {
            get
            {
                EnsureLoaded();
                
                lock (_cacheLock)
                {
                    if (_cachedActiveMM3SqlServer != null)
                        return _cachedActiveMM3SqlServer;
                    
                    // Find server holding the active MM3 database
                    _cachedActiveMM3SqlServer = _model.SqlServers.FirstOrDefault(server => 
                        server.SqlServerDatabases.Any(db => 
                            db.ApplicationId.Equals("MM3", StringComparison.OrdinalIgnoreCase) && db.Active));
                    
                    return _cachedActiveMM3SqlServer;
                }
            }
        }

        public void Reload()
        {
            // Ensure serialized with other (possibly async) loads — a sync Load() racing an
            // in-flight LoadAsync() double-writes the settings file.
            _loadLock.Wait();
            try
            {
                // Load runs before the cache is cleared and the model replaced, so readers keep
                // the old snapshot until the new one is complete.
                var loaded = Load();
                ClearCache();
                _model = loaded;
            }
            finally
            {
                _loadLock.Release();
            }
        }

        public async Task ReloadAsync()
        {
            await _loadLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var loaded = await LoadAsync().ConfigureAwait(false);
                ClearCache();
                _model = loaded;
            }
            finally
            {
                _loadLock.Release();
            }
        }

        public void Save(DatabaseConnectionsModel model)
        {
            // The model is published before the write. If SaveToFile throws, memory already holds
            // the new model while the file does not.
            _model = model;
            ClearCache(); // Clear cache when configuration changes
            SaveToFile(model);
            // No SQL Server sync — configuration is file-only
        }

        public bool AddConnection(string serverName, string databaseName, string connectionString = "")
        {
            EnsureLoaded();
            var server = _model?.SqlServers.FirstOrDefault(s => string.Equals(s.ServerName, serverName, StringComparison.OrdinalIgnoreCase));
            // Server names are matched case-insensitively but otherwise exactly, so "." and the
            // machine name are treated as different servers here.
            if (server == null)
            {
                // Create server group if it doesn't exist
                server = new SqlServer
                {
                    ServerName = serverName,
                    SqlServerDatabases = new List<SqlServerDatabase>()
                };
                _model?.SqlServers.Add(server);
            }

            var existingDatabase = server.SqlServerDatabases.FirstOrDefault(d => string.Equals(d.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase));
            bool isNewDatabase = existingDatabase == null;
            if (existingDatabase == null)
            {
                // Credentials are derived from the connection string below.
                existingDatabase = new SqlServerDatabase
                {
                    DatabaseName = databaseName,
                    ApplicationId = "MM3", // Mark as MM3 since this is used for MM3 connections
                    Active = false
                };
            }

            // Credentials are derived before the string is stored. The later normalization can
            // then blank the string when it adds nothing beyond these fields.
            ApplyAuthentication(existingDatabase, connectionString);
            existingDatabase.ConnectionString = connectionString;
            // LastConnected is refreshed for existing entries too, which moves them up in the menu
            // and changes which duplicate survives deduplication.
            existingDatabase.LastConnected = DateTime.Now;

            // A new entry is inserted only after it is fully populated. It starts inactive, so
            // adding never switches the active database.
            if (isNewDatabase)
            {
                server.SqlServerDatabases.Add(existingDatabase);
            }

            SaveToFile(_model);
            return isNewDatabase;
        }

        /// <summary>
        /// Derives a database's authentication mode and credentials from a connection string.
        /// Keeps the stored <see cref="SqlServerDatabase"/> consistent with its ConnectionString,
        /// so downstream parsing no longer misclassifies the connection as Windows authentication.
        /// </summary>
        internal static void ApplyAuthentication(SqlServerDatabase database, string? connectionString)
        {
            // A blank string leaves the existing mode and credentials as they were. An entry
            // created from a blank string therefore keeps its default authentication mode.
            if (string.IsNullOrWhiteSpace(connectionString))
                return;

            SqlConnectionStringBuilder builder;
            try
            {
                // A malformed connection string makes the builder throw ArgumentException, which
                // is caught below.
                builder = new SqlConnectionStringBuilder(connectionString);
            }
            catch (ArgumentException)
            {
                // Malformed connection string - leave the stored credentials untouched.
                return;
            }

            // When the connection string has no Integrated Security key, the builder reports
            // false. Such a string is classed as SQL authentication, with an empty user name if
            // none is given.
            if (builder.IntegratedSecurity)
            {
                database.AuthenticationMode = SqlAuthenticationMode.WindowsAuthentication;
                database.UserName = string.Empty;
                database.Password = string.Empty;
            }
            else
            {
                database.AuthenticationMode = SqlAuthenticationMode.SQLServerAuthentication;
                database.UserName = builder.UserID;
                database.Password = builder.Password;
            }
        }

        public bool SetActiveConnection(string connectionString)
        {
            EnsureLoaded();
            // Parse connection string to get server and database names
            var builder = new SqlConnectionStringBuilder(connectionString);
            var serverName = builder.DataSource;
            var databaseName = builder.InitialCatalog;
            return SetActiveConnection(serverName, databaseName);
        }

        public bool SetActiveConnection(string serverName, string databaseName)
        {
            EnsureLoaded();
            // Find the target server and database first
            var server = _model?.SqlServers.FirstOrDefault(s => string.Equals(s.ServerName, serverName, StringComparison.OrdinalIgnoreCase));
            var database = server?.SqlServerDatabases.FirstOrDefault(d => string.Equals(d.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase));

            // An unknown target changes nothing and fires no event.
            if (database == null)
            {
                return false; // Target database not found
            }

            // Deactivate all connections
            foreach (var srv in _model.SqlServers)
            {
                foreach (var db in srv.SqlServerDatabases)
                {
                    db.Active = false;
                }
            }

            // Set the target connection to Active
            database.Active = true;
            database.LastConnected = DateTime.Now;
            // Update server LastConnected for menu ordering
            server.LastConnected = DateTime.Now;
            
            // Clear cache when configuration changes
            ClearCache();
            
            // Save configuration
            SaveToFile(_model);
            
            // Fire event if the active connection string actually changed.
            var newActiveConnectionString = GetActiveConnectionString("MM3");
            // _lastKnownActiveConnectionString starts empty, so the first successful switch fires
            // the event even if it reselects the database that was already active.
            if (_lastKnownActiveConnectionString != newActiveConnectionString)
            {
                _lastKnownActiveConnectionString = newActiveConnectionString;
                ActiveConnectionStringChanged?.Invoke(this, newActiveConnectionString);
            }
            
            return true;
        }

        /// <summary>
        /// Get all connection strings (with auth details) for a given server from the configuration model
        /// </summary>
        public List<string> GetServerConnectionStrings(string serverName)
        {
            EnsureLoaded();
            var server = _model?.SqlServers.FirstOrDefault(s => string.Equals(s.ServerName, serverName, StringComparison.OrdinalIgnoreCase));
            if (server == null) return new List<string>();

            return server.SqlServerDatabases
                .Select(db => {
                    // A stored override wins over the fields, as in GetActiveConnectionString. The
                    // built strings here do not set TrustServerCertificate.
                    if (!string.IsNullOrEmpty(db.ConnectionString)) return db.ConnectionString;
                    var builder = new SqlConnectionStringBuilder
                    {
                        DataSource = serverName,
                        InitialCatalog = db.DatabaseName,
                        IntegratedSecurity = db.AuthenticationMode == SqlAuthenticationMode.WindowsAuthentication
                    };
                    if (db.AuthenticationMode == SqlAuthenticationMode.SQLServerAuthentication)
                    {
                        builder.UserID = db.UserName;
                        builder.Password = db.Password;
                    }
                    return builder.ConnectionString;
                }).ToList();
        }

        /// <summary>
        /// Only the ConnectionString override is replaced. Authentication fields are left alone, so
        /// a later save keeps the override unless it matches them exactly.
        /// </summary>
        public bool SetHardConnectionString(string connectionString, string hardConnection)
        {
            EnsureLoaded();

            // Parse connection string to get server and database names
            var builder = new SqlConnectionStringBuilder(connectionString);
            var serverName = builder.DataSource;
            var databaseName = builder.InitialCatalog;

            var existingDatabase = _model?.SqlServers.FirstOrDefault(s => string.Equals(s.ServerName, serverName, StringComparison.OrdinalIgnoreCase))
                                                     ?.SqlServerDatabases.FirstOrDefault(d => string.Equals(d.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase));

            if (existingDatabase != null)
            {
                existingDatabase.ConnectionString = hardConnection;
                SaveToFile(_model);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Deletes a database from the configuration.
        /// </summary>
        public bool DeleteDatabase(string serverName, string databaseName)
        {
            EnsureLoaded();
            
            var server = _model?.SqlServers.FirstOrDefault(s => string.Equals(s.ServerName, serverName, StringComparison.OrdinalIgnoreCase));
            if (server == null || server.SqlServerDatabases == null)
                return false;

            var database = server.SqlServerDatabases.FirstOrDefault(d => string.Equals(d.DatabaseName, databaseName, StringComparison.OrdinalIgnoreCase));
            if (database == null)
                return false;

            // The flag is read before removal because the entry is no longer reachable once
            // removed.
            bool wasActive = database.Active;
            server.SqlServerDatabases.Remove(database);

            //If this was the active database, try to set another one as active
            if (wasActive && server.SqlServerDatabases.Any())
            {
                // Set the first database in the server as active
                server.SqlServerDatabases.First().Active = true;
            }

            ClearCache();
            SaveToFile(_model);
            return true;
        }

        /// <summary>
        /// Loads the configuration model from disk. Handles missing, empty, and corrupted files.
        /// </summary>
        public DatabaseConnectionsModel Load()
        {
            DatabaseConnectionsModel model;

            if (File.Exists(_filePath))
            {
                try
                {
                    // Synchronous read for initial load
                    string json = File.ReadAllText(_filePath, Encoding.UTF8);
                    
                    // A whitespace-only file is treated as corrupt and backed up before being
                    // replaced by the default.
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        logger?.LogWarning("Configuration file exists but is empty: {FilePath}", _filePath);
                        BackupCorruptedFile();
                        model = CreateDefault();
                        QuickSave(model);
                    }
                    else
                    {
                        // A JSON literal null deserializes to null and becomes an empty model,
                        // which validation then leaves with no active database.
                        model = JsonSerializer.Deserialize<DatabaseConnectionsModel>(json, _jsonOptions)
                                ?? new DatabaseConnectionsModel();
                    }
                }
                catch (JsonException ex)
                {
                    logger?.LogError(ex, "Configuration file contains invalid JSON: {FilePath}", _filePath);
                    BackupCorruptedFile();
                    logger?.LogInformation("Creating default configuration due to corrupted file");
                    model = CreateDefault();
                    QuickSave(model);
                }
                catch (IOException ex)
                {
                    logger?.LogError(ex, "Failed to read configuration file: {FilePath}", _filePath);
                    BackupCorruptedFile();
                    logger?.LogInformation("Creating default configuration due to file read error");
                    model = CreateDefault();
                    QuickSave(model);
                }
            }
            else
            {
                logger?.LogWarning("Configuration file JSON Not Found: {FilePath}", _filePath);
                logger?.LogInformation("Creating default configuration due to missing file");
                model = CreateDefault();
                QuickSave(model);
            }

            // Validate and fix active database state after loading
            if (ValidateAndFixActiveDatabase(model))
            {
                // A failed corrective save is only logged. The corrected model is still returned
                // and used in memory.
                try
                {
                    SaveToFile(model);
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "Could not save corrected configuration after load");
                }
            }

            return model;
        }

        /// <summary>
        /// Quick save method for default model creation.
        /// </summary>
        private void QuickSave(DatabaseConnectionsModel model)
        {
            try
            {
                string json = JsonSerializer.Serialize(model, _jsonOptions);
                // Errors are swallowed, so Load still returns the default model even if the file
                // cannot be written.
                File.WriteAllText(_filePath, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to quick save default configuration to file: {FilePath}", _filePath);
            }
        }

        /// <summary>
        /// Backs up a corrupted configuration file before overwriting it.
        /// </summary>
        private void BackupCorruptedFile()
        {
            try
            {
                if (File.Exists(_filePath))
                {
                    var directory = Path.GetDirectoryName(_filePath) ?? string.Empty;
                    var fileName = Path.GetFileNameWithoutExtension(_filePath);
                    var extension = Path.GetExtension(_filePath);
                    // Backup names are precise to the second, and overwrite is false. A second
                    // backup within the same second throws, and the exception is logged below
                    // rather than raised.
                    var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                    var backupFileName = $"{fileName}_corrupted_{timestamp}{extension}";
                    var backupPath = Path.Combine(directory, backupFileName);
                    // The copy happens before the default is written, so it preserves the original
                    // contents.
                    File.Copy(_filePath, backupPath, overwrite: false);
                    logger?.LogWarning("Backed up corrupted configuration file to: {BackupFilePath}", backupPath);
                }
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to backup corrupted configuration file: {FilePath}", _filePath);
            }
        }

        /// <summary>
        /// Quick async save method for default model creation.
        /// </summary>
        private async Task QuickSaveAsync(DatabaseConnectionsModel model)
        {
            try
            {
                string json = JsonSerializer.Serialize(model, _jsonOptions);
                // Mirrors QuickSave. A failed write is logged and the in-memory default is still
                // used.
                await File.WriteAllTextAsync(_filePath, json, Encoding.UTF8).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to quick save default configuration to file: {FilePath}", _filePath);
            }
        }

        /// <summary>
        /// Async version of Load that avoids blocking the UI thread.
        /// Uses File.ReadAllTextAsync to avoid blocking and detect file issues early.
        /// </summary>
        public async Task<DatabaseConnectionsModel> LoadAsync()
        {
            DatabaseConnectionsModel model;

            if (File.Exists(_filePath))
            {
                try
                {
                    // Use async file read to avoid blocking thread
                    string json = await File.ReadAllTextAsync(_filePath, Encoding.UTF8).ConfigureAwait(false);
                    
                    // Check if file is empty or whitespace
                    if (string.IsNullOrWhiteSpace(json))
                    {
                        logger?.LogWarning("Configuration file exists but is empty: {FilePath}", _filePath);
                        // Create default model and save it
                        BackupCorruptedFile();
                        model = CreateDefault();
                        await QuickSaveAsync(model).ConfigureAwait(false);
                    }
                    else
                    {
                        model = JsonSerializer.Deserialize<DatabaseConnectionsModel>(json, _jsonOptions)
                                ?? new DatabaseConnectionsModel();
                    }
                }
                catch (JsonException ex)
                {
                    logger?.LogError(ex, "Configuration file contains invalid JSON: {FilePath}", _filePath);
                    // Backup the corrupted file before overwriting
                    BackupCorruptedFile();
                    logger?.LogInformation("Creating default configuration due to corrupted file");
                    model = CreateDefault();
                    await QuickSaveAsync(model).ConfigureAwait(false);
                }
                catch (IOException ex)
                {
                    logger?.LogError(ex, "Failed to read configuration file: {FilePath}", _filePath);
                    // Backup the file before overwriting (in case it's locked temporarily)
                    BackupCorruptedFile();
                    logger?.LogInformation("Creating default configuration due to file read error");
                    model = CreateDefault();
                    await QuickSaveAsync(model).ConfigureAwait(false);
                }
            }
            else
            {
                logger?.LogWarning("Configuration file JSON Not Found: {FilePath}", _filePath);
                logger?.LogInformation("Creating default configuration due to missing file");
                model = CreateDefault();
                await QuickSaveAsync(model).ConfigureAwait(false);
            }

            // Validate and fix active database state after loading
            if (ValidateAndFixActiveDatabase(model))
            {
                try
                {
                    // The corrective save is synchronous even inside LoadAsync.
                    SaveToFile(model);
                }
                catch (Exception ex)
                {
                    logger?.LogWarning(ex, "Could not save corrected configuration after load");
                }
            }

            return model;
        }

        private DatabaseConnectionsModel CreateDefault()
        {
            return new DatabaseConnectionsModel
            {
                SqlServers = new List<SqlServer>
                {
                    new SqlServer
                    {
                        // "." refers to the local machine, so this default targets the local
                        // SQLEXPRESS instance.
                        ServerName = ".\\SQLEXPRESS",
                        SqlServerDatabases = new List<SqlServerDatabase>
                        {
                            new SqlServerDatabase
                            {
                                DatabaseName = "AlveTro3",
                                ApplicationId = "MM3",
                                Active = true,
                                AuthenticationMode = SqlAuthenticationMode.WindowsAuthentication,
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Final save to file; also performs final safety checks for Active flags.
        /// </summary>
        private void SaveToFile(DatabaseConnectionsModel model)
        {
            // Normalization runs before deduplication so every copy is compared against its own
            // server and credentials. SaveToFile mutates the model it is given, including
            // replacing the SqlServers list, so callers holding the same instance see the changes.
            NormalizeConnectionStringsForSave(model);

            // Deduplicate servers by name (case-insensitive), keep first instance and merge databases
            model.SqlServers = model.SqlServers
                .GroupBy(s => s.ServerName, StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var first = g.First();
                    first.SqlServerDatabases = g.SelectMany(s => s.SqlServerDatabases ?? new List<SqlServerDatabase>()).ToList();
                    return first;
                })
                .ToList();

            // Deduplicate databases per server by name (case-insensitive), keep most recent
            foreach (var server in model.SqlServers)
            {
                if (server.SqlServerDatabases != null)
                {
                    // Duplicate names within one server collapse to the entry with the latest
                    // LastConnected. The result is then ordered with active entries first, then
                    // most recent, then by name. If the kept duplicate was not the active one, the
                    // Active flag is lost here, and the check below restores one.
                    server.SqlServerDatabases = server.SqlServerDatabases
                        .GroupBy(d => d.DatabaseName, StringComparer.OrdinalIgnoreCase)
                        .Select(g => g.OrderByDescending(d => d.LastConnected).First())
                        .OrderByDescending(x => x.Active)
                        .ThenByDescending(d => d.LastConnected)
                        .ThenBy(x => x.DatabaseName)
                        .ToList();
                }
            }

            // Final safety check: ensure at least one database is Active
            var hasActiveDatabase = model.SqlServers.Any(server => 
                server.SqlServerDatabases?.Any(db => db.Active) == true);
            
            // This runs after deduplication because dropping duplicates can remove the only Active
            // entry. It picks the named database with the latest LastConnected across all servers.
            // If every database is unnamed, nothing is activated and the file is written with no
            // active entry.
            if (!hasActiveDatabase)
            {
                logger?.LogWarning("No active database found at final save - setting most recent as active");
                var mostRecentDatabase = model.SqlServers
                    .SelectMany(server => (server.SqlServerDatabases ?? new List<SqlServerDatabase>())
                        .Where(db => !string.IsNullOrEmpty(db.DatabaseName))
                        .Select(db => new { Server = server, Database = db }))
                    .OrderByDescending(x => x.Database.LastConnected)
                    .FirstOrDefault();
                
                if (mostRecentDatabase != null)
                {
                    mostRecentDatabase.Database.Active = true;
                    // Sort servers to put this one first
                    model.SqlServers = model.SqlServers
                        .OrderByDescending(s => s.SqlServerDatabases?.Any(db => db.Active) == true)
                        .ToList();
                }
            }

            string FinalJson = JsonSerializer.Serialize(model, _jsonOptions);
            File.WriteAllText(_filePath, FinalJson, Encoding.UTF8);
        }

        /// <summary>
        /// Ensures stored ConnectionStrings really are overrides — not duplicates of the
        /// builder-generated string. Entries that simply mirror the built string would, on
        /// reload, override the derived credentials. Blanking them is safe because the builder
        /// regenerates the identical string from the same fields.
        /// </summary>
        private void NormalizeConnectionStringsForSave(DatabaseConnectionsModel model)
        {
            foreach (var server in model.SqlServers)
            {
                if (server.SqlServerDatabases == null)
                    continue;

                foreach (var database in server.SqlServerDatabases)
                {
                    if (string.IsNullOrEmpty(database.ConnectionString))
                        continue;

                    try
                    {
                        // The catch below covers the builder throwing on malformed text.
                        var parsed = new SqlConnectionStringBuilder(database.ConnectionString);
                        bool serverMatches = string.Equals(parsed.DataSource, server.ServerName, StringComparison.OrdinalIgnoreCase);
                        bool databaseMatches = string.Equals(parsed.InitialCatalog, database.DatabaseName, StringComparison.OrdinalIgnoreCase);
                        bool isWindowsAuth = database.AuthenticationMode == SqlAuthenticationMode.WindowsAuthentication;
                        bool authMatches = parsed.IntegratedSecurity == isWindowsAuth;
                        // With Windows auth, stored credentials are not compared. User IDs compare
                        // case-insensitively, but passwords compare exactly.
                        bool credentialsMatch = isWindowsAuth
                            || (string.Equals(parsed.UserID, database.UserName, StringComparison.OrdinalIgnoreCase)
                                && parsed.Password == database.Password);

                        // The string is blanked only when all four parts agree with the stored
                        // fields. For example, "Data Source=SRV;Initial Catalog=Db;Integrated
                        // Security=True" on server "srv" with database "DB" and Windows auth is
                        // blanked. The same string with "Initial Catalog=Other" is kept as an
                        // override.
                        if (serverMatches && databaseMatches && authMatches && credentialsMatch)
                        {
                            database.ConnectionString = string.Empty;
                        }
                    }
                    catch (Exception)
                    {
                        // Unparseable connection string: keep the explicit user override as-is.
                    }
                }
            }
        }

        /// <summary>
        /// Validates and fixes the active database state after loading.
        /// Ensures exactly one database is marked as active and moves active server/database to the top.
        /// </summary>
        private bool ValidateAndFixActiveDatabase(DatabaseConnectionsModel model)
        {
            if (model?.SqlServers == null)
            {
                logger?.LogError("Model or SqlServers is null");
                return false;
            }

            bool wasModified = false;
            try
            {
                var activeDatabases = new List<(SqlServer Server, SqlServerDatabase Database)>();
                foreach (var server in model.SqlServers)
                {
                    if (server.SqlServerDatabases != null)
                    {
                        foreach (var database in server.SqlServerDatabases)
                        {
                            if (database.Active)
                            {
                                activeDatabases.Add((server, database));
                            }
                        }
                    }
                }

                // Handle multiple active databases (data corruption)
                if (activeDatabases.Count > 1)
                {
                    // OrderByDescending is a stable sort. When LastConnected values tie, the
                    // active entry that comes first in file order wins.
                    var mostRecentActive = activeDatabases
                        .OrderByDescending(x => x.Database.LastConnected)
                        .First();

                    // Keep only the entry chosen above. Both the server and the database must
                    // match by reference, so a same-named database on another server is still
                    // deactivated.
                    foreach (var db in activeDatabases.Where(x => x.Server != mostRecentActive.Server || x.Database != mostRecentActive.Database))
                    {
                        var (server, database) = db;
                        try
                        {
                            database.Active = false;
                            wasModified = true;
                        }
                        catch (Exception ex)
                        {
                            logger?.LogError(ex, "Failed to deactivate database {ServerName}.{DatabaseName}", 
                                server.ServerName, database.DatabaseName);
                        }
                    }
                }
                // Handle no active database
                else if (activeDatabases.Count == 0)
                {
                    // Collect named databases; prefer AlveTro3, otherwise the most recent one.
                    var candidates = new List<(SqlServer Server, SqlServerDatabase Database)>();
                    foreach (var server in model.SqlServers)
                    {
                        if (server.SqlServerDatabases != null)
                        {
                            foreach (var db in server.SqlServerDatabases)
                            {
                                if (!string.IsNullOrEmpty(db.DatabaseName))
                                {
                                    candidates.Add((server, db));
                                }
                            }
                        }
                    }

                    if (candidates.Any())
                    {
                        // Prefer MM3 candidates, ordered by most recent
                        var mm3Candidates = candidates
                            .Where(x => string.Equals(x.Database.DatabaseName, "AlveTro3", StringComparison.OrdinalIgnoreCase))
                            .ToList();

                        (SqlServer Server, SqlServerDatabase Database)? mostRecentCandidate = null;

                        if (mm3Candidates.Any())
                        {
                            mostRecentCandidate = mm3Candidates.OrderByDescending(x => x.Database.LastConnected).First();
                        }
                        else
                        {
                            // Fallback: any database with a name, ordered by most recent
                            mostRecentCandidate = candidates.OrderByDescending(x => x.Database.LastConnected).First();
                        }

                        if (mostRecentCandidate != null)
                        {
                            var (server, database) = mostRecentCandidate.Value;
                            try
                            {
                                database.Active = true;
                                // The flag is read back after setting it. Only a value that
                                // actually became true counts as a modification.
                                var newActive = database.Active;
                                
                                if (newActive)
                                {
                                    wasModified = true;
                                }
                                else
                                {
                                    logger?.LogWarning("FAILED: Active property did not change to true for {ServerName}.{DatabaseName}!", 
                                        server.ServerName, database.DatabaseName);
                                }
                            }
                            catch (Exception ex)
                            {
                                logger?.LogError(ex, "Exception while setting database.Active = true for {ServerName}.{DatabaseName}", 
                                    server.ServerName, database.DatabaseName);
                            }
                        }
                    }
                }

                // Sort servers and databases
                bool sorted = SortServersAndDatabases(model);
                wasModified = wasModified || sorted;
                
                return wasModified;
            }
            catch (Exception ex)
            {
                // Any unexpected failure reports "not modified", so the caller skips the
                // corrective save and keeps whatever partial changes were made in memory.
                logger?.LogError(ex, "Unexpected error in ValidateAndFixActiveDatabase");
                return false;
            }
        }

        /// <summary>
        /// Sorts servers and databases so active items are at the top of their lists.
        /// </summary>
        private bool SortServersAndDatabases(DatabaseConnectionsModel model)
        {
            bool wasModified = false;
            
            // Find the server with the active database
            var serverWithActiveDatabase = model.SqlServers.FirstOrDefault(server => 
                server.SqlServerDatabases?.Any(db => db.Active) == true);
            
            if (serverWithActiveDatabase != null)
            {
                // Move active server to the top of the list
                var serverIndex = model.SqlServers.IndexOf(serverWithActiveDatabase);
                // Index 0 means the server is already first, and -1 cannot occur because the
                // server was found in this same list. Either way, no move is needed.
                if (serverIndex > 0)
                {
                    model.SqlServers.RemoveAt(serverIndex);
                    model.SqlServers.Insert(0, serverWithActiveDatabase);
                    wasModified = true;
                }
                
                // Move active database to the top of the server's database list
                var activeDatabase = serverWithActiveDatabase.SqlServerDatabases.FirstOrDefault(db => db.Active);
                if (activeDatabase != null)
                {
                    var databaseIndex = serverWithActiveDatabase.SqlServerDatabases.IndexOf(activeDatabase);
                    // Only the first active database is moved. The relative order of the remaining
                    // databases is kept.
                    if (databaseIndex > 0)
                    {
                        serverWithActiveDatabase.SqlServerDatabases.RemoveAt(databaseIndex);
                        serverWithActiveDatabase.SqlServerDatabases.Insert(0, activeDatabase);
                        wasModified = true;
                    }
                }
            }
            else
            {
                // This is reached only when every database is unnamed or there are no databases,
                // since validation activates one whenever a named candidate exists.
                logger?.LogInformation("No server with active database found for sorting");
            }

            return wasModified;
        }
        #endregion
    }
}
