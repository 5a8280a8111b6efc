/*
 * Represents one SQL Server in the UI together with its databases, built from either a SqlServer
 * or SqlServerSettings and turned back into a SqlServer by AsSqlServer. Each constructor wraps
 * every source database in a SqlServerDatabaseViewModel and stores them ordered by DatabaseName; a
 * null source list leaves the empty collection in place. Active and ActiveSqlServerDatabase are
 * computed from the databases' Active flags on each read. DisplayName is recomputed from
 * ServerName and FriendlyName, whose setters announce it.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class SqlServerViewModel : ViewModelBase
    {
        private string friendlyName = string.Empty;
        private string serverName = string.Empty;

        public virtual DateTime LastConnected { get; set; } = new DateTime(2000, 1, 1);

        public virtual ObservableCollection<SqlServerDatabaseViewModel> SqlServerDatabases { get; set; } = [];

        protected SqlServerViewModel(SqlServer sqlServer)
        {
            ServerName = sqlServer.ServerName;
            FriendlyName = sqlServer.FriendlyName;
            LastConnected = sqlServer.LastConnected;
            if (sqlServer.SqlServerDatabases is not null)
            {
                var databases = new List<SqlServerDatabaseViewModel>();
                foreach (var database in sqlServer.SqlServerDatabases)
                {
                    databases.Add(SqlServerDatabaseViewModel.Create(database));
                }
                SqlServerDatabases = new ObservableCollection<SqlServerDatabaseViewModel>
                        (databases.OrderBy(x => x.DatabaseName));
            }
        }

        protected SqlServerViewModel(SqlServerSettings sqlServer)
        {
            // Settings carry only an id, so it serves as both server name and friendly name, and
            // DisplayName repeats it, as in "SRV1 (SRV1)". LastConnected keeps its property
            // initializer value.
            ServerName = sqlServer.Id;
            FriendlyName = sqlServer.Id;
            if (sqlServer.Databases is not null)
            {
                var databases = new List<SqlServerDatabaseViewModel>();
                foreach (var database in sqlServer.Databases)
                {
                    databases.Add(SqlServerDatabaseViewModel.Create(database));
                }
                SqlServerDatabases = new ObservableCollection<SqlServerDatabaseViewModel>
                        (databases.OrderBy(x => x.DatabaseName));
            }
        }

        public virtual bool Active => SqlServerDatabases is not null ?
            SqlServerDatabases.Where(x => x.Active).Any() : false;

        /// <summary>
        /// When several databases are marked active, the first in name order is returned.
        /// </summary>
        public virtual SqlServerDatabaseViewModel ActiveSqlServerDatabase => SqlServerDatabases is not null ?
            SqlServerDatabases.Where(x => x.Active).FirstOrDefault() : null;

        /// <summary>
        /// Excluded from Json.NET serialization because it is derived. FriendlyName "Dev" with
        /// ServerName ".\SQLEXPRESS" on machine PC1 yields "Dev (PC1\SQLEXPRESS)"; when
        /// FriendlyName.IsNotNullOrEmpty() is false, the result is just "PC1\SQLEXPRESS".
        /// </summary>
        [JsonIgnore]
        public virtual string DisplayName
        {
            get
            {
                var idServer = NormalizeServerName(ServerName);

                return FriendlyName.IsNotNullOrEmpty() ?
                    $"{FriendlyName} ({idServer})" :
                    $"{idServer}";
            }
        }

        /// <summary>
        /// Replaces a leading "." for the local machine. A lone "." becomes the machine name, and
        /// ".\INST" keeps everything after the dot, becoming MACHINE\INST; other names pass through
        /// unchanged.
        /// </summary>
        private static string NormalizeServerName(string serverName)
        {
            if (serverName == ".")
                return Environment.MachineName;
            if (serverName.StartsWith(".\\", StringComparison.OrdinalIgnoreCase))
                return Environment.MachineName + serverName[1..];

            return serverName;
        }

        public virtual string FriendlyName
        {
            get => friendlyName;
            set
            {
                friendlyName = value;
                RaisePropertiesChanged(nameof(FriendlyName), nameof(DisplayName));
            }
        }

        public virtual bool IsNew { get; set; }

        public virtual bool ScanOnSave { get; set; }

        public virtual string ServerName
        {
            get => serverName;
            set
            {
                serverName = value;
                RaisePropertiesChanged(nameof(ServerName), nameof(DisplayName));
            }
        }

        public static SqlServerViewModel Create(SqlServerSettings x) =>
            ViewModelSource.Create(() => new SqlServerViewModel(x));

        public static SqlServerViewModel Create(SqlServer x) =>
            ViewModelSource.Create(() => new SqlServerViewModel(x));

        /// <summary>
        /// IsNew and ScanOnSave are not carried over; each database is converted with
        /// AsSqlServerDatabase.
        /// </summary>
        public SqlServer AsSqlServer()
        {
            return
               new SqlServer
               {
                   FriendlyName = this.FriendlyName,
                   LastConnected = this.LastConnected,
                   ServerName = this.ServerName,
                   SqlServerDatabases = this.SqlServerDatabases.Select(x => x.AsSqlServerDatabase()).ToList()
               };
        }
    }
}
