using AlveTro.Common.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Common.Services;

/// <summary>
/// Interface for connection registry cleanup service
/// </summary>
public interface IConnectionRegistryCleanupService
{
    /// <summary>
    /// Performs cleanup of connection registry:
    /// 1. Removes entries for non-existent databases
    /// 2. Marks entries as invalid/stale if connection validation fails
    /// 3. Logs all actions for audit trail
    /// </summary>
    Task CleanupAsync(CancellationToken cancellationToken = default);
}
