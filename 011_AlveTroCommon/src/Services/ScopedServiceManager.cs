using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services;

/// <summary>
/// Runs work in short-lived DI scopes so scoped services are created per call and disposed when the
/// call ends.
/// </summary>
public class ScopedServiceManager : IScopedServiceManager
{
    private readonly ILogger<ScopedServiceManager> _logger;
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Initializes a new instance of the ScopedServiceManager class.
    /// </summary>
    /// <param name="logger">Logger instance for operation tracking.</param>
    /// <param name="serviceProvider">Service provider for creating scopes.</param>
    public ScopedServiceManager(
        ILogger<ScopedServiceManager> logger,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Creates a new service scope.
    /// </summary>
    /// <returns>New service scope.</returns>
    public IServiceScope CreateDatabaseScope()
    {
        _logger.LogDebug("Creating new database service scope");
        // The caller owns the returned scope and must dispose it, or scoped disposables stay
        // alive.
        return _serviceProvider.CreateScope();
    }

    /// <summary>
    /// Executes an action within a new service scope that is automatically disposed after execution.
    /// </summary>
    /// <param name="action">Action to execute with scoped services.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    public async Task ExecuteInNewScopeAsync(
        Func<IServiceProvider, Task> action,
        CancellationToken cancellationToken = default)
    {
        // The scope is disposed only after the awaited action completes, so scoped services stay
        // valid for the whole async call.
        using var scope = CreateDatabaseScope();
        try
        {
            _logger.LogDebug(
                "Executing action in new service scope");

            // The cancellation token is not passed to the action or checked here; the action must
            // watch for cancellation itself.
            await action(scope.ServiceProvider);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error executing action in scoped context");
            // Rethrown with throw; to keep the original stack trace; the logging adds detail
            // without swallowing the error.
            throw;
        }
    }

    /// <summary>
    /// Executes a function within a new service scope that is automatically disposed after execution.
    /// </summary>
    /// <typeparam name="T">Return type of the function.</typeparam>
    /// <param name="func">Function to execute with scoped services.</param>
    /// <param name="cancellationToken">Token to cancel the operation.</param>
    /// <returns>Result of the function execution.</returns>
    public async Task<T> ExecuteInNewScopeAsync<T>(
        Func<IServiceProvider, Task<T>> func,
        CancellationToken cancellationToken = default)
    {
        using var scope = CreateDatabaseScope();
        try
        {
            _logger.LogDebug(
                "Executing function in new service scope");

            // Awaited inside the using block so the scope is not disposed before the result is
            // produced.
            return await func(scope.ServiceProvider);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Error executing function in scoped context");
            throw;
        }
    }
}
