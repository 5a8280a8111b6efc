using System.Data;
using System.IO;
using System.ServiceProcess;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using AlveTro.Common.Models;
using AlveTro.Common.Helper;
using AlveTro.Common.Enums;

namespace AlveTro.Startup.Services;

/// <summary>
/// Service for discovering and managing SQL Server instances.
/// </summary>
public class SqlServerScannerService : ISqlServerScannerService
{
    private readonly ILogger<SqlServerScannerService> _logger;
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Initializes a new instance of the <see cref="SqlServerScannerService"/> class.
    /// </summary>
    /// <param name="logger">The logger instance.</param>
    /// <param name="configuration">Configuration instance.</param>
    public SqlServerScannerService(ILogger<SqlServerScannerService> logger, IConfiguration configuration)
    {
        _logger = logger;
        _configuration = configuration;
    }

    /// <summary>
    /// Gets cached SQL Server instances with a maximum age of 1 day, or scans if cache is missing, expired, or force refresh is requested.
    /// </summary>
    /// <param name="forceRefresh">If true, bypasses cache and forces a fresh scan.</param>
    /// <returns>List of SQL Server instances.</returns>
    public async Task<List<SqlServerInstance>> GetCachedOrScanLocalAsync(bool forceRefresh = false)
    {
        if (!forceRefresh)
        {
            var cached = LoadCachedInstances();
            if (cached != null)
            {
                var cacheAge = DateTime.Now - cached.Timestamp;
                var maxCacheAge = TimeSpan.FromDays(1); // 1 day

                // The cache is used only while younger than one day and non-empty; an empty cached
                // list always falls through to a fresh local scan. Age is measured in local time,
                // so a clock change can make a cache look newer or older than it is.
                if (cacheAge < maxCacheAge && cached.Instances.Count > 0)
                {
                    _logger.LogInformation("Returning {Count} cached SQL Server instances (cached at {Timestamp})",
                        cached.Instances.Count, cached.Timestamp);
                    return cached.Instances;
                }
            }
        }

        // Reached on force refresh, on a missing or unreadable cache file, or on a stale or empty
        // cache. The local scan rewrites the cache when it finds anything.
        return await ScanLocalServerAsync();
    }

    /// <summary>
    /// Scans for SQL Server instances locally on this machine.
    /// Optimized for fast discovery of locally installed instances.
    /// </summary>
    /// <returns>List of local SQL Server instances.</returns>
    public async Task<List<SqlServerInstance>> ScanLocalServerAsync()
    {
        // Connection attempts block, so the whole scan runs on a thread-pool thread. Each
        // candidate that does not answer costs up to the 2-second connect timeout, so a machine
        // with no SQL Server takes roughly 2 seconds per name in the list.
        return await Task.Run(() =>
        {
            var instances = new List<SqlServerInstance>();
            // Keyed by the normalized name, case-insensitively, so ".", "(local)" and the machine
            // name all collapse to a single "." entry.
            var foundInstanceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                _logger.LogInformation("Scanning for local SQL Server instances...");

                // Test common local instance patterns first (fast)
                var localServerNames = new List<string>
                {
                    ".",                                      // Default local instance
                    "(local)",                                // Alternative local reference
                    Environment.MachineName,                  // Machine name as instance name
                    $"{Environment.MachineName}\\SQLEXPRESS", // Express instance
                    ".\\SQLEXPRESS",                          // Local express
                    "(local)\\SQLEXPRESS",                    // Alternative local express
                    $"{Environment.MachineName}\\SQL2022",    // SQL 2022
                    $"{Environment.MachineName}\\SQL2019",    // SQL 2019
                };

                // Add ALL registry-installed instances (not just MSSQLSERVER), mapped to the
                // ".\NAME" form for named instances and "." for the default instance.
                foreach (var registryInstance in GetRegistryInstalledInstanceNames())
                {
                    // The default instance is recorded under the value name MSSQLSERVER but is
                    // reached without an instance suffix, so it maps to "." rather than
                    // ".\MSSQLSERVER".
                    localServerNames.Add(registryInstance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase)
                        ? "."
                        : $".\\{registryInstance}");
                }

                // Test all local instance variations and collect all successful ones
                foreach (var serverName in localServerNames)
                {
                    // Only names that actually accept a connection with Windows authentication are
                    // listed. An installed but stopped instance, or one the current user cannot
                    // log into, is left out.
                    if (TestConnection(serverName))
                    {
                        // Normalize the server name to avoid duplicates with different representations
                        var normalizedName = NormalizeServerName(serverName);

                        // Check if we've already added this instance
                        if (!foundInstanceNames.Contains(normalizedName))
                        {
                            // Version and edition are queried only for the first spelling of each
                            // instance, which saves a second connection per duplicate.
                            foundInstanceNames.Add(normalizedName);

                            // Get version and edition by querying the server
                            var (version, edition) = GetServerInfo(normalizedName);

                            var instance = new SqlServerInstance
                            {
                                ServerName = normalizedName,
                                InstanceName = GetInstanceName(normalizedName),
                                IsLocal = true,
                                IsOnline = true,
                                Version = version,
                                Edition = edition
                            };

                            instances.Add(instance);
                            _logger.LogInformation("Found local instance: {InstanceName} {Edition} v{Version} (normalized from {OriginalName})",
                                normalizedName, edition, version, serverName);
                        }
                    }
                }

                _logger.LogInformation("Local scan complete. Found {Count} unique instances", instances.Count);
            }
            catch (Exception ex)
            {
                // A failure partway through keeps whatever was found before it. Those instances
                // are still returned and cached.
                _logger.LogError(ex, "Error scanning for local SQL Server instances");
            }

            // Save to cache only if we found instances
            if (instances.Count > 0)
            {
                // An empty result is never written, so a scan that finds nothing leaves an older
                // non-empty cache in place.
                SaveCachedInstances(instances);
            }

            return instances;
        });
    }

    /// <summary>
    /// Scans the network for SQL Server instances using SqlDataSourceEnumerator.
    /// </summary>
    /// <returns>List of SQL Server instances found on the network.</returns>
    public async Task<List<SqlServerInstance>> ScanNetworkServersAsync()
    {
        return await Task.Run(() =>
        {
            var instances = new List<SqlServerInstance>();
            var foundInstanceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                _logger.LogInformation("Scanning network for SQL Server instances...");

                // First, scan for local instances
                var localInstances = ScanLocalServerAsync().Result;
                foreach (var localInstance in localInstances)
                {
                    instances.Add(localInstance);
                    // Local names are already normalized, so network entries for the same instance
                    // are caught by the duplicate check below.
                    foundInstanceNames.Add(localInstance.ServerName);
                }

                // Use SqlDataSourceEnumerator for network discovery
                var dataSources = SqlDataSourceEnumerator.Instance.GetDataSources();

                foreach (DataRow row in dataSources.Rows)
                {
                    var serverName = row["ServerName"]?.ToString();
                    var instanceName = row["InstanceName"]?.ToString();
                    var isClustered = row["IsClustered"]?.ToString();
                    var version = row["Version"]?.ToString();

                    if (!string.IsNullOrEmpty(serverName))
                    {
                        // An empty instance name means a default instance, which is addressed by
                        // the bare server name.
                        var fullName = string.IsNullOrEmpty(instanceName)
                            ? serverName
                            : $"{serverName}\\{instanceName}";

                        // Normalize the server name to avoid duplicates
                        var normalizedFullName = NormalizeServerName(fullName);

                        // Check if this instance is already in the list (e.g. found by local scan)
                        if (foundInstanceNames.Contains(normalizedFullName))
                        {
                            _logger.LogDebug("Skipping duplicate instance: {ServerName} (normalized: {NormalizedName})", fullName, normalizedFullName);
                            continue;
                        }

                        foundInstanceNames.Add(normalizedFullName);

                        var instance = new SqlServerInstance
                        {
                            ServerName = normalizedFullName,
                            InstanceName = instanceName ?? "Default",
                            IsLocal = serverName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase),
                            IsOnline = true, // Assume online since it's in the enumerator
                            IsClustered = isClustered == "Yes",
                            Version = version ?? string.Empty
                        };

                        instances.Add(instance);
                        _logger.LogInformation("Found network instance: {ServerName} (normalized from {OriginalName})", normalizedFullName, fullName);
                    }
                }

                _logger.LogInformation("Network scan complete. Found {Count} unique instances total", instances.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error scanning network for SQL Server instances");
            }

            // Save to cache only if we found instances
            if (instances.Count > 0)
            {
                // This overwrites the local-only cache with the combined list, so a later
                // GetCachedOrScanLocalAsync can return network instances as well.
                SaveCachedInstances(instances);
            }

            return instances;
        });
    }

    /// <summary>
    /// Normalizes server names to avoid duplicates in the list.
    /// Converts machine name to "." for local instances and handles other representations.
    /// </summary>
    /// <param name="serverName">The server name to normalize.</param>
    /// <returns>Normalized server name.</returns>
    private string NormalizeServerName(string serverName)
    {
        // An empty or whitespace name is treated as the local default instance.
        if (string.IsNullOrWhiteSpace(serverName))
            return ".";

        var machineName = Environment.MachineName;

        // If it's the machine name (without instance), convert to "." for local default
        if (serverName.Equals(machineName, StringComparison.OrdinalIgnoreCase))
        {
            return ".";
        }

        // If it's "(local)", convert to "."
        if (serverName.Equals("(local)", StringComparison.OrdinalIgnoreCase))
        {
            return ".";
        }

        // If it's "localhost", convert to "."
        if (serverName.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return ".";
        }

        // If it's "machinename\instancename", convert to ".\instancename"
        if (serverName.StartsWith(machineName + "\\", StringComparison.OrdinalIgnoreCase))
        {
            // Slices off the machine name plus its backslash. For example, on machine PC1,
            // "pc1\SQLEXPRESS" becomes ".\SQLEXPRESS". The comparison ignores case; the instance
            // part keeps its original spelling.
            var instanceName = serverName.Substring(machineName.Length + 1);
            return $".\\{instanceName}";
        }

        // If it's "(local)\instancename", convert to ".\instancename"
        if (serverName.StartsWith("(local)\\", StringComparison.OrdinalIgnoreCase))
        {
            // 8 is the length of "(local)\".
            var instanceName = serverName.Substring(8);
            return $".\\{instanceName}";
        }

        // If it's "localhost\instancename", convert to ".\instancename"
        if (serverName.StartsWith("localhost\\", StringComparison.OrdinalIgnoreCase))
        {
            // 10 is the length of "localhost\".
            var instanceName = serverName.Substring(10);
            return $".\\{instanceName}";
        }

        // Keep everything else as-is (saved connections, remote servers, etc.)
        return serverName;
    }

    /// <summary>
    /// Tests connection to a SQL Server instance.
    /// </summary>
    /// <param name="serverName">The server name to test.</param>
    /// <returns>True if connection succeeds, false otherwise.</returns>
    private bool TestConnection(string serverName)
    {
        try
        {
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                IntegratedSecurity = true,
                ConnectTimeout = 2, // Reduced to 2 seconds for faster scanning
                TrustServerCertificate = true,
                Encrypt = false
            };

            using var connection = new SqlConnection(csb.ConnectionString);
            connection.Open();
            return connection.State == ConnectionState.Open;
        }
        catch
        {
            // Any failure, whether no server, a login refusal or a timeout, simply means the
            // candidate is not listed.
            return false;
        }
    }

    /// <summary>
    /// Gets the instance name from the server name.
    /// </summary>
    /// <param name="serverName">The server name.</param>
    /// <returns>The instance name or "Default" for default instance.</returns>
    private string GetInstanceName(string serverName)
    {
        if (serverName.Contains("\\"))
        {
            var parts = serverName.Split('\\');
            // Only the text after the first backslash is used. For example, ".\SQLEXPRESS" gives
            // "SQLEXPRESS".
            return parts[1];
        }
        return "Default";
    }

    /// <summary>
    /// Gets the SQL Server version for a given server name.
    /// </summary>
    /// <param name="serverName">The server name.</param>
    /// <returns>The server version or empty string if not available.</returns>
    public string GetServerVersion(string serverName)
    {
        return GetServerInfo(serverName).Version;
    }

    /// <summary>
    /// Gets the SQL Server version and edition for a given server name.
    /// </summary>
    /// <param name="serverName">The server name.</param>
    /// <returns>Tuple containing (Version, Edition) or empty strings if not available.</returns>
    public (string Version, string Edition) GetServerInfo(string serverName)
    {
        try
        {
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = "master",
                IntegratedSecurity = true,
                ConnectTimeout = 3,
                TrustServerCertificate = true,
                Encrypt = false
            };

            using var connection = new SqlConnection(csb.ConnectionString);
            connection.Open();

            using var command = new SqlCommand(
                "SELECT CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR(50)), " +
                "       CAST(SERVERPROPERTY('Edition') AS NVARCHAR(100))",
                connection);

            using var reader = command.ExecuteReader();
            if (reader.Read())
            {
                var version = reader.IsDBNull(0) ? string.Empty : reader.GetString(0);
                var edition = reader.IsDBNull(1) ? string.Empty : reader.GetString(1);
                return (version, edition);
            }

            return (string.Empty, string.Empty);
        }
        catch
        {
            // Version and edition are informational only, so a failed query yields empty strings
            // instead of dropping the instance.
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Checks whether SQL Server is installed and its services are running.
    /// </summary>
    /// <remarks>
    /// Enumerates the Windows services of the default and named SQL Server instances. A failure
    /// to enumerate the services is logged and reported as no services found.
    /// </remarks>
    /// <returns>A diagnostic snapshot of the server's SQL Server services.</returns>
    public async Task<SqlServiceDiagnostics> CheckSqlServerServicesAsync()
    {
        return await Task.Run(() =>
        {
            var services = new List<SqlServiceInfo>();

            try
            {
                foreach (var service in ServiceController.GetServices())
                {
                    // Each ServiceController holds a handle, so every enumerated service is
                    // disposed, including those that are not SQL Server services.
                    using (service)
                    {
                        // MSSQLSERVER is the default instance's service, and named instances run
                        // as "MSSQL$" followed by the instance name. Agent and Browser services do
                        // not match.
                        if (service.ServiceName.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ||
                            service.ServiceName.StartsWith("MSSQL$", StringComparison.OrdinalIgnoreCase))
                        {
                            services.Add(new SqlServiceInfo
                            {
                                ServiceName = service.ServiceName,
                                DisplayName = service.DisplayName,
                                Status = service.Status.ToString()
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An enumeration failure leaves the list empty, so it is reported as "not
                // installed".
                _logger.LogDebug(ex, "Failed to enumerate Windows services for SQL Server diagnostics");
            }

            if (services.Count == 0)
            {
                return new SqlServiceDiagnostics
                {
                    AnyServicesInstalled = false,
                    AnyServicesRunning = false,
                    Services = services,
                    DiagnosticMessage = "No SQL Server is installed on this computer. You can install SQL Server Express for free, or connect to a SQL Server on another computer."
                };
            }

            // Status holds the ServiceControllerStatus name, so only the exact "Running" state
            // counts. Pending states are treated as not running.
            if (!services.Any(s => s.Status.Equals("Running", StringComparison.OrdinalIgnoreCase)))
            {
                var serviceList = string.Join(", ", services.Select(s => $"{s.DisplayName} ({s.Status})"));
                return new SqlServiceDiagnostics
                {
                    AnyServicesInstalled = true,
                    AnyServicesRunning = false,
                    Services = services,
                    DiagnosticMessage = $"SQL Server is installed but not running. Found services: {serviceList}. Start the service from Windows Services or SQL Server Configuration Manager."
                };
            }

            var runningList = string.Join(", ", services
                .Where(s => s.Status.Equals("Running", StringComparison.OrdinalIgnoreCase))
                .Select(s => s.DisplayName));

            return new SqlServiceDiagnostics
            {
                AnyServicesInstalled = true,
                AnyServicesRunning = true,
                Services = services,
                DiagnosticMessage = $"SQL Server services are running ({runningList}) but the connection still failed. Verify the server name matches the installed instance."
            };
        });
    }

    /// <summary>
    /// Queries <c>HKLM\SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL</c> for
    /// statically-named instances. Returns the raw instance-name values (e.g. "MSSQLSERVER",
    /// "SQLEXPRESS"); callers convert them to the server-name form they need.
    /// </summary>
    /// <returns>The instance names found in the registry.</returns>
    private List<string> GetRegistryInstalledInstanceNames()
    {
        var instanceNames = new List<string>();

        try
        {
            const string SqlServerRegistryKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";
            using var sqlKey = Registry.LocalMachine.OpenSubKey(SqlServerRegistryKey);
            if (sqlKey != null)
            {
                // The value names are the instance names. The unnamed default value is skipped.
                instanceNames.AddRange(sqlKey.GetValueNames().Where(name => !string.IsNullOrEmpty(name)));
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not enumerate installed SQL instances from the registry");
        }

        return instanceNames;
    }

    /// <summary>
    /// Invalidates the cached SQL Server instance list by deleting the cache file.
    /// </summary>
    public void InvalidateCache()
    {
        try
        {
            var cacheFilePath = GetCacheFilePath();
            if (File.Exists(cacheFilePath))
            {
                File.Delete(cacheFilePath);
                _logger.LogInformation("SQL Server instance cache invalidated");
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to invalidate SQL Server instance cache");
        }
    }

    #region Cache Methods

    private class CachedSqlServerInstances
    {
        public DateTime Timestamp { get; set; }
        public List<SqlServerInstance> Instances { get; set; } = new();
    }

    private static string GetCacheFilePath()
    {
        // The cache is stored in a machine-wide data folder, so all users on the computer share
        // it.
        var appDataPath = PathHelper.GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTro);
        return Path.Combine(appDataPath, "SqlServerInstanceCache.json");
    }

    private CachedSqlServerInstances? LoadCachedInstances()
    {
        try
        {
            var cacheFilePath = GetCacheFilePath();
            if (!File.Exists(cacheFilePath))
                return null;

            var json = File.ReadAllText(cacheFilePath);
            // A file that deserializes to null, such as the literal "null", also counts as no
            // cache.
            return System.Text.Json.JsonSerializer.Deserialize<CachedSqlServerInstances>(json);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load cached SQL Server instances");
            return null;
        }
    }

    private void SaveCachedInstances(List<SqlServerInstance> instances)
    {
        try
        {
            var cacheFilePath = GetCacheFilePath();
            var cached = new CachedSqlServerInstances
            {
                Timestamp = DateTime.Now,
                Instances = instances
            };

            var json = System.Text.Json.JsonSerializer.Serialize(cached);
            // The write is not atomic. A torn file fails to parse on the next load and is treated
            // as no cache.
            File.WriteAllText(cacheFilePath, json);
            _logger.LogDebug("Saved {Count} SQL Server instances to cache", instances.Count);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to save SQL Server instances to cache");
        }
    }

    #endregion
}
