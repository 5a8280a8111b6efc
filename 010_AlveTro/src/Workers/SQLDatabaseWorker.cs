/*
 * Finds SQL Server instances and the user databases on each one, and marks the databases that
 * contain all five required tables. The results are merged into the shared SQLServerConfiguration.
 * DoDiscovery enumerates instances and merges them into SQLServers, then calls
 * DiscoverAlveTroDatabases for each non-ignored server. That method lists databases, adds unseen
 * ones to the server's list, and tests each one with IsAlveTroDatabase. When exactly one
 * qualifying database is found, SetDefaultAlveTroDatabase marks it default and clears the flag on
 * every other database in the configuration. Progress goes out through NotifyStartupEvent, most
 * errors are swallowed, and FindSqlServerDataSourcesAsync returns plain server/database pairs
 * without touching the configuration.
 */
using DevExpress.Mvvm.Native;
using Microsoft.Data.Sql;
using Microsoft.Data.SqlClient;
using System.Collections.Generic;
using System.Data;
using System.ServiceProcess;
using AlveTro.Common.Enums;
using AlveTro.Models;
using AlveTro.ViewModels.ConfigurationViewModels;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Velopack;
using Dapper;
using Microsoft.Data.SqlClient;
using System.Data;

namespace AlveTro.Workers;

public class SQLDatabaseWorker
{
    public SQLDatabaseWorker()
    {
    }

    /// <summary>
    /// Shared state: discovery reads, prunes and adds to its SQLServers list, and the default flags
    /// on its databases are rewritten by SetDefaultAlveTroDatabase.
    /// </summary>
    public SQLServerConfiguration SQLServerConfiguration { get; set; } = new SQLServerConfiguration();

    /// <summary>
    /// Raised with progress text through UpdateStatusEvent during discovery.
    /// </summary>
    public event EventHandler<string>? NotifyStartupEvent;

    /// <summary>
    /// Within this class it is assigned only when ValidateConnectionStringIsValid fails. A later
    /// success does not clear it.
    /// </summary>
    public Exception? Exception { get; set; }

    /// <summary>
    /// A new list is built on every access, with names upper-cased in the invariant culture. A
    /// database qualifies only when the count of matching tables equals the list's length, so
    /// having four of the five names gives 4, not 5, and it is rejected.
    /// </summary>
    private List<string> MMTablesNeeded
    {
        get
        {
            return
            [
                "Store".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
                "CustomGroups".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
                "CustomGroupSkus".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
                "SkuExceptions".ToUpper(System.Globalization.CultureInfo.InvariantCulture),
                "GlobalFileConfig".ToUpper(System.Globalization.CultureInfo.InvariantCulture)
            ];
        }
    }

    /// <summary>
    /// Reset by DoDiscovery, then filled with the qualifying databases from every inspected server.
    /// </summary>
    public List<SQLServerDatabase> SQLServerDatabases { get; set; } = new List<SQLServerDatabase>();

    /// <summary>
    /// Returns the qualifying databases on one server. If no configured server has the same name,
    /// it returns an empty list. Any unexpected error ends the method with whatever was collected
    /// so far.
    /// </summary>
    public List<SQLServerDatabase> DiscoverAlveTroDatabases(SQLServer sqlServer)
    {
        var alvetrodatabases = new List<SQLServerDatabase>();

        try
        {
            // The lookup is by name, so new database entries are added to the list held by the
            // configuration's server object.
            var sqlserver = SQLServerConfiguration.SQLServers.Where(x => x.ServerName == sqlServer.ServerName).FirstOrDefault();

            if (sqlserver is not null)
            {
                UpdateStatusEvent("Inspecting SQL Server " + sqlServer.ServerName);

                //FIND ALL DATABASES ON THE SERVER
                var databasename_list = new List<string>();
                var connectionString = sqlServer.ConnectionString;

                // A 10-second timeout is appended only when the text lacks "Connection Timeout".
                // For example, "Server=X" becomes "Server=X;Connection Timeout = 10;".
                if (!(connectionString.Contains("Connection Timeout")))
                {
                    if (!connectionString.EndsWith(";"))
                    {
                        connectionString += ";";
                    }

                    connectionString += "Connection Timeout = 10;";
                }

                // If opening or querying fails, the error is swallowed and databasename_list keeps
                // only the rows read so far. An unreachable server therefore yields an empty
                // result.
                using (SqlConnection sqlConnection = new SqlConnection(connectionString))
                {
                    try
                    {
                        sqlConnection.Open();
                        using (SqlDataAdapter sqlCommand = new SqlDataAdapter("SELECT Name FROM master.sys.databases WHERE Name <> 'master' AND Name <> 'model' AND Name <> 'msdb' AND Name <> 'tempdb'", sqlConnection))
                        {
                            DataSet dsDatabases = new DataSet();
                            sqlCommand.Fill(dsDatabases);
                            foreach (DataRow dtrow in dsDatabases.Tables[0].Rows)
                            {
                                try
                                {
                                    // A DBNull name converts to an empty string.
                                    var databasename = dtrow["Name"].ToString() ?? string.Empty;

                                    var sqlserverdatabase = sqlserver.SQLServerDatabases.Where(x => x.DatabaseName == databasename).FirstOrDefault();

                                    // An unseen database inherits the server's credentials and
                                    // authentication type. It stays in the configuration with
                                    // isAlveTro false until it passes the table check.
                                    if (sqlserverdatabase is null)
                                    {
                                        sqlserverdatabase = new SQLServerDatabase()
                                        {
                                            DatabaseName = databasename,
                                            ServerName = sqlServer.ServerName,
                                            Default = false,
                                            IgnoreOnDiscovery = false,
                                            isAlveTro = false,
                                            Password = sqlServer.Password,
                                            UserName = sqlServer.UserName,
                                            SQLAuthenticationType = sqlServer.SQLAuthenticationType,
                                        };

                                        sqlserver.SQLServerDatabases.Add(sqlserverdatabase);
                                    }

                                    // Ignored databases stay in the configuration but are never
                                    // opened or tested.
                                    if (!sqlserverdatabase.IgnoreOnDiscovery)
                                    {
                                        databasename_list.Add(databasename);
                                    }
                                }
                                catch (Exception)
                                {
                                    //ignore read errors
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //ignore connection errors
                    }
                }

                //PROCESS LIST
                foreach (var database in databasename_list)
                {
                    var sqlserverdatabase_entry = sqlserver.SQLServerDatabases.Where(x => x.DatabaseName == database).FirstOrDefault();

                    if (sqlserverdatabase_entry is not null)
                    {
                        UpdateStatusEvent($"Inspecting Database [{database}] on Server [{sqlserverdatabase_entry.ServerName}]");
                        // Each candidate is opened separately. A connection or query failure
                        // counts as not qualifying.
                        if (IsAlveTroDatabase(sqlserverdatabase_entry.ConnectionString))
                        {
                            if (!sqlserverdatabase_entry.isAlveTro)
                            {
                                sqlserverdatabase_entry.isAlveTro = true;

                            }
                            // isAlveTro is only ever raised here. A database that stops qualifying
                            // keeps an earlier true value but is left out of the returned list.
                            alvetrodatabases.Add(sqlserverdatabase_entry);
                        }
                    }
                }

                //IF ONLY ONE, SET TO DEFAULT
                if (alvetrodatabases.Count == 1)
                {
                    // This runs once per server, and each call clears the default flag everywhere
                    // else. If servers A and B each have one qualifying database, B's ends up
                    // default and A's is cleared.
                    SetDefaultAlveTroDatabase(alvetrodatabases.First());
                }
            }
        }
        catch (Exception)
        {
        }

        return alvetrodatabases;


    }
    /// <summary>
    /// Rebuilds SQLServerDatabases from scratch. Enumeration errors are swallowed, and the
    /// per-server inspection runs over the configured servers either way.
    /// </summary>
    public void DoDiscovery()
    {

        var ServerList = new List<string>();

        SQLServerDatabases = new List<SQLServerDatabase>();

        try
        {
            //LOAD ALL SQL INSTANCES
            DataTable dt = SqlDataSourceEnumerator.Instance.GetDataSources();

            //CREATE A NEW SQLSERVERS COLLECTION IF NULL
            if (SQLServerConfiguration.SQLServers == null)
            {
                SQLServerConfiguration.SQLServers = new List<SQLServer>();
            }

            //REMOVE IGNORED ONES FROM LIST
            SQLServerConfiguration.SQLServers = SQLServerConfiguration.SQLServers.Where(x => x.IgnoreOnDiscovery == false).ToList();

            //LOOP THROUGH SERVERS
            foreach (DataRow row in dt.Rows)
            {
                string servername;
                // When InstanceName holds a string, the name becomes server\instance; for example,
                // HOST and SQLEXPRESS give HOST\SQLEXPRESS. Otherwise the bare server name is
                // used.
                if (row["InstanceName"] is string)
                {
                    servername = row["ServerName"] + "\\" + row["InstanceName"];
                }
                else
                {
                    servername = row["ServerName"].ToString() ?? string.Empty;
                }

                //COPY TO DISCOVERED LIST

                UpdateStatusEvent("Inspecting SQL Server " + servername);

                // An existing entry is reused so its saved credentials and databases survive. A
                // new one defaults to Windows authentication with an empty database list.
                var sqlserver = SQLServerConfiguration.SQLServers.Where(x => x.ServerName == servername).FirstOrDefault();
                if (sqlserver == null)
                {
                    sqlserver = new SQLServer
                    {
                        ServerName = servername,
                        Default = false,
                        IgnoreOnDiscovery = false,
                        SQLServerDatabases = new List<SQLServerDatabase>(),
                        SQLAuthenticationType = SQLAuthenticationTypeEnum.WindowsAuthentication
                    };

                    SQLServerConfiguration.SQLServers.Add(sqlserver);
                }

                if (!sqlserver.IgnoreOnDiscovery)
                {
                    ServerList.Add(servername);
                }




            }
        }
        catch (Exception)
        {
        }


        // This loop runs even when enumeration threw, over the servers already held in the
        // configuration.
        int i = 0;

        //BY SERVER, FIND THE ALVETRO DATABASES
        foreach (var server in SQLServerConfiguration.SQLServers.Where(x => x.IgnoreOnDiscovery == false))
        {


            i++;
            // i counts inspected servers starting at 1. The total is the number of names found by
            // this run's enumeration.
            UpdateStatusEvent($"Inspecting SQL Server {i} of {ServerList.Count}. [{server.ServerName}]");
            var servermasterdatabases = DiscoverAlveTroDatabases(server);

            if (servermasterdatabases.Count > 0)
            {
                //ADD TO THE OVERALL COLLECTION
                SQLServerDatabases.AddRange(servermasterdatabases);
            }
        }

        //CHECK FOR DEFAULT;  NONE SELECTED
        if (SQLServerDatabases.Count == 1)
        {
            if (!SQLServerDatabases.First().Default)
            {
                SetDefaultAlveTroDatabase(SQLServerDatabases.First());
            }
        }

    }

    /// <summary>
    /// Dapper expands the list parameter into an IN list and opens the connection itself. The
    /// method returns true only when all five table names are found. Any exception, including a bad
    /// connection string or an unreachable server, gives false.
    /// </summary>
    public bool IsAlveTroDatabase(string connString)
    {
        try
        {
            if (!connString.EndsWith(";"))
            {
                connString += ";";
            }

            using (IDbConnection con = new Microsoft.Data.SqlClient.SqlConnection(connString))
            {
                var result = con.QueryFirst<int>("SELECT COUNT(*) FROM sys.tables WHERE name IN @MMTablesNeeded;", new { MMTablesNeeded });

                if (result == MMTablesNeeded.Count) { return true; } else { return false; }
            }
        }
        catch (Exception)
        {

            return false;
        }

    }

    /// <summary>
    /// Asynchronous form of IsAlveTroDatabase with the same rules. QuerySingleAsync fits because a
    /// COUNT query returns exactly one row.
    /// </summary>
    public async Task<bool> IsAlveTroDatabaseAsync(string connString)
    {
        try
        {
            if (!connString.EndsWith(";"))
            {
                connString += ";";
            }

            using (IDbConnection con = new Microsoft.Data.SqlClient.SqlConnection(connString))
            {
                var result = await con.QuerySingleAsync<int>("SELECT COUNT(*) FROM sys.tables WHERE name IN @MMTablesNeeded;", new { MMTablesNeeded });

                if (result == MMTablesNeeded.Count) { return true; } else { return false; }
            }
        }
        catch (Exception)
        {

            return false;
        }

    }

    /// <summary>
    /// Returns true only if a connection opens with TrustServerCertificate forced on. A malformed
    /// string makes the builder throw, so it also ends with false and the exception stored in
    /// Exception.
    /// </summary>
    public bool ValidateConnectionStringIsValid(string connString)
    {
        try
        {
            if (!connString.EndsWith(";"))
            {
                connString += ";";
            }

            var builder = new SqlConnectionStringBuilder(connString);

            //ADD THIS TO AVOID SSL ERRORS ON NEW MSODBCSQL VERSION
            if (builder.TrustServerCertificate != true)
            {
                builder.TrustServerCertificate = true;
            }

            // Update the connection string with the modified settings
            connString = builder.ConnectionString;

            using (SqlConnection conn = new Microsoft.Data.SqlClient.SqlConnection(connString))
            {
                conn.Open();
                return true;
            }
        }
        catch (Exception ex)
        {
            Exception = ex;
        }

        return false;

    }

    /// <summary>
    /// Handlers run synchronously on the calling thread, so discovery waits for them. The method is
    /// virtual so subclasses can change how progress is reported.
    /// </summary>
    protected virtual void UpdateStatusEvent(string e)
    {

        NotifyStartupEvent?.Invoke(this, e);

    }

    /// <summary>
    /// Matching is by DatabaseName and ServerName together, not by reference. An equal copy
    /// therefore still selects the configured entry, and every other database on every server gets
    /// Default = false.
    /// </summary>
    private void SetDefaultAlveTroDatabase(SQLServerDatabase db)
    {
        foreach (var server in SQLServerConfiguration.SQLServers)
        {
            foreach (var database in server.SQLServerDatabases)
            {
                if (database.DatabaseName == db.DatabaseName && database.ServerName == db.ServerName)
                {
                    database.Default = true;
                }
                else
                {
                    database.Default = false;
                }
            }
        }


    }


    /// <summary>
    /// The blocking instance enumeration runs on the thread pool. Each instance is then opened with
    /// integrated security, and its non-system databases are listed in turn. Instances that fail to
    /// connect are skipped silently. The returned entries carry only ServerName and DatabaseName.
    /// </summary>
    public async Task<List<AlveTro.Models.SQLServerDatabase>> FindSqlServerDataSourcesAsync()
    {
        var serverNames = new List<AlveTro.Models.SQLServerDatabase>();

        var dataSourcesTask = Task.Run(() => SqlDataSourceEnumerator.Instance.GetDataSources());
        var dataSources = await dataSourcesTask;

        foreach (DataRow row in dataSources.Rows)
        {
            var serverName = row["ServerName"].ToString() ?? string.Empty;
            // For a default instance the column converts to an empty string, so only the bare
            // server name is used.
            var instanceName = row["InstanceName"].ToString() ?? string.Empty;
            var fullServerName = string.IsNullOrEmpty(instanceName) ? serverName : $"{serverName}\\{instanceName}";

            try
            {
            using (var connection = new SqlConnection($"Server={fullServerName};Integrated Security=True;"))
            {
                connection.Open();
                Console.WriteLine($"Connected to {fullServerName}");

                using (var databaseCommand = new SqlCommand("SELECT name FROM sys.databases WHERE Name <> 'master' AND Name <> 'model' AND Name <> 'msdb' AND Name <> 'tempdb';", connection))
                using (var databaseReader = databaseCommand.ExecuteReader())
                {
                    while (databaseReader.Read())
                    {
                        var databaseName = databaseReader.GetString(0);
                        Console.WriteLine($"Database: {databaseName}");

                        var serverentry = new AlveTro.Models.SQLServerDatabase()
                        {
                            ServerName = fullServerName,
                            DatabaseName = databaseName,
                        };
                        serverNames.Add(serverentry);
                    }
                }
            }
            }
            catch (Exception)
            {
                //ignore connection errors
            }
        }

        return serverNames;
    }
}
