/*
 * Declares SQL Server lookups from the registry, from an instance list and from running Windows
 * services as ServiceController objects. It also reads a data source's MM databases and drops a
 * database.
 */
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading.Tasks;
using AlveTro.Common.Models;

namespace AlveTro.Services
{
    public interface ISqlServerDiscoveryService
    {
        Task<bool> DropDatabaseAsync(string dataSource, string databaseName);
        SqlServerDiscoveryModel GetSqlServerMMDatabases(string dataSource);
        Task<List<ServiceController>> GetRunningSQLServerServicesAsync();
        Task<List<SqlServerDiscoveryModel>> GetSqlServersRegistryAsync();
        Task<List<SQLServerInstanceModel>> GetSqlServerInstancesAsync();
    }
}
