using System;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Services.Background;

namespace AlveTro.Common.Services.Background;

/// <summary>
/// Owner identity recorded on the JobLock row.
/// </summary>
public enum BackgroundJobOwnerKind
{
    Interactive,
    Service,
    Manual,
    App,
    Desktop,
    ForegroundUi,
    Scheduled,
}

/// <summary>
/// Guards a single JobLock row so that only one holder runs background jobs at a time.
/// </summary>
public interface IBackgroundJobLockService
{
    /// <summary>
    /// Tries to acquire the JobLock singleton row.
    /// Returns a handle that keeps the lock alive until disposed,
    /// or null if a healthy peer holds the lock.
    /// </summary>
    Task<BackgroundJobLockHandle?> TryAcquireAsync(
        BackgroundJobOwnerKind ownerKind,
        Func<CancellationToken, Task>? onHeartbeatAsync = null,
        CancellationToken ct = default);

    /// <summary>
    /// Returns true if a healthy lock holder exists.
    /// </summary>
    Task<bool> IsHeldAsync(CancellationToken ct = default);
}
