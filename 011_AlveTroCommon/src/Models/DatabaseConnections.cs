/*
 * Keeps the list of SQL Server hosts and their databases, reads it from and writes it to a JSON
 * file, and tracks which database the MM3 application connects to. The server flagged ActiveMM3
 * and, within it, the active MM3 database or one named on the command line, yield
 * ActiveMM3ConnectionString. Mutating methods edit the shared server list and then raise
 * PropertyChanged for the list and the derived active properties. Servers stored through the
 * setter or AddSqlServer carry SqlServer_PropertyChanged, so edits made on a server re-raise those
 * notifications here and can fire ActiveConnectionStringChanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using Microsoft.Data.SqlClient;
using JsonIgnoreAttribute = System.Text.Json.Serialization.JsonIgnoreAttribute;
using JsonPropertyAttribute = Newtonsoft.Json.JsonPropertyAttribute;
using ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling;

namespace AlveTro.Common.Models;

public class DatabaseConnections : INotifyPropertyChanged {
    /// <summary>
    /// Expression-bodied, so each use builds a fresh options object. A null naming policy keeps C#
    /// property names unchanged in the JSON, and null values are omitted when writing.
    /// </summary>
    private static JsonSerializerOptions _jsonOptions => new() {
        WriteIndented = true,
        PropertyNamingPolicy = null,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string DatabaseConnectionsFileName {
        // Recomputed on each access from the AlveTro folder that PathHelper supplies.
        get => Path.Combine(PathHelper.GetCommonApplicationDataLorraBexApplicationPath(LorraBexApplicationType.AlveTro), "DatabaseConnections.json");
    }

    /// <summary>
    /// Returns the saved settings. It falls back to the single-server default when the file is
    /// missing or empty, when it deserializes to null, or when reading fails with a JSON or I/O
    /// error. Those errors are only written to the console; other exception types are not caught.
    /// </summary>
    public static DatabaseConnections LoadSettings() {
        try {
            if (File.Exists(DatabaseConnectionsFileName)) {
                var json = File.ReadAllText(DatabaseConnectionsFileName);
                if (!string.IsNullOrEmpty(json)) {
                    var settings = JsonSerializer.Deserialize<DatabaseConnections>(json, _jsonOptions);
                    if (settings != null) {
                        // Deserialization already assigns SqlServers through its setter, which
                        // attaches the handler. This call detaches it from each stored server
                        // before attaching it again, so each server still has one handler.
                        settings.SubscribeToServerEvents(settings.SqlServers);
                        return settings;
                    }
                }
            }
        } catch (JsonException ex) {
            Console.WriteLine("Error deserializing settings: " + ex.Message);
        } catch (IOException ex) {
            Console.WriteLine("Error reading settings file: " + ex.Message);
        }

        return CreateDefaultDatabaseConnections();
    }

    private static DatabaseConnections CreateDefaultDatabaseConnections() {
        // The default is server "." with one active AlveTro3 database for application MM3 using
        // Windows authentication.
        var defaultSettings = new DatabaseConnections();
        defaultSettings.SqlServers = [
            new SqlServer {
                ServerName = @".",
                SqlServerDatabases = [
                    new SqlServerDatabase {
                        Active = true,
                        ApplicationId = "MM3",
                        AuthenticationMode = SqlAuthenticationMode.WindowsAuthentication,
                        DatabaseName = "AlveTro3"
                    }
                ]
            },
        ];
        return defaultSettings;
    }

    #region Connection Management (SSMS-Style)

    /// <summary>
    /// Only the server and database parts of the string are compared; credentials and other options
    /// are ignored.
    /// </summary>
    public bool ConnectionExists(string connectionString) {
        var builder = new SqlConnectionStringBuilder(connectionString);
        return ConnectionExists(builder.DataSource, builder.InitialCatalog);
    }

    /// <summary>
    /// Server names are compared after FriendlyName strips dots and backslashes. Both comparisons
    /// are case-sensitive, unlike the OrdinalIgnoreCase lookups below. Example: a stored
    /// ".\SQLEXPRESS" matches "SQLEXPRESS", but not "sqlexpress".
    /// </summary>
    public bool ConnectionExists(string serverName, string databaseName) => SqlServers.Any(s =>
        s.SqlServerDatabases != null &&
        s.SqlServerDatabases.Any(d =>
            FriendlyName(s.ServerName) == FriendlyName(serverName) &&
            d.DatabaseName == databaseName));

    /// <summary>
    /// Lists one connection string per database on the server whose name equals serverName ignoring
    /// case, with no dot or backslash stripping. Returns an empty list when no such server or
    /// database list exists.
    /// </summary>
    public List<string> ServerConnectionStringList(string serverName) {
        var result = new List<string>();
        var server = SqlServers.FirstOrDefault(x =>
            x.ServerName.Equals(serverName, StringComparison.OrdinalIgnoreCase));
        if (server?.SqlServerDatabases == null) return result;

        foreach (var db in server.SqlServerDatabases) {
            // A stored connection string wins and is returned verbatim.
            if (!string.IsNullOrEmpty(db.ConnectionString)) {
                result.Add(db.ConnectionString);
                continue;
            }

            // Otherwise one is rebuilt from the server and database fields. Unlike
            // ActiveMM3ConnectionString, it sets neither MultipleActiveResultSets nor
            // TrustServerCertificate.
            var builder = new SqlConnectionStringBuilder {
                DataSource = server.ServerName,
                InitialCatalog = db.DatabaseName
            };

            if (db.AuthenticationMode == SqlAuthenticationMode.WindowsAuthentication) {
                builder.IntegratedSecurity = true;
            } else {
                builder.IntegratedSecurity = false;
                builder.UserID = db.UserName;
                builder.Password = db.Password;
            }

            result.Add(builder.ConnectionString);
        }

        return result;
    }

    /// <summary>
    /// Only DataSource and InitialCatalog are taken from the string.
    /// </summary>
    public bool SetActiveConnection(string connectionString) {
        var sqlConnectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
        return SetActiveConnection(
            sqlConnectionStringBuilder.DataSource,
            sqlConnectionStringBuilder.InitialCatalog
        );
    }

    /// <summary>
    /// Overwrites the Active flag of every database on every server with whether it matches, so a
    /// successful call leaves only matching databases active, possibly on several servers. Servers
    /// are matched through FriendlyName and databases by exact, case-sensitive name. The servers'
    /// ActiveMM3 flags are untouched, so the active MM3 connection changes only when the match lies
    /// on the ActiveMM3 server. Returns whether anything matched; notifications and the
    /// connection-string check run only then.
    /// </summary>
    public bool SetActiveConnection(string dataSource, string initialCatalog) {
        var found = false;
        foreach (var dbServer in SqlServers.Where(s => s.SqlServerDatabases != null)) {
            foreach (var db in dbServer.SqlServerDatabases) {
                var match = FriendlyName(dbServer.ServerName) == FriendlyName(dataSource) &&
                            db.DatabaseName == initialCatalog;
                db.Active = match;
                if (match) found = true;
            }
        }

        if (found) {
            OnPropertyChanged(nameof(SqlServers));
            OnPropertyChanged(nameof(ActiveMM3SqlServer));
            OnPropertyChanged(nameof(ActiveMM3SqlServerDatabase));
            RaiseIfConnectionStringChanged();
        }

        return found;
    }

    /// <summary>
    /// Stores hardConnectionString on the database named by the builder's InitialCatalog, on the
    /// server named by its DataSource. Both are matched ignoring case, without FriendlyName.
    /// Returns false when either is missing. Only the SqlServers notification is raised.
    /// </summary>
    public bool SetHardConnectionString(SqlConnectionStringBuilder builder, string hardConnectionString) {
        var server = SqlServers.FirstOrDefault(x =>
            x.ServerName.Equals(builder.DataSource, StringComparison.OrdinalIgnoreCase));
        if (server?.SqlServerDatabases == null) return false;

        var database = server.SqlServerDatabases.FirstOrDefault(x =>
            x.DatabaseName.Equals(builder.InitialCatalog, StringComparison.OrdinalIgnoreCase));

        if (database == null) return false;

        database.ConnectionString = hardConnectionString;
        OnPropertyChanged(nameof(SqlServers));
        return true;
    }

    /// <summary>
    /// Removes the first database matching databaseName, ignoring case, from the server matched the
    /// same way. Returns false when either is not found.
    /// </summary>
    public bool DeleteDatabase(string serverName, string databaseName) {
        var server = SqlServers.FirstOrDefault(x =>
            x.ServerName.Equals(serverName, StringComparison.OrdinalIgnoreCase));
        if (server?.SqlServerDatabases == null) return false;

        var db = server.SqlServerDatabases.FirstOrDefault(x =>
            x.DatabaseName.Equals(databaseName, StringComparison.OrdinalIgnoreCase));

        if (db != null) {
            server.SqlServerDatabases.Remove(db);
            OnPropertyChanged(nameof(SqlServers));
            OnPropertyChanged(nameof(ActiveMM3SqlServer));
            OnPropertyChanged(nameof(ActiveMM3SqlServerDatabase));
            return true;
        }

        return false;
    }

    /// <summary>
    /// The builder always sets IntegratedSecurity, so entries added this way use Windows
    /// authentication. connectionString becomes the stored hard string, so the empty default clears
    /// any existing one.
    /// </summary>
    public bool AddConnection(string serverName, string databaseName, string connectionString = "") {
        var connectionStringBuilder = new SqlConnectionStringBuilder {
            InitialCatalog = databaseName,
            IntegratedSecurity = true,
            DataSource = serverName
        };
        return AddFromConnectionString(connectionStringBuilder.ConnectionString, connectionString);
    }

    /// <summary>
    /// Adds or updates the entry for the builder's server and database, creating a new server
    /// through AddSqlServer so it gets the change handler. An existing database is updated in
    /// place: its ApplicationId becomes MM3 and its authentication mode follows IntegratedSecurity.
    /// Under Windows authentication, the stored user name and password are left as they were. The
    /// Active flag is not changed. Any exception, including one from a malformed string, is written
    /// to the console and reported as false.
    /// </summary>
    public bool AddFromConnectionString(string connectionString, string hardConnectionString = "") {
        try {
            var builder = new SqlConnectionStringBuilder(connectionString);

            var server = SqlServers.FirstOrDefault(x =>
                x.ServerName.Equals(builder.DataSource, StringComparison.OrdinalIgnoreCase));

            if (server == null) {
                server = new SqlServer {
                    ServerName = builder.DataSource,
                    FriendlyName = string.Empty,
                    LastConnected = new DateTime(2000, 1, 1),
                    SqlServerDatabases = []
                };
                AddSqlServer(server);
            }

            var database = server.SqlServerDatabases.FirstOrDefault(x =>
                x.DatabaseName.Equals(builder.InitialCatalog, StringComparison.OrdinalIgnoreCase));

            if (database == null) {
                database = new SqlServerDatabase {
                    DatabaseName = builder.InitialCatalog,
                    ApplicationId = "MM3"
                };
                server.AddDatabase(database);
            }

            database.ApplicationId = "MM3";
            database.AuthenticationMode = builder.IntegratedSecurity
                ? SqlAuthenticationMode.WindowsAuthentication
                : SqlAuthenticationMode.SQLServerAuthentication;

            if (database.AuthenticationMode == SqlAuthenticationMode.SQLServerAuthentication) {
                database.UserName = builder.UserID;
                database.Password = builder.Password;
            }

            database.ConnectionString = hardConnectionString; // null clears; nonempty uses exactly

            OnPropertyChanged(nameof(SqlServers));
            OnPropertyChanged(nameof(ActiveMM3SqlServer));
            OnPropertyChanged(nameof(ActiveMM3SqlServerDatabase));
            return true;
        } catch (Exception ex) {
            Console.WriteLine("Error adding connection: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Returns the first active database whose ApplicationId equals applicationId ignoring case, or
    /// any active database when applicationId is null or empty. Servers are visited in SqlServers
    /// order, ActiveMM3 servers first. Unlike ActiveMM3ConnectionString, this ignores the
    /// command-line override and sets no extra options. Returns an empty string when nothing is
    /// active.
    /// </summary>
    public string ActiveConnectionStringForApplication(string applicationId) {
        foreach (var dbServer in SqlServers.Where(s => s.SqlServerDatabases != null)) {
            foreach (var db in dbServer.SqlServerDatabases) {
                if (!db.Active) continue;
                if (!string.IsNullOrEmpty(applicationId) &&
                    !db.ApplicationId.Equals(applicationId, StringComparison.OrdinalIgnoreCase)) continue;

                if (!string.IsNullOrEmpty(db.ConnectionString)) return db.ConnectionString;

                var builder = new SqlConnectionStringBuilder {
                    DataSource = dbServer.ServerName,
                    InitialCatalog = db.DatabaseName
                };

                if (db.AuthenticationMode == SqlAuthenticationMode.WindowsAuthentication) {
                    builder.IntegratedSecurity = true;
                } else {
                    builder.IntegratedSecurity = false;
                    builder.UserID = db.UserName;
                    builder.Password = db.Password;
                }

                return builder.ConnectionString;
            }
        }

        return string.Empty;
    }
    #endregion

    /// <summary>
    /// Built from ActiveMM3SqlServerDatabase, so reading it honors the command-line database and
    /// may switch the active one. A stored connection string is returned as is; otherwise the
    /// rebuilt one enables MultipleActiveResultSets and TrustServerCertificate. Empty when there is
    /// no active MM3 server or database.
    /// </summary>
    [JsonIgnore]
    public string ActiveMM3ConnectionString {
        get {
            var db = ActiveMM3SqlServerDatabase;
            if (db == null) return string.Empty;
            if (!string.IsNullOrEmpty(db.ConnectionString)) {
                return db.ConnectionString;
            }

            var server = ActiveMM3SqlServer;
            if (server == null) return string.Empty;

            var builder = new SqlConnectionStringBuilder {
                DataSource = server.ServerName,
                InitialCatalog = db.DatabaseName,
                MultipleActiveResultSets = true,
                TrustServerCertificate = true
            };

            if (db.AuthenticationMode == SqlAuthenticationMode.WindowsAuthentication) {
                builder.IntegratedSecurity = true;
            } else {
                builder.IntegratedSecurity = false;
                builder.UserID = db.UserName;
                builder.Password = db.Password;
            }

            return builder.ConnectionString;
        }
    }

    private string _commandLineDatabaseName = string.Empty;
    /// <summary>
    /// Last string passed to ActiveConnectionStringChanged. Because it starts empty, the first
    /// non-empty active string counts as a change.
    /// </summary>
    private string _lastKnownActiveConnectionString = string.Empty;
    /// <summary>
    /// Carries the new ActiveMM3ConnectionString as its argument.
    /// </summary>
    public event EventHandler<string>? ActiveConnectionStringChanged;

    /// <summary>
    /// Fires only when the current string differs from the last one sent, ignoring case, so a
    /// change in letter case alone does not fire it.
    /// </summary>
    private void RaiseIfConnectionStringChanged() {
        var current = ActiveMM3ConnectionString;
        if (!string.Equals(current, _lastKnownActiveConnectionString, StringComparison.OrdinalIgnoreCase)) {
            _lastKnownActiveConnectionString = current;
            ActiveConnectionStringChanged?.Invoke(this, current);
        }
    }

    /// <summary>
    /// SqlServers is sorted with ActiveMM3 servers first, so this is the first flagged server in
    /// stored order, or null when none is flagged.
    /// </summary>
    [JsonIgnore]
    public SqlServer? ActiveMM3SqlServer => SqlServers.FirstOrDefault(x => x.ActiveMM3);

    /// <summary>
    /// Not written to the file. A null value is stored as an empty string, which turns the override
    /// off.
    /// </summary>
    [JsonIgnore]
    public string CommandLineDatabaseName {
        get => _commandLineDatabaseName;
        set {
            if (_commandLineDatabaseName != value) {
                _commandLineDatabaseName = value ?? string.Empty;
                OnPropertyChanged(nameof(CommandLineDatabaseName));
                OnPropertyChanged(nameof(ActiveMM3SqlServerDatabase));
            }
        }
    }

    /// <summary>
    /// Picks the first active MM3 database on the active MM3 server, unless CommandLineDatabaseName
    /// names a database on that server. That override ignores ApplicationId. When the named
    /// database is not yet active, it calls SetActiveConnection, so reading this property can
    /// change Active flags and raise events. The nested read through RaiseIfConnectionStringChanged
    /// then finds the database active and goes no deeper. A name not found on that server falls
    /// back to the Active flag.
    /// </summary>
    [JsonIgnore]
    public SqlServerDatabase? ActiveMM3SqlServerDatabase {
        get {
            var server = ActiveMM3SqlServer;
            if (server?.SqlServerDatabases == null) return null;

            var activeDb = server.SqlServerDatabases
                .FirstOrDefault(x => x.Active && x.ApplicationId.Equals("MM3", StringComparison.OrdinalIgnoreCase));

            // "Active" database can be overridden by the command line argument.
            // The command line argument is just a database name.
            if (!string.IsNullOrEmpty(_commandLineDatabaseName)) {
                var dbFromCommandLine = server.SqlServerDatabases
                    .FirstOrDefault(x => x.DatabaseName.Equals(_commandLineDatabaseName, StringComparison.OrdinalIgnoreCase));
                if (dbFromCommandLine != null) {
                    if (!dbFromCommandLine.Active)
                        SetActiveConnection(server.ServerName, dbFromCommandLine.DatabaseName);
                    activeDb = dbFromCommandLine;
                }
            }

            return activeDb;
        }
    }


    // Use JsonPropertyAttribute and .ToList() so we're never dealing with a IEnumerable or ref back to the original list.
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<SqlServer> SqlServers {
        // Each read returns a new list with ActiveMM3 servers first and the rest in stored order,
        // since the sort is stable. It returns an empty list when nothing is stored. Adding to or
        // removing from the returned list leaves the stored servers unchanged; use AddSqlServer or
        // the setter.
        get => _sqlServers?.OrderByDescending(x => x.ActiveMM3).ToList() ?? [];
        // Detaches the handler from the old servers before replacing them, then attaches it to the
        // new ones; in the other order, the old servers would keep raising events here. Because
        // the getter always returns a fresh list, passing back a list read from it still counts as
        // a new reference.
        set {
            if (!ReferenceEquals(_sqlServers, value)) {
                SubscribeToServerEvents(null);
                _sqlServers = value ?? [];
                SubscribeToServerEvents(_sqlServers);
                OnPropertyChanged(nameof(SqlServers));
                OnPropertyChanged(nameof(ActiveMM3SqlServer));
                OnPropertyChanged(nameof(ActiveMM3SqlServerDatabase));
            }
        }
    }

    /// <summary>
    /// Appends without checking for a server of the same name, creating the backing list if needed,
    /// and attaches the change handler. A null server is ignored.
    /// </summary>
    public void AddSqlServer(SqlServer server) {
        if (server != null) {
            (_sqlServers ??= []).Add(server);
            server.PropertyChanged += SqlServer_PropertyChanged;
            OnPropertyChanged(nameof(SqlServers));
            OnPropertyChanged(nameof(ActiveMM3SqlServer));
            OnPropertyChanged(nameof(ActiveMM3SqlServerDatabase));
        }
    }

    /// <summary>
    /// Backing store for SqlServers; the getter hands out sorted copies, never this list itself.
    /// </summary>
    private List<SqlServer>? _sqlServers;
    /// <summary>
    /// The serialized settings text, excluded from its own output. Reading it first runs
    /// NormalizeConnectionStrings, which can clear stored connection strings on the live objects.
    /// </summary>
    [JsonIgnore]
    public string JSON {
        get {
            NormalizeConnectionStrings();
            return JsonSerializer.Serialize(this, _jsonOptions);
        }
    }

    /// <summary>
    /// Clears a database's stored connection string when it adds nothing to what its fields
    /// rebuild. That means the same server and database ignoring case, the same authentication
    /// mode, and for SQL authentication the same user name ignoring case and the exact password.
    /// Example: with server SRV, database Sales and Windows authentication, "Data
    /// Source=SRV;Initial Catalog=Sales;Integrated Security=True" is cleared, while appending
    /// "Encrypt=True" leaves extra.Count at 1 and keeps it.
    /// </summary>
    private void NormalizeConnectionStrings() {
        // SqlServers is a copied list, but its server and database objects are the stored ones, so
        // clearing here changes the saved data.
        foreach (var server in SqlServers) {
            if (server.SqlServerDatabases == null) continue;
            foreach (var db in server.SqlServerDatabases) {
                if (string.IsNullOrEmpty(db.ConnectionString)) continue;

                try {
                    var builder = new SqlConnectionStringBuilder(db.ConnectionString);
                    // Any option beyond server, database and credentials keeps the stored string.
                    var extra = new SqlConnectionStringBuilder(db.ConnectionString);
                    foreach (var key in new[] { "Data Source", "Initial Catalog", "Integrated Security", "User ID", "Password" })
                        extra.Remove(key);

                    bool isRedundant =
                        string.Equals(builder.DataSource, server.ServerName, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(builder.InitialCatalog, db.DatabaseName, StringComparison.OrdinalIgnoreCase) &&
                        builder.IntegratedSecurity == (db.AuthenticationMode == SqlAuthenticationMode.WindowsAuthentication) &&
                        (builder.IntegratedSecurity || (string.Equals(builder.UserID, db.UserName, StringComparison.OrdinalIgnoreCase) && builder.Password == db.Password)) &&
                        extra.Count == 0;

                    if (isRedundant)
                        db.ConnectionString = string.Empty;
                } catch {
                    // Ignore malformed connection strings
                }
            }
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The CallerMemberName default applies only when no name is passed; each call in this class
    /// passes one explicitly.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Detaches the handler from every stored server, then attaches it to each server in the given
    /// list; pass null only to detach. Removing a handler that was never attached has no effect, so
    /// a server that is both stored and in the list ends up with one subscription.
    /// </summary>
    private void SubscribeToServerEvents(List<SqlServer>? servers) {
        if (SqlServers != null) {
            foreach (var server in SqlServers) {
                server.PropertyChanged -= SqlServer_PropertyChanged;
            }
        }

        if (servers != null) {
            foreach (var server in servers) {
                server.PropertyChanged += SqlServer_PropertyChanged;
            }
        }
    }

    /// <summary>
    /// Any change on a server re-checks the active connection string and re-announces SqlServers.
    /// Changes to ActiveMM3 or the database list also re-announce the active server and database.
    /// </summary>
    private void SqlServer_PropertyChanged(object? sender, PropertyChangedEventArgs e) {
        if (e.PropertyName == nameof(SqlServer.ActiveMM3) ||
            e.PropertyName == nameof(SqlServer.SqlServerDatabases)) {
            OnPropertyChanged(nameof(ActiveMM3SqlServer));
            OnPropertyChanged(nameof(ActiveMM3SqlServerDatabase));
        }

        RaiseIfConnectionStringChanged();
        OnPropertyChanged(nameof(SqlServers));
    }

    /// <summary>
    /// Strips every dot and backslash, so ".\SQLEXPRESS" and "SQLEXPRESS" both become "SQLEXPRESS".
    /// "." and null both become an empty string.
    /// </summary>
    private string FriendlyName(string name) => name?.Replace(".", "").Replace(@"\", "") ?? string.Empty;

}
