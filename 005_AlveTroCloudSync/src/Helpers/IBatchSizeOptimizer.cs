namespace AlveTro.CloudSync.Helpers;

/// <summary>
/// Interface for batch size optimization during sync operations.
/// </summary>
public interface IBatchSizeOptimizer
{
    /// <summary>
    /// Gets the current optimal batch size.
    /// </summary>
    int CurrentBatchSize { get; }

    /// <summary>
    /// Sets the total number of records to sync, used for optimization calculations.
    /// </summary>
    /// <param name="totalRecords">Total records to process.</param>
    void SetTotalRecords(long totalRecords);

    /// <summary>
    /// Records the result of a batch operation to adjust future batch sizes.
    /// </summary>
    /// <param name="recordsProcessed">Number of records processed in the batch.</param>
    /// <param name="elapsed">Time taken to process the batch.</param>
    void RecordBatchResult(int recordsProcessed, TimeSpan elapsed);

    /// <summary>
    /// Persists the optimal batch size for future syncs.
    /// </summary>
    void PersistOptimalBatchSize();
}

/// <summary>
/// Factory interface for creating batch size optimizers.
/// </summary>
public interface IBatchSizeOptimizerFactory
{
    /// <summary>
    /// Creates a batch size optimizer for a specific table.
    /// </summary>
    /// <param name="tableName">Name of the table being synced (without brackets).</param>
    /// <param name="defaultBatchSize">Default batch size if no optimization yet.</param>
    /// <returns>A batch size optimizer instance.</returns>
    Task<IBatchSizeOptimizer> CreateAsync(string tableName, int defaultBatchSize);
}
