using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Startup.Services;

/// <summary>
/// Probes whether a specific SQL Server instance is actually reachable — authenticating
/// with whatever login that instance uses — and whether it already hosts a AlveTro
/// database. Unlike <see cref="ISqlServerScannerService.ScanNetworkServersAsync"/>, this
/// opens a real <c>SqlConnection</c> rather than just asking SQL Server Browser, so it
/// answers the same question the data engine itself will: can this PC get to that server,
/// and is its database usable right now.
/// </summary>
/// <remarks>
/// Standalone by design: no splash window wiring, no cache, and no progress callback, so
/// the database connection window can call it on demand for the one instance the user
/// selects. Business logic 1.3.20.1, Section B.1/B.2.
/// </remarks>
public interface IRemoteSqlConnectionChecker
{
    /// <summary>
    /// Opens a connection to <paramref name="share"/>'s server using its own credentials
    /// and checks for 1-or-more AlveTro databases there, connecting to
    /// <paramref name="databaseName"/> when it is non-null/non-empty and the store itself
    /// doesn't exist.
    /// </summary>
    /// <param name="share">The already-scanned/user-selected instance, carrying its server, IP, and auth.</param>
    /// <param name="databaseName">
    /// The database the user chose in the connection dialog, or null/empty to skip this
    /// role.
    /// </param>
    /// <param name="cancellationToken">Standard cancellation token.</param>
    /// <returns>What this instance turned out to have, if anything.</returns>
    Task<RemoteConnectionCheckResult> CheckAsync(SqlConnectionShare share, string? databaseName, CancellationToken cancellationToken = default);
}
