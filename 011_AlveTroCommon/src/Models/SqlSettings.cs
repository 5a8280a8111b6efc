using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// Root settings object for the stored SQL Server connections.
    /// </summary>
    public class SqlSettings
    {
        private List<SqlServerSettings> sqlServers = new List<SqlServerSettings>();

        /// <summary>
        /// Each get returns a new copy sorted by LastConnected, newest first. Servers with a null
        /// LastConnected sort last. Use AddSqlServer to add, because adding to the returned list is
        /// lost.
        /// </summary>
        [JsonPropertyName("SqlServers")]
        public List<SqlServerSettings> SqlServers { get => sqlServers.OrderByDescending(x => x.LastConnected).ToList(); set => sqlServers = value?.ToList() ?? new List<SqlServerSettings>(); }

        /// <summary>
        /// Add a <see cref="SqlServerSettings"/> to the list of legacy SQL server connections.
        /// </summary>
        /// <param name="sqlServer">SqlServerSettings to add</param>
        /// <exception cref="ArgumentNullException"></exception>
        public void AddSqlServer(SqlServerSettings sqlServer)
        {
            if (sqlServer == null)
            {
                throw new ArgumentNullException(nameof(sqlServer));
            }
            sqlServers.Add(sqlServer);
        }

        [JsonIgnore]
        public SqlServerSettings ActiveSqlServer
        {
            get
            {
                // Returns the first server, in LastConnected order, that has an active database.
                // Returns null when none has one.
                if (SqlServers?.Count > 0)
                {
                    foreach (var server in SqlServers)
                    {
                        if (server?.Databases?.Count > 0)
                        {
                            var detail = server.Databases.FirstOrDefault(x => x.Active);
                            if (detail != null)
                            {
                                return server;
                            }
                        }
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// The currently active database detail across all servers, or null if none is active.
        /// </summary>
        [JsonIgnore]
        public SqlDatabaseSetting ActiveSqlDatabase => ActiveSqlServer?.ActiveSqlDatabase;

        /// <summary>
        /// The connection string of the currently active database, or a local default
        /// if no active connection has been configured yet (pointing at the local default instance / AlveTro3).
        /// </summary>
        [JsonIgnore]
        public string ActiveConnectionString =>
            ActiveSqlServer?.ActiveConnectionString ??
            new SqlConnectionStringBuilder
            {
                DataSource = ActiveSqlServer?.Id ?? ".",
                InitialCatalog = "AlveTro3",
                IntegratedSecurity = true,
                TrustServerCertificate = true
            }.ConnectionString;

        /// <summary>
        /// Same as <see cref="ActiveConnectionString"/> but with the InitialCatalog replaced by "master",
        /// for use when connecting to server-level objects such as discovering databases.
        /// </summary>
        [JsonIgnore]
        public string MasterConnectionString
        {
            get
            {
                // ActiveConnectionString is empty only when an active server returns an empty
                // string, since ?? replaces null alone. With no active server it already falls
                // back to "." and AlveTro3.
                if (!string.IsNullOrEmpty(ActiveConnectionString))
                {
                    // Parsing the existing string keeps the server, credentials and options, and
                    // changes only the catalog.
                    return new SqlConnectionStringBuilder(ActiveConnectionString)
                    {
                        InitialCatalog = "master"
                    }.ConnectionString;
                }

                return new SqlConnectionStringBuilder
                {
                    DataSource = ActiveSqlServer?.Id ?? ".",
                    InitialCatalog = "master",
                    IntegratedSecurity = true,
                    TrustServerCertificate = true
                }.ConnectionString;
            }
        }
    }

    /// <summary>
    /// Metadata for a AlveTro table that may or may not exist in a given database.
    /// </summary>
    public class SqlTableInfo
    {
        /// <summary>
        /// The unqualified table name (e.g. "IfsIdentity").
        /// </summary>
        public string TableName { get; set; } = string.Empty;

        /// <summary>
        /// A human-readable description of what this table is used for.
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// True when the table is critical to AlveTro operating at all.
        /// False for auxiliary / optional features that may not be present in every database.
        /// </summary>
        public bool IsRequired { get; set; }
    }
}
