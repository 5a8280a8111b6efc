using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Common.Services.Background;

/// <summary>
/// Reads / writes the shared BackgroundJobStatus row (one row per job type).
/// </summary>
public interface IBackgroundJobStatusService
{
    /// <summary>
    /// Mark the job as running.
    /// </summary>
    Task BeginAsync(BackgroundJobType jobType, BackgroundJobOwnerKind triggeredBy, CancellationToken ct = default);

    /// <summary>
    /// Update progress (and bump LastHeartBeatTime).
    /// </summary>
    Task UpdateProgressAsync(BackgroundJobType jobType, string phase, int current, int total,
        CancellationToken ct = default);

    /// <summary>
    /// Mark or clear the destructive-phase flag for the job.
    /// </summary>
    Task SetDestructivePhaseAsync(BackgroundJobType jobType, bool isDestructive, CancellationToken ct = default);

    /// <summary>
    /// Bump LastHeartBeatTime without changing phase/progress.
    /// </summary>
    Task HeartbeatAsync(BackgroundJobType jobType, CancellationToken ct = default);

    /// <summary>
    /// Final write: records the final state and message of the run.
    /// </summary>
    Task CompleteAsync(BackgroundJobType jobType, BackgroundJobState finalState, string message,
        string? sidesRefreshed = null, CancellationToken ct = default);

    /// <summary>
    /// Returns null when no row exists yet for jobType.
    /// </summary>
    Task<BackgroundJobStatusRecord?> GetAsync(BackgroundJobType jobType, CancellationToken ct = default);
    Task<IReadOnlyList<BackgroundJobStatusRecord>> GetAllAsync(CancellationToken ct = default);
}
