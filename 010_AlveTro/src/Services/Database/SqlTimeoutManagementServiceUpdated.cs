/*
 * Keeps a per-statement SQL command timeout in a SqlTimeouts table and runs Dapper queries against
 * SQL Server with retries. GetSqlTimeout and GetSqlTimeoutAsync make sure the table-creation
 * statement has run once per instance, hash the SQL text with SHA-256, take a named lock for that
 * hash from the central semaphore repository, and then read, insert or raise the stored record.
 * The returned record can be passed to ExecuteQueryWithRetry or ExecuteQueryWithRetryAsync. These
 * run the query with the record's timeout and retry on deadlocks and timeouts, may switch the
 * connection to MARS, and double and persist the timeout. After a success they lift the timeout to
 * at least 600 seconds. Each small database helper opens its own connection from the provider's
 * active connection string, and every sync method follows the same steps as its async twin.
 */
using Dapper;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using static Dapper.FastCrud.DapperExtensions;
using SqlTimeouts = AlveTro.Common.Models.DapperModels.SqlTimeouts;

namespace AlveTro.Services.Database
{    
    /// <summary>
    /// IDisposable releases the table-creation semaphore; after Dispose, a call that still has to
    /// create the table fails when it waits on the disposed semaphore.
    /// </summary>
    public class SqlTimeoutManagementServiceUpdated : IDisposable
    {
        private readonly IConnectionStringProvider connectionStringProvider;
        private readonly ILogger<SqlTimeoutManagementServiceUpdated> logger;
        private readonly CentralSemaphoreRepository semaphoreRepository;
        /// <summary>
        /// Maps SQL text to its SHA-256 hash so a repeated statement is hashed only once; the hash
        /// is both the HashCode lookup key and part of the semaphore name.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _sqlHashCache = new();
        /// <summary>
        /// A single slot lets only one caller at a time run the table-creation statement;
        /// SemaphoreSlim is used because the async path awaits while holding it.
        /// </summary>
        private readonly SemaphoreSlim _sqlTimeoutsTableLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Counts the MARS switch and the timeout-doubling retries together; deadlock retries are
        /// counted separately against DeadlockRetryCount.
        /// </summary>
        private const int MaxRetryCount = 3;
        /// <summary>
        /// Ceiling in seconds for a doubled timeout, e.g. 2400 doubles to 4800 but is stored as
        /// 3600.
        /// </summary>
        private const int MaxCommandTimeout = 3600;
        private const int DeadlockRetryCount = 3;
        /// <summary>
        /// Read without the lock as a fast path and checked again under the semaphore; it is set
        /// only after the creation statement returns, so if that statement throws the next caller
        /// tries again.
        /// </summary>
        private bool CheckedSqlTimeoutsTable = false;
        private bool _disposed;

        public SqlTimeoutManagementServiceUpdated(
            IConnectionStringProvider connectionStringProvider,
            ILogger<SqlTimeoutManagementServiceUpdated> logger,
            CentralSemaphoreRepository semaphoreRepository)
        {
            this.connectionStringProvider = connectionStringProvider;
            this.logger = logger;
            this.semaphoreRepository = semaphoreRepository;
        }

        /// <summary>
        /// Async twin of CreateSqlTimeoutsTable; both share the flag and the semaphore, so
        /// whichever path runs first marks the table as checked for the other.
        /// </summary>
        private async Task CreateSqlTimeoutsTableAsync()
        {
            // Quick check without lock
            if (CheckedSqlTimeoutsTable)
                return;

            await _sqlTimeoutsTableLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // A second caller that waited on the semaphore finds the flag already set and
                // returns without running the statement again.
                if (CheckedSqlTimeoutsTable)
                    return;

                // The flag is set only after this statement succeeds, so an exception leaves it
                // false.
                await ExecuteAsync(MeltaNex.CreateSqlTimeoutsTable()).ConfigureAwait(false);
                CheckedSqlTimeoutsTable = true;
            }
            finally
            {
                // Releasing in finally keeps a failed creation attempt from holding the semaphore
                // and blocking every later caller.
                _sqlTimeoutsTableLock.Release();
            }
        }

        private void CreateSqlTimeoutsTable()
        {
            if (CheckedSqlTimeoutsTable) return;

            _sqlTimeoutsTableLock.Wait();
            try
            {
                // Double-check after acquiring lock
                if (CheckedSqlTimeoutsTable)
                    return;

                Execute(MeltaNex.CreateSqlTimeoutsTable());
                CheckedSqlTimeoutsTable = true;
            }
            finally
            {
                _sqlTimeoutsTableLock.Release();
            }
        }

        /// <summary>
        /// Returns the stored timeout for this SQL text. The stored value only grows: a stored 600
        /// with a request of 120 returns 600 unchanged, and a request of 900 raises the record to
        /// 900 and writes it back. The caller attributes are only passed on to the semaphore
        /// repository.
        /// </summary>
        public SqlTimeouts GetSqlTimeout(
            string sql,
            int commandTimeout,
            [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0)
        {
            if (!CheckedSqlTimeoutsTable)
            {
                CreateSqlTimeoutsTable();
            }

            var sqlHashCode = _sqlHashCache.GetOrAdd(sql, s => StringHasher.ComputeSha256Hash(s));

            // Naming the lock after the hash keeps concurrent callers with the same SQL from
            // racing to insert the same HashCode; the using declaration holds the wait result
            // until the method returns, covering the read and the write.
            using var waitResult = semaphoreRepository.TryWait(
                $"sqltimeout_{sqlHashCode}",
                SqlOperationType.SqlTimeout,
                callerMemberName,
                null,
                callerLineNumber);

            if (!waitResult.Acquired)
            {
                // Without the lock, the caller still gets a usable record built from the requested
                // timeout, but it is not saved and the table is not read.
                return CreateDefaultTimeout(sql, sqlHashCode, commandTimeout);
            }

            // Zero is treated as 30 seconds both for a new record and for the comparison below,
            // e.g. a stored 20 with a request of 0 is raised to 30.
            if (commandTimeout == 0)
            {
                commandTimeout = 30;
            }

            var timeout = QueryFirstOrDefault<SqlTimeouts>(
                "SELECT * FROM SqlTimeouts WHERE HashCode = @HashCode;",
                new { HashCode = sqlHashCode });

            if (timeout == null)
            {
                // Create new timeout record
                timeout = CreateDefaultTimeout(sql, sqlHashCode, commandTimeout);
                // The first request for a statement stores the requested timeout together with the
                // full SQL text and a TimeoutCount of 0.
                Insert(timeout);
            }
            else if (commandTimeout > timeout.CommandTimeout)
            {
                // Update timeout if higher value requested
                timeout.CommandTimeout = commandTimeout;
                Update(timeout);
            }

            return timeout;
        }

        /// <summary>
        /// Same steps as GetSqlTimeout with awaited I/O; although the return type is nullable, each
        /// path here returns a record.
        /// </summary>
        public async Task<SqlTimeouts?> GetSqlTimeoutAsync(
            string sql,
            int commandTimeout,
            [CallerMemberName] string callerMemberName = null,
            [CallerLineNumber] int callerLineNumber = 0)
        {
            // Ensure timeouts table exists
            if (!CheckedSqlTimeoutsTable)
                await CreateSqlTimeoutsTableAsync();

            var sqlHashCode = _sqlHashCache.GetOrAdd(sql, s => StringHasher.ComputeSha256Hash(s));

            using var waitResult = await semaphoreRepository.TryWaitAsync(
                $"sqltimeout_{sqlHashCode}",
                SqlOperationType.SqlTimeout,
                callerMemberName,
                null,
                callerLineNumber);

            // When the lock is not acquired, this path also returns an unsaved default record.
            if (!waitResult.Acquired)
            {
                // If we can't get the mutex, use default timeout
                return CreateDefaultTimeout(sql, sqlHashCode, commandTimeout);
            }

            if (commandTimeout == 0)
            {
                commandTimeout = 30;
            }

            var timeout = await QueryFirstOrDefaultAsync<SqlTimeouts>(
                "SELECT * FROM SqlTimeouts WHERE HashCode = @HashCode;",
                new { HashCode = sqlHashCode });

            if (timeout == null)
            {
                // Create new timeout record
                timeout = CreateDefaultTimeout(sql, sqlHashCode, commandTimeout);
                // As in the sync path, the first request for a statement stores a new record.
                await InsertAsync(timeout);
            }
            else if (commandTimeout > timeout.CommandTimeout)
            {
                // Update timeout if higher value requested
                timeout.CommandTimeout = commandTimeout;
                await UpdateAsync(timeout);
            }

            return timeout;
        }

        /// <summary>
        /// Builds an unsaved record with both dates set to the current UTC time; a timeout of 0
        /// becomes 30, any other value is kept.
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
        /// Runs the query until it succeeds or an error is rethrown. Trace for repeated timeouts
        /// (error -2): the first three failures are deadlock retries after 100, 200 and 400 ms. The
        /// fourth switches to MARS (retryCount 1). The fifth and sixth double the timeout
        /// (retryCount 2, then 3), and the seventh is rethrown.
        /// </summary>
        public async Task<List<TEntity>> ExecuteQueryWithRetryAsync<TEntity>(
            string sql,
            object? param = null,
            SqlTimeouts? timeouts = null)
        {
            if (timeouts == null)
            {
                // Without a record, a default 30-second record with an empty HashCode is used for
                // this call.
                timeouts = CreateDefaultTimeout(sql, string.Empty, 30);
            }

            int retryCount = 0;
            int deadlockRetryCount = 0;
            // Kept in a local variable so the MARS switch below affects only this call's retries,
            // not the provider or other callers.
            string connectionString = connectionStringProvider.ActiveConnectionString ?? string.Empty;
            bool hasModifiedConnectionString = false;

            while (true)
            {
                try
                {
                    // A new connection is created on each attempt and disposed when the attempt
                    // leaves the try block, so a retry uses the current connectionString.
                    using var connection = new SqlConnection(connectionString);

                    var results = await connection.QueryAsync<TEntity>(
                        sql,
                        param,
                        commandTimeout: timeouts.CommandTimeout).ConfigureAwait(false);

                    // Update timeout stats if query was successful
                    if (timeouts.CommandTimeout > 0)
                    {
                        // After a success, the record may be raised to 600 seconds and persisted
                        // before the rows are returned.
                        await UpdateTimeoutIfNeeded(timeouts);
                    }

                    // Returns the results as a List.
                    return results.ToList();
                }
                catch (SqlException sqlEx)
                {
                    // Handle deadlocks separately from other errors
                    if (IsDeadlockOrTimeout(sqlEx) && deadlockRetryCount < DeadlockRetryCount)
                    {
                        // Because IsDeadlockOrTimeout includes -2, a timeout is first retried here
                        // with an unchanged CommandTimeout until deadlockRetryCount reaches 3.
                        deadlockRetryCount++;
                        // With deadlockRetryCount 1, 2 and 3 the waits are 2×50=100, 4×50=200 and
                        // 8×50=400 ms.
                        int delay = (int)Math.Pow(2, deadlockRetryCount) * 50; // Exponential backoff
                        logger.LogWarning(
                            "Deadlock/timeout detected (error {ErrorNumber}) on attempt {Attempt}/{MaxAttempts}. Retrying in {Delay}ms",
                            sqlEx.Number, deadlockRetryCount, DeadlockRetryCount, delay);
                        await Task.Delay(delay).ConfigureAwait(false);
                        continue;
                    }

                    // Check if this is an MARS issue (error code -2 means timeout, but could also be MARS)
                    if (!hasModifiedConnectionString && retryCount < MaxRetryCount && ShouldEnableMars(sqlEx))
                    {
                        // Create a new builder for the connection string
                        var builder = new SqlConnectionStringBuilder(connectionString);

                        // Only modify if MARS is not already enabled
                        if (!builder.MultipleActiveResultSets)
                        {
                            // MARS is switched on at most once per call because
                            // hasModifiedConnectionString stays true; if MARS was already on,
                            // control falls through to the checks below.
                            builder.MultipleActiveResultSets = true;
                            connectionString = builder.ConnectionString;
                            hasModifiedConnectionString = true;
                            logger.LogWarning(
                                "MARS required for this query. Retrying with MARS enabled. Retry {RetryCount}/{MaxRetryCount}, Timeout: {Timeout}",
                                retryCount + 1, MaxRetryCount, timeouts.CommandTimeout);
                            retryCount++;
                            // The MARS retry uses retryCount, so it counts against MaxRetryCount
                            // and shortens the later timeout retries.
                            await Task.Delay(100 * retryCount).ConfigureAwait(false);
                            continue;
                        }
                    }

                    // Once three ordinary retries are used up, the error is logged and passed on
                    // to the caller.
                    if (retryCount >= MaxRetryCount)
                    {
                        logger.LogError(sqlEx, "Max retries reached. Query failed after {RetryCount} attempts", MaxRetryCount);
                        throw;
                    }

                    // Only client timeouts (-2) get the timeout-doubling retry; any other SQL
                    // error is logged with its SQL and parameters and rethrown at once.
                    if (sqlEx.Number != -2)
                    {
                        logger.LogError(sqlEx, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
                        throw;
                    }

                    // Update timeout and retry with exponential backoff
                    timeouts.TimeoutCount++;
                    // Each timeout retry doubles the limit, e.g. 30 to 60 to 120, and never above
                    // MaxCommandTimeout.
                    timeouts.CommandTimeout = Math.Min(timeouts.CommandTimeout * 2, MaxCommandTimeout);

                    // The raised timeout and the incremented TimeoutCount are written back before
                    // the retry, so they persist even if the retry fails.
                    await UpdateAsync(timeouts).ConfigureAwait(false);
                    retryCount++;

                    // Wait before retry
                    await Task.Delay(100 * retryCount).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    // Catches only exceptions other than SqlException; a throw from inside the
                    // SqlException handler does not reach this clause.
                    logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
                    throw;
                }
            }
        }

        /// <summary>
        /// Sync twin of ExecuteQueryWithRetryAsync with the same counters and branches;
        /// Thread.Sleep blocks the calling thread during each back-off.
        /// </summary>
        public List<TEntity> ExecuteQueryWithRetry<TEntity>(
                string sql,
                object? param = null,
                SqlTimeouts? timeouts = null)
        {
            if (timeouts == null)
            {
                timeouts = CreateDefaultTimeout(sql, string.Empty, 30);
            }

            int retryCount = 0;
            int deadlockRetryCount = 0;
            string connectionString = connectionStringProvider.ActiveConnectionString ?? string.Empty;
            bool hasModifiedConnectionString = false;

            while (true)
            {
                try
                {
                    using var connection = new SqlConnection(connectionString);

                    var results = connection.Query<TEntity>(
                        sql,
                        param,
                        commandTimeout: timeouts.CommandTimeout);

                    // Update timeout stats if query was successful
                    if (timeouts.CommandTimeout > 0)
                    {
                        // Same post-success adjustment as the async path, done with a blocking
                        // Update.
                        UpdateTimeoutIfNeededSync(timeouts);
                    }

                    return results.ToList();
                }
                catch (SqlException sqlEx)
                {
                    // Handle deadlocks separately from other errors
                    if (IsDeadlockOrTimeout(sqlEx) && deadlockRetryCount < DeadlockRetryCount)
                    {
                        deadlockRetryCount++;
                        int delay = (int)Math.Pow(2, deadlockRetryCount) * 50; // Exponential backoff
                        logger.LogWarning(
                            "Deadlock/timeout detected (error {ErrorNumber}) on attempt {Attempt}/{MaxAttempts}. Retrying in {Delay}ms",
                            sqlEx.Number, deadlockRetryCount, DeadlockRetryCount, delay);
                        Thread.Sleep(delay);
                        continue;
                    }

                    // Check if this is an MARS issue (error code -2 means timeout, but could also be MARS)
                    if (!hasModifiedConnectionString && retryCount < MaxRetryCount && ShouldEnableMars(sqlEx))
                    {
                        // Create a new builder for the connection string
                        var builder = new SqlConnectionStringBuilder(connectionString);

                        // Only modify if MARS is not already enabled
                        if (!builder.MultipleActiveResultSets)
                        {
                            builder.MultipleActiveResultSets = true;
                            connectionString = builder.ConnectionString;
                            hasModifiedConnectionString = true;
                            logger.LogWarning(
                                "MARS required for this query. Retrying with MARS enabled. Retry {RetryCount}/{MaxRetryCount}, Timeout: {Timeout}",
                                retryCount + 1, MaxRetryCount, timeouts.CommandTimeout);
                            retryCount++;
                            Thread.Sleep(100 * retryCount);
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

                    // Update timeout and retry with exponential backoff
                    timeouts.TimeoutCount++;
                    timeouts.CommandTimeout = Math.Min(timeouts.CommandTimeout * 2, MaxCommandTimeout);

                    // Persists the doubled timeout and count with a blocking call before the next
                    // attempt.
                    Update(timeouts);
                    retryCount++;

                    // Wait before retry
                    Thread.Sleep(100 * retryCount);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
                    throw;
                }
            }
        }

        /// <summary>
        /// Both numbers lead into the deadlock back-off branch, so timeouts share the
        /// DeadlockRetryCount budget with real deadlocks.
        /// </summary>
        private static bool IsDeadlockOrTimeout(SqlException sqlEx)
        {
            // Deadlock = 1205, Timeout = -2
            return sqlEx.Number == 1205      // Deadlock
                || sqlEx.Number == -2;        // Timeout
        }

        /// <summary>
        /// Any -2 qualifies, so the first timeout that gets past the deadlock branch triggers the
        /// MARS switch if MARS is not already on. Error 233 or a message containing the phrase also
        /// qualifies.
        /// </summary>
        private static bool ShouldEnableMars(SqlException sqlEx)
        {
            // Check if the error is related to MARS or timeout
            return sqlEx.Number == -2 || // Timeout
                   sqlEx.Number == 233 || // Transport-level connection error (sometimes related to MARS)
                   sqlEx.Message.Contains("multiple active result sets",
                                         StringComparison.OrdinalIgnoreCase);
        }

        #region Database Operations

        /// <summary>
        /// Runs only after a successful query. Example: LastUpdate 30 hours ago and CommandTimeout
        /// 60 give TimeoutCount 0, CommandTimeout 600 and one update. A recent record already at
        /// 600 or more causes no write.
        /// </summary>
        private async Task UpdateTimeoutIfNeeded(SqlTimeouts timeouts)
        {
            double hoursDiff = DateTime.UtcNow.Subtract(timeouts.LastUpdate).TotalHours;
            bool needsUpdate = false;

            // Age is measured from LastUpdate, which this method reads but does not change.
            if (hoursDiff > 24)
            {
                timeouts.TimeoutCount = 0;
                needsUpdate = true;
            }

            // A success lifts the timeout to a floor of 600 seconds; higher values are left as
            // they are.
            if (timeouts.CommandTimeout < 600)
            {
                timeouts.CommandTimeout = 600;
                needsUpdate = true;
            }

            if (needsUpdate)
            {                
                await UpdateAsync(timeouts).ConfigureAwait(false);                
            }
        }

        /// <summary>
        /// Blocking twin of UpdateTimeoutIfNeeded with the same 24-hour and 600-second rules.
        /// </summary>
        private void UpdateTimeoutIfNeededSync(SqlTimeouts timeouts)
        {
            double hoursDiff = DateTime.UtcNow.Subtract(timeouts.LastUpdate).TotalHours;
            bool needsUpdate = false;

            if (hoursDiff > 24)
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
                Update(timeouts);
            }
        }

        /// <summary>
        /// Each helper below opens a fresh connection from ActiveConnectionString and disposes it
        /// on return, so they never use the MARS-modified string built inside the retry loops.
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
        /// Insert, Update and their async forms come from Dapper.FastCrud through the static
        /// import, which maps the entity to its table.
        /// </summary>
        private void Insert<TEntity>(TEntity entity)
        {

            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            connection.Insert(entity);
        }

        private async Task InsertAsync<TEntity>(TEntity entity)
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            await connection.InsertAsync(entity).ConfigureAwait(false);
        }

        private void Update<TEntity>(TEntity entity)
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            connection.Update(entity);
        }

        private async Task UpdateAsync<TEntity>(TEntity entity)
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            await connection.UpdateAsync(entity).ConfigureAwait(false);
        }
        #endregion
        /// <summary>
        /// Standard dispose pattern: disposes managed resources, then suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (_disposed)
                return;

            // Only the semaphore is disposed here; the injected provider, logger and repository
            // are not.
            if (disposing)
            {
                // Dispose managed resources
                _sqlTimeoutsTableLock?.Dispose();
            }

            _disposed = true;
        }
    }
}
