using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models;
using AlveTro.Services;

namespace AlveTro.Common.Services;

/// <summary>
/// Extension methods for easily changing connection strings with coordinated service updates
/// </summary>
public static class ConnectionStringChangeExtensions
{
    /// <summary>
    /// Change the database connection string with full coordinated service updates
    /// </summary>
    /// <param name="serviceProvider">Service provider</param>
    /// <param name="newConnectionString">New connection string to use</param>
    /// <param name="reRunStartupFlow">Whether to re-run the startup flow after change (default: true)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure</returns>
    public static async Task<Result<bool>> ChangeConnectionStringAsync(
        this IServiceProvider serviceProvider,
        string newConnectionString,
        bool reRunStartupFlow = true,
        CancellationToken cancellationToken = default)
    {
        // The logger is optional; every log call tolerates its absence.
        var logger = serviceProvider.GetService<ILogger<IConnectionStringProvider>>();
        try
        {
            logger?.LogInformation("Initiating coordinated connection string change");

            // Validate the new connection string first
            var connectionStringProvider = serviceProvider.GetRequiredService<IConnectionStringProvider>();

            logger?.LogInformation("Validating new connection string");
            // Validation happens before SetActiveConnectionAsync, so a string that fails
            // validation never becomes active.
            var validationResult = await connectionStringProvider.ConnectionStringIsValidAsync(newConnectionString, cancellationToken);

            if (!validationResult.IsSuccess)
            {
                logger?.LogError("Connection string validation failed");
                // The validation error may be null, so a generic exception is substituted to keep
                // the failure non-empty.
                return Result<bool>.Failure(validationResult.Error ?? new Exception("Connection validation failed"));
            }

            // Update the connection string
            logger?.LogInformation("Setting new active connection");
            // The active connection must be set before the coordinator runs, so updated services
            // pick up the new string.
            var setResult = await connectionStringProvider.SetActiveConnectionAsync(newConnectionString);

            if (!setResult)
            {
                logger?.LogError("Failed to set active connection");
                return Result<bool>.Failure(new Exception("Failed to set active connection"));
            }

            // Let the coordinator handle service updates
            var coordinator = serviceProvider.GetRequiredService<IConnectionChangeCoordinator>();

            logger?.LogInformation("Coordinating service updates for connection change");
            // If this throws, the new connection is already active; the failure is returned
            // without switching back.
            await coordinator.HandleConnectionChangeAsync(newConnectionString, cancellationToken);

            // Re-run startup flow if requested
            if (reRunStartupFlow)
            {
                logger?.LogInformation("Re-running startup flow with new connection");
                // The startup flow runs only after the coordinator has updated services, so it
                // loads data through the new connection.
                await coordinator.ReExecuteStartupFlowAsync(cancellationToken);
            }

            logger?.LogInformation("Connection string change completed successfully");
            return Result<bool>.Success(true);
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Error during connection string change");
            return Result<bool>.Failure(ex);
        }
    }

    /// <summary>
    /// Change connection string with progress feedback to user
    /// </summary>
    /// <param name="serviceProvider">Service provider</param>
    /// <param name="newConnectionString">New connection string</param>
    /// <param name="reRunStartupFlow">Whether to re-run startup flow</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result indicating success or failure</returns>
    public static async Task<Result<bool>> ChangeConnectionStringWithProgressAsync(
        this IServiceProvider serviceProvider,
        string newConnectionString,
        bool reRunStartupFlow = true,
        CancellationToken cancellationToken = default)
    {
        // The progress service is optional; without it this behaves like
        // ChangeConnectionStringAsync.
        var progressService = serviceProvider.GetService<IProgressService>();
        var logger = serviceProvider.GetService<ILogger<IConnectionStringProvider>>();

        try
        {
            // Show progress
            if (progressService != null)
            {
                progressService.ShowSplashScreen("ConnectionChange");
                progressService.SetSplashScreenState("ConnectionChange", "Changing Database Connection...", "Validating connection");
            }

            // ChangeConnectionStringAsync returns its own failures as results, so the catch below
            // mostly covers splash-screen and delay errors.
            var result = await serviceProvider.ChangeConnectionStringAsync(newConnectionString, reRunStartupFlow, cancellationToken);

            if (progressService != null)
            {
                // A failed result hides the splash immediately without showing a failure message.
                if (result.IsSuccess)
                {
                    progressService.SetSplashScreenState("ConnectionChange", "Connection Changed Successfully", "");
                    // Keeps the success message visible for one second before the splash is
                    // hidden.
                    await Task.Delay(1000, cancellationToken); // Brief success message
                }

                progressService.HideSplashScreen("ConnectionChange");
            }

            return result;
        }
        catch (Exception ex)
        {
            logger?.LogError(ex, "Error during connection string change with progress");

            if (progressService != null)
            {
                progressService.SetSplashScreenState("ConnectionChange", "Connection Change Failed", ex.Message);
                await Task.Delay(2000, cancellationToken);
                progressService.HideSplashScreen("ConnectionChange");
            }

            return Result<bool>.Failure(ex);
        }
    }

    /// <summary>
    /// Execute an operation within a completely fresh database scope
    /// Ensures all database operations use the latest connection string
    /// </summary>
    /// <typeparam name="T">Result type</typeparam>
    /// <param name="serviceProvider">Service provider</param>
    /// <param name="action">Operation to execute with fresh service provider</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result of the operation</returns>
    public static async Task<T> ExecuteWithFreshScopeAsync<T>(
        this IServiceProvider serviceProvider,
        Func<IServiceProvider, Task<T>> action,
        CancellationToken cancellationToken = default)
    {
        var scopedManager = serviceProvider.GetRequiredService<IScopedServiceManager>();
        return await scopedManager.ExecuteInNewScopeAsync(action, cancellationToken);
    }
}
