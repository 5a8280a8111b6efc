using System.Diagnostics;

namespace AlveTro.CloudSync.Models;

/// <summary>
/// The timing starts when the object is constructed and stops the first time RecordsImported is
/// assigned.
/// </summary>
public class BulkSynchronizeResult
{
    private int recordsImported;

    public TimeSpan Elapsed
    {
        get { return stopwatch.Elapsed; }
    }

    private Stopwatch stopwatch = new Stopwatch();

    public BulkSynchronizeResult()
    {
        stopwatch.Start();
    }

    /// <summary>
    /// Represent the exception that occurred in the SyncData method.
    /// Will be null, if there was no exception.
    /// </summary>
    public Exception Exception { get; set; }

    public int RecordsImported
    {
        get
        { return recordsImported; }
        set
        {
            recordsImported = value;
            // Every assignment stops the stopwatch. Stop on a stopwatch that is already stopped
            // has no effect, so Elapsed stays at the time of the first assignment.
            stopwatch.Stop();
        }
    }

    /// <summary>
    /// Represents the Success.  true if completed without exceptions and records were imported
    /// </summary>
    public bool Success => Exception == null && RecordsImported > 0;
}
