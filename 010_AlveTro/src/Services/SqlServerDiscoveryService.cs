/*
 * Finds SQL Server instances and the databases on them, and reports on their state. Instances come
 * from three sources: the network enumerator, the local Windows service list, and the local
 * registry's instance-name key. Each method builds its own Windows-authentication connection
 * string, so calls need no set order and share no state. GetSqlServerMMDatabases lists the user
 * databases from master, probes each one for a set of table names, and keeps only the databases
 * that match. SQLServerStatus holds the result of a service and connection check and logs it with
 * any password masked.
 */
using System.Data;
using System.ServiceProcess;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace AlveTro.Services
{
    /// <summary>
    /// Has no fields, so each method opens and disposes its own connections and can be called on
    /// its own.
    /// </summary>
    public class SqlServerDiscoveryService : ISqlServerDiscoveryService
    {
        public async Task<List<SQLServerInstanceModel>> GetSqlServerInstancesAsync()
        {
            // Task.Delay(0) returns an already completed task, so this await never yields and the
            // enumeration below blocks the calling thread.
            await Task.Delay(0);
            List<SQLServerInstanceModel> result = [];
            DataTable sqlDataSources = SqlDataSourceEnumerator.Instance.GetDataSources();
            foreach (DataRow sqlDataSource in sqlDataSources.Rows)
            {
                // Writes every column of each row to the console as a trace, with a line of equals
                // signs between rows.
                foreach(DataColumn column in sqlDataSources.Columns)
                {
                    Console.WriteLine("{0} = {1}", column.ColumnName, sqlDataSource[column]);
                }
                Console.WriteLine("============================");
                string machineName = sqlDataSource["ServerName"].ToString() ?? string.Empty;
                string instanceName = sqlDataSource["InstanceName"].ToString() ?? string.Empty;
                // Any value not starting with "n" counts as clustered: "No" gives false and "Yes"
                // gives true, and an empty or DBNull value (ToString gives "") also gives true.
                bool isClustered = !(sqlDataSource["IsClustered"].ToString() ?? string.Empty).StartsWith("n", StringComparison.OrdinalIgnoreCase);
                // The comparison ignores case, so "host01" and "HOST01" both count as this
                // machine.
                bool isLocal = machineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
                string version = sqlDataSource["Version"].ToString() ?? string.Empty;
                // Name is a ready-made data source. A local default instance gives ".", a local
                // "SQLEXPRESS" gives ".\SQLEXPRESS", and a remote "SRV01" with instance "INST"
                // gives "SRV01\INST".
                SQLServerInstanceModel instance = new SQLServerInstanceModel
                {
                    ServerName = machineName,
                    InstanceName = instanceName,
                    IsClustered = isClustered,
                    Version = version,
                    IsLocal = isLocal,
                    Name = (isLocal ? "." : machineName) + (string.IsNullOrEmpty(instanceName) ? string.Empty : "\\" + instanceName)
                };
                result.Add(instance);
            }
            return result;
        }

        /// <summary>
        /// Returns true only if the DROP statement runs without an exception. Failing to connect, a
        /// timeout or a refused drop all end in false with the exception swallowed.
        /// </summary>
        public async Task<bool> DropDatabaseAsync(string dataSource, string databaseName)
        {
            try
            {
                // Replace is case-sensitive, so only an exact-case machine name becomes ".": for
                // example "HOST\SQLEXPRESS" becomes ".\SQLEXPRESS". It connects to master because
                // SQL Server will not drop the database a session is using. The 3-second timeout
                // makes an unreachable server fail fast.
                string connectionString = "Data Source=" + dataSource.Replace(Environment.MachineName, ".") + ";Initial Catalog='master'" + ";Integrated Security=True" + @";Trust Server Certificate=true;Connection Timeout=3";
                using (SqlConnection con = new SqlConnection(connectionString))
                {
                    await con.OpenAsync();
                    // Doubling "]" keeps the name inside the brackets, so a name like a]b becomes
                    // [a]]b].
                    using (SqlCommand cmd = new SqlCommand("DROP DATABASE [" + databaseName.Replace("]", "]]") + "];", con))
                    {
                        try
                        {
                            await cmd.ExecuteNonQueryAsync();
                            return true;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Runs in three phases: list the databases, classify each one, then remove those that
        /// don't match. An exception from either outer phase is stored on the model, and the later
        /// one overwrites the earlier. Whatever was collected is still returned.
        /// </summary>
        public SqlServerDiscoveryModel GetSqlServerMMDatabases(string dataSource)
        {
            SqlServerDiscoveryModel SQLDiscoveryModel = new SqlServerDiscoveryModel(dataSource);
            try
            {
                string connectionString = "Data Source=" + dataSource.Replace(Environment.MachineName, ".") + ";Initial Catalog='master'" + ";Integrated Security=True" + @";Trust Server Certificate=true;Connection Timeout=3";
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    connection.Open();
                    // Leaves out the four system databases, so only user databases are probed.
                    using (SqlCommand command = new SqlCommand("SELECT name from sys.databases WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb');", connection))
                    {
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                SqlDatabaseDiscoveryModel sqlDatabaseDiscoveryModel = new SqlDatabaseDiscoveryModel()
                                {   
                                    DatabaseName = reader[0].ToString() ?? string.Empty,
                                };
                                SQLDiscoveryModel.DatabaseDiscoveryModels.Add(sqlDatabaseDiscoveryModel);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here leaves the list empty, or partly filled if reading broke off
                // midway, and the next phases work on whatever is there.
                SQLDiscoveryModel.Exception = ex;
            }

            try
            {
                foreach (var database in SQLDiscoveryModel.DatabaseDiscoveryModels)
                {
                    try
                    {
                        // Built from the model's ServerName rather than from the rewritten
                        // dataSource used above, with the database name placed inside single
                        // quotes.
                        string databaseConnectionString = $"Data Source={SQLDiscoveryModel.ServerName}" + $";Initial Catalog='{database.DatabaseName}'" + ";Integrated Security=True" + @";Trust Server Certificate=true;Connection Timeout=3";
                        using (SqlConnection connection = new SqlConnection(databaseConnectionString))
                        {
                            int count = 0;
                            connection.Open();
                            // Counts how many of the six listed table names exist in this
                            // database.
                            string databaseQueryString = "SELECT Count(*) FROM sys.tables WHERE name IN ('mainTable', 'Store', 'About', 'GlobalFileConfig', 'MMVendorData', 'RoundingScheme');";
                            using (SqlCommand command = new SqlCommand(databaseQueryString, connection))
                            {
                                using (SqlDataReader reader = command.ExecuteReader())
                                {
                                    reader.Read();
                                    count = reader.GetInt32(0);
                                }
                            }

                            // At least five of the six tables must exist: 5 or 6 found gives true,
                            // 4 gives false.
                            database.IsAlveTroDatabase = count >= 5;
                        }
                    }
                    catch (Exception) 
                    {
                        // A database that can't be opened or queried is treated as not matching,
                        // so it is removed below.
                        database.IsAlveTroDatabase = false;
                    }
                }
            }
            catch (Exception ex)
            {
                SQLDiscoveryModel.Exception = ex;
            }

            // Remove non-alvetro databases
            if (SQLDiscoveryModel.DatabaseDiscoveryModels.Any(x => x.IsAlveTroDatabase == false))
            {
                // The matches are copied into a list first, so the collection isn't changed while
                // the query over it is still being enumerated.
                var nonMmDbs = SQLDiscoveryModel.DatabaseDiscoveryModels
                    .Where(x => x.IsAlveTroDatabase == false)
                    .ToList();
                foreach (var database in nonMmDbs)
                {
                    SQLDiscoveryModel.DatabaseDiscoveryModels.Remove(database);
                }
            }

            return SQLDiscoveryModel;
        }

        /// <summary>
        /// Looks only at services whose names contain "SQL". It keeps the running ones whose names
        /// contain MSSQLSERVER or the prefix MSSQL$SQLEXPRES, which also matches MSSQL$SQLEXPRESS.
        /// Other named instances are not returned.
        /// </summary>
        public async Task<List<ServiceController>> GetRunningSQLServerServicesAsync()
        {
            // Completes synchronously for the same reason as in GetSqlServerInstancesAsync.
            await Task.Delay(0);
            List<ServiceController> runningSqlServerServices = [];
            foreach (ServiceController service in ServiceController.GetServices().Where(x => x.ServiceName.Contains("SQL", StringComparison.CurrentCultureIgnoreCase)))
            {
                if (service.ServiceName.Contains("MSSQLSERVER", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        runningSqlServerServices.Add(service);
                    }
                }
                else if (service.ServiceName.Contains("MSSQL$SQLEXPRES", StringComparison.CurrentCultureIgnoreCase))
                {
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        runningSqlServerServices.Add(service);
                    }
                }
            }
            return runningSqlServerServices;
        }

        /// <summary>
        /// Returns one model for each local candidate that accepts a connection and holds at least
        /// one user database. Candidates that fail are printed and skipped.
        /// </summary>
        public async Task<List<SqlServerDiscoveryModel>> GetSqlServersRegistryAsync()
        {
            List<SqlServerDiscoveryModel> servers = new List<SqlServerDiscoveryModel>();


            List<string> tmpInstanceNames = [];
            string hostname = Environment.MachineName;
            // The bare host name stands for the default instance.
            tmpInstanceNames.Add(hostname);
            
            // Picks the registry view that matches the operating system, so a 32-bit process still
            // reads the 64-bit hive rather than the redirected one.
            RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                RegistryKey? instanceKey = hklm?.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL", false);
                if (instanceKey != null)
                {
                    // Each value name under this key is an instance name, so "SQLEXPRESS" gives
                    // "HOST\SQLEXPRESS".
                    foreach (var instanceName in instanceKey.GetValueNames())
                    {
                        string nwName = hostname + @"\" + instanceName;
                        tmpInstanceNames.Add(nwName);
                    }
                }
            }

            if (tmpInstanceNames != null && tmpInstanceNames.Count > 0)
            {
                foreach (var item in tmpInstanceNames)
                {
                    try
                    {
                        Console.WriteLine(item);
                        // Unlike the other methods, this string sets no Connection Timeout, so the
                        // SqlClient default applies to each unreachable candidate.
                        string FakeConn = "Data Source=" + item.Replace(Environment.MachineName, ".") + ";Initial Catalog='master'" + ";Integrated Security=True" + ";Trust Server Certificate=true";
                        using (SqlConnection con = new(FakeConn))
                        {
                            await con.OpenAsync();
                            using (SqlCommand cmd = new SqlCommand("SELECT name from sys.databases WHERE name NOT IN ('master', 'tempdb', 'model', 'msdb')", con))
                            {
                                using (SqlDataReader dr = await cmd.ExecuteReaderAsync())
                                {
                                    // One row is enough to show the instance has a user database,
                                    // so the rest of the reader is not read.
                                    if (await dr.ReadAsync())
                                    {
                                        // An instance holding at least one user database is added
                                        // once, under its data source.
                                        servers.Add(new SqlServerDiscoveryModel(item));
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }

            return servers;
        }
    }

    /// <summary>
    /// Holds the outcome of an installation, service and connection-string check.
    /// WriteServiceStatusLog turns it into log lines.
    /// </summary>
    public class SQLServerStatus
    {
        public bool IsInstalled { get; set; }

        public SQLServiceCheckResult? SQLServiceCheckResult { get; set; }

        /// <summary>
        /// True if the SQL Server is installed and one or more of the services are running
        /// </summary>
        public bool InstalledAndRunning { get => SQLServiceCheckResult != null && SQLServiceCheckResult.SQLServicesAreRunning && IsInstalled; }

        public string? ActiveMM3ConnectionString { get; set; }

        public bool ActiveConnectionStringIsValid { get; set; }

        /// <summary>
        /// Writes "Not Found" for every service line when no check result is set, and masks any
        /// password before the connection string is logged.
        /// </summary>
        public void WriteServiceStatusLog(ILogger logger)
        {
            logger.LogInformation("  SQLBrowserService \t" + (this.SQLServiceCheckResult?.SqlBrowserIsRunning.ToString() ?? "Not Found"));
            logger.LogInformation("  SQLExpressService \t" + (this.SQLServiceCheckResult?.SqlExpressIsRunning.ToString() ?? "Not Found"));
            logger.LogInformation("  SQLServerService \t" + (this.SQLServiceCheckResult?.SqlServerIsRunning.ToString() ?? "Not Found"));

            logger.LogInformation("  ActiveMM3ConnectionString   \t" + MaskPassword(this.ActiveMM3ConnectionString));
            logger.LogInformation($"  ActiveConnectionStringIsValid   \t{this.ActiveConnectionStringIsValid}");
        }

        /// <summary>
        /// Null or empty input comes back unchanged. Otherwise the string is parsed and rebuilt
        /// with any password replaced by asterisks. Because the builder re-serializes the string,
        /// keyword spelling and order may differ from the input.
        /// </summary>
        private static string? MaskPassword(string? connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return connectionString;
            }

            try
            {
                SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder(connectionString);
                if (!string.IsNullOrEmpty(builder.Password))
                {
                    builder.Password = "*****";
                }
                return builder.ConnectionString;
            }
            catch (Exception)
            {
                // A string the builder can't parse is replaced by fixed text, so the raw value,
                // which could hold a password, is never logged.
                return "(unreadable connection string)";
            }
        }

    }
}
