/*
 * Runs caller-supplied SQL and FastCrud lookups against the provider's active connection string,
 * turning database errors into log entries and fallback results. The list queries first ask
 * SqlTimeoutManagementService for timeouts that fit the SQL and then let it run the query with
 * retries. The single-row and Find methods open their own short-lived connection and return
 * default or an empty sequence on failure, so callers cannot tell an error from an empty result.
 */
using Dapper;
using Dapper.FastCrud;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Database; 

public class DatabaseQueryService
{
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly ILogger<DatabaseQueryService> logger;
    private readonly SqlTimeoutManagementService timeoutService;

    public DatabaseQueryService(
        IConnectionStringProvider connectionStringProvider,
        ILogger<DatabaseQueryService> logger,
        SqlTimeoutManagementService timeoutService)
    {
        this.connectionStringProvider = connectionStringProvider;
        this.logger = logger;
        this.timeoutService = timeoutService;
    }

    #region Dapper

    /// <summary>
    /// commandTimeout here is only passed to GetSqlTimeout; the query itself runs through
    /// ExecuteQueryWithRetry with whatever timeouts object came back.
    /// </summary>
    public List<TEntity> Query<TEntity>(string sql, object param = null, int commandTimeout = 600, bool skipTimeout = false)
    {
        SqlTimeouts timeouts = null;

        // With skipTimeout true, no timeout lookup is made and timeouts stays null when passed on.
        if (!skipTimeout)
        {
            try
            {
                timeouts = timeoutService.GetSqlTimeout(sql, commandTimeout, callerMemberName: nameof(Query));
            }
            catch (SqlException ex)
            {
                // A failed timeout lookup is only logged, so the query still runs, with null
                // timeouts.
                logger.LogError(ex, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
            catch (Exception ex)
            {
                logger.LogError( ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
        }
        return timeoutService.ExecuteQueryWithRetry<TEntity>(sql, param, timeouts);
    }

    /// <summary>
    /// Async twin of Query with the same skip and fallback rules; it awaits the timeout lookup
    /// before running the query.
    /// </summary>
    public async Task<List<TEntity>> QueryAsync<TEntity>(string sql, object param = null, int commandTimeout = 600, bool skipTimeout = false)
    {
        SqlTimeouts timeouts = null;

        if (!skipTimeout)
        {
            try
            {
                timeouts = await timeoutService.GetSqlTimeoutAsync(sql, commandTimeout, callerMemberName: nameof(QueryAsync)).ConfigureAwait(false);
            }
            catch (SqlException ex)
            {
                logger.LogError(ex, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
            catch (Exception ex)
            {
                logger.LogError( ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
        }
        return await timeoutService.ExecuteQueryWithRetryAsync<TEntity>(sql, param, timeouts).ConfigureAwait(false);
    }

    /// <summary>
    /// Dapper's QueryFirst throws when no row comes back; that lands in the general catch, so an
    /// empty result also returns default (null, or zero for value types).
    /// </summary>
    public TEntity QueryFirst<TEntity>(string sql, object param = null, int commandTimeout = 600)
    {
        try
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            // Unlike Query, this runs directly with Dapper, without the timeout service or
            // retries; commandTimeout is in seconds, 600 by default.
            return connection.QueryFirst<TEntity>(sql, param: param, commandTimeout: commandTimeout);
        }
        catch (SqlException ex)
        {
            logger.LogError(ex, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        return default;
    }

    /// <summary>
    /// Same behaviour as QueryFirst, awaited; an empty result or an error both give default.
    /// </summary>
    public async Task<TEntity> QueryFirstAsync<TEntity>(string sql, object param = null, int commandTimeout = 600)
    {
        try
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            return await connection.QueryFirstAsync<TEntity>(sql, param: param, commandTimeout: commandTimeout).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            logger.LogError(ex, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        catch (Exception ex)
        {
            logger.LogError( ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        return default;
    }

    /// <summary>
    /// No rows give default without an exception; errors are logged and also give default.
    /// </summary>
    public TEntity QueryFirstOrDefault<TEntity>(string sql, object param = null, int commandTimeout = 600)
    {
        try
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            return connection.QueryFirstOrDefault<TEntity>(sql, param: param, commandTimeout: commandTimeout);
        }
        catch (SqlException ex)
        {
            logger.LogError(ex, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        catch (Exception ex ) 
        {
            logger.LogError( ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        return default(TEntity);
    }

    /// <summary>
    /// Async version of QueryFirstOrDefault with the same logging and default result.
    /// </summary>
    public async Task<TEntity> QueryFirstOrDefaultAsync<TEntity>(string sql, object param = null, int commandTimeout = 600)
    {
        try
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            return await connection.QueryFirstOrDefaultAsync<TEntity>(sql, param: param, commandTimeout: commandTimeout).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            logger.LogError(ex, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        catch (Exception ex)
        {
            logger.LogError( ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        return default;
    }

    #endregion

    #region FastCrud

    /// <summary>
    /// statementOptions is handed unchanged to FastCrud and may be null to select every row of the
    /// mapped table.
    /// </summary>
    public IEnumerable<TEntity> Find<TEntity>(Action<Dapper.FastCrud.Configuration.StatementOptions.Builders.IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>> statementOptions = null)
    {
        try
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            return connection.Find<TEntity>(statementOptions);
        }
        catch (SqlException ex)
        {
            logger.LogError(ex, "SQL Exception when Find DB");
        }
        catch (Exception ex)
        {
            logger.LogError( ex, "Unexpected DB error");
        }
        // On any error the caller gets an empty sequence rather than null.
        return Array.Empty<TEntity>(); ;
    }
    /// <summary>
    /// Async version of Find; errors are logged and produce an empty array.
    /// </summary>
    public async Task<IEnumerable<TEntity>> FindAsync<TEntity>(Action<Dapper.FastCrud.Configuration.StatementOptions.Builders.IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>> statementOptions = null)
    {
        try
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            return await connection.FindAsync<TEntity>(statementOptions).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            logger.LogError(ex, "SQL Exception when FindAsync DB");
        }
        catch (Exception ex)
        {
            logger.LogError( ex, "Unexpected DB error");
        }
        return Array.Empty<TEntity>();
    }

    #endregion


}
