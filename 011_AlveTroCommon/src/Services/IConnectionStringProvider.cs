using System;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Common.Services;

/// <summary>
/// Outcome of a connection test; kept separate so a missing server, a missing database and a bad
/// login can each be reported.
/// </summary>
public enum SqlConnectionTestStatus
{
    Success,
    ServerNotFound,
    DatabaseNotFound,
    LoginFailed,
    UnknownError
}

/// <summary>
/// Single source of truth for all active database connection information.
/// Centralizes reading of connection strings, server names, and database names
/// regardless of which service owns the underlying storage.
/// 
/// Fires a notification event whenever the active connection string changes.
/// </summary>
public interface IConnectionStringProvider
{
    /// <summary>
    /// The currently active connection string.
    /// Returns empty string if none is configured.
    /// </summary>
    string ActiveConnectionString { get; }

    /// <summary>
    /// The currently active connection string with MultipleActiveResultSets=False.
    /// </summary>
    string ActiveConnectionStringNoMARS { get; }

    /// <summary>
    /// The server name extracted from the active connection string.
    /// </summary>
    string ActiveServerName { get; }

    /// <summary>
    /// The database name extracted from the active connection string.
    /// </summary>
    string ActiveDatabaseName { get; }

    /// <summary>
    /// The master-database connection string for pre-schema operations such as
    /// CREATE DATABASE. Connects to [master] on ActiveServerName.
    /// </summary>
    string MasterConnectionString { get; }

    /// <summary>
    /// True when the active connection has been validated and is usable.
    /// </summary>
    bool HasValidConnectionString { get; }

    /// <summary>
    /// Raised whenever the active connection string changes.
    /// </summary>
    event EventHandler<string> ConnectionStringChanged;

    /// <summary>
    /// Raised during connection validation to show progress (e.g., "Connecting to server...", "Validating database...").
    /// </summary>
    event EventHandler<string> ValidationProgressChanged;

    /// <summary>
    /// Initialize the provider by loading the user's last activated database connection.
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Persists a new connection string and makes it the active one.
    /// Fires ConnectionStringChanged.
    /// Returns true if validation succeeded; false if the string is malformed
    /// or the connection could not be established.
    /// </summary>
    Task<bool> SetActiveConnectionAsync(string newConnectionString);

    /// <summary>
    /// Tests whether the specified connection string can be used to connect
    /// and the configured application database exists on the target server.
    /// If connectionString is null/empty, uses ActiveConnectionString.
    /// </summary>
    /// <param name="connectionString">The connection string to test, or null to use the active connection string.</param>
    Task<Result<SqlConnectionTestResult>> ConnectionStringIsValidAsync(string connectionString = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Builds the string from the server and database names; the other overload takes a full
    /// string.
    /// </summary>
    Task SetActiveConnectionString(string dataSource, string newDatabaseName);
    Task SetActiveConnectionString(string connectionString);
    /// <summary>
    /// The sql text is run against connectionString to read version details.
    /// </summary>
    Task<SQLServerVersionResult> GetSQLServerVersionDetails(string connectionString, string sql, CancellationToken cancellationToken);

    /// <summary>
    /// Force a full re-validation of the current active connection string.
    /// </summary>
    Task<bool> RevalidateConnectionAsync(CancellationToken cancellationToken = default);
}
