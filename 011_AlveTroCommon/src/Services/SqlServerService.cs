/*
 * Discovers SQL Server instances reachable from this machine and runs small queries against a
 * chosen server, all over Windows-authenticated connections. Discovery merges three sources into
 * one list guarded by a case-insensitive name set: network enumeration, whose results are taken as
 * online, then registry instance names and a fixed list of local guesses, which both start
 * offline. The offline entries are probed concurrently through TestConnectionAsync, which sets
 * IsOnline on the shared objects. DeduplicateInstances then collapses aliases of the same server
 * using NormalizeServerName, FindBestInstanceName and ConvertMachineNameToDot. The query methods
 * each open their own short-lived connection and dispose it before returning.
 */
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using AlveTro.Common.Models;
using Microsoft.Extensions.Logging;
using System.Data;

namespace AlveTro.Common.Services
{
    /// <summary>
    /// Service for interacting with SQL Server.
    /// Enhanced with advanced instance discovery and connection handling
    /// </summary>
    public class SqlServerService : ISqlServerService
    {
        /// <summary>
        /// Optional logger; every log call goes through ?. so the service also works when no logger
        /// is supplied.
        /// </summary>
        private readonly ILogger<SqlServerService>? _logger;

        public SqlServerService(ILogger<SqlServerService>? logger = null)
        {
            _logger = logger;
        }

        /// <summary>
        /// Builds the candidate list in a fixed order, and the first source to add a name wins:
        /// enumeration results keep IsOnline = true and are never re-tested, while registry and
        /// guessed names start offline and are probed. foundInstances only blocks exact,
        /// case-insensitive repeats, so ".", "localhost\SQLEXPRESS" and "MYPC\SQLEXPRESS" all
        /// survive until deduplication merges them. On the normal path the deduplicated list is
        /// returned in first-seen order; only the catch path falls through to the online-then-name
        /// sort at the end.
        /// </summary>
        public async Task<List<SqlServerInstance>> GetSqlServerInstancesAsync()
        {
            var instances = new List<SqlServerInstance>();
            var foundInstances = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            try
            {
                _logger?.LogInformation("Starting comprehensive SQL Server instance discovery");
                
                // Method 1: SqlDataSourceEnumerator (primary method)
                try
                {
                    // GetDataSources blocks while it waits for network replies, so it runs on a
                    // pool thread to keep the caller free; its failure is caught locally so the
                    // registry and guessed sources still run.
                    var dataTable = await Task.Run(() => SqlDataSourceEnumerator.Instance.GetDataSources());
                    
                    foreach (DataRow row in dataTable.Rows)
                    {
                        // A DBNull cell becomes an empty string through ToString, so a missing
                        // instance name yields "" rather than null.
                        string? serverName = row["ServerName"]?.ToString();
                        string? instanceName = row["InstanceName"]?.ToString();
                        
                        if (!string.IsNullOrEmpty(serverName))
                        {
                            // An empty instance name or MSSQLSERVER means the default instance,
                            // which is addressed by the bare server name; otherwise server "DB01"
                            // with instance "SALES" becomes "DB01\SALES".
                            string fullServerName = string.IsNullOrEmpty(instanceName) || instanceName == "MSSQLSERVER" 
                                ? serverName 
                                : $"{serverName}\\{instanceName}";
                            
                            if (!foundInstances.Contains(fullServerName))
                            {
                                foundInstances.Add(fullServerName);
                                instances.Add(new SqlServerInstance
                                {
                                    ServerName = fullServerName,
                                    InstanceName = instanceName ?? "Default",
                                    IsOnline = true
                                });
                                _logger?.LogDebug("Found via enumeration: {ServerName}", fullServerName);
                            }
                        }
                    }
                }
                catch (Exception enumEx)
                {
                    _logger?.LogWarning(enumEx, "SQL Server enumeration failed, continuing with other methods");
                }
                
                // Method 2: Registry-based instance detection
                AddRegistryInstances(instances, foundInstances);
                
                // Method 3: Add common local instances for testing (but mark as offline initially)
                var commonInstances = new[]
                {
                    ".",
                    Environment.MachineName,
                    $"{Environment.MachineName}\\SQLEXPRESS",
                    $"{Environment.MachineName}\\SQL2022",
                    $"{Environment.MachineName}\\SQL2019",
                    $"{Environment.MachineName}\\MSSQLSERVER",
                    "localhost\\SQLEXPRESS",
                    ".\\SQLEXPRESS"
                };
                
                // Each guess is added only if no earlier source produced that exact string; the
                // part after the backslash becomes InstanceName, so ".\SQLEXPRESS" gives
                // "SQLEXPRESS" while "." gets "Default".
                foreach (var instanceName in commonInstances)
                {
                    if (!foundInstances.Contains(instanceName))
                    {
                        foundInstances.Add(instanceName);
                        instances.Add(new SqlServerInstance
                        {
                            ServerName = instanceName,
                            InstanceName = instanceName.Contains("\\") ? instanceName.Split('\\')[1] : "Default",
                            IsOnline = false // Will be tested below
                        });
                        _logger?.LogDebug("Added for testing: {ServerName}", instanceName);
                    }
                }
                
                // Method 4: Test connectivity for all instances not yet known to be online
                _logger?.LogDebug("Testing connectivity for {Count} unique instances", instances.Count);
                
                // Where is lazy, so the filter runs when Task.WhenAll enumerates the sequence;
                // each lambda writes IsOnline back onto the same objects held in instances, which
                // is how the probe results reach deduplication without a second list.
                var connectivityTasks = instances.Where(i => !i.IsOnline).Select(async instance =>
                {
                    instance.IsOnline = await TestConnectionAsync(instance.ServerName);
                    if (instance.IsOnline)
                    {
                        _logger?.LogDebug("Connection successful: {ServerName}", instance.ServerName);
                    }
                    return instance;
                });
                
                // All probes run at once, so the total wait is about that of the slowest probe
                // rather than the sum; TestConnectionAsync catches its own exceptions, so one
                // unreachable name cannot fault the batch.
                await Task.WhenAll(connectivityTasks);
                
                // Method 5: Smart deduplication with machine name merging
                var deduplicatedInstances = DeduplicateInstances(instances);
                
                // The online count is taken from the list before deduplication, so it can exceed
                // the number of entries returned.
                _logger?.LogInformation("Found {Count} SQL Server instances total, {OnlineCount} online, {DeduplicatedCount} after deduplication", 
                    instances.Count, instances.Count(i => i.IsOnline), deduplicatedInstances.Count);
                return deduplicatedInstances;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error during SQL Server instance discovery");
                
                // Fallback: return basic local instances
                if (!instances.Any())
                {
                    // Reached only when discovery threw before anything was collected; both
                    // entries are unprobed and left offline.
                    instances.Add(new SqlServerInstance { ServerName = ".", InstanceName = "Default", IsOnline = false });
                    instances.Add(new SqlServerInstance { ServerName = Environment.MachineName, InstanceName = "Default", IsOnline = false });
                }
            }
            
            // Sort by online status first, then by name
            return instances.OrderByDescending(i => i.IsOnline).ThenBy(i => i.ServerName).ToList();
        }
        
        /// <summary>
        /// Walks the list in order and emits one entry per normalized key, at the position where
        /// that key first appears. The emitted entry is not necessarily the one that introduced the
        /// key, because FindBestInstanceName chooses among all aliases. For example, with machine
        /// MYPC, if "." (offline) comes before "MYPC" (online), both share key "MYPC", and one
        /// entry is kept at "."'s position, built from the online "MYPC" and renamed to ".".
        /// </summary>
        private List<SqlServerInstance> DeduplicateInstances(List<SqlServerInstance> instances)
        {
            var deduplicatedInstances = new List<SqlServerInstance>();
            var processedNormalized = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var machineName = Environment.MachineName;
            
            foreach (var instance in instances)
            {
                var normalizedKey = NormalizeServerName(instance.ServerName, machineName);
                
                if (!processedNormalized.Contains(normalizedKey))
                {
                    processedNormalized.Add(normalizedKey);
                    
                    // Find the best representation of this server
                    var bestInstance = FindBestInstanceName(instances, normalizedKey, machineName);
                    deduplicatedInstances.Add(bestInstance);
                    
                    _logger?.LogDebug("Kept instance: {ServerName} (represents {NormalizedKey})", 
                        bestInstance.ServerName, normalizedKey);
                }
                else
                {
                    _logger?.LogDebug("Removed duplicate: {ServerName}", instance.ServerName);
                }
            }
            
            return deduplicatedInstances;
        }
        
        /// <summary>
        /// Maps the local aliases ".", "(local)" and "localhost", with or without an instance
        /// suffix, onto the machine name, and upper-cases the result so comparison ignores case;
        /// with machine "mypc", "localhost\SqlExpress" becomes "MYPC\SQLEXPRESS". The Substring
        /// offsets 2, 8 and 10 are the lengths of ".\", "(local)\" and "localhost\". Remote names
        /// are only upper-cased, so "db01" and "db01.corp" stay distinct.
        /// </summary>
        private string NormalizeServerName(string serverName, string machineName)
        {
            // Normalize different representations of the same local server
            if (serverName.Equals(".", StringComparison.OrdinalIgnoreCase))
                return machineName.ToUpperInvariant();
                
            if (serverName.Equals("(local)", StringComparison.OrdinalIgnoreCase))
                return machineName.ToUpperInvariant();
                
            if (serverName.Equals("localhost", StringComparison.OrdinalIgnoreCase))
                return machineName.ToUpperInvariant();
                
            if (serverName.StartsWith(".\\", StringComparison.OrdinalIgnoreCase))
                return (machineName + "\\" + serverName.Substring(2)).ToUpperInvariant();
                
            if (serverName.StartsWith("(local)\\", StringComparison.OrdinalIgnoreCase))
                return (machineName + "\\" + serverName.Substring(8)).ToUpperInvariant();
                
            if (serverName.StartsWith("localhost\\", StringComparison.OrdinalIgnoreCase))
                return (machineName + "\\" + serverName.Substring(10)).ToUpperInvariant();
                
            // For non-local servers, just return normalized version
            return serverName.ToUpperInvariant();
        }
        
        /// <summary>
        /// Re-normalizes every entry to gather the aliases of normalizedKey; the list always holds
        /// at least the caller's own entry, so First below cannot fail. Among online aliases, the
        /// base name before any backslash is ranked through priorities, unknown bases rank 10, and
        /// ties go to the shorter full name. If no alias is online, the first one in list order is
        /// used. Either way, the winner is renamed to the dot form.
        /// </summary>
        private SqlServerInstance FindBestInstanceName(List<SqlServerInstance> instances, string normalizedKey, string machineName)
        {
            // Get all instances that represent this normalized server
            var equivalentInstances = instances
                .Where(i => NormalizeServerName(i.ServerName, machineName).Equals(normalizedKey, StringComparison.OrdinalIgnoreCase))
                .ToList();
            
            // Priority order for naming among online instances:
            // 1. "." prefix for local instances (most user-friendly)
            // 2. Machine name (standard)
            // 3. "(local)" (fallback)
            // 4. "localhost" (last resort)
            
            // Define priority mapping
            var priorities = new Dictionary<string, int>
            {
                { ".", 1 },
                { machineName, 2 },
                { "(local)", 3 },
                { "localhost", 4 }
            };
            
            // First try to find an exact match in priority order
            var bestInstance = equivalentInstances
                .Where(i => i.IsOnline)
                .OrderBy(i => {
                    // Extract the base server name (without instance)
                    var baseName = i.ServerName.Contains("\\") ? i.ServerName.Split('\\')[0] : i.ServerName;
                    // The dictionary uses default case-sensitive keys, so a base name ranks 2 only
                    // when it matches Environment.MachineName's exact casing; any other casing
                    // falls to 10.
                    return priorities.ContainsKey(baseName) ? priorities[baseName] : 10;
                })
                .ThenBy(i => i.ServerName.Length) // Prefer shorter names
                .FirstOrDefault();
            
            // If no online instance, pick the first instance but convert machine name to "."
            if (bestInstance == null)
            {
                bestInstance = equivalentInstances.First();
                
                // Convert machine name to "." for consistency
                bestInstance = ConvertMachineNameToDot(bestInstance, machineName);
            }
            else
            {
                // Convert machine name to "." for consistency
                bestInstance = ConvertMachineNameToDot(bestInstance, machineName);
            }
            
            return bestInstance;
        }
        
        /// <summary>
        /// Rewrites a machine-name alias to the dot form, e.g. "MYPC\SQL2019" to ".\SQL2019" and
        /// "MYPC" to "."; other names pass through unchanged. A changed name yields a new object
        /// that copies InstanceName and IsOnline, so the entry in the caller's list is not
        /// modified.
        /// </summary>
        private SqlServerInstance ConvertMachineNameToDot(SqlServerInstance instance, string machineName)
        {
            var serverName = instance.ServerName;
            
            // Convert machine name to "." for consistency
            if (serverName.Equals(machineName, StringComparison.OrdinalIgnoreCase))
            {
                serverName = ".";
            }
            else if (serverName.StartsWith(machineName + "\\", StringComparison.OrdinalIgnoreCase))
            {
                var instancePart = serverName.Substring(machineName.Length + 1);
                serverName = ".\\" + instancePart;
            }
            
            if (!serverName.Equals(instance.ServerName, StringComparison.OrdinalIgnoreCase))
            {
                _logger?.LogDebug("Converted {OldName} to {NewName} for consistency", instance.ServerName, serverName);
                return new SqlServerInstance
                {
                    ServerName = serverName,
                    InstanceName = instance.InstanceName,
                    IsOnline = instance.IsOnline
                };
            }
            
            return instance;
        }
        
        /// <summary>
        /// Reads instance names from the value names of the "Instance Names\SQL" key in both the
        /// 64-bit and WOW6432Node views of HKLM. MSSQLSERVER maps to the bare machine name, and any
        /// other value to "MACHINE\value"; a name found under both views is added once because of
        /// foundInstances. A failure on one path is logged at debug level and the other path is
        /// still tried; entries start offline for later probing.
        /// </summary>
        private void AddRegistryInstances(List<SqlServerInstance> instances, HashSet<string> foundInstances)
        {
            try
            {
                _logger?.LogDebug("Checking Windows Registry for SQL Server instances");
                
                // Common registry paths for SQL Server instances
                var registryPaths = new[]
                {
                    @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL",
                    @"SOFTWARE\WOW6432Node\Microsoft\Microsoft SQL Server\Instance Names\SQL"
                };
                
                foreach (var registryPath in registryPaths)
                {
                    try
                    {
                        // OpenSubKey returns null when the key is absent, and the null check then
                        // just skips that path.
                        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryPath);
                        if (key != null)
                        {
                            var valueNames = key.GetValueNames();
                            foreach (var valueName in valueNames)
                            {
                                var instanceName = valueName == "MSSQLSERVER" ? Environment.MachineName : $"{Environment.MachineName}\\{valueName}";
                                
                                if (!foundInstances.Contains(instanceName))
                                {
                                    foundInstances.Add(instanceName);
                                    instances.Add(new SqlServerInstance
                                    {
                                        ServerName = instanceName,
                                        InstanceName = valueName,
                                        IsOnline = false
                                    });
                                    _logger?.LogDebug("Found via registry: {ServerName} (Instance: {InstanceName})", instanceName, valueName);
                                }
                            }
                        }
                    }
                    catch (Exception regEx)
                    {
                        _logger?.LogDebug(regEx, "Could not read registry path: {RegistryPath}", registryPath);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "Registry-based instance discovery failed");
            }
        }

        /// <summary>
        /// Returns true only if a Windows-authenticated connection opens. Any exception, including
        /// a timeout, a login failure or an unresolvable name, is logged at trace level and
        /// reported as false, so callers never see it throw.
        /// </summary>
        public async Task<bool> TestConnectionAsync(string serverName)
        {
            try
            {
                _logger?.LogDebug("Testing connection to {ServerName}", serverName);
                
                // Short timeout so unreachable instances fail fast
                string connectionString = $"Server={serverName};Integrated Security=true;Connect Timeout=3;TrustServerCertificate=true;";
                
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();
                bool result = connection.State == ConnectionState.Open;
                
                _logger?.LogDebug("Connection test to {ServerName} result: {Result}", serverName, result);
                return result;
            }
            catch (Exception ex)
            {
                _logger?.LogTrace(ex, "Connection test failed for {ServerName}", serverName);
                return false;
            }
        }

        /// <summary>
        /// Lists user databases that are currently online: the four system databases are excluded,
        /// and sys.databases state 0 means ONLINE, so restoring, offline or suspect databases are
        /// left out. Unlike the other methods, failures are rethrown as a plain Exception whose
        /// message carries the original text and whose InnerException is the original.
        /// </summary>
        public async Task<List<string>> GetDatabasesAsync(string serverName)
        {
            var databases = new List<string>();
            
            try
            {
                _logger?.LogInformation("Loading databases for {ServerName}", serverName);
                
                // No Database keyword, so the connection opens in the login's default database;
                // sys.databases is server-wide, so the list is the same.
                string connectionString = $"Server={serverName};Integrated Security=true;TrustServerCertificate=true;";
                
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();
                
                // Direct system database query
                const string sql = @"
                    SELECT name 
                    FROM sys.databases 
                    WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb')
                      AND state = 0
                    ORDER BY name";
                
                using var command = new SqlCommand(sql, connection);
                using var reader = await command.ExecuteReaderAsync();
                
                while (await reader.ReadAsync())
                {
                    databases.Add(reader.GetString("name"));
                }
                
                _logger?.LogInformation("Loaded {Count} databases for {ServerName}", databases.Count, serverName);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Failed to retrieve databases for {ServerName}", serverName);
                throw new Exception($"Failed to retrieve databases: {ex.Message}", ex);
            }
            
            return databases;
        }

        /// <summary>
        /// Runs a single batch and ignores any rows or counts it produces. Any failure, whether
        /// connecting or in the SQL itself, is logged and returned as false rather than thrown. An
        /// empty databaseName leaves out the Database keyword, so the batch runs in the login's
        /// default database.
        /// </summary>
        public async Task<bool> ExecuteNonQueryAsync(string serverName, string databaseName, string sql)
        {
            try
            {
                _logger?.LogInformation("Executing SQL on {ServerName}.{DatabaseName}", serverName, databaseName);
                
                string connectionString = string.IsNullOrEmpty(databaseName) 
                    ? $"Server={serverName};Integrated Security=true;TrustServerCertificate=true;"
                    : $"Server={serverName};Database={databaseName};Integrated Security=true;TrustServerCertificate=true;";
                
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();
                
                using var command = new SqlCommand(sql, connection);
                // Allows the batch up to 60 seconds instead of SqlCommand's default of 30.
                command.CommandTimeout = 60;
                
                await command.ExecuteNonQueryAsync();
                
                _logger?.LogInformation("SQL executed successfully on {ServerName}.{DatabaseName}", serverName, databaseName);
                return true;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "SQL execution failed on {ServerName}.{DatabaseName}", serverName, databaseName);
                return false;
            }
        }

        /// <summary>
        /// Counts base tables, not views, whose name matches in the given database; the match
        /// ignores TABLE_SCHEMA, so a table of that name in any schema counts. Errors are logged
        /// and return false, which is the same answer as a missing table.
        /// </summary>
        public async Task<bool> TableExistsAsync(string serverName, string databaseName, string tableName)
        {
            try
            {
                string connectionString = $"Server={serverName};Database={databaseName};Integrated Security=true;TrustServerCertificate=true;";
                
                using var connection = new SqlConnection(connectionString);
                await connection.OpenAsync();
                
                const string sql = @"
                    SELECT COUNT(*) 
                    FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_TYPE = 'BASE TABLE' AND TABLE_NAME = @tableName";
                
                using var command = new SqlCommand(sql, connection);
                // The name is passed as a parameter sized 128, the length of a SQL Server
                // identifier, rather than being spliced into the SQL text.
                command.Parameters.Add(new SqlParameter("@tableName", SqlDbType.NVarChar, 128) { Value = tableName });
                
                var result = await command.ExecuteScalarAsync();
                // COUNT(*) comes back as a boxed int; the null fallback keeps the cast from
                // failing if no value is returned.
                bool exists = (int)(result ?? 0) > 0;
                
                _logger?.LogDebug("Table {TableName} exists in {ServerName}.{DatabaseName}: {Exists}", 
                    tableName, serverName, databaseName, exists);
                
                return exists;
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Error checking if table {TableName} exists in {ServerName}.{DatabaseName}", 
                    tableName, serverName, databaseName);
                return false;
            }
        }
    }
}
