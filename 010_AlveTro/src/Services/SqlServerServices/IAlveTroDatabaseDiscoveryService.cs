using AlveTro.Common.Models;
using AlveTro.Services.StartupServices.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services.SqlServerServices;

/// <summary>
/// Resolves which latest database is installed in each of the known sql server instances.
/// </summary>
public interface IAlveTroDatabaseDiscoveryService
{
    /// <summary>
    /// Gets a list of AlveTro databases on the specified SQL Server instance by querying system tables.
    /// Detects database names, and only includes those with valid AlveTro schema (has at least one AlveTro table).
    /// Recognizes different naming patterns like "MMStore####", "MMStoreData", "MasterData", or "MMData".
    /// </summary>
    /// <param name="sqlServerInstance">The SQL Server instance to scan for AlveTro databases.</param>
    /// <param name="version">The version override to use when building the connection string.</param>
    /// <returns>List of AlveTro database names found on the specified server.</returns>
    Task<List<string>> GetAlveTroDatabasesAsync(
        SqlServerSettings sqlServerInstance,
        int version = 1,
        Action<ProgressUpdate>? progress = null);
}
