using System;
using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Sub-millisecond-precise timing for grid loads and SQL query paths. Uses Stopwatch::GetTimestamp
/// so sub-100ms ops accumulate into a per-operation rollup visible in the Diagnostics tab and
/// the CSV export. Slow operations are logged individually at Warning level so the long-tail is
/// always preserved in the log database.
/// </summary>
public interface IPerformanceMonitorService
{
    /// <summary>
    /// Three overloads cover async with a result, async without a result, and sync. When
    /// slowMilliseconds is null, the slow threshold is not passed in by the caller.
    /// </summary>
    Task<T> MeasureAsync<T>(string operationName, Func<Task<T>> operation, long? slowMilliseconds = null);
    Task MeasureAsync(string operationName, Func<Task> operation, long? slowMilliseconds = null);
    T Measure<T>(string operationName, Func<T> operation, long? slowMilliseconds = null);
}
