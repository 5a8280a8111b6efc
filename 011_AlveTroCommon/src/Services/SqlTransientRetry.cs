/*
 * Classifies exceptions as transient SQL or network failures, or as permission errors, and retries
 * an operation while its failures stay transient. IsTransient walks the whole inner-exception
 * chain. RunAsync and Run call it from an exception filter, so a non-transient error, or one past
 * the retry budget, propagates untouched. Both retry loops wait 250 ms times the attempt number.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services
{
    /// <summary>
    /// Detects transient SQL Server / network errors (connection drops, timeouts,
    /// failovers) and provides a small, bounded linear-backoff retry helper.
    /// </summary>
    public static class SqlTransientRetry
    {
        // -2 / 1205 / 1204 : timeout / deadlock victim / lock resources
        // 233 / 64 / 121    : connection reset / network name lost / semaphore (transient LAN)
        // 10053 / 10054 / 10060
        //                  : socket errors wrapped by SqlException
        // 10928 / 10929 / 40197 / 40501 / 40613 / 4060 / 4221
        //                  : Azure SQL resource limits and transient gateway errors
        private static readonly int[] TransientNumbers = new[]
        {
            -2, 1205, 1204, 233, 64, 121,
            10053, 10054, 10060, 10928, 10929,
            40197, 40501, 40613, 4060, 4221
        };

        // Permission / RBAC errors (no retry - these won't fix themselves)
        private static readonly int[] PermissionNumbers = new[]
        {
            229, 230, 262, 297, 300, 15151, 15247
        };

        /// <summary>
        /// Returns true if any exception in the chain is a TimeoutException, or a SqlException
        /// whose top-level Number or any entry in Errors is listed; a deadlock (1205) wrapped
        /// inside an InvalidOperationException still counts.
        /// </summary>
        public static bool IsTransient(Exception ex)
        {
            for (Exception? cur = ex; cur != null; cur = cur.InnerException)
            {
                if (cur is TimeoutException) return true;

                if (cur is SqlException sqlEx)
                {
                    if (Array.IndexOf(TransientNumbers, sqlEx.Number) >= 0) return true;
                    foreach (SqlError err in sqlEx.Errors)
                    {
                        if (Array.IndexOf(TransientNumbers, err.Number) >= 0) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Checks only the top-level Number, not the Errors collection or any inner exception.
        /// </summary>
        public static bool IsPermissionDenied(SqlException ex)
        {
            return Array.IndexOf(PermissionNumbers, ex.Number) >= 0;
        }

        /// <summary>
        /// Calls action up to maxRetries + 1 times. With the default of 3, a persistently transient
        /// error waits 250, 500 and 750 ms, and the fourth failure propagates. The filter is
        /// evaluated before unwinding, so uncaught exceptions keep their original stack, and
        /// maxRetries 0 means a single try.
        /// </summary>
        public static async Task<T> RunAsync<T>(
            Func<Task<T>> action,
            ILogger logger,
            string operation,
            int maxRetries = 3)
        {
            int attempt = 0;
            while (true)
            {
                attempt++;
                try
                {
                    return await action().ConfigureAwait(false);
                }
                catch (Exception ex) when (IsTransient(ex) && attempt <= maxRetries)
                {
                    int delayMs = 250 * attempt; // linear backoff: 250ms, 500ms, 750ms
                    logger.LogWarning(
                        "Transient SQL error on {Operation} (attempt {Attempt}/{Max}); retrying in {Delay}ms: {Message}",
                        operation, attempt, maxRetries + 1, delayMs, ex.Message);
                    await Task.Delay(delayMs).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Synchronous twin of RunAsync with the same attempt count and delays, but Thread.Sleep
        /// blocks the calling thread during each wait.
        /// </summary>
        public static T Run<T>(
            Func<T> action,
            ILogger logger,
            string operation,
            int maxRetries = 3)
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
                        "Transient SQL error on {Operation} (attempt {Attempt}/{Max}); retrying in {Delay}ms: {Message}",
                        operation, attempt, maxRetries + 1, delayMs, ex.Message);
                    System.Threading.Thread.Sleep(delayMs);
                }
            }
        }
    }
}
