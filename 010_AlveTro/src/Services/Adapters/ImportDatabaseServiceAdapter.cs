/*
 * Exposes the shared DatabaseService through IImportDatabaseService, so import code can query,
 * execute statements, change entities and read import flags without depending on the concrete
 * service. Every member is a one-line forward. The only logic added is some fixed extra arguments
 * and the mapping of a null connection string to an empty one. State such as ImportExclude lives
 * in the wrapped service, so a write here is seen by every other holder of that same
 * DatabaseService instance.
 */
using System.Data;
using Dapper.FastCrud.Configuration.StatementOptions.Builders;
using AlveTro.Common.Models;
using AlveTro.DataImport.Abstractions;

namespace AlveTro.Services.Adapters;

/// <summary>
/// Adapter that wraps the main IDatabaseService to implement IImportDatabaseService.
/// </summary>
public class ImportDatabaseServiceAdapter(DatabaseService databaseService) : IImportDatabaseService
{
    /// <summary>
    /// Passes false as a fourth argument that the interface does not expose, so import callers
    /// cannot change it; QueryAsync does the same. The 600 default applies only when the call is
    /// made on the adapter type, because a call through the interface uses the interface's own
    /// default values.
    /// </summary>
    public List<TEntity> Query<TEntity>(string sql, object? param = null, int commandTimeout = 600)
        => databaseService.Query<TEntity>(sql, param, commandTimeout, false);

    public Task<List<TEntity>> QueryAsync<TEntity>(string sql, object? param = null, int commandTimeout = 600)
        => databaseService.QueryAsync<TEntity>(sql, param, commandTimeout, false);

    public TEntity? QueryFirstOrDefault<TEntity>(string sql, object? param = null, int commandTimeout = 600)
        => databaseService.QueryFirstOrDefault<TEntity>(sql, param, commandTimeout);

    public Task<TEntity?> QueryFirstOrDefaultAsync<TEntity>(string sql, object? param = null, int commandTimeout = 600)
        => databaseService.QueryFirstOrDefaultAsync<TEntity>(sql, param, commandTimeout);

    public Task<TEntity> QueryFirstAsync<TEntity>(string sql, object? param = null, int commandTimeout = 600)
        => databaseService.QueryFirstAsync<TEntity>(sql, param, commandTimeout);

    /// <summary>
    /// Unlike the Query methods, the timeout defaults to null here and is passed by name, so a null
    /// reaches the wrapped method's commandTimeout parameter unchanged.
    /// </summary>
    public TEntity? ExecuteScalar<TEntity>(string sql, object? param = null, int? commandTimeout = null)
        => databaseService.ExecuteScalar<TEntity>(sql, param, commandTimeout: commandTimeout);

    public Task<TEntity?> ExecuteScalarAsync<TEntity>(string sql, object? param = null, int? commandTimeout = null)
        => databaseService.ExecuteScalarAsync<TEntity>(sql, param, commandTimeout: commandTimeout);

    /// <summary>
    /// The transaction and command type are forwarded unchanged; this adapter neither opens nor
    /// commits transactions.
    /// </summary>
    public int Execute(string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        => databaseService.Execute(sql, param, transaction, commandTimeout, commandType);

    public Task<int> ExecuteAsync(string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        => databaseService.ExecuteAsync(sql, param, transaction, commandTimeout, commandType);

    /// <summary>
    /// How many retries are made, and when, is left to the wrapped service; skipTimeout is
    /// forwarded as given.
    /// </summary>
    public Task<int> ExecuteWithRetryAsync(string sql, object? param = null, int commandTimeout = 600, bool skipTimeout = false)
        => databaseService.ExecuteWithRetryAsync(sql, param, commandTimeout, skipTimeout);

    public Task<Result<int>> ExecuteNonQueryAsync(string commandText, Dictionary<string, object>? parameters = null)
        => databaseService.ExecuteNonQueryAsync(commandText, parameters);

    /// <summary>
    /// The statement option callbacks are Dapper.FastCrud builders passed through untouched, so
    /// Insert, Update, Delete and Find accept exactly the options the wrapped service accepts.
    /// </summary>
    public TEntity Insert<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
        => databaseService.Insert(entity, statementOptions);

    public Task<TEntity> InsertAsync<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
        => databaseService.InsertAsync(entity, statementOptions);

    public bool Update<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
        => databaseService.Update(entity, statementOptions);

    public Task<bool> UpdateAsync<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
        => databaseService.UpdateAsync(entity, statementOptions);

    public bool Delete<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
        => databaseService.Delete(entity, statementOptions);

    public Task<bool> DeleteAsync<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
        => databaseService.DeleteAsync(entity, statementOptions);

    public IEnumerable<TEntity> Find<TEntity>(Action<IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>>? statementOptions = null)
        => databaseService.Find(statementOptions);

    public Task<IEnumerable<TEntity>> FindAsync<TEntity>(Action<IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>>? statementOptions = null)
        => databaseService.FindAsync(statementOptions);

    public Task<bool> TableExistsAsync(string tableName)
        => databaseService.TableExistsAsync(tableName);

    public Task<bool> DropTableAsync(string tableName, string tableSchema = "dbo")
        => databaseService.DropTableAsync(tableName, tableSchema);

    public Task<bool> DropTableIfColumnDoesntExistAsync(string tableName, string columnName, string tableSchema = "dbo")
        => databaseService.DropTableIfColumnDoesntExistAsync(tableName, columnName, tableSchema);

    public Task<bool> ExecuteDatabaseScriptAsync(string sql)
        => databaseService.ExecuteDatabaseScriptAsync(sql);

    /// <summary>
    /// This overload fixes storeNumberIsVendorNumber to false, so the value is always treated as a
    /// store number; use the two-argument overload to pass a vendor number.
    /// </summary>
    public Task<GetSpecificRSCResponse> GetSpecificRSCAsync(string storeNumber)
        => databaseService.GetSpecificRSCAsync(storeNumber, false);

    public Task<GetSpecificRSCResponse> GetSpecificRSCAsync(string storeNumber, bool storeNumberIsVendorNumber)
        => databaseService.GetSpecificRSCAsync(storeNumber, storeNumberIsVendorNumber);

    /// <summary>
    /// A null connection string from the wrapped service becomes "", so callers never see null here
    /// but must treat an empty string as having no connection string.
    /// </summary>
    public string ActiveConnectionString
        => databaseService.ActiveConnectionString ?? "";

    public List<string> StoresToExclude
        => databaseService.StoresToExclude;

    /// <summary>
    /// Both accessors go straight to the wrapped service and this adapter holds no copy of the
    /// value.
    /// </summary>
    public string? ImportExclude
    {
        get => databaseService.ImportExclude;
        set => databaseService.ImportExclude = value;
    }

    public bool UseStoreGrouping
        => databaseService.UseStoreGrouping;

    public bool UseMySqlImportManager
        => databaseService.UseMySqlImportManager;

    public bool UseStoreManagerInfo
        => databaseService.UseStoreManagerInfo;
}
