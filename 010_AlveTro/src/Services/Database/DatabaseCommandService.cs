using System;
using System.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Services;
using Dapper;
using Dapper.FastCrud;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Database
{
    /// <summary>
    /// Provides database-related services such as executing SQL commands and handling block operations.
    /// </summary>
    public class DatabaseCommandService : IDisposable
    {
        private static readonly Lock _sqlBlockLock = new();
        private readonly IConnectionStringProvider connectionStringProvider;
        private readonly ILogger<DatabaseCommandService> logger;
        /// <summary>
        /// This field is static, so one block is shared by every instance and every thread.
        /// _sqlBlockLock is static as well, so it serializes callers across all instances.
        /// </summary>
        private static StringBuilder sqlBlock;
        private bool _disposed;

        public DatabaseCommandService(IConnectionStringProvider connectionStringProvider, ILogger<DatabaseCommandService> logger)
        {
            this.connectionStringProvider = connectionStringProvider;
            this.logger = logger;
        }

        /// <summary>
        /// Executes a SQL command with the specified parameters, transaction, and command timeout.
        /// </summary>
        /// <param name="sql">The SQL command to execute.</param>
        /// <param name="param">The parameters for the SQL command.</param>
        /// <param name="transaction">The database transaction to use.</param>
        /// <param name="commandTimeout">The command timeout in seconds.</param>
        /// <param name="commandType">The type of the command</param>
        public int Execute(string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                // A given transaction runs on the connection that owns it, which the caller keeps.
                if (transaction != null)
                {
                    return transaction.Connection.Execute(sql, param, transaction, commandTimeout, commandType);
                }

                // Otherwise each call builds a fresh connection from the current connection string. Dapper
                // opens the closed connection for the command and closes it afterwards, and the
                // using disposes it.
                using (var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
                {
                    return connection.Execute(sql, param, transaction, commandTimeout, commandType);
                }
            }
            catch (SqlException ex)
            {
                // The SQL text and the parameter object are written to the log as they are.
                logger.LogError(ex, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }

            // -1 means an exception was caught and logged. It keeps that case apart from 0 rows
            // affected. SqlException and other exceptions both end up here, so callers cannot tell
            // them apart.
            return -1;
        }

        /// <summary>
        /// Executes a SQL command with the specified parameters, transaction, and command timeout.
        /// </summary>
        /// <param name="sql">The SQL command to execute.</param>
        /// <param name="param">The parameters for the SQL command.</param>
        /// <param name="transaction">The database transaction to use.</param>
        /// <param name="commandTimeout">The command timeout in seconds.</param>
        /// <param name="commandType">The type of the command</param>
        public async Task<int> ExecuteAsync(string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                return await connection.ExecuteAsync(sql, param, transaction, commandTimeout, commandType)
                    .ConfigureAwait(false);
            }
            catch (SqlException ex)
            {
                logger.LogError(ex, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }

            // As in Execute, -1 means any caught exception after it was logged.
            return -1;
        }

        /// <summary>
        /// Executes a SQL command and returns the first column of the first row in the result set using ADO.NET's ExecuteScalar method. 
        /// Additional columns or rows are ignored.
        /// </summary>
        /// <typeparam name="TEntity">The type of entity.</typeparam>
        /// <param name="sql">The SQL command to execute.</param>
        /// <param name="param">The parameters for the SQL command.</param>
        /// <param name="transaction">The database transaction to use.</param>
        /// <param name="commandTimeout">The command timeout in seconds.</param>
        /// <param name="commandType">The type of the command</param>
        /// <returns>The first column of the first row in the result set, or a null reference if the result set is empty.</returns>
        public TEntity ExecuteScalar<TEntity>(string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                using (var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
                {
                    return connection.ExecuteScalar<TEntity>(sql, param, transaction, commandTimeout, commandType);
                }
            }
            catch (SqlException ex)
            {
                logger.LogError(ex, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }

            // On failure this returns default(TEntity). For value types that is 0 or false, which
            // looks the same as a real scalar result of that value.
            return default;
        }

        /// <summary>
        /// Executes a SQL command and returns the first column of the first row in the result set using ADO.NET's ExecuteScalar method. 
        /// Additional columns or rows are ignored.
        /// </summary>
        /// <typeparam name="TEntity">The type of entity.</typeparam>
        /// <param name="sql">The SQL command to execute.</param>
        /// <param name="param">The parameters for the SQL command.</param>
        /// <param name="transaction">The database transaction to use.</param>
        /// <param name="commandTimeout">The command timeout in seconds.</param>
        /// <param name="commandType">The type of the command</param>
        /// <returns>The first column of the first row in the result set, or a null reference if the result set is empty.</returns>
        public async Task<TEntity> ExecuteScalarAsync<TEntity>(string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                return await connection.ExecuteScalarAsync<TEntity>(sql, param, transaction, commandTimeout, commandType).ConfigureAwait(false);
            }
            catch (SqlException ex)
            {
                logger.LogError(ex, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }

            // As in ExecuteScalar, default(TEntity) on failure cannot be told apart from a genuine
            // default result for value types.
            return default;
        }

        /// <summary>
        /// Deletes a database record based on the specified entity to delete.
        /// </summary>
        /// <param name="entityToDelete">The entity to delete.</param>
        /// <param name="statementOptions">Additional options for the delete statement, if any.</param>
        /// <returns>True if the deletion was successful; otherwise, false.</returns>
        public bool Delete<TEntity>(TEntity entityToDelete, Action<Dapper.FastCrud.Configuration.StatementOptions.Builders.IStandardSqlStatementOptionsBuilder<TEntity>> statementOptions = null)
        {
            try
            {
                using (var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
                {
                    // The connection is opened explicitly before the Dapper.FastCrud call, which
                    // runs its statement on this open connection.
                    connection.Open();
                    return connection.Delete(entityToDelete, statementOptions);
                }
            }
            catch (SqlException ex)
            {
                logger.LogError(ex, "SQL Exception during Delete<TEntity>");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception during Delete<TEntity>");
            }

            // False covers both a caught exception and a delete that reports no record was
            // removed.
            return false;
        }

        /// <summary>
        /// Asynchronously deletes a database record based on the specified entity to delete.
        /// </summary>
        /// <param name="entityToDelete">The entity to delete.</param>
        /// <param name="statementOptions">Additional options for the delete statement, if any.</param>
        /// <returns>True if the deletion was successful; otherwise, false.</returns>
        public async Task<bool> DeleteAsync<TEntity>(TEntity entityToDelete, Action<Dapper.FastCrud.Configuration.StatementOptions.Builders.IStandardSqlStatementOptionsBuilder<TEntity>> statementOptions = null)
        {
            try
            {
                using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                // This is a synchronous Open before the asynchronous delete, so connection setup
                // blocks the calling thread.
                connection.Open();
                return await connection.DeleteAsync(entityToDelete, statementOptions).ConfigureAwait(false);
            }
            catch (SqlException ex)
            {
                logger.LogError(ex, "SQL Exception during DeleteAsync<TEntity>");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception during DeleteAsync<TEntity>");
            }

            return false;
        }

        /// <summary>
        /// Inserts a new record into the database table corresponding to the specified entity type.
        /// </summary>
        /// <param name="entityToUpdate">The entity to insert into the database.</param>
        /// <param name="statementOptions">Additional options for the insert statement, if any.</param>
        /// <returns>The inserted entity if successful; otherwise, null.</returns>
        public TEntity Insert<TEntity>(TEntity entityToUpdate, Action<Dapper.FastCrud.Configuration.StatementOptions.Builders.IStandardSqlStatementOptionsBuilder<TEntity>> statementOptions = null)
        {
            try
            {
                using (var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
                {
                    connection.Open();
                    connection.Insert(entityToUpdate, statementOptions);
                    // The same instance that was passed in is returned. Any values Dapper.FastCrud
                    // writes back during the insert, such as generated keys, are visible on it.
                    return entityToUpdate;
                }
            }
            catch (SqlException ex)
            {
                logger.LogError(ex, "SQL Exception during Insert<TEntity>");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception during Insert<TEntity>");
            }

            // On failure this returns default, which is null for reference types, so callers must
            // check for null before using the result.
            return default;
        }

        /// <summary>
        /// Asynchronously inserts a new record into the database table corresponding to the specified entity type.
        /// </summary>
        /// <param name="entityToUpdate">The entity to insert into the database.</param>
        /// <param name="statementOptions">Additional options for the insert statement, if any.</param>
        /// <returns>The inserted entity if successful; otherwise, null.</returns>
        public async Task<TEntity> InsertAsync<TEntity>(TEntity entityToUpdate, Action<Dapper.FastCrud.Configuration.StatementOptions.Builders.IStandardSqlStatementOptionsBuilder<TEntity>> statementOptions = null)
        {
            try
            {
                using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                // This is a synchronous Open before the asynchronous insert, so connection setup
                // blocks the calling thread.
                connection.Open();
                await connection.InsertAsync(entityToUpdate, statementOptions).ConfigureAwait(false);
                return entityToUpdate;
            }
            catch (SqlException ex)
            {
                logger.LogError(ex, "SQL Exception during InsertAsync<TEntity>");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception during InsertAsync<TEntity>");
            }

            // As in Insert, this returns null for reference types when the insert throws.
            return default;
        }

        /// <summary>
        /// Updates the specified entity in the database.
        /// </summary>
        /// <param name="entityToUpdate">The entity to update.</param>
        /// <param name="statementOptions">Additional options for the update statement, if any.</param>
        /// <returns>True if the update operation is successful; otherwise, false.</returns>
        public bool Update<TEntity>(TEntity entityToUpdate, Action<Dapper.FastCrud.Configuration.StatementOptions.Builders.IStandardSqlStatementOptionsBuilder<TEntity>> statementOptions = null)
        {
            try
            {
                using (var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
                {
                    connection.Open();
                    // False covers both a caught exception and an update that matched no record by
                    // its key.
                    return connection.Update(entityToUpdate, statementOptions);
                }
            }
            catch (SqlException ex)
            {
                logger.LogError(ex, "SQL Exception during Update<TEntity>");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception during Update<TEntity>");
            }

            return false;
        }

        /// <summary>
        /// Records are updated according to special key properties.
        /// </summary>
        /// <param name="entityToUpdate">Entity to update.</param>
        /// <param name="statementOptions">Additional options for the update statement, if any.</param>
        public async Task<bool> UpdateAsync<TEntity>(TEntity entityToUpdate, Action<Dapper.FastCrud.Configuration.StatementOptions.Builders.IStandardSqlStatementOptionsBuilder<TEntity>> statementOptions = null)
        {
            try
            {
                using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                // This is a synchronous Open before the asynchronous update, so connection setup
                // blocks the calling thread.
                connection.Open();
                return await connection.UpdateAsync(entityToUpdate, statementOptions).ConfigureAwait(false);
            }
            catch (SqlException ex)
            {
                logger.LogError(ex, "SQL Exception during UpdateAsync<TEntity>");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception during UpdateAsync<TEntity>");
            }

            // As in Update, false covers both an exception and an update that changed no record.
            return false;
        }

        /// <summary>
        /// Adds SQL command to a block.
        /// </summary>
        public void AddToBlock(string sql, bool newBlock = false)
        {
            // parameter newBlock forces create a new block
            using (_sqlBlockLock.EnterScope())
            {
                // Passing newBlock discards any lines that were appended but not yet executed.
                if (sqlBlock == null || newBlock)
                {
                    sqlBlock = new StringBuilder();
                }

                // AppendLine only puts a line break between entries. Each sql must be a complete
                // statement that can stand on its own inside the batch.
                sqlBlock.AppendLine(sql);
            }
        }

        /// <summary>
        /// Executes a block of SQL commands and clears the block afterward.
        /// </summary>
        /// <returns><c>0</c> or positive number if the execution is successful.<br />
        ///          <c>-1</c> if the execution fails or there are no commands to execute.</returns>
        public int ExecuteBlock()
        {
            using var blockScope = _sqlBlockLock.EnterScope();

            // An empty or never-created block returns -1, the same value as a failed execution.
            if (sqlBlock == null || sqlBlock.Length == 0)
            {
                return -1;
            }

            // Everything appended since the last reset runs as one batch in a single command.
            string sql = sqlBlock.ToString();
            var result = Execute(sql);

            // The block is replaced only after Execute returns. It is therefore cleared even when
            // Execute failed and returned -1, and those statements are not retried.
            sqlBlock = new StringBuilder();
            return result;
        }

        /// <summary>
        /// Asynchronously executes the block of SQL commands.
        /// </summary>
        public async Task<int> ExecuteBlockAsync()
        {
            string sql;

            // The text is copied and the block reset inside the lock, before the await. A Lock
            // scope cannot span an await. Lines added while this batch runs go into the next block
            // instead of being lost or sent twice.
            using (_sqlBlockLock.EnterScope())
            {
                if (sqlBlock == null || sqlBlock.Length == 0)
                {
                    return -1;
                }
                sql = sqlBlock.ToString();
                sqlBlock = new StringBuilder();
            }

            // The whole block is sent as one batch on one command. If any statement in it fails,
            // the call returns -1 for the entire block.
            return await ExecuteAsync(sql).ConfigureAwait(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            // The class holds no disposable resources, because connections are created and
            // disposed inside each call. This only records that Dispose has run.
            _disposed = true;
        }
    }
}
