namespace AlveTro.Common.Services.Background;

/// <summary>
/// One row of the background job run history.
/// </summary>
public sealed class BackgroundJobRunHistoryRecord
{
    public long Id { get; set; }
    public BackgroundJobType JobType { get; set; }
    public BackgroundJobOwnerKind TriggeredBy { get; set; }
    public BackgroundJobState State { get; set; }

    /// <summary>UTC, as stored. Display code converts via <see cref="StartedLocal"/>.</summary>
    public DateTime StartedUtc { get; set; }

    /// <summary>Nullable: an interrupted run never wrote one, so "when did this
    /// finish" must be able to say "never" rather than lie with a started time.</summary>
    public DateTime? FinishedUtc { get; set; }
    /// <summary>
    /// This stays a plain double even when FinishedUtc is null.
    /// </summary>
    public double DurationSeconds { get; set; }
    public string? Message { get; set; }

    public int? RecordsRead { get; set; }
    public int? RecordsAdded { get; set; }
    public int? RecordsUpdated { get; set; }
    public int? RecordsDeleted { get; set; }

    public string? AppVersion { get; set; }
    public int? ProcessId { get; set; }

    /// <summary>
    /// Every value other than Vendor displays as POS, including any added later.
    /// </summary>
    public string JobTypeText => JobType == BackgroundJobType.Vendor ? "Vendor" : "POS";
    public string TriggeredByText => TriggeredBy.ToString();
    public string StateText => State.ToString();

    /// <summary>
    /// ToLocalTime treats a value of Unspecified kind as UTC, as read from storage, and converts it
    /// using the machine's time zone.
    /// </summary>
    public DateTime StartedLocal => StartedUtc.ToLocalTime();
}
