namespace AlveTro.Propello.PriceChanges;

/// <summary>
/// Lifecycle of one price-change task; PartialFailure sits apart from both Failed and Complete.
/// </summary>
internal enum TaskState
{
    Pending,
    Queued,
    Running,
    Failed,
    Complete,
    Skipped,
    PartialFailure,
    FinishedWithSuccess,
    FailedToStart,
    FailedWhileRunning,
    Cancelled,
}
