using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services;

/// <summary>
/// Service provider that creates and manages database-dependent services with proper scoping.
/// </summary>
public interface IScopedServiceManager
{
    /// <summary>
    /// Creates a new service scope for database-dependent operations.
    /// The scope must be disposed to clean up database-bound services.
    /// </summary>
    IServiceScope CreateDatabaseScope();

    /// <summary>
    /// Executes an operation with a new database-dependent service scope.
    /// </summary>
    /// <param name="action">The operation to execute with the scoped service provider</param>
    /// <param name="cancellationToken">Cancellation token for the operation</param>
    Task ExecuteInNewScopeAsync(Func<IServiceProvider, Task> action, CancellationToken cancellationToken = default);

    /// <summary>
    /// Executes an operation with a new database-dependent service scope and returns a result.
    /// </summary>
    /// <typeparam name="T">The return type of the operation</typeparam>
    /// <param name="func">The operation to execute with the scoped service provider</param>
    /// <param name="cancellationToken">Cancellation token for the operation</param>
    Task<T> ExecuteInNewScopeAsync<T>(Func<IServiceProvider, Task<T>> func, CancellationToken cancellationToken = default);
}
