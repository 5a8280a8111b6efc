namespace AlveTro.Propello.PriceChanges;

/// <summary>One asynchronous Propello job and its state.</summary>
internal sealed record PropelloTask(long Id, TaskState State, string Description, DateTime StartedUtc)
{
    /// <summary>
    /// Only these four states count as finished, so a job in any other state is still treated as
    /// running.
    /// </summary>
    public bool IsFinished => State is TaskState.FinishedWithSuccess or TaskState.FailedToStart
        or TaskState.FailedWhileRunning or TaskState.Cancelled;
}

/// <summary>One retail price change to push: one SKU at one store.</summary>
public sealed record PriceChangeRequest(
    string Sku,
    string StoreNumber,
    decimal NewRetail,
    DateOnly? EffectiveDate);

/// <summary>What one push is for: the login and the retail changes to send.</summary>
public sealed record PropelloPushOptions(
    Uri BaseUrl,
    string Username,
    string Password,
    IReadOnlyList<PriceChangeRequest> Changes,
    int ChunkSize = 5000,
    TimeSpan? JobTimeout = null)
{
    /// <summary>
    /// When no timeout is given, a push waits up to 30 minutes for its job, so passing null means
    /// the same as passing TimeSpan.FromMinutes(30).
    /// </summary>
    public TimeSpan JobTimeoutOrDefault => JobTimeout ?? TimeSpan.FromMinutes(30);
}

/// <summary>A change that did not apply.</summary>
public sealed record PriceChangeFailure(string? Sku, string? StoreNumber, string Reason);

/// <summary>Timing for one chunk of a push.</summary>
public sealed record ChunkTiming(string StoreNumber, int Index, int Items, double AddSeconds, double SaveSeconds);

/// <summary>Counts of one store's pending price changes.</summary>
public sealed record PriceReviewSummary(
    string StoreNumber,
    string StoreName,
    int Pending,
    int WithRetailChange,
    IReadOnlyDictionary<string, int> BySource);
