/*
 * Keeps a per-statement command timeout in a SqlTimeouts table and runs Dapper queries with
 * retries that write timeout failures back to it. GetSqlTimeout and GetSqlTimeoutAsync first make
 * sure the table exists once per instance, hash the SQL text, and take a named lock from
 * CentralSemaphoreRepository for that hash. Under the lock they read, insert or raise the stored
 * row. The returned SqlTimeouts can then be passed to ExecuteQueryWithRetry or its async twin,
 * which use its CommandTimeout, double and save it after timeouts, and lift it to a 600-second
 * floor after success. Each database call opens and disposes its own SqlConnection built from the
 * provider's active connection string.
 */
using Dapper;
using Dapper.FastCrud;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace AlveTro.Services.Database;

public class SqlTimeoutManagementService : IDisposable
{
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly ILogger<SqlTimeoutManagementService> logger;
    private readonly CentralSemaphoreRepository semaphoreRepository;
    /// <summary>
    /// Caches the hash for each exact SQL string so repeated calls skip rehashing. Entries are
    /// never removed here, so the cache grows with every distinct SQL text.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _sqlHashCache = new();
    /// <summary>
    /// Single-slot gate shared by the sync and async table checks, so only one thread at a time
    /// runs the create statement.
    /// </summary>
    private readonly SemaphoreSlim _sqlTimeoutsTableLock = new(1, 1);
    /// <summary>
    /// Serves two roles: the retry count handed to the named lock, and the shared budget for the
    /// MARS switch and the timeout doublings.
    /// </summary>
    private const int MaxRetryCount = 3;
    /// <summary>
    /// Ceiling in seconds for doubling. For example, 2400 doubles to 4800 and is clamped to 3600.
    /// </summary>
    private const int MaxCommandTimeout = 3600;
    /// <summary>
    /// Backoff retries for deadlock or timeout errors, counted separately from MaxRetryCount.
    /// </summary>
    private const int DeadlockRetryCount = 3;
    private bool _disposed;
    /// <summary>
    /// Set only after the create statement succeeds, so a failed attempt leaves it false and the
    /// next caller tries again.
    /// </summary>
    private bool CheckedSqlTimeoutsTable;

    public SqlTimeoutManagementService(
        IConnectionStringProvider connectionStringProvider,
        ILogger<SqlTimeoutManagementService> logger,
        CentralSemaphoreRepository semaphoreRepository)
    {
        this.connectionStringProvider = connectionStringProvider;
        this.logger = logger;
        this.semaphoreRepository = semaphoreRepository;
    }

    private async Task CreateSqlTimeoutsTableAsync()
    {
        // Lock-free fast path. The flag is checked again once the lock is held, because another
        // caller may have finished creating the table while this one waited.
        if (CheckedSqlTimeoutsTable) return;

        await _sqlTimeoutsTableLock.WaitAsync().ConfigureAwait(false);
        try
        {
            if (CheckedSqlTimeoutsTable) return;

            // Runs the SQL text returned by MeltaNex.CreateSqlTimeoutsTable. If it throws, the
            // flag stays unset, but the finally block still releases the gate.
            await ExecuteAsync(MeltaNex.CreateSqlTimeoutsTable()).ConfigureAwait(false);
            CheckedSqlTimeoutsTable = true;
        }
        finally
        {
            _sqlTimeoutsTableLock.Release();
        }
    }

    /// <summary>
    /// Blocking twin of CreateSqlTimeoutsTableAsync with the same double check. Both share the flag
    /// and the gate, so whichever runs first creates the table for both.
    /// </summary>
    private void CreateSqlTimeoutsTable()
    {
        if (CheckedSqlTimeoutsTable) return;

        _sqlTimeoutsTableLock.Wait();
        try
        {
            if (CheckedSqlTimeoutsTable) return;

            Execute(MeltaNex.CreateSqlTimeoutsTable());
            CheckedSqlTimeoutsTable = true;
        }
        finally
        {
            _sqlTimeoutsTableLock.Release();
        }
    }

    /// <summary>
    /// Returns the stored timeout row for this SQL text, creating it if needed. Caller name and
    /// line flow into the named lock for its bookkeeping.
    /// </summary>
    public SqlTimeouts GetSqlTimeout(string sql, int commandTimeout, [CallerMemberName] string? callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0)
    {
        if (!CheckedSqlTimeoutsTable)
        {
            CreateSqlTimeoutsTable();
        }

        // The hash is both the row key in SqlTimeouts and part of the lock name, so identical SQL
        // text always maps to the same row and lock.
        var sqlHashCode = _sqlHashCache.GetOrAdd(sql, s => StringHasher.ComputeSha256Hash(s));

        // The using declaration disposes the wait result when the method returns, which is after
        // any insert or update below.
        using var waitResult = semaphoreRepository.TryWaitWithRetry(
            $"sqltimeout_{sqlHashCode}",
            SqlOperationType.SelectOrHinting,
            MaxRetryCount,
            callerMemberName: callerMemberName,
            callerLineNumber: callerLineNumber);

        // Without the lock the method returns a default object that is never written to the table.
        // CreateDefaultTimeout still turns a 0 timeout into 30.
        if (!waitResult.Acquired)
        {
            logger.LogWarning("Could not acquire timeout lock after retries, using default timeout: {SqlHash}", sqlHashCode);
            return CreateDefaultTimeout(sql, sqlHashCode, commandTimeout);
        }

        // A zero request is normalised to 30 seconds before being compared with or stored in the
        // table.
        if (commandTimeout == 0)
            commandTimeout = 30;

        var sqlTimeout = QueryFirstOrDefault<SqlTimeouts>(
            "SELECT * FROM SqlTimeouts WHERE HashCode = @HashCode;",
            new { HashCode = sqlHashCode });

        // The stored timeout is only ever raised here, never lowered. With 120 stored, a request
        // of 60 returns the 120 row unchanged, while a request of 300 updates the row to 300.
        if (sqlTimeout == null)
        {
            sqlTimeout = CreateDefaultTimeout(sql, sqlHashCode, commandTimeout);
            Insert<SqlTimeouts>(sqlTimeout);
        }
        else if (commandTimeout > sqlTimeout.CommandTimeout)
        {
            sqlTimeout.CommandTimeout = commandTimeout;
            Update<SqlTimeouts>(sqlTimeout);
        }

        return sqlTimeout;
    }

    /// <summary>
    /// Async twin of GetSqlTimeout. An explicit try/finally disposes the wait result on every path,
    /// including the early return when the lock was not acquired.
    /// </summary>
    public async Task<SqlTimeouts> GetSqlTimeoutAsync(string sql, int commandTimeout, [CallerMemberName] string? callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0)
    {
        if (!CheckedSqlTimeoutsTable)
        {
            await CreateSqlTimeoutsTableAsync();
        }

        var sqlHashCode = _sqlHashCache.GetOrAdd(sql, s => StringHasher.ComputeSha256Hash(s));

        var waitResult = await semaphoreRepository.TryWaitWithRetryAsync(
            $"sqltimeout_{sqlHashCode}",
            SqlOperationType.SelectOrHinting,
            MaxRetryCount,
            callerMemberName: callerMemberName,
            callerLineNumber: callerLineNumber);

        try
        {
            if (!waitResult.Acquired)
            {
                logger.LogWarning("Could not acquire timeout lock after retries, using default timeout: {SqlHash}", sqlHashCode);
                return CreateDefaultTimeout(sql, sqlHashCode, commandTimeout);
            }

            if (commandTimeout == 0)
                commandTimeout = 30;

            var sqlTimeout = await QueryFirstOrDefaultAsync<SqlTimeouts>(
                "SELECT * FROM SqlTimeouts WHERE HashCode = @HashCode;",
                new { HashCode = sqlHashCode });

            if (sqlTimeout == null)
            {
                sqlTimeout = CreateDefaultTimeout(sql, sqlHashCode, commandTimeout);
                await InsertAsync<SqlTimeouts>(sqlTimeout);
            }
            else if (commandTimeout > sqlTimeout.CommandTimeout)
            {
                sqlTimeout.CommandTimeout = commandTimeout;
                await UpdateAsync<SqlTimeouts>(sqlTimeout);
            }

            return sqlTimeout;
        }
        finally
        {
            // Releases the named lock only after the read and write are done, so two callers with
            // the same SQL never both insert a row for one hash.
            waitResult?.Dispose();
        }
    }

    /// <summary>
    /// Builds an unsaved row with TimeoutCount 0 and both dates set to now in UTC. A commandTimeout
    /// of 0 becomes 30.
    /// </summary>
    private static SqlTimeouts CreateDefaultTimeout(string sql, string sqlHashCode, int commandTimeout)
    {
        return new SqlTimeouts
        {
            CommandTimeout = commandTimeout == 0 ? 30 : commandTimeout,
            CreateDate = DateTime.UtcNow,
            LastUpdate = DateTime.UtcNow,
            HashCode = sqlHashCode,
            SQL = sql,
            TimeoutCount = 0
        };
    }

    /// <summary>
    /// Runs the query in a loop. Deadlocks and timeouts get up to three backoff retries on their
    /// own counter. After those, one MARS switch and up to three timeout doublings share
    /// retryCount. Any failure that is not retried is logged and rethrown, so callers never take
    /// it for a query that returned no rows.
    /// </summary>
    public async Task<List<TEntity>> ExecuteQueryWithRetryAsync<TEntity>(string sql, object? param = null, SqlTimeouts? timeouts = null)
    {
        // With no row supplied, a default with an empty hash and 30 seconds is used. It is not
        // read from the table, but the timeout path below still passes it to UpdateAsync.
        timeouts ??= CreateDefaultTimeout(sql, string.Empty, 30);

        int retryCount = 0;
        int deadlockRetryCount = 0;
        // A null active connection string becomes empty, so SqlConnectionStringBuilder below gets
        // a non-null string.
        var connectionString = connectionStringProvider.ActiveConnectionString ?? string.Empty;
        // Ensures the connection string is rewritten for MARS at most once per call.
        var hasModifiedConnectionString = false;

        while (true)
        {
            try
            {
                // A new connection on each pass means a MARS-enabled connection string takes
                // effect on the next attempt.
                using var connection = new SqlConnection(connectionString);
                var results = await connection.QueryAsync<TEntity>(
                    sql,
                    param,
                    commandTimeout: timeouts.CommandTimeout)
                    .ConfigureAwait(false);

                // Runs only after the query succeeded. Because it is inside the try, a
                // SqlException it raises goes through the same catch branches as the query.
                if (timeouts.CommandTimeout > 0)
                {
                    await UpdateTimeoutIfNeeded(timeouts);
                }

                return results.ToList();
            }
            catch (SqlException sqlEx)
            {
                // Checked first. Error 1205 or -2 gets backoff delays of 50·2^n ms: 100, 200, then
                // 400. Only after three of these does a repeating timeout reach the branches
                // below.
                if (IsDeadlockOrTimeout(sqlEx) && deadlockRetryCount < DeadlockRetryCount)
                {
                    deadlockRetryCount++;
                    var delay = (int)(50 * Math.Pow(2, deadlockRetryCount));

                    logger.LogWarning(
                        "Deadlock/timeout detected (error {ErrorNumber}) on attempt {Attempt}/{MaxAttempts}. Retrying in {Delay}ms",
                        sqlEx.Number,
                        deadlockRetryCount,
                        DeadlockRetryCount,
                        delay);

                    await Task.Delay(delay).ConfigureAwait(false);
                    continue;
                }

                // Trace for a query that keeps timing out (-2): three backoffs, then MARS is
                // switched on (retryCount 1, 100 ms), then two doublings (retryCount 2 and 3). The
                // next failure throws.
                if (!hasModifiedConnectionString && retryCount < MaxRetryCount && ShouldEnableMars(sqlEx))
                {
                    var builder = new SqlConnectionStringBuilder(connectionString);
                    // If the connection string already has MARS on, nothing changes and the error
                    // falls through to the checks below. In that case all three doublings stay
                    // available.
                    if (!builder.MultipleActiveResultSets)
                    {
                        builder.MultipleActiveResultSets = true;
                        connectionString = builder.ConnectionString;
                        hasModifiedConnectionString = true;

                        logger.LogWarning(
                            "MARS required for this query. Retrying with MARS enabled. Retry {RetryCount}/{MaxRetryCount}, Timeout: {Timeout}",
                            retryCount + 1,
                            MaxRetryCount,
                            timeouts.CommandTimeout);

                        retryCount++;
                        await Task.Delay(100 * retryCount).ConfigureAwait(false);
                        continue;
                    }
                }

                // Reached once the shared budget of three is spent, whether it went to the MARS
                // switch or to doublings.
                if (retryCount >= MaxRetryCount)
                {
                    logger.LogError(
                        sqlEx,
                        "Max retries reached. Query failed after {RetryCount} attempts",
                        MaxRetryCount);
                    throw;
                }

                // Only a timeout (-2) reaches the doubling step. Every other SqlException is
                // logged with its SQL and parameters, then rethrown.
                if (sqlEx.Number != -2)
                {
                    logger.LogError(sqlEx, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
                    throw;
                }

                // Doubling from the default goes 30, 60, 120, 240. A CommandTimeout of 0 stays 0,
                // and the result never exceeds MaxCommandTimeout.
                timeouts.TimeoutCount++;
                timeouts.CommandTimeout = Math.Min(timeouts.CommandTimeout * 2, MaxCommandTimeout);
                // Saves the raised timeout and count so later GetSqlTimeout calls for this hash
                // start from the larger value.
                await UpdateAsync<SqlTimeouts>(timeouts).ConfigureAwait(false);
                retryCount++;
                await Task.Delay(100 * retryCount).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
                throw;
            }
        }
    }

    /// <summary>
    /// Blocking twin of ExecuteQueryWithRetryAsync with the same branch order, counters and delays,
    /// using Thread.Sleep in place of Task.Delay.
    /// </summary>
    public List<TEntity> ExecuteQueryWithRetry<TEntity>(string sql, object? param = null, SqlTimeouts? timeouts = null)
    {
        timeouts ??= CreateDefaultTimeout(sql, string.Empty, 30);

        int retryCount = 0;
        int deadlockRetryCount = 0;
        var connectionString = connectionStringProvider.ActiveConnectionString ?? string.Empty;
        var hasModifiedConnectionString = false;

        while (true)
        {
            try
            {
                using var connection = new SqlConnection(connectionString);
                var results = connection.Query<TEntity>(sql, param, commandTimeout: timeouts.CommandTimeout);

                if (timeouts.CommandTimeout > 0)
                {
                    UpdateTimeoutIfNeededSync(timeouts);
                }

                return results.ToList();
            }
            catch (SqlException sqlEx)
            {
                if (IsDeadlockOrTimeout(sqlEx) && deadlockRetryCount < DeadlockRetryCount)
                {
                    deadlockRetryCount++;
                    var delay = (int)(50 * Math.Pow(2, deadlockRetryCount));
                    logger.LogWarning(
                        "Deadlock/timeout detected (error {ErrorNumber}) on attempt {Attempt}/{MaxAttempts}. Retrying in {Delay}ms",
                        sqlEx.Number,
                        deadlockRetryCount,
                        DeadlockRetryCount,
                        delay);
                    // Thread.Sleep blocks the calling thread for the whole backoff.
                    System.Threading.Thread.Sleep(delay);
                    continue;
                }

                if (!hasModifiedConnectionString && retryCount < MaxRetryCount && ShouldEnableMars(sqlEx))
                {
                    var builder = new SqlConnectionStringBuilder(connectionString);
                    if (!builder.MultipleActiveResultSets)
                    {
                        builder.MultipleActiveResultSets = true;
                        connectionString = builder.ConnectionString;
                        hasModifiedConnectionString = true;

                        logger.LogWarning(
                            "MARS required for this query. Retrying with MARS enabled. Retry {RetryCount}/{MaxRetryCount}, Timeout: {Timeout}",
                            retryCount + 1,
                            MaxRetryCount,
                            timeouts.CommandTimeout);

                        retryCount++;
                        System.Threading.Thread.Sleep(100 * retryCount);
                        continue;
                    }
                }

                if (retryCount >= MaxRetryCount)
                {
                    logger.LogError(sqlEx, "Max retries reached. Query failed after {RetryCount} attempts", MaxRetryCount);
                    throw;
                }

                if (sqlEx.Number != -2)
                {
                    logger.LogError(sqlEx, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
                    throw;
                }

                timeouts.TimeoutCount++;
                timeouts.CommandTimeout = Math.Min(timeouts.CommandTimeout * 2, MaxCommandTimeout);
                Update<SqlTimeouts>(timeouts);
                retryCount++;
                System.Threading.Thread.Sleep(100 * retryCount);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
                throw;
            }
        }
    }

    /// <summary>
    /// Groups deadlock-victim error 1205 with client timeout -2 for the backoff branch.
    /// </summary>
    private static bool IsDeadlockOrTimeout(SqlException sqlEx)
    {
        return sqlEx.Number == 1205 || sqlEx.Number == -2;
    }

    /// <summary>
    /// Matches error number -2, error number 233, or a message mentioning multiple active result
    /// sets, ignoring case.
    /// </summary>
    private static bool ShouldEnableMars(SqlException sqlEx)
    {
        return sqlEx.Number == -2 ||
               sqlEx.Number == 233 ||
               sqlEx.Message.Contains("multiple active result sets", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Post-success adjustment. If LastUpdate is more than 24 hours old, it clears TimeoutCount. It
    /// then raises any CommandTimeout below 600 to 600, so a 30-second row becomes 600. The row is
    /// written only when one of these changed.
    /// </summary>
    private async Task UpdateTimeoutIfNeeded(SqlTimeouts timeouts)
    {
        var timeSinceLastUpdate = DateTime.UtcNow.Subtract(timeouts.LastUpdate).TotalHours;
        bool needsUpdate = false;

        if (timeSinceLastUpdate > 24)
        {
            timeouts.TimeoutCount = 0;
            needsUpdate = true;
        }

        if (timeouts.CommandTimeout < 600)
        {
            timeouts.CommandTimeout = 600;
            needsUpdate = true;
        }

        if (needsUpdate)
        {
            await UpdateAsync<SqlTimeouts>(timeouts).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Blocking twin of UpdateTimeoutIfNeeded with the same 24-hour reset and 600-second floor.
    /// </summary>
    private void UpdateTimeoutIfNeededSync(SqlTimeouts timeouts)
    {
        var timeSinceLastUpdate = DateTime.UtcNow.Subtract(timeouts.LastUpdate).TotalHours;
        bool needsUpdate = false;

        if (timeSinceLastUpdate > 24)
        {
            timeouts.TimeoutCount = 0;
            needsUpdate = true;
        }

        if (timeouts.CommandTimeout < 600)
        {
            timeouts.CommandTimeout = 600;
            needsUpdate = true;
        }

        if (needsUpdate)
        {
            Update<SqlTimeouts>(timeouts);
        }
    }

    /// <summary>
    /// Each helper below opens a short-lived connection from the active connection string and
    /// disposes it when the call completes.
    /// </summary>
    private async Task<int> ExecuteAsync(string sql, object? param = null)
    {
        using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        return await connection.ExecuteAsync(sql, param).ConfigureAwait(false);
    }

    private int Execute(string sql, object? param = null)
    {
        using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        return connection.Execute(sql, param);
    }

    /// <summary>
    /// Returns the first matching row mapped to TEntity, or default (null for a class) when the
    /// query returns no rows.
    /// </summary>
    private TEntity? QueryFirstOrDefault<TEntity>(string sql, object? param)
    {
        using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        return connection.QueryFirstOrDefault<TEntity>(sql, param);
    }

    private async Task<TEntity?> QueryFirstOrDefaultAsync<TEntity>(string sql, object? param)
    {
        using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        return await connection.QueryFirstOrDefaultAsync<TEntity>(sql, param).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses Dapper.FastCrud, which builds the INSERT or UPDATE from the entity's mapping instead of
    /// taking SQL text.
    /// </summary>
    private void Insert<TEntity>(TEntity entity)
    {
        using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        connection.Insert(entity);
    }

    private async Task InsertAsync<TEntity>(TEntity entity)
    {
        using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        await connection.InsertAsync<TEntity>(entity).ConfigureAwait(false);
    }

    private void Update<TEntity>(TEntity entity)
    {
        using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        connection.Update(entity);
    }

    private async Task UpdateAsync<TEntity>(TEntity entity)
    {
        using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        await connection.UpdateAsync<TEntity>(entity).ConfigureAwait(false);
    }

    /// <summary>
    /// Disposes managed state and skips finalization. Repeated calls are ignored because _disposed
    /// is checked first.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        if (disposing)
        {
            // The table gate is the only disposable field. Each connection is already disposed
            // inside the call that opened it.
            _sqlTimeoutsTableLock?.Dispose();
        }

        _disposed = true;
    }
}
