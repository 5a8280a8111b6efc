using AlveTro.Common.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Common.Services;

/// <summary>
/// Service for managing database connection strings and server connections
/// </summary>
public interface IDatabaseConnectionService
{
    /// <summary>
    /// Fired whenever SetActiveConnection saves a new active MM3 connection string.
    /// </summary>
    event EventHandler<string> ActiveConnectionStringChanged;

    /// <summary>
    /// Load the database connections model from storage
    /// </summary>
    DatabaseConnectionsModel Load();

    /// <summary>
    /// Load the database connections model from storage asynchronously
    /// </summary>
    Task<DatabaseConnectionsModel> LoadAsync();

    /// <summary>
    /// Reload the database connections model from storage, bypassing cache
    /// </summary>
    void Reload();

    /// <summary>
    /// Reload the database connections model from storage asynchronously, bypassing cache
    /// </summary>
    Task ReloadAsync();

    /// <summary>
    /// Save the database connections model to storage
    /// </summary>
    void Save(DatabaseConnectionsModel model);

    /// <summary>
    /// Add a connection to the connections model for validation/import
    /// </summary>
    bool AddConnection(string serverName, string databaseName, string connectionString = "");

    /// <summary>
    /// Delete a database from the settings file only (no server operation)
    /// </summary>
    bool DeleteDatabase(string serverName, string databaseName);

    /// <summary>
    /// Set the hard connection flag for the specified connection string
    /// </summary>
    bool SetHardConnectionString(string connectionString, string hardConnection);

    /// <summary>
    /// Gets the active MM3 connection string.
    /// </summary>
    string GetActiveMM3ConnectionString();

    /// <summary>
    /// Gets the active MM3 connection string asynchronously.
    /// </summary>
    Task<string> GetActiveMM3ConnectionStringAsync();

    /// <summary>
    /// Gets the active MM3 database name.
    /// </summary>
    string GetActiveMM3DatabaseName();

    /// <summary>
    /// Gets the active MM3 database name asynchronously.
    /// </summary>
    Task<string> GetActiveMM3DatabaseNameAsync();

    /// <summary>
    /// Gets the active MM3 server name.
    /// </summary>
    string GetActiveMM3ServerName();

    /// <summary>
    /// Gets the active MM3 server name asynchronously.
    /// </summary>
    Task<string> GetActiveMM3ServerNameAsync();

    /// <summary>
    /// Gets the server entry for the currently active connection string.
    /// </summary>
    SqlServer ActiveMM3SqlServer { get; }

    /// <summary>
    /// Gets the settings file path
    /// </summary>
    string SettingsFilePath { get; }

    /// <summary>
    /// Build a connection string for the specified server and database
    /// </summary>
    string BuildConnectionString(string serverName, string databaseName,
        int authMode = 0, string userName = null, string password = null);

    /// <summary>
    /// Menu entries built from the stored connections.
    /// </summary>
    List<DatabaseMenuItem> GetDatabaseMenuItems();

    Task<List<DatabaseMenuItem>> GetDatabaseMenuItemsAsync();

    /// <summary>
    /// Set the active connection by connection string
    /// </summary>
    bool SetActiveConnection(string connectionString);

    /// <summary>
    /// Set the active connection by server and database name.
    /// </summary>
    bool SetActiveConnection(string serverName, string databaseName);

    /// <summary>
    /// Get all connection strings for a specific server
    /// </summary>
    List<string> GetServerConnectionStrings(string serverName);
}
