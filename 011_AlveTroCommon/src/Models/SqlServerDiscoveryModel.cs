/*
 * Collects the outcome of discovering databases on one server: a fixed server name, any exception
 * raised, and the databases found. Success requires no exception and at least one database.
 */
using AlveTro.Common.Enums;
using AlveTro.Data;
using Microsoft.Data.SqlClient;

namespace AlveTro.Common.Models
{
    public class SqlServerDiscoveryModel
    {
        public SqlServerDiscoveryModel(string serverName)
        {
            ServerName = serverName;
            DatabaseDiscoveryModels = new List<SqlDatabaseDiscoveryModel>();
        }

        public string ServerName { get; }

        public Exception? Exception { get; set; }

        public bool Success => Exception == null && DatabaseDiscoveryModels.Count > 0;

        public List<SqlDatabaseDiscoveryModel> DatabaseDiscoveryModels { get; set; }
    }
}
