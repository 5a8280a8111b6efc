using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Common.Services;

/// <summary>
/// Inconclusive means the probe neither proved the server reachable nor proved it unreachable.
/// </summary>
public enum Reachability
{
    Reachable,
    Unreachable,
    Inconclusive
}

/// <summary>
/// Probes whether a SQL Server instance is reachable at the network (or pipe) level.
/// </summary>
public interface INetworkReachabilityService
{
    /// <summary>
    /// Quick TCP probe against the host:port.
    /// </summary>
    Task<bool> IsPortOpenAsync(string host, int port, int timeoutMs, CancellationToken cancellationToken = default);

    /// <summary>
    /// Inspects the connection string and probes the matching transport.
    /// </summary>
    Task<ReachabilityResult> CheckSqlServerAsync(string connectionString, int timeoutMs = 3000, CancellationToken cancellationToken = default);
}
