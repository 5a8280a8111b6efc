using System;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Startup.Models;

namespace AlveTro.Startup.Services;

/// <summary>
/// Creates a AlveTro database and checks that an existing one has the required schema. Store,
/// vendor, RSC and POS values are passed to both, because both can write store-specific tables.
/// </summary>
public interface IDatabaseCreatorService
{
    /// <summary>
    /// Creates a new AlveTro database with all required tables.
    /// </summary>
    /// <param name="serverName">SQL Server instance name</param>
    /// <param name="databaseName">Name for the new database</param>
    /// <param name="storeNumber">Store number for table naming</param>
    /// <param name="storeName">Display name of the store</param>
    /// <param name="vendorId">Vendor ID</param>
    /// <param name="vendorName">Display name of the vendor</param>
    /// <param name="rscCode">RSC code</param>
    /// <param name="posSystemId">Point of Sale System ID</param>
    /// <param name="posSystemName">Display name of the POS system</param>
    /// <param name="useWindowsAuthentication">Whether to use Windows authentication</param>
    /// <param name="userName">Username for SQL authentication (if not using Windows auth)</param>
    /// <param name="password">Password for SQL authentication (if not using Windows auth)</param>
    /// <param name="setStatus">Callback to update status message</param>
    /// <param name="setProgress">Callback to update progress</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Database creation result with success status and error message if failed</returns>
    Task<DatabaseCreationResult> CreateDatabaseAsync(
        string serverName,
        string databaseName,
        string storeNumber,
        string storeName,
        int vendorId,
        string vendorName,
        string rscCode,
        int posSystemId,
        string posSystemName,
        bool useWindowsAuthentication = true,
        string userName = null,
        string password = null,
        Action<string> setStatus = null,
        Action<int, int> setProgress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks if a database has the required AlveTro schema (tables).
    /// </summary>
    /// <param name="connectionString">Database connection string</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Schema verification result</returns>
    Task<SchemaVerificationResult> EnsureDatabaseSchemaInitializedAsync(
        string connectionString,
        string storeNumber,
        string storeName,
        int vendorId,
        string vendorName,
        string rscCode,
        int posSystemId,
        string posSystemName,
        CancellationToken cancellationToken = default);
}
