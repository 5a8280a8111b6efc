/*
 * Database access for import code. It offers query and execute helpers, most in sync and async
 * pairs, and Dapper.FastCrud insert, update, delete and find calls for entities. It also has table
 * checks and drops, script execution and RSC lookup by store number. Connection and
 * store-selection settings are exposed as properties.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper.FastCrud;
using Dapper.FastCrud.Configuration.StatementOptions.Builders;
using AlveTro.Common.Models;
using System.Data;

namespace AlveTro.DataImport.Abstractions;

public interface IImportDatabaseService
{
    /// <summary>
    /// The query methods default to a 600-second timeout, while ExecuteScalar and Execute take a
    /// nullable timeout with no fixed value.
    /// </summary>
    List<TEntity> Query<TEntity>(string sql, object? param = null, int commandTimeout = 600);
    Task<List<TEntity>> QueryAsync<TEntity>(string sql, object? param = null, int commandTimeout = 600);
    TEntity? QueryFirstOrDefault<TEntity>(string sql, object? param = null, int commandTimeout = 600);
    Task<TEntity?> QueryFirstOrDefaultAsync<TEntity>(string sql, object? param = null, int commandTimeout = 600);
    Task<TEntity?> QueryFirstAsync<TEntity>(string sql, object? param = null, int commandTimeout = 600);
    TEntity? ExecuteScalar<TEntity>(string sql, object? param = null, int? commandTimeout = null);
    Task<TEntity?> ExecuteScalarAsync<TEntity>(string sql, object? param = null, int? commandTimeout = null);
    /// <summary>
    /// Execute and ExecuteAsync can take an existing transaction and a command type; the others
    /// here cannot.
    /// </summary>
    int Execute(string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null);
    Task<int> ExecuteAsync(string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null);
    /// <summary>
    /// Unlike the other execute calls, this one takes a skipTimeout flag beside the 600-second
    /// default.
    /// </summary>
    Task<int> ExecuteWithRetryAsync(string sql, object? param = null, int commandTimeout = 600, bool skipTimeout = false);
    /// <summary>
    /// Parameters are a name-to-value dictionary instead of an object, and the int comes back
    /// wrapped in a Result.
    /// </summary>
    Task<Result<int>> ExecuteNonQueryAsync(string commandText, Dictionary<string, object?>? parameters = null);
    /// <summary>
    /// statementOptions may be null when the caller has no FastCrud options to set.
    /// </summary>
    TEntity Insert<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null);
    Task<TEntity> InsertAsync<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null);
    /// <summary>
    /// Update Entity at PK
    /// </summary>
    bool Update<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null);
    Task<bool> UpdateAsync<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null);
    bool Delete<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null);
    Task<bool> DeleteAsync<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null);
    /// <summary>
    /// Find takes a ranged batch select options builder, so paging and filtering are set through
    /// that callback.
    /// </summary>
    IEnumerable<TEntity> Find<TEntity>(Action<IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>>? statementOptions = null);
    Task<IEnumerable<TEntity>> FindAsync<TEntity>(Action<IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>>? statementOptions = null);
    Task<bool> TableExistsAsync(string tableName);

    /// <summary>
    /// The schema defaults to dbo and is passed apart from the table name.
    /// </summary>
    Task<bool> DropTableAsync(string tableName, string tableSchema = "dbo");
    Task<bool> DropTableIfColumnDoesntExistAsync(string tableName, string columnName, string tableSchema = "dbo");

    Task<bool> ExecuteDatabaseScriptAsync(string sql);

    Task<GetSpecificRSCResponse> GetSpecificRSCAsync(string storeNumber);
    /// <summary>
    /// storeNumberIsVendorNumber lets the caller say the given number is a vendor number, not a
    /// store number.
    /// </summary>
    Task<GetSpecificRSCResponse> GetSpecificRSCAsync(string storeNumber, bool storeNumberIsVendorNumber);

    /// <summary>
    /// ImportExclude is the only settable property; the rest are read-only.
    /// </summary>
    string ActiveConnectionString { get; }
    List<string> StoresToExclude { get; }
    string ImportExclude { get; set; }
    bool UseStoreGrouping { get; }
    bool UseMySqlImportManager { get; }
    bool UseStoreManagerInfo { get; }
}
