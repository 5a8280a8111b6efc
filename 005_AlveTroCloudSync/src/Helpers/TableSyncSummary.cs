/*
 * Holds one table's latest full and incremental sync results, plus 30-day totals, and renders them
 * as a multi-line text report. Null values mean there is no recorded run or figure. The computed
 * properties turn these values into an age in days and TimeSpan durations, which the report then
 * prints.
 */
namespace AlveTro.CloudSync.Helpers;

public class TableSyncSummary
{
    public string TableName { get; set; } = string.Empty;
    public DateTime? LastFullSyncUtc { get; set; }
    public int? LastFullSyncRecords { get; set; }
    public long? LastFullSyncDurationMs { get; set; }
    public DateTime? LastIncrementalSyncUtc { get; set; }
    public int? LastIncrInserted { get; set; }
    public int? LastIncrUpdated { get; set; }
    public int? LastIncrDeleted { get; set; }
    public int? LastIncrProcessed { get; set; }
    public long? LastIncrDurationMs { get; set; }
    public int Last30DaysSyncCount { get; set; }
    public int Last30DaysSuccessCount { get; set; }
    public int Last30DaysFailureCount { get; set; }
    public int Last30DaysInserted { get; set; }
    public int Last30DaysUpdated { get; set; }
    public int Last30DaysDeleted { get; set; }
    public bool RequiresFullRefresh { get; set; }

    /// <summary>
    /// The cast truncates, so 36 hours ago shows as 1 day. The value is measured against UtcNow, so
    /// a non-UTC timestamp skews the result.
    /// </summary>
    public int? DaysSinceLastFullSync => LastFullSyncUtc is null ? null : (int)(DateTime.UtcNow - LastFullSyncUtc.Value).TotalDays;
    /// <summary>
    /// Milliseconds become a TimeSpan, so 90500 prints as 00:01:30.5000000.
    /// </summary>
    public TimeSpan? LastFullSyncDuration => LastFullSyncDurationMs is null ? null : TimeSpan.FromMilliseconds(LastFullSyncDurationMs.Value);
    public TimeSpan? LastIncrDuration => LastIncrDurationMs is null ? null : TimeSpan.FromMilliseconds(LastIncrDurationMs.Value);

    public override string ToString()
    {
        var lines = new List<string>
        {
            $"Table: {TableName}",
            $"Requires Full Refresh: {(RequiresFullRefresh ? "YES" : "No")}"
        };
        
        if (LastFullSyncUtc.HasValue)
        {
            lines.Add($"Last Full Sync: {LastFullSyncUtc:yyyy-MM-dd HH:mm:ss} UTC ({DaysSinceLastFullSync} days ago)");
            // A null count or duration prints as an empty field here, because interpolating a null
            // value yields no text.
            lines.Add($"  Records: {LastFullSyncRecords:N0}, Duration: {LastFullSyncDuration}");
        }
        else
        {
            lines.Add("Last Full Sync: Never");
        }

        // The incremental block is added only when an incremental timestamp exists. A table that
        // has never run incrementally gets no "Never" line, unlike the full-sync block.
        if (LastIncrementalSyncUtc.HasValue)
        {
            lines.Add($"Last Incremental: {LastIncrementalSyncUtc:yyyy-MM-dd HH:mm:ss} UTC");
            lines.Add($"  +{LastIncrInserted:N0} ~{LastIncrUpdated:N0} -{LastIncrDeleted:N0}, Duration: {LastIncrDuration}");
        }

        lines.Add($"Last 30 Days: {Last30DaysSyncCount} syncs ({Last30DaysSuccessCount} success, {Last30DaysFailureCount} failed)");
        lines.Add($"  Changes: +{Last30DaysInserted:N0} ~{Last30DaysUpdated:N0} -{Last30DaysDeleted:N0}");

        // Lines are joined with the platform's newline, so the separator differs between Windows
        // and other systems.
        return string.Join(Environment.NewLine, lines);
    }
}
