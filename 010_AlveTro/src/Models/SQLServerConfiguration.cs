/*
 * Root of the SQL Server settings: a list of servers, each with its databases, plus a computed
 * default database.
 */
using Newtonsoft.Json;

namespace AlveTro.Models
{
	public class SQLServerConfiguration
	{
		public string DefaultSQLServiceName { get; set; } = string.Empty;

		[JsonIgnore]
		public SQLServerDatabase? DefaultSQLDatabase
		{
			// Searches servers and then databases in list order and returns the first one flagged
			// Default. If several are flagged, the earliest wins. It returns null when none is
			// flagged.
			get
			{
				foreach (SQLServer server in SQLServers)
				{
					foreach (SQLServerDatabase database in server.SQLServerDatabases)
					{
						if (database.Default)
						{
							return database;
						}
					}
				}
				return null;
			}
		}

		public List<SQLServer> SQLServers { get; set; }

		public SQLServerConfiguration()
		{
			SQLServers = new List<SQLServer>();
		}
	}
}
