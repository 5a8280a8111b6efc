using AlveTro.Common.Helper;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Retries read operations that fail with a transient MySQL connection error or a command timeout,
/// logging a warning before each retry.
/// </summary>
internal static class MySqlTransientRetry
{
    /// <summary>
    /// Server error numbers treated as transient rather than a real user-facing fault.
    /// 1040 too many connections, 1042 can't resolve host, 1043 bad handshake, 2002/2003 can't
    /// connect, 2006 server gone away, 2013 lost connection mid-query.
    /// </summary>
    private static readonly int[] TransientNumbers = { 1040, 1042, 1043, 2002, 2003, 2006, 2013 };

    /// <summary>
    /// Command timeouts count as transient regardless of their error number.
    /// </summary>
    public static bool IsTransient(Exception ex)
    {
        if (MySqlErrorHelper.IsCommandTimeout(ex))
            return true;

        int number = MySqlErrorHelper.GetErrorNumber(ex);
        return Array.IndexOf(TransientNumbers, number) >= 0;
    }

    /// <summary>
    /// maxRetries counts retries, not attempts. The default of 2 allows 3 calls in total, with
    /// waits of 250 ms and then 500 ms.
    /// </summary>
    public static async Task<T> RunAsync<T>(Func<Task<T>> action, ILogger logger, string operation, int maxRetries = 2)
    {
        int attempt = 0;

        while (true)
        {
            attempt++;
            try
            {
                // If the exception is non-transient, or the retry budget is used up, the filter
                // does not match and the exception propagates unchanged.
                return await action().ConfigureAwait(false);
            }
            catch (Exception ex) when (IsTransient(ex) && attempt <= maxRetries)
            {
                // Short linear backoff.
                int delayMs = 250 * attempt;
                logger.LogWarning(
                    "Transient MySQL error on {Operation} (attempt {Attempt}/{Max}); retrying in {Delay}ms: {Message}",
                    operation, attempt, maxRetries + 1, delayMs, ex.Message);
                await Task.Delay(delayMs).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Synchronous twin of RunAsync with the same retry rules. Thread.Sleep blocks the calling
    /// thread during the backoff.
    /// </summary>
    public static T Run<T>(Func<T> action, ILogger logger, string operation, int maxRetries = 2)
    {
        int attempt = 0;

        while (true)
        {
            attempt++;
            try
            {
                return action();
            }
            catch (Exception ex) when (IsTransient(ex) && attempt <= maxRetries)
            {
                int delayMs = 250 * attempt;
                logger.LogWarning(
                    "Transient MySQL error on {Operation} (attempt {Attempt}/{Max}); retrying in {Delay}ms: {Message}",
                    operation, attempt, maxRetries + 1, delayMs, ex.Message);
                Thread.Sleep(delayMs);
            }
        }
    }
}
