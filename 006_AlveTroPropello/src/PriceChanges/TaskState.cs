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
    // The server sends the values above; these names, which IsFinished reads, are its four ends.
    // A task that failed to start applied nothing, so it takes the Failed branch; one that failed
    // while running may have applied some rows, which the save's check finds.
    FinishedWithSuccess = Complete,
    FailedToStart = Failed,
    FailedWhileRunning = PartialFailure,
    Cancelled = Skipped,
}
