/*
 * Backs a window for choosing the SQL Server and database the program uses, held in
 * ServerConfiguration. SQLServers is rebuilt from that configuration, filtered and sorted by
 * ShowIgnoredServers. Selecting a server rebuilds SQLServerDatabases, filtered by ShowOnlyAlveTro.
 * The commands follow the DevExpress POCO convention: each CanX method gates the command X, and
 * each Async method runs the matching synchronous work through Task.Run. Discovery and validation
 * go through a new SQLDatabaseWorker whose progress events are copied into StatusMessage, with
 * WaitIndicatorText and IsWaitIndicatorVisible set around each long step. Changes to defaults or
 * ignore flags pass through SaveandReloadServerConfiguration, which selects the default database
 * again. ServerConfiguration must be set before the server list is loaded or any ignore or default
 * change is made, because those paths dereference it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.ViewModels;
using AlveTro.Workers;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class DatabaseSelectionViewModel
    {
        /// <summary>
        /// Backing fields, so the public setters can trigger list reloads as well as store the
        /// value.
        /// </summary>
        private bool showIgnoredServers;
        private bool showOnlyAlveTro;

        /// <summary>
        /// Reads "Databases" with no server selected, or the server name followed by " Databases".
        /// </summary>
        public virtual string DatabaseGroupBoxHeaderText { get; set; } = string.Empty;
        /// <summary>
        /// Not virtual, so the proxy raises no change notification for it; LoadSQLServers raises
        /// one explicitly after replacing the collection.
        /// </summary>
        public ObservableCollection<SQLServer> SQLServers { get; private set; } = new ObservableCollection<SQLServer>();
        public virtual string StatusMessage { get; set; } = string.Empty;
        public virtual string WaitIndicatorText { get; set; } = string.Empty;
        /// <summary>
        /// Protected so instances come from Create, which builds the generated proxy that supplies
        /// notifications, commands and services.
        /// </summary>
        protected DatabaseSelectionViewModel()
        {
        }

        public virtual bool IsWaitIndicatorVisible { get; set; }
        public SQLServerConfiguration ServerConfiguration { get; set; }

        /// <summary>
        /// Setting this immediately rebuilds SQLServers, which requires ServerConfiguration to be
        /// set.
        /// </summary>
        public virtual bool ShowIgnoredServers
        {
            get => showIgnoredServers;
            set
            {
                showIgnoredServers = value;
                LoadSQLServers();
            }
        }

        /// <summary>
        /// Setting this re-runs the server-change logic, so the database list is filtered again for
        /// the current server.
        /// </summary>
        public virtual bool ShowOnlyAlveTro
        {
            get => showOnlyAlveTro;
            set
            {
                showOnlyAlveTro = value;
                SQLServerChanged();
            }
        }

        /// <summary>
        /// Replaced wholesale rather than edited; LoadSQLServerDatabases raises its change
        /// notification by hand.
        /// </summary>
        public ObservableCollection<SQLServerDatabase> SQLServerDatabases { get; private set; }
        public SQLServerDatabase SQLServerDatabaseSelected { get; set; }
        public SQLServer SQLServerSelected { get; set; }
        /// <summary>
        /// Each service is resolved from the proxy's service container on every access.
        /// </summary>
        protected ICurrentWindowService CurrentWindowService => this.GetService<ICurrentWindowService>();
        protected IDialogService DialogService => this.GetService<IDialogService>();
        protected IMessageBoxService MessageService => this.GetService<IMessageBoxService>();

        public static DatabaseSelectionViewModel Create() => ViewModelSource.Create(() => new DatabaseSelectionViewModel());

        public void AddDatabase()
        {
        }

        public void AddServer()
        {
        }

        /// <summary>
        /// Server discovery for a single server needs a selected server.
        /// </summary>
        public bool CanDiscoverDatabasesAsync() => SQLServerSelected != null;
        /// <summary>
        /// The default server cannot be ignored, matching the check inside IgnoreServer.
        /// </summary>
        public bool CanIgnoreServerAsync() => SQLServerSelected != null && !SQLServerSelected.Default;
        public bool CanSQLServerDatabaseDoubleClickAsync() => SQLServerDatabaseSelected != null;
        /// <summary>
        /// Disabled for the database that is already the default.
        /// </summary>
        public bool CanUseDatabaseAsync() => SQLServerDatabaseSelected != null && !SQLServerDatabaseSelected.Default;
        public bool CanValidateDatabaseAsync() => SQLServerDatabaseSelected != null;

        public void Close() => CurrentWindowService.Close();

        /// <summary>
        /// Runs on a thread-pool thread, so the property changes made during discovery are raised
        /// from that thread.
        /// </summary>
        public Task DiscoverDatabasesAsync() => Task.Run(() => DiscoverDatabases());

        /// <summary>
        /// A new worker is created and subscribed on every call, so handlers do not pile up on a
        /// shared instance.
        /// </summary>
        public void DiscoverServers()
        {
            WaitIndicatorText = "Scanning for Servers";
            IsWaitIndicatorVisible = true;
            var dw = new SQLDatabaseWorker();
            dw.NotifyStartupEvent += SQLDatabaseWorker_NotifyStartupEvent;
            dw.DoDiscovery();
            ReloadServerConfiguration();
            IsWaitIndicatorVisible = false;
        }

        public Task DiscoverServersAsync() => Task.Run(() => DiscoverServers());

        public void IgnoreServer()
        {
            WaitIndicatorText = "Setting Ignore";
            IsWaitIndicatorVisible = true;
            // The selected server is matched by ServerName in ServerConfiguration; with no
            // selection, the null name matches only a server whose name is null.
            var sqlServer = ServerConfiguration.SQLServers.Where(x => x.ServerName == SQLServerSelected?.ServerName)
                .FirstOrDefault();
            if (sqlServer != null && !sqlServer.Default)
            {
                // Flips the flag, so the same command both ignores and restores a server.
                sqlServer.IgnoreOnDiscovery = !sqlServer.IgnoreOnDiscovery;
                SaveandReloadServerConfiguration();
            }
            IsWaitIndicatorVisible = false;
        }

        public Task IgnoreServerAsync() => Task.Run(() => IgnoreServer());

        /// <summary>
        /// For a server named X the header becomes "X Databases" and its databases are reloaded;
        /// with no server selected the list is cleared.
        /// </summary>
        public void SQLServerChanged()
        {
            if (SQLServerSelected == null)
            {
                DatabaseGroupBoxHeaderText = "Databases";
                SQLServerDatabases = null;
            }
            else
            {
                DatabaseGroupBoxHeaderText = SQLServerSelected.ServerName + " Databases";
                LoadSQLServerDatabases();
            }
        }

        public void SQLServerDatabaseChanged()
        {
            if (SQLServerSelected == null)
            {
                DatabaseGroupBoxHeaderText = "Databases";
                SQLServerDatabases = null;
            }
            else
            {
                DatabaseGroupBoxHeaderText = SQLServerSelected.ServerName + " Databases";
                LoadSQLServerDatabases();
            }
        }

        /// <summary>
        /// A double-click runs the same work as the use-database command.
        /// </summary>
        public Task SQLServerDatabaseDoubleClickAsync() => Task.Run(() => UseDatabase());

        /// <summary>
        /// Makes the selected database the single default only after the worker confirms it is a
        /// valid database; otherwise only the status text changes. The configuration is saved and
        /// the default reselected in both cases.
        /// </summary>
        public void UseDatabase()
        {
            if (SQLServerDatabaseSelected != null)
            {
                var database = SQLServerDatabaseSelected;
                WaitIndicatorText = "Setting Default Database";
                IsWaitIndicatorVisible = true;
                var sdw = new SQLDatabaseWorker();
                var isAlveTro = sdw.IsAlveTroDatabase(database.ConnectionString);
                if (isAlveTro)
                {
                    foreach (var server in ServerConfiguration.SQLServers)
                    {
                        // Every server's flag is reassigned, so the previous default is cleared
                        // and only the server holding the chosen database becomes the default.
                        server.Default = server.ServerName == database.ServerName;
                        if (server.Default)
                        {
                            // The new default server is un-ignored so it stays in the filtered
                            // server list.
                            server.IgnoreOnDiscovery = false;
                        }

                        foreach (var db in server.SQLServerDatabases)
                        {
                            // Databases on non-default servers are all cleared; on the default
                            // server only the one with the chosen name stays marked.
                            db.Default = server.Default && (db.DatabaseName == database.DatabaseName);
                            if (db.Default)
                            {
                                db.IgnoreOnDiscovery = false;
                            }
                        }
                    }
                }
                else
                {
                    StatusMessage = database.DatabaseName + " is NOT a VALID AlveTro Database!";
                }
                SaveandReloadServerConfiguration();
                IsWaitIndicatorVisible = false;
            }
            else
            {
                MessageService.ShowMessage("No Database selected!", "Validate Database", MessageButton.OK,
                    MessageIcon.Warning);
            }
        }

        public Task UseDatabaseAsync() => Task.Run(() => UseDatabase());

        /// <summary>
        /// Only reports validity through StatusMessage; unlike UseDatabase, it changes no
        /// configuration.
        /// </summary>
        public void ValidateDatabase()
        {
            if (SQLServerDatabaseSelected != null)
            {
                var database = SQLServerDatabaseSelected;
                WaitIndicatorText = "Validating Database";
                IsWaitIndicatorVisible = true;
                // Blocks the calling thread for one second before the check, keeping the wait
                // indicator up at least that long.
                Thread.Sleep(1000);
                var sdw = new SQLDatabaseWorker();
                var isAlveTro = sdw.IsAlveTroDatabase(database.ConnectionString);
                if (isAlveTro)
                {
                    StatusMessage = database.DatabaseName + " is a VALID AlveTro Database!";
                }
                else
                {
                    StatusMessage = database.DatabaseName + " is NOT a VALID AlveTro Database!";
                }
                IsWaitIndicatorVisible = false;
            }
            else
            {
                MessageService.ShowMessage("No Database selected!", "Validate Database", MessageButton.OK,
                    MessageIcon.Warning);
            }
        }

        public Task ValidateDatabaseAsync() => Task.Run(() => ValidateDatabase());

        /// <summary>
        /// Does nothing beyond toggling the indicator when no server is selected.
        /// </summary>
        private void DiscoverDatabases()
        {
            WaitIndicatorText = "Scanning Server";
            IsWaitIndicatorVisible = true;
            if (SQLServerSelected != null)
            {
                DiscoverServerDatabases(SQLServerSelected);
            }
            IsWaitIndicatorVisible = false;
        }

        /// <summary>
        /// After discovery the server is looked up by name in the current SQLServers list; if it is
        /// not found, the previous selection stays.
        /// </summary>
        private void DiscoverServerDatabases(SQLServer sqlServer)
        {
            IsWaitIndicatorVisible = true;
            StatusMessage = "Beginning Server Discovery";
            var d = new SQLDatabaseWorker();
            d.NotifyStartupEvent += SQLDatabaseWorker_NotifyStartupEvent;
            d.DiscoverAlveTroDatabases(sqlServer);
            ReloadServerConfiguration();

            var server = SQLServers.Where(x => x.ServerName == sqlServer.ServerName).FirstOrDefault();
             if (server != null)
             {
                 SQLServerSelected = server;
             }
                StatusMessage = "Discovery Completed";
            IsWaitIndicatorVisible = false;
        }

        /// <summary>
        /// Builds the database list for the selected server; the default database sorts first and
        /// the rest follow by name.
        /// </summary>
        private void LoadSQLServerDatabases()
        {
            if (SQLServerSelected == null)
            {
                return;
            }

            var sqlServer = SQLServerSelected;
            if (ShowOnlyAlveTro)
            {
                // Default databases sort first (true before false with descending order), then the
                // rest by name. Only databases flagged isAlveTro pass the filter here.
                SQLServerDatabases = new ObservableCollection<SQLServerDatabase>(sqlServer.SQLServerDatabases
                    .Where(x => x.isAlveTro == true)
                    .OrderByDescending(x => x.Default)
                    .ThenBy(x => x.DatabaseName)
                    .ToList());
            }
            else
            {
                SQLServerDatabases = new ObservableCollection<SQLServerDatabase>(sqlServer.SQLServerDatabases
                    .OrderByDescending(x => x.Default)
                    .ThenBy(x => x.DatabaseName)
                    .ToList());
            }
            // Needed because SQLServerDatabases is not virtual and gets no generated notification.
            this.RaisePropertyChanged(x => x.SQLServerDatabases);
        }

        /// <summary>
        /// Sorts the default server first, then servers not ignored before ignored ones, then by
        /// name; for example, servers B (ignored), A and C (default) come out as C, A, B.
        /// </summary>
        private void LoadSQLServers()
        {
            if (ShowIgnoredServers)
            {
                SQLServers = new ObservableCollection<SQLServer>(ServerConfiguration.SQLServers
                                                                        .OrderByDescending(x => x.Default)
                                                                        .ThenBy(x => x.IgnoreOnDiscovery)
                                                                        .ThenBy(x => x.ServerName)
                    .ToList());
            }
            else
            {
                // Ignored servers are filtered out here, so the IgnoreOnDiscovery sort key has no
                // effect in this branch.
                SQLServers = new ObservableCollection<SQLServer>(ServerConfiguration.SQLServers
                    .Where(x => x.IgnoreOnDiscovery == false)
                    .OrderByDescending(x => x.Default)
                    .ThenBy(x => x.IgnoreOnDiscovery)
                    .ThenBy(x => x.ServerName)
                    .ToList());
            }
            this.RaisePropertyChanged(x => x.SQLServers);
        }

        private void ReloadServerConfiguration()
        {
        }

        /// <summary>
        /// The order matters: save, then reload, then select the default database from
        /// ServerConfiguration again.
        /// </summary>
        private void SaveandReloadServerConfiguration()
        {
            SaveServerConfiguration();
            ReloadServerConfiguration();
            SelectDefaultDatabase(ServerConfiguration.DefaultSQLDatabase);
        }

        private void SaveServerConfiguration()
        {
        }
        /// <summary>
        /// Selects the server first and runs SQLServerChanged, so that server's database list is
        /// rebuilt before the default database is selected; an exception stops the sequence partway
        /// and is ignored.
        /// </summary>
        private void SelectDefaultDatabase(SQLServerDatabase defaultSQLDatabase)
        {
            if (defaultSQLDatabase == null)
            {
                return;
            }
            try
            {
                var server = SQLServers
                    .Where(x => x.ServerName == defaultSQLDatabase.ServerName)
                    .FirstOrDefault();
                if (server != null)
                {
                    SQLServerSelected = server;
                    this.RaisePropertyChanged(x => x.SQLServerSelected);
                    SQLServerChanged();
                    SQLServerDatabaseSelected = defaultSQLDatabase;
                    this.RaisePropertyChanged(x => x.SQLServerDatabaseSelected);
                    SQLServerDatabaseChanged();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies each progress message from the worker into the status line.
        /// </summary>
        private void SQLDatabaseWorker_NotifyStartupEvent(object? sender, string e)
        {
            StatusMessage = e;
        }
    }
}
