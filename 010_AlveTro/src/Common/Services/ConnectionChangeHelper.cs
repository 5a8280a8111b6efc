using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;

namespace AlveTro.Common.Services;

/// <summary>
/// Helper class for easily changing the application's database connection string
/// This provides a simple API for the most common connection change scenarios
/// </summary>
public static class ConnectionChangeHelper
{
    /// <summary>
    /// Null until Initialize runs; every public member checks it and either returns a failed Result
    /// or throws.
    /// </summary>
    private static IServiceProvider _serviceProvider;

    /// <summary>
    /// Initialize the helper with a service provider
    /// This should be called once during application startup
    /// </summary>
    public static void Initialize(IServiceProvider serviceProvider)
    {
        // A later call replaces the provider; subscriptions already handed out keep the connection
        // provider they were created with.
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Change the database connection to a new server and database
    /// </summary>
    /// <param name="serverName">SQL Server instance name (e.g., "localhost\\SQLEXPRESS")</param>
    /// <param name="databaseName">Database name</param>
    /// <param name="userName">Optional username for SQL authentication. If null/empty, uses Windows authentication</param>
    /// <param name="password">Password for SQL authentication (required if userName is provided)</param>
    /// <param name="reRunStartupFlow">Whether to re-run the startup flow to load new data. Default is true</param>
    /// <param name="showProgress">Whether to show progress feedback to the user. Default is true</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure</returns>
    public static async Task<Result<bool>> ChangeDatabaseConnectionAsync(
        string serverName,
        string databaseName,
        string userName = null,
        string password = null,
        bool reRunStartupFlow = true,
        bool showProgress = true,
        CancellationToken cancellationToken = default)
    {
        // Errors are returned as a failed Result rather than thrown, including those from building
        // the connection string.
        try
        {
            if (_serviceProvider == null)
            {
                return Result<bool>.Failure(new InvalidOperationException("Service provider not initialized. Call Initialize first."));
            }

            // Get logger
            var logger = _serviceProvider.GetService<ILogger<ConnectionChangeCoordinator>>();
            logger?.LogInformation("ChangeDatabaseConnectionAsync called for {Server}.{Database}", serverName, databaseName);

            // Create connection string using cross-platform SqlConnectionStringBuilder
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = databaseName,
                TrustServerCertificate = true,
                ConnectTimeout = 5,
                MultipleActiveResultSets = true
            };

            // Set authentication mode
            if (string.IsNullOrWhiteSpace(userName))
            {
                // A null, empty or whitespace user name selects Windows authentication, and any
                // password passed is then ignored.
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = userName;
                // The password may be null here; it is not checked before the change is attempted.
                builder.Password = password;
            }

            var connectionString = builder.ConnectionString;

            // Add connection to the model so it appears in the dropdown
            var dbConnectionService = _serviceProvider.GetRequiredService<IDatabaseConnectionService>();
            // The entry is added before the switch is attempted, so it stays in the model even if
            // validation or the change fails. This overload stores an empty connection string with
            // it.
            var addResult = dbConnectionService.AddConnection(serverName, databaseName, string.Empty);

            // A false result means the server and database pair was already present, which is not
            // treated as an error.
            logger?.LogInformation("Connection {Action} in model: {Server}.{Database}",
                addResult ? "added" : "already exists", serverName, databaseName);

            Result<bool> result;

            // Both paths return a Result; the progress variant also shows and hides a splash
            // screen around the same change.
            if (showProgress)
            {
                result = await _serviceProvider.ChangeConnectionStringWithProgressAsync(
                    connectionString,
                    reRunStartupFlow,
                    cancellationToken);
            }
            else
            {
                result = await _serviceProvider.ChangeConnectionStringAsync(
                    connectionString,
                    reRunStartupFlow,
                    cancellationToken);
            }

            // If successful, fire event for UI to invalidate caches
            if (result.IsSuccess)
            {
                logger?.LogInformation("Connection change successful, invalidating UI caches");
                // Runs only after a successful change. Its own errors are logged as warnings and
                // swallowed, so the returned result stays successful.
                await InvalidateUICachesAsync();
            }

            return result;
        }
        catch (Exception ex)
        {
            // The logger is optional, so a missing logger never hides the failure result.
            var logger = _serviceProvider?.GetService<ILogger<ConnectionChangeCoordinator>>();
            logger?.LogError(ex, "Error in ChangeDatabaseConnectionAsync helper for {Server}.{Database}", serverName, databaseName);
            return Result<bool>.Failure(ex);
        }
    }

    /// <summary>
    /// Change database connection using an existing connection string
    /// </summary>
    /// <param name="connectionString">Full connection string</param>
    /// <param name="reRunStartupFlow">Whether to re-run the startup flow. Default is true</param>
    /// <param name="showProgress">Whether to show progress feedback. Default is true</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure</returns>
    public static async Task<Result<bool>> ChangeDatabaseConnectionAsync(
        string connectionString,
        bool reRunStartupFlow = true,
        bool showProgress = true,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (_serviceProvider == null)
            {
                return Result<bool>.Failure(new InvalidOperationException("Service provider not initialized."));
            }

            // Get logger
            var logger = _serviceProvider.GetService<ILogger<ConnectionChangeCoordinator>>();

            // Parse connection string to extract server and database info
            var builder = new SqlConnectionStringBuilder(connectionString);
            // SqlConnectionStringBuilder throws on a malformed string; that exception is caught
            // below and returned as a failure.
            logger?.LogInformation("ChangeDatabaseConnectionAsync called for connection string to {Server}.{Database}",
                builder.DataSource, builder.InitialCatalog);

            // Add connection to the model so it appears in the dropdown
            var dbConnectionService = _serviceProvider.GetRequiredService<IDatabaseConnectionService>();
            // Unlike the server/database overload, the caller's full connection string is stored
            // with the model entry.
            var addResult = dbConnectionService.AddConnection(
                builder.DataSource ?? string.Empty,
                builder.InitialCatalog ?? string.Empty,
                connectionString);

            logger?.LogInformation("Connection {Action} in model: {Server}.{Database}",
                addResult ? "added" : "already exists",
                builder.DataSource, builder.InitialCatalog);

            Result<bool> result;

            if (showProgress)
            {
                result = await _serviceProvider.ChangeConnectionStringWithProgressAsync(
                    connectionString,
                    reRunStartupFlow,
                    cancellationToken);
            }
            else
            {
                result = await _serviceProvider.ChangeConnectionStringAsync(
                    connectionString,
                    reRunStartupFlow,
                    cancellationToken);
            }

            // If successful, fire event for UI to invalidate caches
            if (result.IsSuccess)
            {
                logger?.LogInformation("Connection change successful, invalidating UI caches");
                await InvalidateUICachesAsync();
            }

            return result;
        }
        catch (Exception ex)
        {
            var logger = _serviceProvider?.GetService<ILogger<ConnectionChangeCoordinator>>();
            logger?.LogError(ex, "Error in ChangeDatabaseConnectionAsync helper");
            return Result<bool>.Failure(ex);
        }
    }

    /// <summary>
    /// Get current database connection information
    /// </summary>
    /// <returns>Tuple of (serverName, databaseName) or null if not available</returns>
    public static (string serverName, string databaseName)? GetCurrentDatabaseInfo()
    {
        // Any exception, a missing provider, or an empty server or database name all yield null
        // rather than partial information.
        try
        {
            var connectionProvider = _serviceProvider?.GetService<IConnectionStringProvider>();
            if (connectionProvider == null) return null;

            var serverName = connectionProvider.ActiveServerName;
            var databaseName = connectionProvider.ActiveDatabaseName;

            if (string.IsNullOrEmpty(serverName) || string.IsNullOrEmpty(databaseName))
                return null;

            return (serverName, databaseName);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Subscribe to database connection changes
    /// </summary>
    /// <param name="handler">Action to execute when connection changes</param>
    /// <returns>Disposable subscription that can be disposed to unsubscribe</returns>
    public static IDisposable SubscribeToConnectionChanges(Action<string> handler)
    {
        // GetRequiredService throws if the provider is not registered, so this null check only
        // covers Initialize not having run.
        var connectionProvider = _serviceProvider?.GetRequiredService<IConnectionStringProvider>();
        if (connectionProvider == null)
        {
            throw new InvalidOperationException("Connection provider not available");
        }

        // The wrapper is kept in a local so the exact same delegate instance can be removed on
        // dispose.
        EventHandler<string> eventHandler = (sender, newConnectionString) => handler(newConnectionString);
        connectionProvider.ConnectionStringChanged += eventHandler;

        // Disposing detaches the handler; further disposals do nothing.
        return new DisposableAction(() => connectionProvider.ConnectionStringChanged -= eventHandler);
    }

    /// <summary>
    /// Execute a database operation with a fresh database scope
    /// Useful for ensuring operations use the latest connection string
    /// </summary>
    /// <param name="action">Action to execute with fresh service provider</param>
    /// <param name="cancellationToken">Cancellation token</param>
    public static async Task ExecuteWithFreshDatabaseScopeAsync(
        Func<IServiceProvider, Task> action,
        CancellationToken cancellationToken = default)
    {
        if (_serviceProvider == null)
        {
            throw new InvalidOperationException("Service provider not available");
        }

        // Resolved from the root provider on every call, so each operation gets a new scope.
        var scopedManager = _serviceProvider.GetRequiredService<IScopedServiceManager>();
        await scopedManager.ExecuteInNewScopeAsync(action, cancellationToken);
    }

    /// <summary>
    /// Execute a database operation with a fresh database scope and return a result
    /// </summary>
    /// <typeparam name="T">Result type</typeparam>
    /// <param name="func">Function to execute with fresh service provider</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result of the operation</returns>
    public static async Task<T> ExecuteWithFreshDatabaseScopeAsync<T>(
        Func<IServiceProvider, Task<T>> func,
        CancellationToken cancellationToken = default)
    {
        if (_serviceProvider == null)
        {
            throw new InvalidOperationException("Service provider not available");
        }

        // Delegates to ExecuteWithFreshScopeAsync, which resolves the same scoped manager.
        return await _serviceProvider.ExecuteWithFreshScopeAsync(func, cancellationToken);
    }

    /// <summary>
    /// Invalidate UI caches after connection change
    /// </summary>
    private static async Task InvalidateUICachesAsync()
    {
        // The connection list is reloaded before settings are reinitialized against the new
        // database.
        try
        {
            // Trigger database connection service reload to refresh connection list
            var dbConnectionService = _serviceProvider?.GetService<IDatabaseConnectionService>();
            if (dbConnectionService != null)
            {
                await dbConnectionService.ReloadAsync();
            }

            // Re-initialize application settings with new database
            var appSettingsService = _serviceProvider?.GetRequiredService<ApplicationSettingsService>();
            if (appSettingsService != null)
            {
                await appSettingsService.ReinitializeAsync();
            }
        }
        catch (Exception ex)
        {
            var logger = _serviceProvider?.GetService<ILogger<ConnectionChangeCoordinator>>();
            logger?.LogWarning(ex, "Error invalidating UI caches after connection change");
        }
    }

    /// <summary>
    /// Validate a connection string without changing the connection
    /// </summary>
    /// <param name="serverName">Server name</param>
    /// <param name="databaseName">Database name</param>
    /// <param name="userName">Optional username</param>
    /// <param name="password">Optional password</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Validation result</returns>
    public static async Task<Result<SqlConnectionTestResult>> ValidateConnectionAsync(
        string serverName,
        string databaseName,
        string userName = null,
        string password = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (_serviceProvider == null)
            {
                return Result<SqlConnectionTestResult>.Failure(new InvalidOperationException("Service provider not initialized."));
            }

            // Uses the same builder settings as ChangeDatabaseConnectionAsync, so the string
            // validated matches the string a change would use, including the 5-second connect
            // timeout.
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = serverName,
                InitialCatalog = databaseName,
                TrustServerCertificate = true,
                ConnectTimeout = 5,
                MultipleActiveResultSets = true
            };

            if (string.IsNullOrWhiteSpace(userName))
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.IntegratedSecurity = false;
                builder.UserID = userName;
                builder.Password = password;
            }

            var connectionString = builder.ConnectionString;

            var connectionStringProvider = _serviceProvider.GetRequiredService<IConnectionStringProvider>();
            var validationResult = await connectionStringProvider.ConnectionStringIsValidAsync(
                connectionString,
                cancellationToken);

            // Validation only: the active connection and the model entries are left untouched.
            return validationResult;
        }
        catch (Exception ex)
        {
            var logger = _serviceProvider?.GetService<ILogger<ConnectionChangeCoordinator>>();
            logger?.LogError(ex, "Error validating connection to {Server}.{Database}", serverName, databaseName);
            return Result<SqlConnectionTestResult>.Failure(ex);
        }
    }

    /// <summary>
    /// Helper class for disposable actions
    /// </summary>
    private class DisposableAction : IDisposable
    {
        private readonly Action _action;
        private bool _disposed = false;

        public DisposableAction(Action action)
        {
            _action = action;
        }

        public void Dispose()
        {
            // The flag is set only after the action returns, so if the action throws, a later
            // Dispose runs it again.
            if (!_disposed)
            {
                _action();
                _disposed = true;
            }
        }
    }
}
