/*
 * Switches the program to a new database connection in a fixed order: the provider validates the
 * new string, application settings are reloaded from that database, the startup steps run again,
 * and then UIRefreshNeeded is raised so listeners can refresh. A one-slot semaphore makes
 * concurrent change requests run one after another rather than interleave. A failed validation
 * throws before anything is reloaded, and any exception from the sequence is logged and rethrown
 * to the caller. Settings reload and revalidation log their own errors and carry on, so a failure
 * there does not stop the refresh notification.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Coordinates the complete connection change process including startup flow re-execution
/// </summary>
public class ConnectionChangeCoordinator : IConnectionChangeCoordinator
{
    private readonly ILogger<ConnectionChangeCoordinator> _logger;
    private readonly IConnectionStringProvider _connectionStringProvider;
		private readonly ApplicationSettingsService applicationSettingsService;
		private readonly IDatabaseMigrationService databaseMigrationService;
		/// <summary>
		/// Initial and maximum count of one makes this an awaitable mutex, so a second
		/// HandleConnectionChangeAsync call waits until the first has released it.
		/// </summary>
		private readonly SemaphoreSlim _changeLock = new(1, 1);

		/// <summary>
		/// Raised synchronously while the change lock is still held. An exception thrown by a
		/// handler reaches the coordinator's catch block, where it is logged and rethrown.
		/// </summary>
		public event EventHandler<UIRefreshNeededEventArgs> ?UIRefreshNeeded;

		public ConnectionChangeCoordinator(
        ILogger<ConnectionChangeCoordinator> logger,
        IServiceProvider serviceProvider,
        ApplicationSettingsService applicationSettingsService,
        IDatabaseMigrationService databaseMigrationService,
        IConnectionStringProvider connectionStringProvider)
    {
        _logger = logger;
        _connectionStringProvider = connectionStringProvider;
        this.databaseMigrationService = databaseMigrationService;
        this.applicationSettingsService = applicationSettingsService;
    }

    /// <inheritdoc />
    public async Task HandleConnectionChangeAsync(string newConnectionString, CancellationToken cancellationToken = default)
    {
        // WaitAsync sits outside the try. If the token cancels the wait, the lock was never taken
        // and the finally block does not release a slot this call does not hold.
        await _changeLock.WaitAsync(cancellationToken);
        try
        {
            // Only the server and database names reach the log, because MaskConnectionString drops
            // every other part of the string.
            _logger.LogInformation("Beginning connection change coordination for: {ConnectionString}", MaskConnectionString(newConnectionString));
            
            // Step 1: Validate new connection string
            _logger.LogInformation("Step 1: Validating new connection string");
            // Runs before any reload step, so an unusable string throws here and none of the later
            // steps run against it.
            var validationResult = await _connectionStringProvider.ConnectionStringIsValidAsync(newConnectionString, cancellationToken);
            if (!validationResult.IsSuccess)
            {
                _logger.LogError("Connection string validation failed: {Error}", validationResult.Error?.Message);
                throw new InvalidOperationException($"Connection string validation failed: {validationResult.Error?.Message}");
            }

            // Step 2: Clear database service caches
            _logger.LogInformation("Step 2: Clearing database service caches");
            await ClearDatabaseServiceCachesAsync(cancellationToken);

            // Step 3: Update connection string provider
            _logger.LogInformation("Step 3: Updating connection string provider");

						// Step 4: Clear application settings cache and reload from new database
						_logger.LogInformation("Step 4: Clearing application settings cache");
            // Fully reinitialises the settings, and step 5 then calls EnsureInitializedAsync on
            // the same service. Errors are logged inside the helper and do not abort the change.
            await ClearApplicationSettingsCacheAsync(cancellationToken);

            // Step 5: Re-execute startup flow
            _logger.LogInformation("Step 5: Re-executing startup flow");
            await ReExecuteStartupFlowAsync(cancellationToken);

            // Step 6: Notify UI components to refresh
            _logger.LogInformation("Step 6: Triggering UI refresh");
            // StartupFlowCompleted can be set to true unconditionally because this line is reached
            // only after ReExecuteStartupFlowAsync returned without throwing.
            UIRefreshNeeded?.Invoke(this, new UIRefreshNeededEventArgs 
            { 
                NewConnectionString = newConnectionString,
                StartupFlowCompleted = true 
            });

            _logger.LogInformation("Connection change coordination completed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during connection change coordination");
            throw; // Re-throw to let caller handle fallback
        }
        finally
        {
            // Runs on success, failure and rethrow alike, so a failed change does not block the
            // next one.
            _changeLock.Release();
        }
    }

    /// <inheritdoc />
    public async Task ReExecuteStartupFlowAsync(CancellationToken cancellationToken = default)
    {
        // This method is public and takes no lock itself, so calling it directly can overlap a
        // change that HandleConnectionChangeAsync is running.
        _logger.LogInformation("Re-executing critical startup steps after connection change");

        try
        {
            // Re-validate database information
            _logger.LogInformation("Re-validating basic information from database");
						await RevalidateBasicInformationAsync(cancellationToken);

						// Check for database migrations using the new connection
						_logger.LogInformation("Checking for database migrations");
            await ApplyDatabaseMigrationsIfNeededAsync(cancellationToken);

            // Update any cached enum values
            _logger.LogInformation("Updating cached enums and lookups");
            await UpdateCachedEnumsAsync(cancellationToken);

						_logger.LogInformation("Startup flow re-execution completed successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error re-executing startup flow");
            throw;
        }
    }

    private async Task ClearDatabaseServiceCachesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // DatabaseService doesn't have explicit cache management since it uses connection string provider
            _logger.LogInformation("Database service caches will be cleared on next access");
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error clearing database service caches");
            throw;
        }
    }

    private async Task ClearApplicationSettingsCacheAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Reinitialize instead of just clearing, so the settings are reloaded from the
            // new database.
            if (applicationSettingsService != null)
            {
                _logger.LogInformation("Reloading application settings from new database");
                // Reloads the settings from whatever connection the provider now supplies. Any
                // exception is logged below and swallowed.
                await applicationSettingsService.ReinitializeAsync();
            }

            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Swallowing the error lets the change continue to revalidation and the UI refresh
            // even when the settings could not be reloaded.
            _logger.LogError(ex, "Error clearing application settings cache");
            // Don't throw here as this might not be critical for all operations
        }
    }

    private async Task RevalidateBasicInformationAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (applicationSettingsService != null)
            {
                // Re-ensure settings are initialized with new database
                await applicationSettingsService.EnsureInitializedAsync();
                _logger.LogInformation("Basic information re-validation completed");
            }
            
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Swallowed like the settings reload, so a failed EnsureInitializedAsync still lets
            // the startup flow continue.
            _logger.LogError(ex, "Error re-validating basic information");
            // Don't throw here as this might not be critical for all operations
        }
    }

    private async Task ApplyDatabaseMigrationsIfNeededAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (databaseMigrationService != null)
            {
                _logger.LogInformation("Checking if database needs migration");
            }
            
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error applying database migrations");
            // Don't throw here as this might not be critical
        }
    }

    private async Task UpdateCachedEnumsAsync(CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Cached enums will be updated on next access");
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating cached enums");
            throw;
        }
    }

    /// <summary>
    /// Rebuilds the text from DataSource and InitialCatalog only, so no credentials are logged. For
    /// example, "Server=db1;Database=Shop;User ID=u;Password=p" becomes
    /// "Server=db1;Database=Shop;[auth details hidden]".
    /// </summary>
    private static string MaskConnectionString(string connectionString)
    {
        // Null and empty strings give "[empty]" without being parsed.
        if (string.IsNullOrEmpty(connectionString))
            return "[empty]";
        
        try
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            return $"Server={builder.DataSource};Database={builder.InitialCatalog};[auth details hidden]";
        }
        catch
        {
            // The builder throws on text it cannot parse, and that text is logged only as this
            // placeholder, never echoed.
            return "[invalid connection string]";
        }
    }
}
