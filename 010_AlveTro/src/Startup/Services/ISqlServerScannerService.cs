using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Startup.Services;

/// <summary>
/// Finds SQL Server instances locally and on the network, caching local results.
/// </summary>
public interface ISqlServerScannerService
{
    /// <summary>
    /// Discovers local SQL Server instances.
    /// </summary>
    Task<List<SqlServerInstance>> ScanLocalServerAsync();

    /// <summary>
    /// Discovers SQL Server instances on network (excludes local instances).
    /// </summary>
    Task<List<SqlServerInstance>> ScanNetworkServersAsync();

    /// <summary>
    /// Gets cached servers or performs a fresh local scan if cache is empty.
    /// </summary>
    /// <param name="forceRefresh">If true, always performs a fresh local scan regardless of cache</param>
    /// <returns>List of discovered SQL Server instances</returns>
    Task<List<SqlServerInstance>> GetCachedOrScanLocalAsync(bool forceRefresh = false);

    /// <summary>
    /// Checks if MMLocalDB and Sql-login-Express are installed, versions are compatible, and services are running.
    /// </summary>
    Task<SqlServiceDiagnostics> CheckSqlServerServicesAsync();

    /// <summary>
    /// Gets the SQL Server version for a specific server name from cached or newly discovered instances.
    /// </summary>
    /// <param name="serverName">The name of the SQL Server instance (e.g., ".\SQLEXPRESS", "SERVER\INSTANCE").</param>
    /// <returns>The version string for the specified server, or "Unknown" if not found.</returns>
    string GetServerVersion(string serverName);

    /// <summary>
    /// Gets the SQL Server version and edition for a specific server name from cached or newly discovered instances.
    /// </summary>
    /// <param name="serverName">The name of the SQL Server instance (e.g., ".\SQLEXPRESS", "SERVER\INSTANCE").</param>
    /// <returns>A tuple containing the version and edition strings for the specified server.</returns>
    (string Version, string Edition) GetServerInfo(string serverName);

    /// <summary>
    /// Invalidates the cache, forcing a fresh scan on the next call.
    /// </summary>
    void InvalidateCache();
}
