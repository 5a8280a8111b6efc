/*
 * Declares SQL Server helpers keyed by server name: list instances and databases, test a
 * connection, run a non-query and check that a table exists. ExecuteNonQueryAsync returns a bool,
 * not a row count.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Common.Services;

public interface ISqlServerService
{
    Task<List<SqlServerInstance>> GetSqlServerInstancesAsync();
    Task<bool> TestConnectionAsync(string serverName);
    Task<List<string>> GetDatabasesAsync(string serverName);
    Task<bool> ExecuteNonQueryAsync(string serverName, string databaseName, string sql);
    Task<bool> TableExistsAsync(string serverName, string databaseName, string tableName);
}
