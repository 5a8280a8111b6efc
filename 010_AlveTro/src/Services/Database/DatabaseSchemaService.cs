/*
 * Runs schema-level SQL against the database named by
 * connectionStringProvider.ActiveConnectionString: raw scripts, conditional table drops, a
 * table-existence check and generation of a SELECT statement from a table's column list. Each
 * method opens its own SqlConnection, runs its statement through Dapper, and turns any exception
 * into false or a fallback value instead of throwing. DropTableAsync is the one method that first
 * takes the shared "schema_modification" lock from semaphoreRepository and releases it on every
 * exit path.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using AlveTro.Helper;
using MeltaNex = AlveTro.DataImport.Helpers.MeltaNex;
using SqlSelectFieldGenerator = AlveTro.Helper.SqlSelectFieldGenerator;

namespace AlveTro.Services.Database;

public class DatabaseSchemaService : IDisposable
{
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly ILogger<DatabaseSchemaService> logger;
    /// <summary>
    /// Source of the shared "schema_modification" lock, which only DropTableAsync waits on.
    /// </summary>
    private readonly CentralSemaphoreRepository semaphoreRepository;
    private bool _disposed;

    public DatabaseSchemaService(IConnectionStringProvider connectionStringProvider, ILogger<DatabaseSchemaService> logger, CentralSemaphoreRepository semaphoreRepository)
    {
        this.connectionStringProvider = connectionStringProvider;
        this.logger = logger;
        this.semaphoreRepository = semaphoreRepository;
    }


    /// <summary>
    /// Runs the script text exactly as given and logs the full SQL first; returns true once it
    /// completes, and false after logging any error.
    /// </summary>
    public async Task<bool> ExecuteDatabaseScriptAsync(string sql, [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0)
    {
        try
        {
            // The exception is caught below, so a null or empty script reaches the caller as false
            // rather than as an exception.
            if (string.IsNullOrEmpty(sql))
                throw new Exception("No script provided - This should not happen.");

            logger.LogInformation($"Executing Database Script SQL: {sql}.");


            // A new connection per call; Dapper opens it for the command, and the using block
            // disposes it on every path.
            using (SqlConnection connection = new(connectionStringProvider.ActiveConnectionString))
            {
                await connection.ExecuteAsync(sql).ConfigureAwait(false);

                return true;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error Executing Database Script");

            return false;
        }
    }

    #region TABLE METHODS

    /// <summary>
    /// Drops the table only when it exists in the given schema and has no column of that name;
    /// otherwise nothing is dropped.
    /// </summary>
    public async Task<bool> DropTableIfColumnDoesntExistAsync(string tableName, string columnName, string tableSchema = "dbo", [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0)
    {
        try
        {
            // DROP TABLE cannot take parameters, so the name is built into dynamic SQL with
            // QUOTENAME around schema and table and run through sp_executesql, while the names
            // themselves arrive as Dapper parameters.
            string sql = @"
IF EXISTS (
    SELECT 1 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = @TableSchema 
    AND TABLE_NAME = @TableName 
)
BEGIN
    -- Check if the column is missing
    IF NOT EXISTS (
        SELECT 1
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME = @TableName 
        AND COLUMN_NAME = @ColumnName
    )
    BEGIN
        DECLARE @DropSql NVARCHAR(MAX) = N'DROP TABLE ' + QUOTENAME(@TableSchema) + N'.' + QUOTENAME(@TableName);
        EXEC sp_executesql @DropSql;
    END
END";

            logger.LogInformation($"Attempting to drop table '{tableName}' in schema '{tableSchema}' if column '{columnName}' doesnt exist.");

            using (SqlConnection connection = new(connectionStringProvider.ActiveConnectionString))
            {
                // True means the batch ran without error, not that a table was dropped.
                await connection.ExecuteAsync(sql, new { TableSchema = tableSchema, TableName = tableName, ColumnName = columnName }).ConfigureAwait(false);

                return true;
            }

        }
        catch (Exception ex)
        {
            logger.LogError(ex,$"Error dropping table '{tableName}' due to missing column '{columnName}'");

            return false;
        }

    }

    /// <summary>
    /// Waiting to acquire locks to the DB can cause quite a bit of drag, so the schema modification lock is tried with a limited number of retries.
    /// When it cannot be acquired the drop is skipped and false is returned, so the caller can wait for the next cycle or try again,
    /// which doesnt guarantee success either as there can be many competing processes on Data Import.
    /// </summary>
    public async Task<bool> DropTableAsync(string tableName, string tableSchema = "dbo", [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0)
    {
        // The wait happens before the try, so an exception thrown while waiting propagates to the
        // caller instead of becoming false; the caller name and line are passed along to the lock
        // request.
        var waitResult = await semaphoreRepository.TryWaitWithRetryAsync("schema_modification", SqlOperationType.DROP, 3, callerMemberName, null, callerLineNumber);
        try
        {
            // If the lock was not acquired, nothing is dropped, and the finally block still
            // disposes the wait result.
            if (!waitResult.Acquired)
            {
                logger.LogWarning("Timeout waiting for schema modification lock after retries for table: {TableName}", tableName);
                return false;
            }

            try
            {
                string sql = @"
IF EXISTS (
    SELECT 1 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = @TableSchema 
    AND TABLE_NAME = @TableName 
)
BEGIN
    DECLARE @DropSql NVARCHAR(MAX) = N'DROP TABLE ' + QUOTENAME(@TableSchema) + N'.' + QUOTENAME(@TableName);
    EXEC sp_executesql @DropSql;
END;";

                using (SqlConnection connection = new(connectionStringProvider.ActiveConnectionString))
                {
                    logger.LogInformation($"Attempting to drop table '{tableName}' in schema '{tableSchema}'");
                    // IF EXISTS makes dropping a missing table a no-op that still returns true.
                    await connection.ExecuteAsync(sql, new { TableSchema = tableSchema, TableName = tableName }).ConfigureAwait(false);

                    return true;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"Error dropping table '{tableName}' in schema '{tableSchema}'");

                return false;
            }
        }
        finally
        {
            // Disposing the wait result here covers the not-acquired return, success and the inner
            // catch alike.
            waitResult?.Dispose();
        }
    }

    public async Task<bool> TableExistsAsync(string tableName, [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0)
    {
        try
        {
            // The query text comes from MeltaNex.TableExistsEquals1SQL, and only a first-row value
            // of exactly 1 counts as existing.
            string tableExistsEquals1SQL = MeltaNex.TableExistsEquals1SQL(tableName);

            using (SqlConnection connection = new(connectionStringProvider.ActiveConnectionString))
            {
                // QueryFirstAsync throws when no row comes back, and the catch turns that, like
                // any other failure, into false, so an error cannot be told apart from a missing
                // table.
                int result = await connection.QueryFirstAsync<int>(tableExistsEquals1SQL).ConfigureAwait(false);

                return result == 1;
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a SELECT with one entry per column in ordinal order, rewriting some columns as
    /// expressions; with alias "t", columns Id and FMargin become "[t].[Id]" and a
    /// dbo.CalculateFuturePriceMargin call over [t].[CurrentPrice], [t].[FuturePrice], [t].[Cost]
    /// and [t].[TaxRate].
    /// </summary>
    public async Task<string> GetTableNameSelectStarSqlAsync(string tableName, string alias = null, List<string> columnFieldNames = null, [CallerMemberName] string callerMemberName = null, [CallerLineNumber] int callerLineNumber = 0)
    {
        try
        {
            string sql = @"SELECT COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME = @TableName
                ORDER BY ORDINAL_POSITION";

            using (SqlConnection connection = new(connectionStringProvider.ActiveConnectionString))
            {
                var columns = (await connection.QueryAsync<string>(sql, new { TableName = tableName}).ConfigureAwait(false)).ToList();

                StringBuilder sb = new StringBuilder();

                // If the table has no columns or the filter removes every one, the list stays
                // empty and the result has nothing between SELECT and FROM.
                foreach (var column in columns)
                {
                    // Filter by column names if provided
                    if (columnFieldNames != null && !columnFieldNames.Contains(column))
                    {
                        continue;
                    }

                    // Adds the separator only before the second and later entries, so the list
                    // never starts with a comma.
                    if (sb.Length > 0)
                    {
                        sb.Append(",\n");
                    }

                    // The suffix checks run before the PSRule and FMargin name checks and are
                    // case-sensitive, while those two name matches ignore case.
                    if (column.EndsWith("Var"))
                    {
                        var variancePercent = SqlSelectFieldGenerator.VariancePercent(column);

                        sb.Append($"{variancePercent}");
                    }
                    else if (column.EndsWith("Dif"))
                    {
                        var difference = SqlSelectFieldGenerator.Difference(column);

                        sb.Append($"{difference}");
                    }
                    else if (column.Equals("PSRule", StringComparison.OrdinalIgnoreCase))
                    {
                        // Strips one trailing '|' after trimming the right side: 'A|B|' gives
                        // 'A|B' and 'A| ' gives 'A'; a NULL value yields an empty right character,
                        // so the ELSE branch returns NULL unchanged.
                        var psRule = @"CASE WHEN RIGHT(RTRIM(ISNULL(PSRule, '')), 1) = '|' 
            THEN LEFT(RTRIM(ISNULL(PSRule, '')), LEN(RTRIM(ISNULL(PSRule, ''))) - 1)
        ELSE PSRule 
    END AS PSRule";

                        sb.Append($"{psRule}");
                    }
                    else if (column.Equals("FMargin", StringComparison.OrdinalIgnoreCase))
                    {
                        var fmargin = $"dbo.CalculateFuturePriceMargin({(string.IsNullOrEmpty(alias) ? "[CurrentPrice]" : $"[{alias}].[CurrentPrice]")}, {(string.IsNullOrEmpty(alias) ? "[FuturePrice]" : $"[{alias}].[FuturePrice]")}, {(string.IsNullOrEmpty(alias) ? "[Cost]" : $"[{alias}].[Cost]")}, {(string.IsNullOrEmpty(alias) ? "[TaxRate]" : $"[{alias}].[TaxRate]")}) AS FMargin";

                        sb.Append($"{fmargin}");
                    }
                    else
                    {
                        var normalColumn = string.IsNullOrEmpty(alias) ? $"[{column}]" : $"[{alias}].[{column}]";

                        sb.Append($"{normalColumn}");
                    }
                }

                // The alias is also written after the table name so that the alias-prefixed column
                // references resolve.
                if (!string.IsNullOrEmpty(alias))
                {
                    return $"SELECT\n{sb.ToString()}\nFROM [{tableName}] [{alias}]";
                }
                return $"SELECT\n{sb.ToString()}\nFROM [{tableName}]";
            }
        }
        catch (Exception)
        {
            // On any failure the fallback selects every column, with no alias, filter or computed
            // columns.
            return $"SELECT * FROM [{tableName}]";
        }
    }

    #endregion

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Holds no resources; the flag only makes repeated calls return early.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        _disposed = true;
    }
}
