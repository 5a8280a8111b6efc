using System.Collections.Concurrent;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Helper;
using AlveTro.Common.Enums;
using Newtonsoft.Json;

namespace AlveTro.Common.Services;

/// <summary>
/// Central repository for managing SemaphoreSlim instances with adaptive timeout learning.
/// Learns from actual wait times to optimize timeout thresholds over time.
///
/// Key features:
/// - Adaptive timeout learning based on actual operation performance
/// - Applies padding to learned timeouts to prevent premature failures
/// - Detailed statistics per operation type for monitoring
/// - Debug-friendly logging with active wait tracking
/// </summary>
public class CentralSemaphoreRepository : IDisposable
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores;
    private readonly ConcurrentDictionary<string, SemaphoreWaitInfo> _activeWaits;
    private readonly ConcurrentBag<SemaphoreWaitInfo> _completedWaits;
    private readonly ILogger<CentralSemaphoreRepository> _logger;
    private readonly string _learningDataPath;

    // Learning data storage
    private SemaphoreWaitTimeLearningData _learningData;
    private readonly SemaphoreSlim _learningDataLock;
    private DateTime _lastSaveTime;
    private readonly TimeSpan _autoSaveInterval = TimeSpan.FromMinutes(5);

    // Configuration for learning algorithm
    private const int MaxRecentSamples = 100;
    private const double TimeoutPaddingFactor = 1.5; // 150% padding on learned timeout
    private const int MinSamplesForLearning = 10; // Minimum samples before adjusting timeout

    // Statistics
    private long _totalAcquisitions;
    private long _totalTimeouts;
    private long _totalWaitTimeMs;
    private bool _disposed;

    public CentralSemaphoreRepository(ILogger<CentralSemaphoreRepository> logger)
    {
        _semaphores = new ConcurrentDictionary<string, SemaphoreSlim>();
        _activeWaits = new ConcurrentDictionary<string, SemaphoreWaitInfo>();
        _completedWaits = new ConcurrentBag<SemaphoreWaitInfo>();
        _logger = logger;

        // Initialize learning data storage
        _learningDataPath = Path.Combine(
            PathHelper.GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTro),
            "SemaphoreWaitLearning.json"
        );
        _learningData = new SemaphoreWaitTimeLearningData();
        _learningDataLock = new SemaphoreSlim(1, 1);
        _lastSaveTime = DateTime.UtcNow;

        // Load existing learning data from disk
        LoadLearningData();
    }

    /// <summary>
    /// Gets the timeout for a given operation type based on expected maximum execution time
    /// </summary>
    /// <remarks>
    /// SqlQueryProcessor timeouts are intentionally modest since SQL operations represent only a fraction of overall transaction time.
    /// These serve as defensive limits to prevent indefinite blocking, not definitive performance targets.
    /// Most SQL operations complete in milliseconds to low seconds. Timeouts are set well above normal execution
    /// to avoid false failures while preventing the system from hanging indefinitely.
    /// </remarks>
    private static TimeSpan GetTimeoutForOperationType(SqlOperationType operationType)
    {
        // Timeout values based on operation complexity and blocking potential
        // Multi-minute values (Index, Batch and Script) are reserved as last-resort safety defaults
        // for long-running or uncertain operations where precise timing cannot be determined upfront
        return operationType switch
        {
            SqlOperationType.Minimum => TimeSpan.FromSeconds(1),                  // Fastest minimal quick query
            SqlOperationType.QuickQuery => TimeSpan.FromSeconds(2),              // Fast read operations
            SqlOperationType.StandardQuery => TimeSpan.FromSeconds(10),           // Normal read operations
            SqlOperationType.DataModification => TimeSpan.FromSeconds(30),        // Write operations
            SqlOperationType.IndexOperation => TimeSpan.FromMinutes(15),          // Long last-resort: index operations
            SqlOperationType.SchemaOperation => TimeSpan.FromMinutes(2),          // Schema changes
            SqlOperationType.TableRename => TimeSpan.FromMinutes(1),              // Table rename
            SqlOperationType.BatchOperation => TimeSpan.FromMinutes(5),           // Last-resort: batch operations
            SqlOperationType.ScriptExecution => TimeSpan.FromMinutes(5),          // Last-resort: long scripts
            SqlOperationType.TimeoutManagement => TimeSpan.FromSeconds(30),       // Timeout management
            SqlOperationType.DataUpdate => TimeSpan.FromSeconds(10),              // Data update
            SqlOperationType.Default => TimeSpan.FromMinutes(1),                  // Default timeout
            _ => TimeSpan.FromMinutes(1)                                          // Fallback
        };
    }

    /// <summary>
    /// Gets the initial retry timeout (25% of max timeout) for progressive backoff strategy
    /// By default, starts retry attempts with a timeout that is one-fourth (25%) of the operation's maximum timeout.
    /// Minimum threshold is 2 seconds to ensure meaningful wait intervals.
    /// Example: QuickQuery operations start at 2s (minimum applied), StandardQuery at 2.5s,
    /// DataModification at 7.5s, IndexOperation at 3.75min, etc.
    /// </summary>
    /// <param name="operationType">The type of SQL operation</param>
    /// <returns>Initial timeout duration for first retry attempt</returns>
    private static TimeSpan GetInitialRetryTimeout(SqlOperationType operationType)
    {
        var maxTimeout = GetTimeoutForOperationType(operationType);
        // 25% of the ceiling, floored at 2 s: Minimum (1 s) and QuickQuery (2 s) both start at 2
        // s, so their first retry already exceeds their own maximum until the Min in the retry
        // loop clamps it back down.
        var initialTimeout = TimeSpan.FromMilliseconds(maxTimeout.TotalMilliseconds * 0.25);
        return initialTimeout < TimeSpan.FromSeconds(2) ? TimeSpan.FromSeconds(2) : initialTimeout;
    }

    /// <summary>
    /// Gets learned timeout for an operation type, falling back to default if insufficient data
    /// </summary>
    private TimeSpan GetLearnedTimeout(SqlOperationType operationType)
    {
        var defaultTimeout = GetTimeoutForOperationType(operationType);

        // The learned value is used only once a model has at least MinSamplesForLearning attempts;
        // models loaded from disk count here too, so a saved file changes timeouts from the first
        // call.
        if (_learningData.Models.TryGetValue(operationType, out var model) &&
            model.TotalAttempts >= MinSamplesForLearning)
        {
            return model.LearnedTimeout;
        }

        return defaultTimeout;
    }

    /// <summary>
    /// Records a wait and updates learning model
    /// </summary>
    private async Task RecordWaitForLearning(SqlOperationType operationType, long waitTimeMs, bool timedOut)
    {
        bool shouldSave = false;

        // All reads and writes of the models happen under _learningDataLock; the save itself is
        // started after Release because SaveLearningDataAsync takes the same non-reentrant lock.
        await _learningDataLock.WaitAsync();
        try
        {
            if (!_learningData.Models.TryGetValue(operationType, out var model))
            {
                model = new SemaphoreWaitTimeModel
                {
                    OperationType = operationType,
                    DefaultTimeout = GetTimeoutForOperationType(operationType),
                    LearnedTimeout = GetTimeoutForOperationType(operationType)
                };
                _learningData.Models[operationType] = model;
            }

            model.TotalAttempts++;

            if (timedOut)
            {
                model.TimeoutCount++;
            }

            // Update recent wait times
            model.RecentWaitTimes.Add(waitTimeMs);
            // Keeps a sliding window of the latest MaxRecentSamples (100) waits, so the statistics
            // below follow recent behaviour instead of all history.
            if (model.RecentWaitTimes.Count > MaxRecentSamples)
            {
                model.RecentWaitTimes.RemoveAt(0);
            }

            // Calculate statistics from recent samples
            if (model.RecentWaitTimes.Count > 0)
            {
                // Nearest-rank percentiles: with 100 samples P95 is sorted[94] and P99 is
                // sorted[98]; with 3 samples both round up to index 2, the maximum.
                var sorted = model.RecentWaitTimes.OrderBy(x => x).ToList();
                model.AverageWaitMs = sorted.Average();
                model.MaxWaitMs = sorted.Last();

                // Calculate percentiles
                var p95Index = (int)Math.Ceiling(sorted.Count * 0.95) - 1;
                var p99Index = (int)Math.Ceiling(sorted.Count * 0.99) - 1;
                model.P95WaitMs = sorted[Math.Min(p95Index, sorted.Count - 1)];
                model.P99WaitMs = sorted[Math.Min(p99Index, sorted.Count - 1)];
            }

            model.LastUpdate = DateTime.UtcNow;

            // Adjust learned timeout if we have enough samples
            if (model.TotalAttempts >= MinSamplesForLearning &&
                model.TotalAttempts % MinSamplesForLearning == 0)
            {
                AdjustLearnedTimeout(model);
            }

            // Check if we should auto-save (but don't call SaveLearningData here)
            shouldSave = (DateTime.UtcNow - _lastSaveTime) > _autoSaveInterval;
        }
        finally
        {
            _learningDataLock.Release();
        }

        // Call SaveLearningDataAsync outside of the lock
        if (shouldSave)
        {
            await SaveLearningDataAsync();
        }
    }

    /// <summary>
    /// Adjusts learned timeout based on P95 wait times with padding
    /// </summary>
    private void AdjustLearnedTimeout(SemaphoreWaitTimeModel model)
    {
        var currentLearned = model.LearnedTimeout;

        // Calculate new timeout: P95 * padding factor, with minimum and maximum bounds
        var p95Based = model.P95WaitMs * TimeoutPaddingFactor;

        // Minimum timeout ensures we don't go too aggressive
        var minTimeout = model.OperationType switch
        {
            SqlOperationType.Minimum => TimeSpan.FromMilliseconds(500),
            SqlOperationType.QuickQuery => TimeSpan.FromSeconds(1),
            SqlOperationType.StandardQuery => TimeSpan.FromSeconds(3),
            SqlOperationType.DataModification => TimeSpan.FromSeconds(10),
            _ => TimeSpan.FromSeconds(5)
        };

        // Maximum timeout is 2x the default (allow growth but prevent runaway)
        var maxTimeout = TimeSpan.FromMilliseconds(model.DefaultTimeout.TotalMilliseconds * 2);

        var newLearnedTimeout = TimeSpan.FromMilliseconds(
            Math.Max(p95Based, minTimeout.TotalMilliseconds)
        );
        newLearnedTimeout = newLearnedTimeout > maxTimeout ? maxTimeout : newLearnedTimeout;

        // Only update if timeout has changed
        if (newLearnedTimeout != currentLearned)
        {
            model.LearnedTimeout = newLearnedTimeout;
            model.AdjustmentCount++;
        }
    }

    /// <summary>
    /// Loads learning data from disk
    /// </summary>
    private void LoadLearningData()
    {
        try
        {
            if (File.Exists(_learningDataPath))
            {
                var json = File.ReadAllText(_learningDataPath);
                var loaded = JsonConvert.DeserializeObject<SemaphoreWaitTimeLearningData>(json);

                if (loaded != null)
                {
                    // A null result (for example an empty file) keeps the fresh, empty model set;
                    // read or parse errors are logged and learning starts from nothing.
                    _learningData = loaded;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load learning data from: {Path}", _learningDataPath);
        }
    }

    /// <summary>
    /// Saves learning data to disk -- synchronous write (no await)
    /// </summary>
    private void SaveLearningData()
    {
        // Sync save used by Dispose; it gives up after 5 s rather than blocking disposal
        // indefinitely, and in that case the latest learning is not written.
        if (!_learningDataLock.Wait(TimeSpan.FromSeconds(5)))
        {
            _logger.LogWarning("Skipping learning data save — could not acquire lock within 5 seconds");
            return;
        }

        try
        {
            SaveLearningDataCore();
        }
        finally
        {
            _learningDataLock.Release();
        }
    }

    /// <summary>
    /// Saves learning data to disk asynchronously
    /// </summary>
    private async Task SaveLearningDataAsync()
    {
        if (!await _learningDataLock.WaitAsync(TimeSpan.FromSeconds(5)))
        {
            _logger.LogWarning("Skipping learning data save — could not acquire lock within 5 seconds");
            return;
        }

        try
        {
            SaveLearningDataCore();
        }
        finally
        {
            _learningDataLock.Release();
        }
    }

    /// <summary>
    /// Core logic for saving learning data (must be called with lock held)
    /// </summary>
    private void SaveLearningDataCore()
    {
        try
        {
            _learningData.LastSaved = DateTime.UtcNow;
            var json = JsonConvert.SerializeObject(_learningData, Formatting.Indented);
            File.WriteAllText(_learningDataPath, json);
            // Set only after a successful write, so after a failed save the next recorded wait
            // will try again.
            _lastSaveTime = DateTime.UtcNow;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Non-writable learning path is not fatal — file locking / permission issue
            _logger.LogDebug(ex, "Could not save learning data to: {Path}", _learningDataPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save learning data to: {Path}", _learningDataPath);
        }
    }

    /// <summary>
    /// Gets learning statistics for all operation types
    /// </summary>
    public Dictionary<SqlOperationType, string> GetLearningStatistics()
    {
        var stats = new Dictionary<SqlOperationType, string>();

        // Reads the models without taking _learningDataLock, so a concurrent update can show
        // partly updated values.
        foreach (var kvp in _learningData.Models.OrderBy(x => x.Key))
        {
            var model = kvp.Value;
            // Guards against a zero attempt count, for example a model loaded with no attempts.
            var timeoutRate = model.TotalAttempts > 0
                ? (double)model.TimeoutCount / model.TotalAttempts * 100
                : 0;

            stats[model.OperationType] =
                $"Learned: {model.LearnedTimeout.TotalSeconds:F1}s, " +
                $"Default: {model.DefaultTimeout.TotalSeconds:F1}s, " +
                $"Avg: {model.AverageWaitMs:F1}ms, " +
                $"P95: {model.P95WaitMs:F1}ms, " +
                $"Samples: {model.TotalAttempts}, " +
                $"Timeouts: {model.TimeoutCount} ({timeoutRate:F1}%), " +
                $"Adjustments: {model.AdjustmentCount}";
        }

        return stats;
    }

    /// <summary>
    /// Gets or creates a SemaphoreSlim for the specified key
    /// </summary>
    public SemaphoreSlim GetOrCreateSemaphore(string key, int initialCount = 1, int maxCount = 1)
    {
        // initialCount and maxCount only apply when the key is first seen; later calls with other
        // counts get the existing semaphore unchanged. The internal wait paths always use the 1/1
        // default.
        return _semaphores.GetOrAdd(key, _ => new SemaphoreSlim(initialCount, maxCount));
    }

    /// <summary>
    /// Attempts to wait for a semaphore with retry logic and exponential backoff
    /// </summary>
    public async Task<SemaphoreWaitResult> TryWaitWithRetryAsync(
        string key,
        SqlOperationType operationType,
        int maxRetries = 3,
        string? callerMemberName = null,
        string? callerFilePath = null,
        int callerLineNumber = 0)
    {
        var initialTimeout = GetInitialRetryTimeout(operationType);
        var maxTimeout = GetTimeoutForOperationType(operationType);

        // With maxRetries of zero or less the loop never runs and the method returns a failed
        // result straight away. The retry path always uses the default table, never the learned
        // timeout.
        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            var exponentialFactor = Math.Pow(2, attempt);
            // Doubles per attempt and is clamped to the operation's maximum: DataModification with
            // 3 retries waits 7.5 s, 15 s, then 30 s; Minimum gets min(2 s, 1 s) = 1 s on every
            // attempt.
            var currentTimeout = TimeSpan.FromMilliseconds(
                Math.Min(initialTimeout.TotalMilliseconds * exponentialFactor, maxTimeout.TotalMilliseconds)
            );

            var result = await TryWaitInternalAsync(key, operationType, currentTimeout, callerMemberName, callerFilePath, callerLineNumber);
            if (result.Acquired)
            {
                return result;
            }

            if (attempt < maxRetries - 1)
            {
                // Fixed pause between attempts, independent of the operation type: 50 ms, 100 ms,
                // 200 ms, and so on. No pause follows the last attempt.
                var backoffDelay = 50 * (int)Math.Pow(2, attempt);
                _logger.LogWarning("Semaphore acquisition failed, retrying in {Delay}ms (attempt {Attempt}/{MaxRetries}): Key={Key}",
                    backoffDelay, attempt + 2, maxRetries, key);
                LogActiveWaits(key);
                await Task.Delay(backoffDelay).ConfigureAwait(false);
            }
        }

        _logger.LogError("Semaphore acquisition failed after {MaxRetries} attempts: Key={Key}, Type={OperationType}",
            maxRetries, key, operationType);
        LogActiveWaits(key);

        return new SemaphoreWaitResult(false, null);
    }

    /// <summary>
    /// Synchronous version of TryWaitWithRetryAsync with retry logic
    /// </summary>
    public SemaphoreWaitResult TryWaitWithRetry(
        string key,
        SqlOperationType operationType,
        int maxRetries = 3,
        string? callerMemberName = null,
        string? callerFilePath = null,
        int callerLineNumber = 0)
    {
        var initialTimeout = GetInitialRetryTimeout(operationType);
        var maxTimeout = GetTimeoutForOperationType(operationType);

        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            var exponentialFactor = Math.Pow(2, attempt);
            var currentTimeout = TimeSpan.FromMilliseconds(
                Math.Min(initialTimeout.TotalMilliseconds * exponentialFactor, maxTimeout.TotalMilliseconds)
            );

            var result = TryWaitInternal(key, operationType, currentTimeout, callerMemberName, callerFilePath, callerLineNumber);
            if (result.Acquired)
            {
                return result;
            }

            if (attempt < maxRetries - 1)
            {
                var backoffDelay = 50 * (int)Math.Pow(2, attempt);
                _logger.LogWarning("Semaphore acquisition failed, retrying in {Delay}ms (attempt {Attempt}/{MaxRetries}): Key={Key}",
                    backoffDelay, attempt + 2, maxRetries, key);
                LogActiveWaits(key);
                Thread.Sleep(backoffDelay);
            }
        }

        _logger.LogError("Semaphore acquisition failed after {MaxRetries} attempts: Key={Key}, Type={OperationType}",
            maxRetries, key, operationType);
        LogActiveWaits(key);

        return new SemaphoreWaitResult(false, null);
    }

    /// <summary>
    /// Internal asynchronous wait with timeout
    /// </summary>
    private async Task<SemaphoreWaitResult> TryWaitInternalAsync(
        string key,
        SqlOperationType operationType,
        TimeSpan timeout,
        string? callerMemberName,
        string? callerFilePath,
        int callerLineNumber)
    {
        var semaphore = GetOrCreateSemaphore(key);
        var waitInfo = new SemaphoreWaitInfo
        {
            Key = key,
            OperationType = operationType,
            StartTime = DateTime.UtcNow,
            TimeoutDuration = timeout,
            CallerMemberName = callerMemberName,
            CallerFilePath = callerFilePath,
            CallerLineNumber = callerLineNumber,
            ThreadId = Environment.CurrentManagedThreadId.ToString()
        };

        // Use unique key with timestamp to avoid collisions
        var waitKey = $"{key}_{waitInfo.ThreadId}_{waitInfo.StartTime.Ticks}";
        _activeWaits.TryAdd(waitKey, waitInfo);

        var stopwatch = Stopwatch.StartNew();
        var acquired = await semaphore.WaitAsync(timeout).ConfigureAwait(false);
        stopwatch.Stop();

        waitInfo.AcquiredTime = acquired ? DateTime.UtcNow : null;
        waitInfo.WasAcquired = acquired;

        // Counts wait time for timeouts as well as acquisitions, while GetStatistics divides by
        // acquisitions only, so the average there rises when timeouts happen.
        Interlocked.Add(ref _totalWaitTimeMs, stopwatch.ElapsedMilliseconds);

        // Record for learning
        _ = RecordWaitForLearning(operationType, stopwatch.ElapsedMilliseconds, !acquired);

        if (acquired)
        {
            // Successfully acquired - DO NOT remove from _activeWaits
            // Release() handles cleanup when lock is freed
            Interlocked.Increment(ref _totalAcquisitions);
            // The release callback captures this exact waitKey and waitInfo; ReleaseSemaphore
            // removes that entry and records the hold in _completedWaits.
            return new SemaphoreWaitResult(true, semaphore, () => ReleaseSemaphore(semaphore, waitKey, waitInfo));
        }
        else
        {
            // Timeout - remove from active waits
            Interlocked.Increment(ref _totalTimeouts);
            _activeWaits.TryRemove(waitKey, out _);
            AddCompletedWait(waitInfo);

            return new SemaphoreWaitResult(false, null);
        }
    }

    /// <summary>
    /// Internal synchronous wait with timeout
    /// </summary>
    private SemaphoreWaitResult TryWaitInternal(
        string key,
        SqlOperationType operationType,
        TimeSpan timeout,
        string? callerMemberName,
        string? callerFilePath,
        int callerLineNumber)
    {
        var semaphore = GetOrCreateSemaphore(key);
        var waitInfo = new SemaphoreWaitInfo
        {
            Key = key,
            OperationType = operationType,
            StartTime = DateTime.UtcNow,
            TimeoutDuration = timeout,
            CallerMemberName = callerMemberName,
            CallerFilePath = callerFilePath,
            CallerLineNumber = callerLineNumber,
            ThreadId = Environment.CurrentManagedThreadId.ToString()
        };

        // Use unique key with timestamp to avoid collisions
        var waitKey = $"{key}_{waitInfo.ThreadId}_{waitInfo.StartTime.Ticks}";
        _activeWaits.TryAdd(waitKey, waitInfo);

        var stopwatch = Stopwatch.StartNew();
        var acquired = semaphore.Wait(timeout);
        stopwatch.Stop();

        waitInfo.AcquiredTime = acquired ? DateTime.UtcNow : null;
        waitInfo.WasAcquired = acquired;

        Interlocked.Add(ref _totalWaitTimeMs, stopwatch.ElapsedMilliseconds);

        // The sync path also hands learning to the thread pool, because RecordWaitForLearning
        // awaits the async lock and must not block the thread that is about to use the semaphore.
        Task.Run(() =>
            RecordWaitForLearning(operationType, stopwatch.ElapsedMilliseconds, !acquired));

        if (acquired)
        {
            Interlocked.Increment(ref _totalAcquisitions);
            return new SemaphoreWaitResult(acquired, semaphore, () => ReleaseSemaphore(semaphore, waitKey, waitInfo));
        }
        else
        {
            Interlocked.Increment(ref _totalTimeouts);
            _activeWaits.TryRemove(waitKey, out _);
            AddCompletedWait(waitInfo);

            return new SemaphoreWaitResult(false, null);
        }
    }

    /// <summary>
    /// Asynchronously waits for semaphore with timeout based on learned metrics
    /// </summary>
    public async Task<SemaphoreWaitResult> TryWaitAsync(
        string key,
        SqlOperationType operationType,
        string? callerMemberName = null,
        string? callerFilePath = null,
        int callerLineNumber = 0)
    {
        var timeout = GetLearnedTimeout(operationType);
        var result = await TryWaitInternalAsync(key, operationType, timeout, callerMemberName, callerFilePath, callerLineNumber);
        // Only the active-wait list is logged here; the sync TryWait also writes a summary warning
        // first.
        if (!result.Acquired)
        {
            LogActiveWaits(key);
        }
        return result;
    }

    /// <summary>
    /// Synchronously waits for semaphore with timeout based on learned metrics
    /// </summary>
    public SemaphoreWaitResult TryWait(
        string key,
        SqlOperationType operationType,
        string? callerMemberName = null,
        string? callerFilePath = null,
        int callerLineNumber = 0)
    {
        var timeout = GetLearnedTimeout(operationType);
        var result = TryWaitInternal(key, operationType, timeout, callerMemberName, callerFilePath, callerLineNumber);

        if (!result.Acquired)
        {
            _logger.LogWarning("Semaphore timeout (sync): Key={Key}, Type={OperationType}, Timeout={Timeout}s, Caller={Caller}:{Line}, ActiveWaits={ActiveCount}",
                key, operationType, timeout.TotalSeconds, callerMemberName, callerLineNumber, _activeWaits.Count);

            LogActiveWaits(key);
        }

        return result;
    }

    /// <summary>
    /// Releases semaphore and tracks release information
    /// </summary>
    private void ReleaseSemaphore(SemaphoreSlim semaphore, string waitKey, SemaphoreWaitInfo waitInfo)
    {
        try
        {
            waitInfo.ReleasedTime = DateTime.UtcNow;
            // AcquiredTime is set only on acquisition, and this callback is created only for
            // acquired waits, so the value is present here.
            var holdDuration = waitInfo.ReleasedTime.Value - waitInfo.AcquiredTime!.Value;

            // Release comes before the bookkeeping, so if it throws, the entry stays in
            // _activeWaits and nothing goes to _completedWaits.
            semaphore.Release();

            // Remove this specific wait entry
            _activeWaits.TryRemove(waitKey, out _);

            AddCompletedWait(waitInfo);
        }
        catch (SemaphoreFullException ex)
        {
            // Log if semaphore is somehow released more times than acquired
            _logger.LogError(ex, "Attempted to release a semaphore that was not acquired: Key={Key}", waitInfo.Key);
        }
        catch (ObjectDisposedException ex)
        {
            _logger.LogError(ex, "Attempted to release a disposed semaphore: Key={Key}", waitInfo.Key);
        }
    }

    /// <summary>
    /// Logs details about active waits for a semaphore for debugging purposes
    /// </summary>
    private void LogActiveWaits(string key)
    {
        // Filters on the plain key, not the unique wait key, so all holders and waiters for that
        // lock are shown, at most five of them.
        var activeWaitsForKey = _activeWaits.Values.Where(w => w.Key == key).ToList();

        if (activeWaitsForKey.Any())
        {
            _logger.LogWarning("Currently {Count} active waits for semaphore '{Key}':", activeWaitsForKey.Count, key);
            foreach (var wait in activeWaitsForKey.Take(5))
            {
                var waitingDuration = DateTime.UtcNow - wait.StartTime;
                _logger.LogWarning("  - Thread={ThreadId}, WaitDuration={Duration:F1}s, Acquired={Acquired}, Caller={Caller}:{Line}, Type={Type}",
                    wait.ThreadId, waitingDuration.TotalSeconds, wait.WasAcquired, wait.CallerMemberName, wait.CallerLineNumber, wait.OperationType);
            }
        }
        else
        {
            // An empty list is normal after a timeout: the waiter has just removed itself and the
            // holder may have released between the timeout and this check.
            _logger.LogWarning("No active waits found for key '{Key}' — lock holder may have just released", key);
        }
    }

    /// <summary>
    /// Gets statistics about semaphore usage
    /// </summary>
    public SemaphoreStatistics GetStatistics()
    {
        var stats = new SemaphoreStatistics
        {
            TotalSemaphores = _semaphores.Count,
            ActiveWaits = _activeWaits.Count,
            TotalAcquisitions = _totalAcquisitions,
            TotalTimeouts = _totalTimeouts,
            AverageWaitTimeMs = _totalAcquisitions > 0 ? (double)_totalWaitTimeMs / _totalAcquisitions : 0,
            CompletedWaits = _completedWaits.Count
        };

        var completedWaitStats = _completedWaits
            .GroupBy(w => w.OperationType)
            .Select(g => new
            {
                Type = g.Key,
                Count = g.Count(),
                Timeouts = g.Count(w => !w.WasAcquired),
                AvgWaitMs = g.Where(w => w.AcquiredTime != null).Select(w => (w.AcquiredTime!.Value - w.StartTime).TotalMilliseconds).DefaultIfEmpty(0).Average()
            })
            .ToList();

        stats.OperationTypeStatistics = completedWaitStats.ToDictionary(
            x => x.Type.ToString(),
            x => new OperationTypeStats
            {
                Count = x.Count,
                TimeoutCount = x.Timeouts,
                AverageWaitMs = x.AvgWaitMs
            });

        return stats;
    }

    /// <summary>
    /// Logs statistics about semaphore usage
    /// </summary>
    public void LogStatistics()
    {
        var stats = GetStatistics();

        _logger.LogInformation("Semaphore Statistics: Total={Total}, Active={Active}, Acquisitions={Acquisitions}, Timeouts={Timeouts}, AvgWait={AvgWait:F2}ms, Timeout%={TimeoutPct:F2}%",
            stats.TotalSemaphores, stats.ActiveWaits, stats.TotalAcquisitions, stats.TotalTimeouts,
            stats.AverageWaitTimeMs,
            stats.TotalAcquisitions > 0 ? (double)stats.TotalTimeouts / stats.TotalAcquisitions * 100 : 0);

        if (stats.OperationTypeStatistics.Any())
        {
            _logger.LogInformation("Statistics by operation type:");
            foreach (var kvp in stats.OperationTypeStatistics.OrderByDescending(x => x.Value.Count))
            {
                _logger.LogInformation("  {Type}: Count={Count}, Timeouts={Timeouts}, AvgWait={AvgWait:F2}ms",
                    kvp.Key, kvp.Value.Count, kvp.Value.TimeoutCount, kvp.Value.AverageWaitMs);
            }
        }

        var learnedStats = GetLearningStatistics();
        if (learnedStats.Any())
        {
            _logger.LogInformation("Learning model statistics:");
            foreach (var kvp in learnedStats)
            {
                _logger.LogInformation("  {Type}: {Stats}", kvp.Key, kvp.Value);
            }
        }
    }

    /// <summary>
    /// The most finished waits the history holds: MaxRecentSamples per operation type.
    /// </summary>
    private static readonly int MaxCompletedWaits = MaxRecentSamples * Enum.GetValues<SqlOperationType>().Length;

    /// <summary>
    /// Adds a finished wait to the history, starting a new history once it holds more than
    /// MaxRecentSamples entries per operation type
    /// </summary>
    private void AddCompletedWait(SemaphoreWaitInfo waitInfo)
    {
        _completedWaits.Add(waitInfo);
        if (_completedWaits.Count > MaxCompletedWaits)
        {
            _completedWaits.Clear();
        }
    }

    /// <summary>
    /// Clears completed wait history (for testing or resetting statistics)
    /// </summary>
    public void ClearHistory()
    {
        // Clears only per-wait history; the running totals and the learning models stay untouched.
        _completedWaits.Clear();
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposed)
        {
            if (disposing)
            {
                // Save learning data before disposing
                SaveLearningData();

                LogStatistics();

                foreach (var semaphore in _semaphores.Values)
                {
                    // Waiters still blocked on these semaphores will see ObjectDisposedException,
                    // and a later release callback is caught in ReleaseSemaphore as the same
                    // exception.
                    semaphore?.Dispose();
                }

                _semaphores.Clear();
                _activeWaits.Clear();
                _learningDataLock.Dispose();
            }

            _disposed = true;
        }
    }
}
