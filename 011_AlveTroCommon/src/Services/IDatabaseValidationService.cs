/*
 * Declares an async check that a server's named database is a valid application database, plus the
 * required table list.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;

namespace AlveTro.Common.Services;

public interface IDatabaseValidationService
{
    Task<bool> IsValidApplicationDatabaseAsync(string serverName, string databaseName);
    List<SqlTableInfo> GetRequiredTables();
}
