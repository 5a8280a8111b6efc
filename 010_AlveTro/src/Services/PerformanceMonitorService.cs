using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Standalone performance monitor for timing operations and logging warnings
/// </summary>
public class PerformanceMonitorService : IPerformanceMonitorService
{
    private readonly ILogger<PerformanceMonitorService> logger;

    public PerformanceMonitorService(ILogger<PerformanceMonitorService> logger)
    {
        this.logger = logger;
    }

    /// <summary>
    /// Thresholds are in milliseconds. With no debugger attached, only operations over 5 s are
    /// logged; under a debugger the limit is 1 s.
    /// </summary>
    private const long DefaultDebugSlowThreshold = 1000;
    private const long DefaultRunTimeSlowThreshold = 5000;


    /// <summary>
    /// Measures the execution time of an async operation and logs if it exceeds the threshold
    /// </summary>
    /// <typeparam name="T">Return type of the operation</typeparam>
    /// <param name="operationName">Name of the operation for logging</param>
    /// <param name="operation">The async operation to measure</param>
    /// <param name="slowMilliseconds">Threshold in milliseconds (null uses 1000 ms under a debugger, otherwise 5000 ms)</param>
    /// <returns>Result of the operation</returns>
    public async Task<T> MeasureAsync<T>(string operationName, Func<Task<T>> operation, long? slowMilliseconds = default)
    {
        // An explicit value, including 0, is used as given. With 0, any measurable duration logs a
        // warning.
        slowMilliseconds = slowMilliseconds ?? (Debugger.IsAttached ? DefaultDebugSlowThreshold : DefaultRunTimeSlowThreshold);
        var stopwatch = Stopwatch.StartNew();
        var _slowThreshold = TimeSpan.FromMilliseconds(slowMilliseconds.Value);

        try
        {
            var result = await operation();
            stopwatch.Stop();

            // Log warning if operation exceeds threshold
            if (stopwatch.Elapsed > _slowThreshold)
            {
                // The message is built by interpolation, so it is logged as plain text rather than
                // as structured fields.
                logger.LogWarning(
                    $"Operation '{operationName}' took {stopwatch.Elapsed.TotalSeconds:F2}s " +
                    $"(exceeds threshold of {_slowThreshold.TotalSeconds:F2}s)");
            }


            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            logger.LogError(ex, $"Operation '{operationName}' failed after {stopwatch.Elapsed.TotalSeconds:F2}s");
            throw;
        }
    }

    /// <summary>
    /// Measures the execution time of a void async operation and logs if it exceeds the threshold
    /// </summary>
    /// <param name="operationName">Name of the operation for logging</param>
    /// <param name="operation">The async operation to measure</param>
    /// <param name="slowMilliseconds">Threshold in milliseconds (null uses 1000 ms under a debugger, otherwise 5000 ms)</param>
    public async Task MeasureAsync(string operationName, Func<Task> operation, long? slowMilliseconds = null)
    {
        // This uses the same defaults and rules as the generic overload. Only the absence of a
        // result differs.
        slowMilliseconds = slowMilliseconds ?? (Debugger.IsAttached ? DefaultDebugSlowThreshold : DefaultRunTimeSlowThreshold);
        var stopwatch = Stopwatch.StartNew();
        var _slowThreshold = TimeSpan.FromMilliseconds(slowMilliseconds.Value);

        try
        {
            await operation();
            stopwatch.Stop();

            // Log warning if operation exceeds threshold
            if (stopwatch.Elapsed > _slowThreshold)
            {
                logger.LogWarning(
                    $"Operation '{operationName}' took {stopwatch.Elapsed.TotalSeconds:F2}s " +
                    $"(exceeds threshold of {_slowThreshold.TotalSeconds:F2}s)");
            }

        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            logger.LogError(ex, $"Operation '{operationName}' failed after {stopwatch.Elapsed.TotalSeconds:F2}s");
            throw;
        }
    }

    /// <summary>
    /// Measures the execution time of a synchronous operation and logs if it exceeds the threshold
    /// </summary>
    /// <typeparam name="T">Return type of the operation</typeparam>
    /// <param name="operationName">Name of the operation for logging</param>
    /// <param name="operation">The operation to measure</param>
    /// <param name="slowMilliseconds">Threshold in milliseconds (null uses 1000 ms under a debugger, otherwise 5000 ms)</param>
    /// <returns>Result of the operation</returns>
    public T Measure<T>(string operationName, Func<T> operation, long? slowMilliseconds = null)
    {
        // The synchronous form times the call on the caller's thread. Time spent starting work
        // that continues asynchronously is not included.
        slowMilliseconds = slowMilliseconds ?? (Debugger.IsAttached ? DefaultDebugSlowThreshold : DefaultRunTimeSlowThreshold);
        var stopwatch = Stopwatch.StartNew();
        var _slowThreshold = TimeSpan.FromMilliseconds(slowMilliseconds.Value);

        try
        {
            var result = operation();
            stopwatch.Stop();

            // Log warning if operation exceeds threshold
            if (stopwatch.Elapsed > _slowThreshold)
            {
                logger.LogWarning(
                    $"Operation '{operationName}' took {stopwatch.Elapsed.TotalSeconds:F2}s " +
                    $"(exceeds threshold of {_slowThreshold.TotalSeconds:F2}s)");
            }

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            logger.LogError(ex, $"Operation '{operationName}' failed after {stopwatch.Elapsed.TotalSeconds:F2}s");
            throw;
        }
    }
}
