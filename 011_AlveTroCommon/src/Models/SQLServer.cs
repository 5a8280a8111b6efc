/*
 * Models stored SQL Server connections and their databases in two styles. Plain settings classes
 * (SQLServer, SQLServerConfiguration, SQLServerDatabase) build SqlClient connection strings from
 * their own fields. Change-notifying classes (SqlServer, SqlServerDatabase) raise PropertyChanged
 * for listeners. SqlServer subscribes to each child database's PropertyChanged, so a change inside
 * a child re-raises notifications for the list and for the derived active-database properties.
 * SqlServerSettings keeps its databases in a private list and hands out a freshly sorted copy,
 * active first and then most recently connected. SQLMergeResult turns per-action row counts into a
 * summary line, and SQLServerVersionResult grades an engine version against fixed thresholds.
 */
using AlveTro.Common.Enums;
using Microsoft.Data.SqlClient;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// Counts of rows inserted, updated, deleted and left unchanged, built from a list of
    /// per-action results and shown as a single summary line.
    /// </summary>
    public class SQLMergeResult
    {
        public SQLMergeResult()
        {
        }

        /// <summary>
        /// Unchanged takes totalRecords exactly as passed in. Each other count is the sum of
        /// RecordsAffected over entries whose Action matches ignoring case. For example, entries
        /// INSERT 3, insert 2 and UPDATE 4 give Insert 5, Update 4 and Delete 0.
        /// </summary>
        public SQLMergeResult(List<MergeResult> mergeResult, int totalRecords)
        {
            Unchanged = totalRecords;

            // A null or empty list leaves Insert, Update and Delete at zero, because a null Count
            // makes the comparison false.
            if (mergeResult?.Count > 0)
            {
                if (mergeResult.Any(x => x.Action.ToUpper().Equals("INSERT")))
                {
                    Insert = mergeResult.Where(x => x.Action.ToUpper().Equals("INSERT")).Sum(x => x.RecordsAffected);
                }

                if (mergeResult.Any(x => x.Action.ToUpper().Equals("UPDATE")))
                {
                    Update = mergeResult.Where(x => x.Action.ToUpper().Equals("UPDATE")).Sum(x => x.RecordsAffected);
                }

                // Delete uses a prefix match, so any Action starting with DELET in any case
                // (DELETE, Deleted) counts toward Delete.
                if (mergeResult.Any(x => x.Action.StartsWith("DELET", StringComparison.CurrentCultureIgnoreCase)))
                {
                    Delete = mergeResult.Where(x => x.Action.StartsWith("DELET", StringComparison.CurrentCultureIgnoreCase)).Sum(x => x.RecordsAffected);
                }
            }
        }

        public int Insert { get; set; }

        public int Update { get; set; }

        public int Delete { get; set; }

        public int Unchanged { get; set; }

        /// <summary>
        /// Joins only the counts above zero, in the fixed order Inserted, Updated, Deleted,
        /// Unchanged, using N0 digit grouping from the current culture. For example, Insert 1200
        /// and Delete 3 give "1,200 Inserted, 3 Deleted". When no count is above zero, the fixed
        /// fallback text is returned instead.
        /// </summary>
        public string Message
        {
            get
            {
                List<string> messages = new();

                if (Insert > 0)
                {
                    messages.Add($"{Insert:N0} Inserted");
                }

                if (Update > 0)
                {
                    messages.Add($"{Update:N0} Updated");
                }

                if (Delete > 0)
                {
                    messages.Add($"{Delete:N0} Deleted");
                }

                if (Unchanged > 0)
                {
                    messages.Add($"{Unchanged:N0} Unchanged");
                }

                if (messages.Count > 0)
                {
                    return string.Join(", ", messages);
                }

                return "No records affected";
            }
        }
    }

    /// <summary>
    /// Change-notifying server entry that owns a list of SqlServerDatabase children and relays
    /// their changes as its own PropertyChanged events.
    /// </summary>
    public class SqlServer : INotifyPropertyChanged
    {
        private string _serverName = string.Empty;
        private string _friendlyName = string.Empty;
        private List<SqlServerDatabase> _sqlServerDatabases = new();
        private DateTime _lastConnected = new DateTime(2000, 1, 1);

        /// <summary>
        /// The Server Name \ Instance as found in Microsoft SQL Server
        /// </summary>
        public string ServerName
        {
            get => _serverName;
            set
            {
                if (_serverName != value)
                {
                    _serverName = value;
                    // DisplayName is computed from ServerName, so its listeners are told about the
                    // change too.
                    OnPropertyChanged(nameof(ServerName));
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        /// <summary>
        /// The "named label" defined by the user for this server \ instance
        /// </summary>
        /// <remarks>
        /// If included it will be appended to the Server Name in the DisplayName (i.e. DisplayName = FriendlyName (ServerName))
        /// </remarks>
        public string FriendlyName
        {
            get => _friendlyName;
            set
            {
                if (_friendlyName != value)
                {
                    _friendlyName = value;
                    OnPropertyChanged(nameof(FriendlyName));
                    // DisplayName embeds FriendlyName, so it is re-announced alongside it.
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        /// <summary>
        /// The "display name" for the server and instance
        /// </summary>
        /// <remarks>
        /// This allows the user to set / see a "friendly name" for the server
        /// </remarks>
        [JsonIgnore]
        public string DisplayName
        {
            // With FriendlyName "Prod", ServerName ".\SQLEXPRESS" and machine name HOST, this
            // gives "Prod (HOST\SQLEXPRESS)". With no friendly name it is just the normalized
            // server name.
            get
            {
                if (string.IsNullOrEmpty(_friendlyName))
                {
                    return NormalizeServerName(_serverName);
                }

                return _friendlyName + " (" + NormalizeServerName(_serverName) + ")";
            }
        }

        /// <summary>
        /// Expands the local-server shorthand. A lone "." becomes the machine name. A leading ".\"
        /// keeps everything after the dot, so ".\SQLEXPRESS" becomes the machine name followed by
        /// "\SQLEXPRESS". Any other value is returned unchanged.
        /// </summary>
        private static string NormalizeServerName(string serverName)
        {
            if (serverName == ".")
            {
                return Environment.MachineName;
            }

            if (serverName.StartsWith(".\\", StringComparison.OrdinalIgnoreCase))
            {
                return Environment.MachineName + serverName.Substring(1);
            }

            return serverName;
        }

        /// <summary>
        /// List of databases associated with underlying <see cref="ServerName"/>
        /// </summary>
        /// <remarks>
        /// If a setting is changed within any of the children, this property needs to raise an event
        /// indicating it has been changed.
        /// </remarks>
        public List<SqlServerDatabase> SqlServerDatabases
        {
            get => _sqlServerDatabases;
            set
            {
                // This is a reference comparison, so assigning the same list instance again does
                // nothing and no handler is attached twice through this setter.
                if (_sqlServerDatabases != value)
                {
                    // Handlers are detached from the old children first, so a replaced database no
                    // longer raises events on this server.
                    if (_sqlServerDatabases != null)
                    {
                        foreach (var db in _sqlServerDatabases)
                        {
                            db.PropertyChanged -= SqlServerDatabase_PropertyChanged;
                        }
                    }

                    // A null assignment is stored as an empty list, so ActiveMM3,
                    // ActiveMM3SqlServerDatabase and AddDatabase can use the field without null
                    // checks.
                    _sqlServerDatabases = value ?? new List<SqlServerDatabase>();

                    foreach (var db in _sqlServerDatabases)
                    {
                        db.PropertyChanged += SqlServerDatabase_PropertyChanged;
                    }

                    // The two active-database properties are computed from the list, so they are
                    // re-announced along with it.
                    OnPropertyChanged(nameof(SqlServerDatabases));
                    OnPropertyChanged(nameof(ActiveMM3));
                    OnPropertyChanged(nameof(ActiveMM3SqlServerDatabase));
                }
            }
        }

        public DateTime LastConnected
        {
            get => _lastConnected;
            set
            {
                if (_lastConnected != value)
                {
                    _lastConnected = value;
                    OnPropertyChanged(nameof(LastConnected));
                }
            }
        }

        /// <summary>
        /// Flag indicating if a AlveTro 3 SQL Server Database is Active
        /// </summary>
        [JsonIgnore]
        public bool ActiveMM3
        {
            // True when any database is Active and its ApplicationId equals "MM3" ignoring case. A
            // null ApplicationId counts as no match.
            get => _sqlServerDatabases.Any(x => x.Active && (x.ApplicationId?.Equals("MM3", StringComparison.OrdinalIgnoreCase) ?? false));
        }

        /// <summary>
        /// Returns a reference to the active AlveTro database detail
        /// </summary>
        [JsonIgnore]
        public SqlServerDatabase? ActiveMM3SqlServerDatabase
        {
            // Returns the first database in list order that satisfies the same test as ActiveMM3,
            // or null. It is non-null exactly when ActiveMM3 is true.
            get => _sqlServerDatabases.FirstOrDefault(x => x.Active && (x.ApplicationId?.Equals("MM3", StringComparison.OrdinalIgnoreCase) ?? false));
        }

        /// <summary>
        /// Appends to the existing list in place and subscribes to the new child, then raises the
        /// same three notifications as the list setter. A null argument is ignored and raises
        /// nothing.
        /// </summary>
        public void AddDatabase(SqlServerDatabase sqlServerDatabase)
        {
            if (sqlServerDatabase != null)
            {
                _sqlServerDatabases.Add(sqlServerDatabase);
                sqlServerDatabase.PropertyChanged += SqlServerDatabase_PropertyChanged;
                OnPropertyChanged(nameof(SqlServerDatabases));
                OnPropertyChanged(nameof(ActiveMM3));
                OnPropertyChanged(nameof(ActiveMM3SqlServerDatabase));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when no name is passed. Every call in this
        /// class passes nameof explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Only a change to Active or ApplicationId can alter which database is the active "MM3"
        /// one, so only those two re-raise the derived properties. Every child change re-raises
        /// SqlServerDatabases, so listeners on the list also see edits made inside it.
        /// </summary>
        private void SqlServerDatabase_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(SqlServerDatabase.Active) || e.PropertyName == nameof(SqlServerDatabase.ApplicationId))
            {
                OnPropertyChanged(nameof(ActiveMM3));
                OnPropertyChanged(nameof(ActiveMM3SqlServerDatabase));
            }

            OnPropertyChanged(nameof(SqlServerDatabases));
        }
    }

    /// <summary>
    /// Plain server settings whose connection string always targets the master database, using the
    /// chosen authentication type.
    /// </summary>
    public class SQLServer
    {
        /// <summary>
        /// Excluded from Newtonsoft.Json output; it is rebuilt from the other properties on every
        /// read.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public string ConnectionString
        {
            get
            {
                // Windows authentication uses integrated security with no credentials. SQL Server
                // authentication passes UserName and Password, with nulls turned into empty
                // strings. Both set TrustServerCertificate. Any other enum value falls through to
                // an empty string.
                switch (SQLAuthenticationType)
                {
                    case SQLAuthenticationTypeEnum.WindowsAuthentication:
                        return new SqlConnectionStringBuilder
                        {
                            DataSource = ServerName,
                            InitialCatalog = "master",
                            IntegratedSecurity = true,
                            TrustServerCertificate = true
                        }.ConnectionString;
                    case SQLAuthenticationTypeEnum.SQLServerAuthentication:
                        return new SqlConnectionStringBuilder
                        {
                            DataSource = ServerName ?? string.Empty,
                            InitialCatalog = "master",
                            UserID = UserName ?? string.Empty,
                            Password = Password ?? string.Empty,
                            TrustServerCertificate = true
                        }.ConnectionString;
                    default:
                        break;
                }

                return string.Empty;
            }
        }

        public bool Default { get; set; }

        public bool IgnoreOnDiscovery { get; set; }

        public string Password { get; set; }

        public string ServerName { get; set; }

        public SQLAuthenticationTypeEnum SQLAuthenticationType { get; set; }

        /// <summary>
        /// Nothing here initializes this list, so it can be null, and DefaultSQLDatabase guards for
        /// that.
        /// </summary>
        public List<SQLServerDatabase> SQLServerDatabases { get; set; }

        public string UserName { get; set; }
    }

    /// <summary>
    /// Root of the plain settings: holds the server list and locates the database flagged as
    /// Default.
    /// </summary>
    public class SQLServerConfiguration
    {
        public SQLServerConfiguration()
        {
            // Starts with an empty server list, so DefaultSQLDatabase can iterate it right after
            // construction.
            SQLServers = new List<SQLServer>();
        }

        [Newtonsoft.Json.JsonIgnore]
        public SQLServerDatabase DefaultSQLDatabase
        {
            // Walks servers and then each server's databases in list order, returning the first
            // database with Default set, so if several are flagged the earliest wins. A server
            // whose database list is null is treated as empty. Returns null when none is flagged.
            // SQLServer.Default is not consulted.
            get
            {
                foreach (var s in SQLServers)
                {
                    foreach (var d in s.SQLServerDatabases ?? new List<SQLServerDatabase>())
                    {
                        if (d.Default)
                        {
                            return d;
                        }
                    }
                }

                return null;
            }
        }

        public string DefaultSQLServiceName { get; set; }

        public List<SQLServer> SQLServers { get; set; }
    }

    /// <summary>
    /// Plain per-database settings. Unlike SQLServer, its connection string targets DatabaseName
    /// rather than master.
    /// </summary>
    public class SQLServerDatabase
    {
        [Newtonsoft.Json.JsonIgnore]
        public string ConnectionString
        {
            get
            {
                // Uses the same branching as SQLServer.ConnectionString: integrated security, or
                // UserName and Password with nulls as empty strings. Any other authentication type
                // yields an empty string.
                switch (SQLAuthenticationType)
                {
                    case SQLAuthenticationTypeEnum.WindowsAuthentication:
                        return new SqlConnectionStringBuilder
                        {
                            DataSource = ServerName,
                            InitialCatalog = DatabaseName,
                            IntegratedSecurity = true,
                            TrustServerCertificate = true
                        }.ConnectionString;
                    case SQLAuthenticationTypeEnum.SQLServerAuthentication:
                        return new SqlConnectionStringBuilder
                        {
                            DataSource = ServerName ?? string.Empty,
                            InitialCatalog = DatabaseName,
                            UserID = UserName ?? string.Empty,
                            Password = Password ?? string.Empty,
                            TrustServerCertificate = true
                        }.ConnectionString;
                    default:
                        break;
                }

                return string.Empty;
            }
        }

        public string DatabaseName { get; set; }

        public bool Default { get; set; }

        public bool IgnoreOnDiscovery { get; set; }

        public bool isAlveTro { get; set; }

        public string Password { get; set; }

        public string ServerName { get; set; }

        public SQLAuthenticationTypeEnum SQLAuthenticationType { get; set; }

        public string UserName { get; set; }
    }

    /// <summary>
    /// Change-notifying database entry. SqlServer listens to its PropertyChanged, and its Active
    /// and ApplicationId values decide SqlServer.ActiveMM3.
    /// </summary>
    public class SqlServerDatabase : INotifyPropertyChanged
    {
        private string _databaseName = string.Empty;
        private bool _active;
        private string _applicationId = string.Empty;
        private string _userName = string.Empty;
        private string _password = string.Empty;
        private DateTime _lastConnected = new DateTime(2000, 1, 1);
        private SqlAuthenticationMode _authenticationMode;
        private string _connectionString = string.Empty;
        public string DatabaseName
        {
            get => _databaseName;
            set
            {
                if (_databaseName != value)
                {
                    // Null is stored as an empty string, so the getter never returns null. The
                    // same pattern applies to ApplicationId, UserName, Password and
                    // ConnectionString.
                    _databaseName = value ?? string.Empty;
                    OnPropertyChanged(nameof(DatabaseName));
                }
            }
        }
        public bool Active
        {
            get => _active;
            set
            {
                if (_active != value)
                {
                    _active = value;
                    OnPropertyChanged(nameof(Active));
                }
            }
        }
        public string ApplicationId
        {
            get => _applicationId;
            set
            {
                if (_applicationId != value)
                {
                    // SqlServer compares this value with "MM3", ignoring case, to find the active
                    // database.
                    _applicationId = value ?? string.Empty;
                    OnPropertyChanged(nameof(ApplicationId));
                }
            }
        }
        public string UserName
        {
            get => _userName;
            set
            {
                if (_userName != value)
                {
                    _userName = value ?? string.Empty;
                    OnPropertyChanged(nameof(UserName));
                }
            }
        }
        /// <summary>
        /// System.Text.Json reads and writes this property through EncryptedPasswordConverter. The
        /// in-memory value is whatever string was assigned.
        /// </summary>
        [JsonConverter(typeof(Common.JsonConverters.EncryptedPasswordConverter))]
        public string Password
        {
            get => _password;
            set
            {
                if (_password != value)
                {
                    _password = value ?? string.Empty;
                    OnPropertyChanged(nameof(Password));
                }
            }
        }
        public DateTime LastConnected
        {
            get => _lastConnected;
            set
            {
                if (_lastConnected != value)
                {
                    _lastConnected = value;
                    OnPropertyChanged(nameof(LastConnected));
                }
            }
        }
        public SqlAuthenticationMode AuthenticationMode
        {
            get => _authenticationMode;
            set
            {
                if (_authenticationMode != value)
                {
                    _authenticationMode = value;
                    OnPropertyChanged(nameof(AuthenticationMode));
                }
            }
        }
        /// <summary>
        /// Stored exactly as assigned and never built from the other properties, unlike
        /// SQLServerDatabase.ConnectionString.
        /// </summary>
        public string ConnectionString
        {
            get => _connectionString;
            set
            {
                if (_connectionString != value)
                {
                    _connectionString = value ?? string.Empty;
                    OnPropertyChanged(nameof(ConnectionString));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Stored settings for a single SQL Server instance, including all its known databases.
    /// </summary>
    public class SqlServerSettings : IIdentifiable<string>
    {
        /// <summary>
        /// Primary identifier. Stored as "ServerName" in JSON for backwards compatibility with MM2.
        /// </summary>
        [JsonPropertyName("ServerName")]
        public string Id { get; set; } = string.Empty;

        /// <summary>
        /// Instance name e.g. "SQLEXPRESS". Sourced directly from JSON "InstanceName".
        /// </summary>
        [JsonPropertyName("InstanceName")]
        public string InstanceName { get; set; } = string.Empty;

        /// <summary>
        /// Returns <see cref="Id"/> + "\" + <see cref="InstanceName"/> when an instance name is present,
        /// otherwise returns just <see cref="Id"/> for default instances.
        /// </summary>
        [JsonIgnore]
        public string FullName => !string.IsNullOrEmpty(InstanceName) && InstanceName != "MSSQLSERVER"
            ? Id + "\\" + InstanceName
            : Id;

        /// <summary>
        /// True when the server is localhost, 127.0.0.1, or the local machine name.
        /// Must be set explicitly by the caller.
        /// </summary>
        [JsonPropertyName("IsLocal")]
        public bool IsLocal { get; set; }

        /// <summary>
        /// All known databases for this server.
        /// </summary>
        [JsonPropertyName("SqlServerDatabases")]
        public List<SqlDatabaseSetting> Databases
        {
            // Each read returns a new sorted copy: active databases first, then the newest
            // LastConnected. For example, inactive A (newer), active B and inactive C (older) read
            // as B, A, C. Adding to the returned list leaves the stored list unchanged, so use
            // AddDatabase instead.
            get => _sqlDatabases.OrderByDescending(x => x.Active).ThenByDescending(x => x.LastConnected).ToList();
            // Copies the assigned sequence, so later edits to the caller's list are not seen here.
            // Null becomes an empty list.
            set => _sqlDatabases = value?.ToList() ?? new List<SqlDatabaseSetting>();
        }

        /// <summary>
        /// Add a <see cref="SqlDatabaseSetting"/> to the list of legacy SQL database connections
        /// </summary>
        /// <param name="database">SqlDatabaseSetting to add</param>
        /// <exception cref="ArgumentNullException"></exception>
        public void AddDatabase(SqlDatabaseSetting database)
        {
            if (database == null)
            {
                throw new ArgumentNullException(nameof(database));
            }
            // Appends to the private list in insertion order; the ordering is applied only when
            // Databases is read.
            _sqlDatabases.Add(database);
        }

        [JsonPropertyName("LastConnected")]
        public DateTime? LastConnected { get; set; }

        /// <summary>
        /// Raw major version string from SERVERPROPERTY('ProductVersion'), e.g. "15", "16".
        /// </summary>
        [JsonPropertyName("Version")]
        public string? Version { get; set; }

        /// <summary>
        /// Kept in insertion order. Databases builds the sorted view from it, and AddDatabase
        /// appends to it.
        /// </summary>
        private List<SqlDatabaseSetting> _sqlDatabases = new List<SqlDatabaseSetting>();

        /// <summary>
        /// Returns the connection string of the currently active database, or an empty string if none is active.
        /// </summary>
        [JsonIgnore]
        public string ActiveConnectionString => ActiveSqlDatabase?.GetConnectionString(FullName) ?? string.Empty;

        /// <summary>
        /// The currently active database, or null if none is active.
        /// </summary>
        [JsonIgnore]
        public SqlDatabaseSetting? ActiveSqlDatabase => Databases?.FirstOrDefault(x => x.Active);
    }

    public class SqlScriptVariableDefinition
    {
        public SqlScriptVariableDefinition()
        {
            Info = string.Empty;
        }

        public string Info { get; set; }

        /// <summary>
        /// The constructor does not initialize this list, so it stays null until it is assigned.
        /// </summary>
        public List<Variable> Variables { get; set; }
    }

    /// <summary>
    /// Server version details, with checks that grade ProductVersionBase against the engine-major
    /// thresholds below. Azure SQL editions (EngineEdition 5 or 8) pass both checks.
    /// </summary>
    public class SQLServerVersionResult
    {
        public string Edition { get; set; }

        public string MajorVersion { get; set; }

        public string ProductLevel { get; set; }

        public string ProductVersion { get; set; }

        /// <summary>
        /// The decimal version that the support checks compare. It is independent of MajorVersion
        /// and MajorVersionNumber.
        /// </summary>
        public decimal ProductVersionBase { get; set; }

        public long? DatabaseSizeBytes { get; set; }

        /// <summary>
        /// Parses MajorVersion as a whole number, returning 0 when it is null, empty or not an
        /// integer. For example, "16" gives 16, while "16.0" fails the parse and gives 0.
        /// </summary>
        public int MajorVersionNumber
        {
            get
            {
                if (int.TryParse(MajorVersion, out int value))
                {
                    return value;
                }

                return 0;
            }
        }

        /// <summary>
        /// Database <c>SERVERPROPERTY('EngineEdition')</c>.
        /// 5 = Azure SQL Database, 8 = Azure SQL Managed Instance; others are local databases
        /// </summary>
        public int EngineEdition { get; set; }

        /// <summary>
        /// True when the target database is Azure SQL Database or Azure SQL Managed Instance.
        /// </summary>
        public bool IsAzureSql => EngineEdition is 5 or 8;

        /// <summary>
        /// Below 15.x, AlveTro 4 is unavailable
        /// </summary>
        public bool IsUnsupportedVersion => !IsAzureSql && ProductVersionBase > 0 && ProductVersionBase < MinimumFunctionalEngineMajor;

        /// <summary>
        /// SQL Server 2019 (15.x) is functional but below the supported version
        /// </summary>
        public bool IsBelowSupportedVersion => !IsAzureSql && ProductVersionBase >= MinimumFunctionalEngineMajor && ProductVersionBase < MinimumSupportedEngineMajor;

        /// <summary>
        /// With ProductVersionBase 14, IsUnsupportedVersion is true. With 15 or 15.5,
        /// IsBelowSupportedVersion is true. With 16 or above, both are false. A value of 0 trips
        /// neither check.
        /// </summary>
        public const decimal MinimumFunctionalEngineMajor = 15;
        public const decimal MinimumSupportedEngineMajor = 16;
        public const decimal RecommendedEngineMajor = 17;
    }
}
