using AlveTro.CloudSync.Helpers;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Dynamically optimizes batch size during sync operations by measuring throughput
/// and adjusting up until the optimal point is found. Persists the optimal batch size
/// to the settings database for reuse across sync cycles.
/// </summary>
public class BatchSizeOptimizer : IBatchSizeOptimizer
{

    private readonly ApplicationSettingsService _settingsService;
    private readonly ILogger _logger;
    private readonly string _syncTableName;

    private readonly int _defaultBatchSize;
    private int _currentBatchSize;
    private int _bestBatchSize;
    private double _bestThroughput;
    private int _slowerConsecutiveCount;
    private bool _optimizationLocked;
    private const int StepSize = 10000;
    private const int MinBatchSize = 5000;
    private const int MaxBatchSize = 100000;
    private const int MinRecordsForOptimization = 30000;
    private int _batchNumber;

    public int CurrentBatchSize => _currentBatchSize;

    public BatchSizeOptimizer(ApplicationSettingsService settingsService, ILogger logger, string syncTableName, int defaultBatchSize)
    {
        _settingsService = settingsService;
        _logger = logger;
        _syncTableName = syncTableName;
        _defaultBatchSize = defaultBatchSize;
    }

    /// <summary>
    /// Initializes the optimizer by loading the previously persisted optimal batch size,
    /// or falling back to the default batch size.
    /// </summary>
    public async Task InitializeAsync()
    {
        int persisted = _settingsService.GetDynamicValue<int>(
            DynamicSettingKey.SyncBatchSize,
            0,
            _syncTableName);

        // A persisted value below 5000, including the 0 returned when none is stored, falls back
        // to the default size.
        _currentBatchSize = persisted >= MinBatchSize ? persisted : _defaultBatchSize;
        _bestBatchSize = _currentBatchSize;
        _bestThroughput = 0;
        _slowerConsecutiveCount = 0;
        _optimizationLocked = false;
        _batchNumber = 0;

        _logger.LogInformation("BatchSizeOptimizer [{Table}]: Starting with batch size {BatchSize} (persisted={Persisted}, default={Default})",
            _syncTableName, _currentBatchSize, persisted, _defaultBatchSize);
        // Nothing here awaits; this keeps the async signature the factory awaits.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Must be called after CheckForChangesAsync to lock optimization for small datasets.
    /// </summary>
    public void SetTotalRecords(long totalRecords)
    {
        // Below 30000 records the size stays fixed for the whole sync; this must be called before
        // batches are recorded to have effect.
        if (totalRecords < MinRecordsForOptimization)
        {
            _optimizationLocked = true;
            _logger.LogInformation("BatchSizeOptimizer [{Table}]: Skipping optimization - only {Total:N0} records (threshold: {Threshold:N0})",
                _syncTableName, totalRecords, MinRecordsForOptimization);
        }
    }

    /// <summary>
    /// Records throughput from a completed batch and adjusts batch size if appropriate.
    /// </summary>
    public void RecordBatchResult(int recordsProcessed, TimeSpan elapsed)
    {
        // Counted before the guard, so a batch of zero records or zero time still uses up the
        // baseline slot.
        _batchNumber++;

        if (recordsProcessed <= 0 || elapsed.TotalSeconds <= 0)
            return;

        // Records per second, e.g. 20000 records in 4 s gives 5000 rec/s.
        double throughput = recordsProcessed / elapsed.TotalSeconds;

        _logger.LogInformation("BatchSizeOptimizer [{Table}]: Batch {Batch} completed - {Records:N0} records in {Elapsed:F1}s " +
            "({Throughput:N0} rec/s) at batch size {BatchSize:N0}",
            _syncTableName, _batchNumber, recordsProcessed, elapsed.TotalSeconds, throughput, _currentBatchSize);

        if (_optimizationLocked)
            return;

        // The first measured batch is only a baseline; later batches compare against the best
        // seen, not the previous one.
        if (_batchNumber == 1)
        {
            // First batch establishes baseline, try increasing
            _bestThroughput = throughput;
            _bestBatchSize = _currentBatchSize;
            IncreaseBatchSize();
            return;
        }

        if (throughput > _bestThroughput)
        {
            // Throughput improved - try going bigger
            _logger.LogInformation("BatchSizeOptimizer [{Table}]: Throughput improved {Old:N0} -> {New:N0} rec/s. Trying larger batch.",
                _syncTableName, _bestThroughput, throughput);
            _bestThroughput = throughput;
            _bestBatchSize = _currentBatchSize;
            _slowerConsecutiveCount = 0;
            IncreaseBatchSize();
        }
        else
        {
            // Equal throughput counts as slower, and the count resets only on a strict
            // improvement.
            _slowerConsecutiveCount++;
            _logger.LogInformation("BatchSizeOptimizer [{Table}]: Throughput declined {Best:N0} -> {Current:N0} rec/s (slower count: {Count}/2)",
                _syncTableName, _bestThroughput, throughput, _slowerConsecutiveCount);

            // After two slower results the size reverts to the best one, e.g. 30000 if 40000 and
            // 50000 both did worse, and stays there.
            if (_slowerConsecutiveCount >= 2)
            {
                // Two consecutive slower batches - revert to best and lock
                _currentBatchSize = _bestBatchSize;
                _optimizationLocked = true;
                _logger.LogInformation("BatchSizeOptimizer [{Table}]: Optimization complete. Optimal batch size: {BatchSize:N0} ({Throughput:N0} rec/s)",
                    _syncTableName, _bestBatchSize, _bestThroughput);
            }
        }
    }

    /// <summary>
    /// Increases batch size by step, capping at max.
    /// </summary>
    private void IncreaseBatchSize()
    {
        int newSize = _currentBatchSize + StepSize;

        // From 95000 the next step would be 105000, so the size stays at 95000 and tuning stops;
        // 100000 itself is reachable from 90000.
        if (newSize > MaxBatchSize)
        {
            _optimizationLocked = true;
            _logger.LogInformation("BatchSizeOptimizer [{Table}]: Reached max batch size {Max:N0}. Locking.", _syncTableName, MaxBatchSize);
            return;
        }

        _currentBatchSize = newSize;
        _logger.LogInformation("BatchSizeOptimizer [{Table}]: Increasing batch size to {BatchSize:N0} for next batch", _syncTableName, _currentBatchSize);
    }

    /// <summary>
    /// Persists the optimal batch size to settings. Call at end of sync cycle.
    /// </summary>
    public void PersistOptimalBatchSize()
    {
        // The best size is always set by InitializeAsync, so the fallback to the current size is
        // taken only when the best is not positive.
        int toSave = _bestBatchSize > 0 ? _bestBatchSize : _currentBatchSize;
        _settingsService.SetDynamicValue(DynamicSettingKey.SyncBatchSize, toSave, _syncTableName);
        _logger.LogInformation("BatchSizeOptimizer [{Table}]: Persisted optimal batch size: {BatchSize:N0}", _syncTableName, toSave);
    }
}
