/*
 * Holds the mutable result of syncing one table: the constructor fixes only the table name, and
 * every other property keeps its default of false, zero or null until a caller sets it.
 */
namespace AlveTro.CloudSync.Models;

public class DataSyncResult
{
    public DataSyncResult(string tableName)
    {
        TableName = tableName;
    }

    public TimeSpan? BatchElapsedTime { get; set; }

    public bool CloudIndexExists { get; set; } = false;

    public TimeSpan? Elapsed { get; set; }

    public Exception? Exception { get; set; }

    public bool LocalIndexExists { get; set; } = false;

    public byte[]? LocalMaxRowVersion { get; set; }

    public string? ProcessingMessage { get; set; }

    /// <summary>
    /// Set directly by callers and not derived from Exception.
    /// </summary>
    public bool Success { get; set; }

    public string TableName { get; }

    public int TotalBatchesToProcess { get; set; } = 0;

    public int TotalBatchRecords { get; set; } = 0;

    public int TotalCloudRecordsToUpdate { get; set; } = 0;

    public int RecordsProcessed { get; set; }
}
