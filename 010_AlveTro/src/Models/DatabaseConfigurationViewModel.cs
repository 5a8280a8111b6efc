/*
 * DevExpress POCO view models for a three-level SQL Server configuration tree: a document holds
 * servers, and each server holds databases. Each class is meant to be built through its static
 * Create, which goes through ViewModelSource.Create. That call returns the DevExpress-generated
 * subclass, which raises change notifications for the virtual properties and exposes each
 * [Command] method as a bindable command. Add commands append an entry with placeholder values to
 * the bound ObservableCollection, so the UI shows it at once. Remove commands take the entry to
 * drop.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace AlveTro.Models
{
    [POCOViewModel]
    public class DatabaseConfigurationDocument
    {
        public virtual string CommandLineDatabaseName { get; set; } = string.Empty;

        public virtual ObservableCollection<SqlServerConfiguration> SqlServers { get; set; } = new();

        /// <summary>
        /// The collection is assigned after creation, so every document built here starts with an
        /// empty server list.
        /// </summary>
        public static DatabaseConfigurationDocument Create()
        {
            var document = ViewModelSource.Create<DatabaseConfigurationDocument>();
            document.SqlServers = new ObservableCollection<SqlServerConfiguration>();
            return document;
        }

        /// <summary>
        /// Appends a server named "New Server" with an empty friendly name, ready for the user to
        /// edit.
        /// </summary>
        [Command]
        public void AddSqlServer()
        {
            var newServer = SqlServerConfiguration.Create();
            newServer.ServerName = "New Server";
            newServer.FriendlyName = "";
            SqlServers.Add(newServer);
        }

        /// <summary>
        /// A null argument, or a server that is not in the list, is ignored rather than raising an
        /// error.
        /// </summary>
        [Command]
        public void RemoveSqlServer(SqlServerConfiguration server)
        {
            if (server != null && SqlServers.Contains(server))
            {
                SqlServers.Remove(server);
            }
        }

        public void LoadFromJson(string jsonContent)
        {
        }

        public string SaveToJson()
        {
            return string.Empty;
        }
    }

    [POCOViewModel]
    public class SqlServerConfiguration
    {
        [Required]
        public virtual string ServerName { get; set; } = string.Empty;

        public virtual string FriendlyName { get; set; } = string.Empty;

        public virtual ObservableCollection<SqlServerDatabase> SqlServerDatabases { get; set; } = new();

        public virtual DateTime LastConnected { get; set; }

        /// <summary>
        /// Sets LastConnected to the local time of creation, so a new entry never shows the default
        /// DateTime.
        /// </summary>
        public static SqlServerConfiguration Create()
        {
            var server = ViewModelSource.Create<SqlServerConfiguration>();
            server.SqlServerDatabases = new ObservableCollection<SqlServerDatabase>();
            server.LastConnected = DateTime.Now;
            return server;
        }

        /// <summary>
        /// New databases get the placeholder name "New Database" and ApplicationId "MM3".
        /// </summary>
        [Command]
        public void AddDatabase()
        {
            var newDb = SqlServerDatabase.Create();
            newDb.DatabaseName = "New Database";
            newDb.ApplicationId = "MM3";
            SqlServerDatabases.Add(newDb);
        }

        /// <summary>
        /// Does nothing when the database is null or belongs to another server's collection.
        /// </summary>
        [Command]
        public void RemoveDatabase(SqlServerDatabase database)
        {
            if (database != null && SqlServerDatabases.Contains(database))
            {
                SqlServerDatabases.Remove(database);
            }
        }
    }

    [POCOViewModel]
    public class SqlServerDatabase
    {
        [Required]
        public virtual string DatabaseName { get; set; } = string.Empty;

        public virtual string ApplicationId { get; set; } = string.Empty;

        public virtual bool Active { get; set; }

        public virtual DateTime LastConnected { get; set; }

        public virtual AuthenticationMode AuthenticationMode { get; set; }

        public virtual string UserName { get; set; } = string.Empty;

        public virtual string Password { get; set; } = string.Empty;

        public virtual string ConnectionString { get; set; } = string.Empty;

        /// <summary>
        /// New databases start inactive, use Windows authentication, and are stamped with the
        /// current local time.
        /// </summary>
        public static SqlServerDatabase Create()
        {
            var database = ViewModelSource.Create<SqlServerDatabase>();
            database.Active = false;
            database.AuthenticationMode = AuthenticationMode.WindowsAuthentication;
            database.LastConnected = DateTime.Now;
            return database;
        }

        [Command]
        public void TestConnection()
        {
        }
    }
}
