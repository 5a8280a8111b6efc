/*
 * Carries a rows-copied count and a processing start time.
 */
using System;

namespace AlveTro.DataImport.Models;

public class SQLBulkUploadEventArgs(DateTime StartProcessingTime, long RowsCopied)
{
    public long RowsCopied { get; set; } = RowsCopied;

    /// <summary>
    /// Measured against the current clock each time it is read.
    /// </summary>
    public TimeSpan RunTimeSpan => DateTime.Now.Subtract(this.StartProcessingTime);

    public DateTime StartProcessingTime { get; set; } = StartProcessingTime;
}
