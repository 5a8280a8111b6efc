namespace AlveTro.Common.Services;

public class SemaphoreWaitTimeModel
{
    /// <summary>
    /// Operation type: Query, Import, or CsvExport
    /// </summary>
    public SqlOperationType OperationType { get; set; }

    /// <summary>
    /// Learned semaphore timeout based on historical wait times
    /// </summary>
    public TimeSpan LearnedTimeout { get; set; }

    /// <summary>
    /// Default timeout to use when learning is disabled or insufficient data
    /// </summary>
    public TimeSpan DefaultTimeout { get; set; }

    /// <summary>
    /// Total attempts recorded for this operation type
    /// </summary>
    public int TotalAttempts { get; set; }

    /// <summary>
    /// Number of timeout occurrences
    /// </summary>
    public int TimeoutCount { get; set; }

    /// <summary>
    /// Average wait time in milliseconds
    /// </summary>
    public double AverageWaitMs { get; set; }

    /// <summary>
    /// 95th percentile wait time in milliseconds
    /// </summary>
    public double P95WaitMs { get; set; }

    /// <summary>
    /// 99th percentile wait time in milliseconds
    /// </summary>
    public double P99WaitMs { get; set; }

    /// <summary>
    /// Maximum wait time in milliseconds
    /// </summary>
    public double MaxWaitMs { get; set; }

    /// <summary>
    /// Last model update timestamp
    /// </summary>
    public DateTime LastUpdate { get; set; }

    /// <summary>
    /// Number of times timeout was auto-adjusted
    /// </summary>
    public int AdjustmentCount { get; set; }

    /// <summary>
    /// Recent wait times (last 100 successful acquisitions)
    /// </summary>
    public List<long> RecentWaitTimes { get; set; } = [];

    /// <summary>
    /// LastUpdate starts at creation time in UTC, so a new model never shows an unset default date.
    /// </summary>
    public SemaphoreWaitTimeModel()
    {
        // UTC keeps timestamps comparable whatever the machine's time zone.
        LastUpdate = DateTime.UtcNow;
    }
}
