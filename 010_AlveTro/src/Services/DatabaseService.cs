using Dapper;
using Dapper.FastCrud;
using Dapper.FastCrud.Configuration.StatementOptions.Builders;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using System.ServiceProcess;
using TimeoutException = System.TimeoutException;
using System.Text;
using AlveTro;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Helpers;
using AlveTro.Helper;
using AlveTro.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Data.SqlClient;
using Velopack;

namespace AlveTro.Services;

public class DatabaseService : IImportDatabaseService, IDisposable
{
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly ApplicationSettingsService applicationSettingsService;
    private readonly AlveTroDbContextFactory dbContextFactory;
    private readonly ILogger<DatabaseService> logger;
    private readonly IGlobalFileConfigService globalFileConfigService;
    private readonly IProgressUpdaterService progressUpdater;
    
    // Semaphore for instance-level coordination (prevents duplicate checks within same app instance)
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _scriptExecutionLocks = new();
    
    private const int SemaphoreTimeoutMs = 300000; // 5 minutes timeout for semaphore operations

    private readonly ConcurrentDictionary<string, SemaphoreSlim> _sqlTimeoutLocks = new();

    private bool _disposed;

    // Validation lock to ensure only one validation executes at a time
    private readonly SemaphoreSlim _validationLock = new(1, 1);
    
    // Flag to track if we've checked for SqlTimeouts table
    private bool CheckedSqlTimeoutsTable = false;
    private (string ServerName, int MajorVersion)? sqlServerMajorVersion;

    private SQLServerVersionResult sQLServerVersionDetails;

    // Cached connection validation result keyed by connection string
    // Reset when connection changes to force re-validation
    private string? validatedConnectionString;

    // Store grouping flag, can be changed via UI
    // Reset when ResetCachesForDatabaseChange() is called
    // Used to pivot main table name between StoreGroup_X_mainTable and mainTable
    private bool? _useStoreGrouping;
    
    // Single main table grain flag, cached until ResetCachesForDatabaseChange() is called
    private bool? _useSingleMainTable;

    // Flag to track if we've checked main table store lists
    private bool checkedmainTableStoreLists;

    private static StringBuilder? sqlBlock;
    
    // In-memory cache for SHA256 hashes to avoid redundant calculations
    private readonly ConcurrentDictionary<string, string> _sqlHashCache = new();
    
    // Semaphore for SqlTimeouts table creation
    private readonly SemaphoreSlim _sqlTimeoutsTableLock = new(1, 1);
    
    // Semaphore to guard main table StoreNumber update
    private readonly SemaphoreSlim _mainTableStoreNumbersLock = new(1, 1);

    // Track normalized main tables to avoid repeated updates
    private readonly HashSet<string> _storeNumbersNormalizedTables = new(StringComparer.OrdinalIgnoreCase);

    // Maximum retry count for SQL operations
    private const int MaxRetryCount = 3;

    // Maximum command timeout in seconds (1 hour for SQL Server)
    private const int MaxCommandTimeout = 3600;
    
    // Maximum retry count for deadlock/timeout errors
    private const int DeadlockRetryCount = 3;

    // Semaphore for schema modification (DDL) operations
    private readonly SemaphoreSlim _schemaModificationLock = new(1, 1);

    // Semaphores for synchronizing table rename operations
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _tableRenameLocks = new();
    
    // Semaphores for synchronizing data update operations
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _dataUpdateLocks = new();
    
    // SQL Server service names
    private const string SQL_SERVER_SERVICE = "MSSQLSERVER";
    private const string SQL_BROWSER_SERVICE = "SQLBrowser";
    private const string SQL_NAMED_INSTANCE_PREFIX = "MSSQL$";

    private string _importExclude = string.Empty;

    private SQLServerStatus sqlServerStatus;

    List<string> storeNumberList = [];

    private readonly Lock _sqlBlockLock = new();
    private readonly List<string> groupList = [];
    public DatabaseService(
        ILogger<DatabaseService> logger,
        IGlobalFileConfigService globalFileConfigService,
        ApplicationSettingsService applicationSettingsService,
        IProgressService progressService,
        AlveTroDbContextFactory dbContextFactory,
        IConnectionStringProvider connectionStringProvider
    )
    {
        
        this.dbContextFactory = dbContextFactory;
        progressUpdater = progressService.GetProgressUpdaterConfiguration("DatabaseService").Item1;

        this.connectionStringProvider = connectionStringProvider;

        this.logger = logger;
        this.applicationSettingsService = applicationSettingsService;
        this.globalFileConfigService = globalFileConfigService;
        
    }

    #region IImportDatabaseService

    List<TEntity> IImportDatabaseService.Query<TEntity>(string sql, object? param, int commandTimeout) =>
        Query<TEntity>(sql, param, commandTimeout, false);

    Task<List<TEntity>> IImportDatabaseService.QueryAsync<TEntity>(string sql, object? param, int commandTimeout) =>
        QueryAsync<TEntity>(sql, param, commandTimeout, false);

    TEntity IImportDatabaseService.QueryFirstOrDefault<TEntity>(string sql, object? param, int commandTimeout) =>
        QueryFirstOrDefault<TEntity>(sql, param, commandTimeout);

    Task<TEntity> IImportDatabaseService.QueryFirstOrDefaultAsync<TEntity>(string sql, object? param, int commandTimeout) =>
        QueryFirstOrDefaultAsync<TEntity>(sql, param, commandTimeout);

    Task<TEntity> IImportDatabaseService.QueryFirstAsync<TEntity>(string sql, object? param, int commandTimeout) =>
        QueryFirstAsync<TEntity>(sql, param, commandTimeout);

    TEntity IImportDatabaseService.ExecuteScalar<TEntity>(string sql, object? param, int? commandTimeout) =>
        ExecuteScalar<TEntity>(sql, param, null, commandTimeout, null);

    Task<TEntity> IImportDatabaseService.ExecuteScalarAsync<TEntity>(string sql, object? param, int? commandTimeout) =>
        ExecuteScalarAsync<TEntity>(sql, param, null, commandTimeout, null);

    int IImportDatabaseService.Execute(string sql, object? param, IDbTransaction? transaction, int? commandTimeout, CommandType? commandType) =>
        Execute(sql, param, transaction, commandTimeout, commandType);

    Task<int> IImportDatabaseService.ExecuteAsync(string sql, object? param, IDbTransaction? transaction, int? commandTimeout, CommandType? commandType) =>
        ExecuteAsync(sql, param, transaction, commandTimeout, commandType);

    Task<int> IImportDatabaseService.ExecuteWithRetryAsync(string sql, object? param, int commandTimeout, bool skipTimeout) =>
        ExecuteWithRetryAsync(sql, param, commandTimeout, skipTimeout);

    Task<Result<int>> IImportDatabaseService.ExecuteNonQueryAsync(string commandText, Dictionary<string, object>? parameters) =>
        ExecuteNonQueryAsync(commandText, parameters);

    TEntity IImportDatabaseService.Insert<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions) =>
        Insert(entity, statementOptions);

    Task<TEntity> IImportDatabaseService.InsertAsync<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions) =>
        InsertAsync(entity, statementOptions);

    bool IImportDatabaseService.Update<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions) =>
        Update(entity, statementOptions);

    Task<bool> IImportDatabaseService.UpdateAsync<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions) =>
        UpdateAsync(entity, statementOptions);

    bool IImportDatabaseService.Delete<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions) =>
        Delete(entity, statementOptions);

    Task<bool> IImportDatabaseService.DeleteAsync<TEntity>(TEntity entity, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions) =>
        DeleteAsync(entity, statementOptions);

    IEnumerable<TEntity> IImportDatabaseService.Find<TEntity>(Action<IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>>? statementOptions) =>
        Find(statementOptions);

    Task<IEnumerable<TEntity>> IImportDatabaseService.FindAsync<TEntity>(Action<IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>>? statementOptions) =>
        FindAsync(statementOptions);

    Task<bool> IImportDatabaseService.TableExistsAsync(string tableName) => TableExistsAsync(tableName);

    Task<bool> IImportDatabaseService.DropTableAsync(string tableName, string tableSchema) => DropTableAsync(tableName, tableSchema);

    Task<bool> IImportDatabaseService.DropTableIfColumnDoesntExistAsync(string tableName, string columnName, string tableSchema) =>
        DropTableIfColumnDoesntExistAsync(tableName, columnName, tableSchema);

    Task<bool> IImportDatabaseService.ExecuteDatabaseScriptAsync(string sql) => ExecuteDatabaseScriptAsync(sql);

    Task<GetSpecificRSCResponse> IImportDatabaseService.GetSpecificRSCAsync(string storeNumber) =>
        GetSpecificRSCAsync(storeNumber, false);

    Task<GetSpecificRSCResponse> IImportDatabaseService.GetSpecificRSCAsync(string storeNumber, bool storeNumberIsVendorNumber) =>
        GetSpecificRSCAsync(storeNumber, storeNumberIsVendorNumber);

    string IImportDatabaseService.ActiveConnectionString => ActiveConnectionString ?? "";

    List<string> IImportDatabaseService.StoresToExclude => StoresToExclude;

    string IImportDatabaseService.ImportExclude
    {
        get => ImportExclude;
        set => ImportExclude = value;
    }

    bool IImportDatabaseService.UseStoreGrouping => UseStoreGrouping;

    bool IImportDatabaseService.UseMySqlImportManager => UseMySqlImportManager;

    bool IImportDatabaseService.UseStoreManagerInfo => UseStoreManagerInfo;

    #endregion IImportDatabaseService

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        if (disposing)
        {
            // Dispose semaphores
            foreach (var sem in _scriptExecutionLocks.Values)
                sem?.Dispose();
            _scriptExecutionLocks.Clear();
            
            foreach (var sem in _sqlTimeoutLocks.Values)
                sem?.Dispose();
            _sqlTimeoutLocks.Clear();
            
            foreach (var sem in _tableRenameLocks.Values)
                sem?.Dispose();
            _tableRenameLocks.Clear();
            
            foreach (var sem in _dataUpdateLocks.Values)
                sem?.Dispose();
            _dataUpdateLocks.Clear();
            
            _validationLock?.Dispose();
            _schemaModificationLock?.Dispose();
            _sqlTimeoutsTableLock?.Dispose();
            _mainTableStoreNumbersLock?.Dispose();
        }

        _disposed = true;
    }

    /// <summary>
    /// The ImportExclude setting; for OXFORD the pipes are removed from it once
    /// </summary>
    public string ImportExclude
    {
        get
        {
            // An empty cached value is read again on every access, so a truly empty setting
            // reaches the settings store each time.
            if (string.IsNullOrEmpty(_importExclude))
            {
                _importExclude = applicationSettingsService.GetValue(ApplicationSettingKey.ImportExclude, string.Empty);
                // One-time migration for OXFORD. Pipes are removed and a flag is stored, so a
                // later value containing pipes is kept as it is.
                if (applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.OXFORD &&
                    applicationSettingsService.GetValue(ApplicationSettingKey.ForceUpgrade_WriteOutImportExcludeWithOutPipes, false) == false)
                {
                    // remove all "|" char, everyother character to string, and set it as the new value
                    // XXX;YYY| becomes XXXYYY
                    var val = new string(_importExclude.Replace("|", "").ToCharArray());
                    applicationSettingsService.SetValue(ApplicationSettingKey.ImportExclude, val);
                    applicationSettingsService.SetValue(ApplicationSettingKey.ForceUpgrade_WriteOutImportExcludeWithOutPipes, true.ToString());
                    _importExclude = val;
                }
            }
            return _importExclude;
        }
        set
        {
            // Null is stored as an empty string, so readers never see null.
            if (value == null)
            {
                applicationSettingsService.SetValue(ApplicationSettingKey.ImportExclude, string.Empty);
                _importExclude = string.Empty;
            }
            else
            {
                applicationSettingsService.SetValue(ApplicationSettingKey.ImportExclude, value);
                _importExclude = value;

            }
        }
    }

    /// <summary>
    /// Resets all cached flags that depend on the current database
    /// Call this when switching between databases (e.g., test "LY2025" vs live)
    /// </summary>
    public void ResetCachesForDatabaseChange()
    {
        // Reset cached flags
        _useStoreGrouping = null;
        // _useSingleMainTable is cleared along with grouping because both are per-database
        // settings cached in fields.
        _useSingleMainTable = null;
        _importExclude = string.Empty;
        // Cleared so that StoreNumber normalisation runs again on the tables of the new database.
        _storeNumbersNormalizedTables.Clear();
        // The new database may not have the SqlTimeouts table yet.
        CheckedSqlTimeoutsTable = false;
        groupList.Clear();
        // The hash cache only maps SQL text to hashes and does not depend on the database. It is
        // cleared here with the other caches.
        _sqlHashCache.Clear(); // Clear SHA256 hash cache
        // Clear cached store lists so they're rebuilt for new database
        storeNumberList = [];
        checkedmainTableStoreLists = false;

        // Clear connection validation cache - new database needs re-validation
        validatedConnectionString = null;
    }
    
    /// <summary>
    /// Event raised when the active SQL connection changes.
    /// </summary>
    public event EventHandler? ConnectionChanged;

    /// <summary>
    ///     Set the active database connection (Connection String) and SQL Server instance.
    ///     Raises the ConnectionChanged event when the connection is successfully changed.
    /// </summary>
    public async Task SetActiveConnectionAsync(string serverName, string databaseName, string userName = null!, string password = null!)
    {
        if (string.IsNullOrWhiteSpace(serverName))
        {
            throw new ArgumentException("Server name cannot be empty.", nameof(serverName));
        }

        if (string.IsNullOrWhiteSpace(databaseName))
        {
            throw new ArgumentException("Database name cannot be empty.", nameof(databaseName));
        }

        var builder = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = databaseName,
            ConnectTimeout = 5,
            TrustServerCertificate = true
        };

        // Integrated security is used unless both user name and password are given. A user name
        // without a password is ignored.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.IntegratedSecurity = false;
            builder.UserID = userName;
            builder.Password = password;
        }

        // Just update the state of the singleton provider
        await connectionStringProvider.SetActiveConnectionString(builder.ConnectionString);

        // Only server and database are logged, never the credentials.
        logger.LogInformation("Active connection changed to {Server}/{Database}", serverName, databaseName);
        
        // Notify listeners that the connection has changed
        ConnectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public string ActiveConnectionString => connectionStringProvider.ActiveConnectionString;

    /// <summary>
    /// Gets the SQL Server major version number from the active connection (e.g. 16 for SQL Server 2022, 14 for 2017).
    /// Used to pick a compatibility level the connected server can actually run.
    /// </summary>
    public async Task<int?> GetSqlServerMajorVersionAsync()
    {
        var connectionString = ActiveConnectionString;
        // The cache entry's ServerName holds the full connection string. Any change to it,
        // including the database or credentials, reads the version again.
        if (sqlServerMajorVersion is { } cached
            && cached.ServerName == connectionString)
        {
            return cached.MajorVersion;
        }

        try
        {
            await using SqlConnection connection = new(connectionString);
            var version = await connection.ExecuteScalarAsync<int?>(
                "SELECT CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), 4) AS int)",
                commandTimeout: 15);
            // A null result is not cached, so a failed read is tried again on the next call.
            if (version is { } value)
            {
                sqlServerMajorVersion = (connectionString, value);
            }

            return version;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "GetSqlServerMajorVersionAsync: could not read the SQL Server version");
            // Errors give null, the same as an unknown version, so callers have to treat null as
            // not known.
            return null;
        }
    }

    public string ActiveSqlServerName => connectionStringProvider.ActiveServerName;
    
    public string ActiveDatabaseName => connectionStringProvider.ActiveDatabaseName;
    
    public SQLServerVersionResult SQLServerVersionDetails
    {
        get
        {
            // Only a successful non-null read is cached. Failures query again on the next access
            // and return an empty result object.
            if (sQLServerVersionDetails == null)
            {
                try
                {
                    var sql = MeltaNex.GetSQLServerVersionDetailsSql();
                    var results = Query<SQLServerVersionResult>(sql, skipTimeout: false);
                    sQLServerVersionDetails = results?.FirstOrDefault();
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error retrieving SQL Server version details");
                }
            }
            return sQLServerVersionDetails ?? new SQLServerVersionResult();
        }
    }

    /// <summary>
    /// Gets the database size in bytes for the current database
    /// </summary>
    public async Task<long> GetDatabaseSizeBytesAsync()
    {
        await using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        // Sizes are counted in 8 KB pages, and type 0 covers data files only, without the log. For
        // example, 1280 pages × 8192 = 10,485,760 bytes.
        const string sql = @"SELECT CAST(SUM(CAST(size AS BIGINT)) * 8192 AS BIGINT) FROM sys.database_files WHERE type = 0";
        return await connection.QueryFirstOrDefaultAsync<long>(sql);
    }


    /// <summary>
    ///     Ensures the database compatibility level matches the highest level supported by the connected SQL Server.
    /// </summary>
    public async Task<bool> EnsureMaxCompatibilityLevelAsync()
    {
        try
        {
            // Get server major version
            const string checkVersionSql = @"
DECLARE @serverVersionMajor INT = CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR), 4) AS INT);
DECLARE @maxCompat INT;

SET @maxCompat =
    CASE
        -- Azure SQL (Database/MI) reports ProductVersion 12.0.x, which is unrelated to the boxed
        -- version ladder; its engine supports compatibility level 160.
        WHEN CAST(SERVERPROPERTY('EngineEdition') AS INT) IN (5, 8) THEN 160
        WHEN @serverVersionMajor >= 16 THEN 160
        WHEN @serverVersionMajor = 15 THEN 150
        WHEN @serverVersionMajor = 14 THEN 140
        WHEN @serverVersionMajor = 13 THEN 130
        WHEN @serverVersionMajor = 12 THEN 120
        WHEN @serverVersionMajor = 11 THEN 110
        WHEN @serverVersionMajor = 10 THEN 100
        ELSE 90
    END;

DECLARE @currentCompat INT = CAST(DATABASEPROPERTYEX(DB_NAME(), 'CompatibilityLevel') AS INT);

IF @currentCompat < @maxCompat
BEGIN
    DECLARE @sql NVARCHAR(MAX) = 
        'ALTER DATABASE [' + DB_NAME() + '] SET COMPATIBILITY_LEVEL = ' + CAST(@maxCompat AS NVARCHAR) + ';';
    EXEC(@sql);
END;";

            // ALTER DATABASE needs the right permissions. A failure is logged and reported as
            // false, not thrown.
            await using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            await connection.ExecuteAsync(checkVersionSql);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to ensure maximum compatibility level for SQL Server.");
            return false;
        }
    }

    public async Task<SqlServerVersionInfoResult> GetSqlServerVersionInfoAsync()
    {
        const string sql = @"
DECLARE @sql_version_major INT = CAST(PARSENAME(CAST(SERVERPROPERTY('ProductVersion') AS NVARCHAR), 4) AS INT);
DECLARE @compatibility_level INT = CAST(DATABASEPROPERTYEX(DB_NAME(), 'CompatibilityLevel') AS INT);

SELECT 
    ServerVersionMajor = @sql_version_major,
    DatabaseName = DB_NAME(),
    CompatibilityLevel = @compatibility_level,
    IsVersionLessThan16 = CASE WHEN @sql_version_major < 16
                                AND CAST(SERVERPROPERTY('EngineEdition') AS INT) NOT IN (5, 8)
                               THEN 1 ELSE 0 END,
    IsCompatLessThan160 = CASE WHEN @compatibility_level < 160 THEN 1 ELSE 0 END;
";
        
        await using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
        // A query that returns no row throws here instead of returning null.
        return await connection.QueryFirstOrDefaultAsync<SqlServerVersionInfoResult>(sql)
               ?? throw new InvalidOperationException("Failed to retrieve SQL Server info.");
    }

    public async Task<bool> SqlConnectionIsValidAsync()
    {
        // Cache keyed by connection string - only re-validate when connection changes
        // Thread-safe check and validation (only one thread validates at a time)
        // Second check inside lock prevents race condition if another thread validated while waiting
        if (validatedConnectionString == null
            || connectionStringProvider.ActiveConnectionString == null
            || !connectionStringProvider.ActiveConnectionString.Equals(validatedConnectionString, StringComparison.OrdinalIgnoreCase))
        {
            // Only one validation runs at a time. Callers that waited check again below and reuse
            // a result produced in the meantime.
            await _validationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Double-check after acquiring lock - another thread may have validated while we waited
                if (validatedConnectionString == null
                    || connectionStringProvider.ActiveConnectionString == null
                    || !connectionStringProvider.ActiveConnectionString.Equals(validatedConnectionString, StringComparison.OrdinalIgnoreCase))
                {
                    var result = await ValidateConnectionAsync();
                    // A failed validation stores null, so the next call opens a connection again
                    // instead of caching the failure.
                    validatedConnectionString = result ? connectionStringProvider.ActiveConnectionString : null;
                    return result;
                }
            }
            finally
            {
                _validationLock.Release();
            }
        }
        // Reached both when the cached validation still applies and when a waiting thread finds
        // that another thread validated.
        return true; // Connection string hasn't changed, validation still valid
    }
    public string SQLDataPath
    {
        get
        {
            using (var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                // Takes the directory part of master.mdf's physical path by cutting before the
                // file name. The connection created above is not used, because Query opens its
                // own.
                var sql = @"SELECT SUBSTRING(physical_name, 1, CHARINDEX(N'master.mdf', LOWER(physical_name)) - 1) FROM master.sys.master_files WHERE database_id = 1 AND file_id = 1";
                return Query<string>(sql)?.FirstOrDefault();
            }
        }
        set
        {
            // Only an existing directory is saved. The getter reads the server's path and does not
            // return this saved value.
            if (!string.IsNullOrEmpty(value) && Directory.Exists(value))
            {
                applicationSettingsService.SetValue(ApplicationSettingKey.SQLDataPath, value);
            }
        }
    }




    /// <summary>
    /// Gets or sets the list of stores to exclude from processing operations.
    /// The list is parsed from the ImportExclude setting.
    /// </summary>
    public List<string> StoresToExclude
    {
        get
        {
            var storesToExclude = new List<string>();

            try
            {
                if (!string.IsNullOrEmpty(ImportExclude))
                {
                    if (applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.OXFORD)
                    {
                        if (ImportExclude.Contains('|'))
                        {
                            // OXFORD values that still contain pipes are split on them, and empty
                            // entries are dropped: "A|B|" gives ["A", "B"].
                            foreach (var entry in ImportExclude.Split('|').Where(s => s.Length > 0))
                                storesToExclude.Add(entry.Trim());
                        }
                        else
                        {
                            // store numbers are stored in ImportExclude string as single characters
                            foreach (var excludedStore in ImportExclude)
                            {
                                storesToExclude.Add(excludedStore.ToString());
                            }
                        }
                    }
                    else
                    {
                        //ex: Import Exclude String: "1|02|003"  -> list of strings: ["1", "2", "3"]
                        var excludedStoreStrList = ImportExclude.Split('|').ToList();
                        foreach (var storeStr in excludedStoreStrList)
                        {
                            // Trims leading zeros but keeps one digit: "003" gives "3", "000"
                            // gives "0".
                            storesToExclude.Add(storeStr.TrimStart('0').PadLeft(1, '0'));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error parsing stores to exclude from ImportExclude setting");
            }
            return storesToExclude;
        }
        set
        {
            if (value == null)
            {
                // A null list stores an empty setting and clears the cached _importExclude.
                applicationSettingsService.SetValue(ApplicationSettingKey.ImportExclude, string.Empty);
                _importExclude = string.Empty;
                return;
            }

            // remove surrounding and embedded spaces before storing
            var importExcludeFormattedValue = value.Select(x => x.Trim().Replace(" ", string.Empty)).ToList();
            
            const string delimiter = "|";
            // Stored through ImportExclude, which also refreshes the _importExclude cache.
            ImportExclude = string.Join(delimiter, importExcludeFormattedValue);
        }
    }


    /// <summary>
    ///     Return a list of main table names to search (either store/group specific or "mainTable")
    /// </summary>
    /// <param name="groupTablesOnly"></param>
    /// <returns></returns>
    public List<string> MainTableNameList(bool groupTablesOnly = false)
    {
        try
        {
            var primaryVendorType = applicationSettingsService == null
                ? default(VendorTypeEnum)
                : applicationSettingsService.PrimaryVendorType;
            var posSystemType = applicationSettingsService?.PointOfSaleSystem?.PointOfSaleSystemType;
            // For some vendor and POS combinations the caller's groupTablesOnly is overridden.
            if (MainTableSelectionPolicy.ForcesGroupTablesOnly(primaryVendorType, posSystemType.GetValueOrDefault(),
                    applicationSettingsService?.PrimaryStore?.StoreNumber))
            {
                // some vendor and POS types only ever search the store group tables
                groupTablesOnly = true;
            }

            var useSingleMainTable = UseSingleMainTable;
            var useStoreGrouping = UseStoreGrouping;
            // list of table names like: StoreGroup_A_mainTable, StoreGroup_B_mainTable, etc.
            var groupMainTableList = new List<string>();
            // list of table names like: mainTable, StoreGroup_A_mainTable, StoreGroup_B_mainTable, etc.
            var mainTableList = new List<string>();
            try
            {
                // The INFORMATION_SCHEMA queries run only when the policy needs them, so
                // single-table mode can be decided without a round trip.
                if (MainTableSelectionPolicy.NeedsGroupTablesQuery(useSingleMainTable, useStoreGrouping, groupTablesOnly))
                {
                    groupMainTableList = (Query<string>(
                        "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME Like 'StoreGroup%mainTable'") ?? []).ToList();
                }

                if (MainTableSelectionPolicy.NeedsAllMainTablesQuery(useSingleMainTable, useStoreGrouping, groupTablesOnly, groupMainTableList.Count))
                {
                    mainTableList = (Query<string>(
                        "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME Like '%mainTable'") ?? []).ToList();
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error querying main table names from INFORMATION_SCHEMA");
            }

            var selection = MainTableSelectionPolicy.Choose(useSingleMainTable, SingleMainTableName, useStoreGrouping,
                groupTablesOnly, groupMainTableList, mainTableList);

            // Grouping is on but no group table exists, so per-store tables are used. The warning
            // is repeated on every call until groups are defined.
            if (selection.Source == MainTableSource.GroupingFallback)
            {
                logger.LogWarning(
                    "Store grouping is enabled but no StoreGroup_*_mainTable exists — using the {Count} per-store main table(s) instead: {Tables}. Define store groups in Options or turn Use Store Grouping off (MM-1399).",
                    selection.Tables.Count, string.Join(", ", selection.Tables));
            }

            return selection.Tables;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting main table name list");
            // Any failure yields an empty list, not "mainTable".
            return [];
        }
    }
    
    /// <summary>The active database's point-of-sale system, as the application settings hold it.</summary>
    public PointOfSaleSystem PointOfSaleSystem => applicationSettingsService.PointOfSaleSystem;

    /// <summary>
    ///     The Better option is to make this not a field, but a real ApplicationSetting
    ///     MostStoresUseGroups for example, it is commonly true for main stores but not small stores
    /// </summary>
    public bool UseStoreGrouping
    {
        get
        {
           
            if (_useStoreGrouping == null)
            {
                // Read once per database, then served from the field until it is reset or set.
                _useStoreGrouping = applicationSettingsService.GetValue(ApplicationSettingKey.UseStoreGrouping, false);
            }
            return (bool)_useStoreGrouping;
        }
        set
        {

            _useStoreGrouping = value;
            applicationSettingsService.SetValue(ApplicationSettingKey.UseStoreGrouping, value.ToString());
        }
    }

    /// <summary>
    ///     Name of the single mastered main table when UseSingleMainTable is on (MM-1389): the
    ///     POS-specific {POSType}Main name (e.g. XeroMain) for POS types that declare one, else the
    ///     shared mainTable. Read live from ApplicationSettings, not a cached field (MM-1399).
    /// </summary>
    public string SingleMainTableName =>
        SingleMainTablePolicy.SingleMainTableName(applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemType);

    /// <summary>
    ///     When true, every store/group lives in one mastered main table (MM-1389, MM-1399);
    ///     UseStoreGrouping keeps its POS-integration meaning. The setting is cached until
    ///     ResetCachesForDatabaseChange() is called. Returns false where the POS type does not
    ///     support a single main table (see SingleMainTablePolicy.IsSupported).
    /// </summary>
    public bool UseSingleMainTable
    {
        get
        {
            // An unsupported POS type always gives false, whatever is stored and even after the
            // setter runs.
            if (!SingleMainTablePolicy.IsSupported(
                    applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemType, UseMySqlCompass))
            {
                return false;
            }

            if (_useSingleMainTable == null)
            {
                // An older setting is used as the default, so existing configurations keep their
                // mode until the new key is written.
                var legacy = applicationSettingsService.GetValue(ApplicationSettingKey.UseFourMainTables, false);
                _useSingleMainTable = applicationSettingsService.GetValue(ApplicationSettingKey.UseSingleMainTable, legacy);
            }
            return (bool)_useSingleMainTable;
        }
        set
        {
            _useSingleMainTable = value;
            applicationSettingsService.SetValue(ApplicationSettingKey.UseSingleMainTable, value.ToString());
        }
    }

    /// <summary>
    ///     Strips store-routing filter keys from a main-table query filter set when single-table mode
    ///     is on (MM-1399), where one main table holds every store and a StoreNumber/StoreGroup WHERE
    ///     predicate would match nothing.
    ///     This overload resolves the live UseSingleMainTable flag.
    /// </summary>
    public void RemoveStoreRoutingFilters(Dictionary<string, List<string>> filters) =>
        AlveTro.Common.Constants.StoreRoutingFilterPolicy.RemoveStoreRoutingFilters(filters, UseSingleMainTable);

    /// <summary>
    ///     RESOLVED-TABLES overload (MM-1399). Strips store-routing keys from filters the caller is
    ///     about to apply to the exact tables in resolvedTables, as returned by GetMainTablesToSearchAsync.
    /// </summary>
    public void RemoveStoreRoutingFilters(Dictionary<string, List<string>> filters, IEnumerable<string> resolvedTables) =>
        AlveTro.Common.Constants.StoreRoutingFilterPolicy.RemoveStoreRoutingFilters(filters, resolvedTables);

    /// <summary>
    ///     Registers a handler that is invoked whenever SqlServerStatus is updated.
    /// </summary>
    /// <param name="handler">The handler to invoke with the new status.</param>
    public void SubscribeToUpdates(Action<SQLServerStatus>? handler)
    {
        // Each handler is added only once, and null is ignored. There is no way to unsubscribe
        // here.
        if (handler != null && !_statusUpdatedHandlers.Contains(handler))
        {
            _statusUpdatedHandlers.Add(handler);
        }
    }


    public List<string> StoreNumberList
    {
        get
        {


            // return stored list if already populated
            if (storeNumberList == null || storeNumberList.Count == 0)
            {
                // use the async method in a blocking way (consider making this method async to avoid this)
                storeNumberList = Task.Run(() => GetStoreNumberListAsync()).GetAwaiter().GetResult();
            }

            return storeNumberList;
        }
        set
        {
            storeNumberList = value;
        }
    }


    public bool UseMySqlImportManager
    {
        get
        {
            // Always false outside MYSQOMPASS, whatever is stored.
            if(applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.MYSQOMPASS)
            {
                return false;
            }
            return applicationSettingsService.GetValue(ApplicationSettingKey.UseMySqlImportManager, false);
        }
        set
        {
            applicationSettingsService.SetValue(ApplicationSettingKey.UseMySqlImportManager,
                value.ToString());
        }
    }

    /// <summary>
    /// MM-1402: Use the new Store Manager Infomation table
    /// </summary>
    public bool UseStoreManagerInfo
    {
        get
        {
            return applicationSettingsService.GetValue(ApplicationSettingKey.UseStoreManagerInfo, false);
        }
        set
        {
            applicationSettingsService.SetValue(ApplicationSettingKey.UseStoreManagerInfo,
                value.ToString());
        }
    }

    public async Task<List<string>> GetStoreNumberListAsync()
    {
        // The StoreManagerInfo path applies only when grouping is off. An empty result falls
        // through to ImportProcessing.
        if (UseMySqlImportManager && !UseStoreGrouping)
        {
            var useMySql = UseStoreManagerInfo;
            // Wilson does not support UseMySqlImportManager
            var storeManagerInfoList = (await QueryAsync<StoreManagerInfo>("SELECT * FROM [" + (useMySql ?  "StoreManagerInfo" : "MySqlStoreManagerInfo") + "] WHERE DeleteDate IS NULL AND Excluded = 0") ?? [])
                .Where(x => x.EffectiveStoreKey.Length > 0).ToList();

            if (storeManagerInfoList.Count > 0) // if store manager info is in database
            {
                // Use the import manager (POS) store number, not the user-facing `num`: the main-table
                // names and per-store filtering are built from the import manager store number.
                storeNumberList = [.. storeManagerInfoList.Select(x => x.EffectiveStoreKey).OrderBy(x => x, new AlphanumComparator()).Select(x => StoreNumberHelper.SafeTrimLeadingZero(x)).Distinct()];
                return storeNumberList;
            }

            // if no store manager info in database, fall through to the ImportProcessing store numbers
        }

        // Read the store numbers of the active POS type from ImportProcessing
        var storeNumbersFromDatabase = await GetStoreNumbersFromDatabaseAsync();
        storeNumbersFromDatabase = StoreNumberHelper.NormalizeStoreNumbers(storeNumbersFromDatabase);

        if (ShouldCheckMainTableStores())
        {
            storeNumbersFromDatabase = FilterByMainTableStores(storeNumbersFromDatabase);
        }

        // The exclude comparison is an exact string match. It happens after normalisation, so
        // exclusions need the trimmed form.
        if (StoresToExclude?.Count > 0)
        {
            storeNumbersFromDatabase = [.. storeNumbersFromDatabase.Except(StoresToExclude)];
        }
        // will write out string like "02" as "2"
        return [.. storeNumbersFromDatabase.OrderBy(x => x, new AlphanumComparator()).Select(x => StoreNumberHelper.SafeTrimLeadingZero(x)).Distinct()];

    }


    public string GrainScopeSql(string mainTableName, string prefix = "")
    {
        // Only single main tables get a grain predicate. Per-store and group tables return empty,
        // which callers must accept.
        if (!SingleMainTablePolicy.IsSingleMainTable(mainTableName))
        {
            return string.Empty;
        }

        return SingleMainTablePolicy.GrainScopeSql(UseStoreGrouping, prefix);
    }

    /// <summary>
    /// Given a full main table name it returns the store or group (second underscore-separated) name.
    /// Single-table mode (MM-1389) returns empty — the store is in each row's StoreNumber column.
    /// </summary>
    public string GetStoreOrGroupNameFromTableName(string mainTableName)
    {
        if (SingleMainTablePolicy.IsSingleMainTable(mainTableName))
        {
            return string.Empty;
        }

        // Returns the text between the first and second underscore: "POS_142_mainTable" gives
        // "142". A name without an underscore gives empty.
        if (mainTableName.Contains('_'))
        {
            return mainTableName.Split('_')[1];
        }

        return string.Empty;
    }


    /// <summary>
    /// Whether the store numbers should be checked against the existing main tables.
    /// </summary>
    /// <returns>True if store numbers should be checked</returns>
    private bool ShouldCheckMainTableStores()
    {
        // Checked only while the store lists have not been filtered yet, and only for POS types
        // that use per-store main tables.
        return !checkedmainTableStoreLists && applicationSettingsService?.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber) == true;
    }

    /// <summary>
    /// Filter out stores that don't have main tables
    /// </summary>
    /// <param name="storeNumbers">List of all store numbers</param>
    /// <returns>Filtered list of store numbers that have main tables</returns>
    private List<string> FilterByMainTableStores(List<string> storeNumbers)
    {
        // Remove stores from select list that do not have main tables in list
        var mainTableNamesLocal = MainTableNameList(true);
        var updatedStoreNumbers = storeNumbers.ToList();
        
        
        
        // Add stores that already have a main table
        foreach (var mainTableName in mainTableNamesLocal.Where(x => x != "mainTable"))
        {
            var storeNumber = StoreNumberHelper.SafeTrimLeadingZero(GetStoreOrGroupNameFromTableName(mainTableName));
            if (!updatedStoreNumbers.Contains(storeNumber))
            {
                updatedStoreNumbers.Add(storeNumber);
            }
        }
        
        // Keeps only stores that have a table named {POS}_{store}_mainTable. Stores taken from
        // group or other table names drop out here unless such a table exists.
        updatedStoreNumbers.RemoveAll(store => !mainTableNamesLocal.Contains(applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemTypeName+ "_"+store + "_mainTable"));

        // The flag is set once per database. Later list rebuilds skip this filter until
        // ResetCachesForDatabaseChange.
        checkedmainTableStoreLists = true;
        return updatedStoreNumbers;
    }


    private async Task<List<string>> GetStoreNumbersFromDatabaseAsync()
    {
        var importProcessingList = (await FindAsync<ImportProcessing>(x =>
            x.Where($"POSName=@POSName")
                .WithParameters(new { POSName = applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemTypeName })))?.ToList();
        if (importProcessingList?.Count > 0)
        {
            // Blank numbers and wildcard entries containing '*' are dropped. Numbers are trimmed
            // before Distinct, so " 5" and "5" count once.
            return [.. importProcessingList
                .Where(x => x != null &&
                            !string.IsNullOrEmpty(x.POSStoreNumber))
                .Select(x => x.POSStoreNumber.Trim())
                .Distinct()
                .Where(x => !string.IsNullOrEmpty(x) && !x.Contains('*'))];
        }
        return new List<string>();
    }



    #region SQL Execution

    public void AddToBlock(string sql, bool newBlock = false)
    {
        // sqlBlock is static, so all instances share one batch, and the lock is per instance.
        // newBlock drops anything queued so far.
        using (_sqlBlockLock.EnterScope())
        {
            if (sqlBlock == null || newBlock)
            {
                sqlBlock = new StringBuilder();
            }

            sqlBlock.AppendLine(sql);
        }
    }

    public int ExecuteBlock()
    {
        // -1 also means "nothing queued", the same value Execute returns on failure.
        var sql = TakeBlock();
        return sql == null ? -1 : Execute(sql, commandTimeout: 300);
    }

    public async Task<int> ExecuteBlockAsync()
    {
        var sql = TakeBlock();
        if (sql == null)
        {
            return -1;
        }

        // Use async version to avoid blocking the UI thread
        return await ExecuteAsync(sql, commandTimeout: 300).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the queued block and clears it under the lock, before the slow execute, so lines
    /// added meanwhile queue into a fresh batch. Null when nothing is queued.
    /// </summary>
    private string? TakeBlock()
    {
        using (_sqlBlockLock.EnterScope())
        {
            if (sqlBlock == null || sqlBlock.Length == 0)
            {
                return null;
            }

            var sql = sqlBlock.ToString();
            sqlBlock = new StringBuilder();
            return sql;
        }
    }

    public async Task<bool> ExecuteDatabaseScriptAsync(string sql)
    {
        try
        {
            if (string.IsNullOrEmpty(sql))
            {
                // The exception is caught below, so an empty script is reported as false and
                // logged.
                throw new Exception("No script provided - This should not happen.");
            }

            // The whole script text is written to the information log.
            logger.LogInformation("Executing Database Script SQL: " + sql + ".");
            // NONQUERY
            await using (var db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                // Execute the SQL command using Dapper to create or alter the database.
                await db.ExecuteAsync(sql).ConfigureAwait(false);

            }
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error Executing Database Script");
            return false;
        }
    }

    public async Task<bool> DropTableIfColumnDoesntExistAsync(string tableName, string columnName, string tableSchema = "dbo")
    {
        try
        {
            // Names are bracket-quoted by doubling ']', and the existence checks use parameters.
            var quotedSchema = tableSchema.Replace("]", "]]");
            var quotedTable = tableName.Replace("]", "]]");
            string sql = $@"
IF EXISTS (
    SELECT 1 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = @TableSchema 
    AND TABLE_NAME = @TableName 
)
BEGIN
    -- Check if the column exists
    IF EXISTS (
        SELECT 1
        FROM INFORMATION_SCHEMA.COLUMNS
        WHERE TABLE_NAME = @TableName 
        AND COLUMN_NAME = @ColumnName
    )
    BEGIN
        DROP TABLE [{quotedSchema}].[{quotedTable}] 
    END
END";
            logger.LogInformation($"Attempting to drop table '{tableName}' in schema '{tableSchema}' if column '{columnName}' doesnt exist using database '{ActiveDatabaseName}'.");
            // NONQUERY
            using (IDbConnection db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                // Execute the SQL command using Dapper to create or alter the database.
                await db.ExecuteAsync(sql, new { TableSchema = tableSchema, TableName = tableName, ColumnName = columnName }).ConfigureAwait(false);
            }
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"Error dropping table '{tableName}' due to missing column '{columnName}' using database '{ActiveDatabaseName}'");
            return false;
        }
    }

    public async Task<bool> DropTableAsync(string tableName, string tableSchema = "dbo")
    {
        // Protect schema modification operations (DDL) with lock to prevent conflicts
        // DROP TABLE is a DDL operation that modifies database schema
        await _schemaModificationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var quotedSchema = tableSchema.Replace("]", "]]");
            var quotedTable = tableName.Replace("]", "]]");
            string dropSql = $@"
IF EXISTS (
    SELECT 1 
    FROM INFORMATION_SCHEMA.TABLES 
    WHERE TABLE_SCHEMA = @TableSchema 
    AND TABLE_NAME = @TableName 
)
BEGIN
    DROP TABLE [{quotedSchema}].[{quotedTable}] 
END;";

            using (IDbConnection db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                logger.LogInformation($"Attempting to drop table '{tableName}' in schema '{tableSchema}'");
                // Execute the SQL command to drop the table using Dapper.
                await db.ExecuteAsync(dropSql, new { TableSchema = tableSchema, TableName = tableName }).ConfigureAwait(false);
            }
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, $"Error dropping table '{tableName}' in schema '{tableSchema}'");
            return false;
        }
        finally
        {
            // Released in finally so a failed drop cannot block later schema changes.
            _schemaModificationLock.Release();
        }
    }


    /// <summary>
    /// Gets the active connection string
    /// </summary>

    public string ConnectionString => connectionStringProvider.ActiveConnectionString;

    /// <summary>
    ///     Creates Missing SQLTimeoutsTable
    /// </summary>
    private void CreateSqlTimeoutsTable()
    {
        
        // Fast path: if already checked, return immediately (read is atomic, no lock needed)
        if (CheckedSqlTimeoutsTable)
        {
            return;
        }
        
        // Only one thread creates the table at a time
        _sqlTimeoutsTableLock.Wait();
        try
        {
            // Double-check pattern: verify flag again after acquiring semaphore (in case another thread set it)
            if (CheckedSqlTimeoutsTable == true)
            {
                return;
            }
            
            // ensure table with date is saved for timeouts table
            Execute(MeltaNex.CreateSqlTimeoutsTable());
            CheckedSqlTimeoutsTable = true;
        }
        finally
        {
            // Critical: Always release semaphore to prevent deadlock
            _sqlTimeoutsTableLock.Release();
        }
    }

    private SqlTimeouts GetSqlTimeout(string sql, int commandTimeout)
    {
        // ensure table exists
        if (CheckedSqlTimeoutsTable == false)
        {
            CreateSqlTimeoutsTable();
        }

        // Use cached hash or compute and cache it
        var sqlHashCode = _sqlHashCache.GetOrAdd(sql, s => StringHasher.ComputeSha256Hash(s));

        // Thread-safe per-hash locking: Use SemaphoreSlim per hash code to prevent concurrent operations
        var semaphore = _sqlTimeoutLocks.GetOrAdd(sqlHashCode, _ => new SemaphoreSlim(1, 1));

        // Acquire the semaphore synchronously (for sync method)
        // This ensures only one thread queries/updates SqlTimeouts for this hash code at a time
        if (!semaphore.Wait(SemaphoreTimeoutMs))
        {
            logger.LogWarning("Timeout waiting for SqlTimeout lock for hash: {HashCode}", sqlHashCode);
            // Return default instead of falling through to query
            return new SqlTimeouts
            {
                CommandTimeout = commandTimeout == 0 ? 30 : commandTimeout,
                CreateDate = DateTime.UtcNow,
                LastUpdate = DateTime.UtcNow,
                HashCode = sqlHashCode,
                SQL = sql,
                TimeoutCount = 0
            };
        }
        try
        {
            // A commandTimeout of 0 is stored as 30 s. Nothing in this method ever stores 0.
            if (commandTimeout == 0) commandTimeout = 30;

            // Query for timeout entry (now protected by per-hash lock)
            var sqlTimeout = QueryFirstOrDefault<SqlTimeouts>(
                "SELECT * FROM SqlTimeouts WHERE HashCode = @HashCode;",
                new { HashCode = sqlHashCode });

            // If no timeout entry exists for this SQL, create one
            if (sqlTimeout == null)
            {
                // Create new timeout entry with provided timeout value
                sqlTimeout = new SqlTimeouts
                {
                    CommandTimeout = commandTimeout,
                    CreateDate = DateTime.UtcNow,
                    LastUpdate = DateTime.UtcNow,
                    HashCode = sqlHashCode,
                    SQL = sql,
                    TimeoutCount = 0
                };
                Insert(sqlTimeout);
            }
            else
            {
                // Update the command timeout only if the new command timeout is longer.
                if (commandTimeout > sqlTimeout.CommandTimeout)
                {
                    sqlTimeout.CommandTimeout = commandTimeout;
                    Update(sqlTimeout);
                }
            }

            return sqlTimeout;
        }
        catch (Exception ex)
        {
            // Log error and create fallback timeout entry
            logger.LogError(ex, "Failed to get SQL timeouts");
            
            // delete timeout with hashcode because of error and try again
            Execute("DELETE FROM SqlTimeouts WHERE HashCode = @HashCode", new SqlTimeouts { HashCode = sqlHashCode });
            // The fallback is not inserted, so retry updates made to it later do not match a
            // stored row.
            return new SqlTimeouts
            {
                CommandTimeout = commandTimeout,
                CreateDate = DateTime.UtcNow,
                LastUpdate = DateTime.UtcNow,
                HashCode = sqlHashCode,
                SQL = sql,
                TimeoutCount = 0
            };
        }
        finally
        {
            semaphore.Release();
        }
    }

    private async Task<SqlTimeouts> GetSqlTimeoutAsync(string sql, int commandTimeout)
    {
        // ensure table exists
        if (CheckedSqlTimeoutsTable == false)
        {
            // Table creation is synchronous even on the async path. The first async query per
            // database blocks briefly on it.
            CreateSqlTimeoutsTable();
        }

        // Use cached hash or compute and cache it
        var sqlHashCode = _sqlHashCache.GetOrAdd(sql, s => StringHasher.ComputeSha256Hash(s));

        // Thread-safe per-hash locking: Use SemaphoreSlim per hash code to prevent concurrent operations
        var semaphore = _sqlTimeoutLocks.GetOrAdd(sqlHashCode, _ => new SemaphoreSlim(1, 1));

        // Acquire the semaphore asynchronously (for async method)
        // This ensures only one thread queries/updates SqlTimeouts for this hash code at a time
        if (!await semaphore.WaitAsync(SemaphoreTimeoutMs).ConfigureAwait(false))
        {
            logger.LogWarning("Timeout waiting for SqlTimeout lock for hash: {HashCode}", sqlHashCode);
            // Return default instead of falling through to query
            return new SqlTimeouts
            {
                CommandTimeout = commandTimeout == 0 ? 30 : commandTimeout,
                CreateDate = DateTime.UtcNow,
                LastUpdate = DateTime.UtcNow,
                HashCode = sqlHashCode,
                SQL = sql,
                TimeoutCount = 0
            };
        }
        try
        {
            if (commandTimeout == 0) commandTimeout = 30;

            // Query for timeout entry (now protected by per-hash lock)
            var sqlTimeout = await QueryFirstOrDefaultAsync<SqlTimeouts>(
                "SELECT * FROM SqlTimeouts WHERE HashCode = @HashCode;",
                new { HashCode = sqlHashCode });

            // If no timeout entry exists for this SQL, create one
            if (sqlTimeout == null)
            {
                // Create new timeout entry with provided timeout value
                sqlTimeout = new SqlTimeouts
                {
                    CommandTimeout = commandTimeout,
                    CreateDate = DateTime.UtcNow,
                    LastUpdate = DateTime.UtcNow,
                    HashCode = sqlHashCode,
                    SQL = sql,
                    TimeoutCount = 0
                };
                await InsertAsync(sqlTimeout);
            }
            else
            {
                // Update the command timeout only if the new command timeout is longer.
                if (commandTimeout > sqlTimeout.CommandTimeout)
                {
                    sqlTimeout.CommandTimeout = commandTimeout;
                    await UpdateAsync(sqlTimeout);
                }
            }

            return sqlTimeout;
        }
        catch (Exception ex)
        {
            // Log error and create fallback timeout entry
            logger.LogError(ex, "Failed to get SQL timeouts asynchronously");
            
            // delete timeout with hashcode because of error and try again
            await ExecuteAsync("DELETE FROM SqlTimeouts WHERE HashCode = @HashCode", new SqlTimeouts { HashCode = sqlHashCode });
            return new SqlTimeouts
            {
                CommandTimeout = commandTimeout,
                CreateDate = DateTime.UtcNow,
                LastUpdate = DateTime.UtcNow,
                HashCode = sqlHashCode,
                SQL = sql,
                TimeoutCount = 0
            };
        }
        finally
        {
            semaphore.Release();
        }
    }

    /// <summary>
    ///    Queries the database using Dapper.
    ///    Includes exception handling, handles deadlocks, and handles timeouts.
    ///    Gets a SqlTimeout by hash code to use the best command timeout.
    /// </summary>
    public List<TEntity> Query<TEntity>(string sql, object? param = null, int commandTimeout = 600,
        bool skipTimeout = false, bool bufferedResults = true)
    {
        SqlTimeouts? sqlTimeout = null;
        // skipTimeout skips the SqlTimeouts lookup entirely. The retry loop then starts at 30 s
        // and never persists changes.
        if (!skipTimeout)
        {
            try
            {
                
                // Any failure here is logged and swallowed. The query still runs, using the 30 s
                // fallback inside ExecuteQueryWithRetry.
                sqlTimeout = GetSqlTimeout(sql, commandTimeout);
            }
            catch (SqlException sqlEx)
            {
                logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
        }

        return ExecuteQueryWithRetry<TEntity>(sql, param, sqlTimeout, bufferedResults);
    }

    /// <summary>
    ///    Queries the database using Dapper.
    ///    Includes exception handling, handles deadlocks, and handles timeouts.
    ///    Gets a SqlTimeout by hash code to use the best command timeout.
    /// </summary>
    public async Task<List<TEntity>> QueryAsync<TEntity>(string sql, object? param = null, int commandTimeout = 600,
        bool skipTimeout = false, bool timingEnabled = true)
    {
        // With timing off, the given timeout is used and no SqlTimeouts record is read or kept.
        SqlTimeouts? timeouts = timingEnabled ? null : new SqlTimeouts { CommandTimeout = commandTimeout, LastUpdate = DateTime.UtcNow };
        if (!skipTimeout && timingEnabled)
        {
            try
            {
                // Failures are logged and the query still runs, using the 30 s fallback of
                // ExecuteQueryWithRetryAsync.
                timeouts = await GetSqlTimeoutAsync(sql, commandTimeout).ConfigureAwait(false);
            }
            catch (SqlException sqlEx)
            {
                logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
        }

        return await ExecuteQueryWithRetryAsync<TEntity>(sql, param, timeouts).ConfigureAwait(false);
    }

    public TEntity QueryFirst<TEntity>(string sql, object? param = null, int commandTimeout = 600)
    {
        try
        {
            using (var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                return connection.QueryFirst<TEntity>(sql, param, commandTimeout: commandTimeout);
            }
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }

        return default;
    }

    public async Task<TEntity> QueryFirstAsync<TEntity>(string sql, object? param = null, int commandTimeout = 600)
    {
        try
        {
            return await SqlTransientRetry.RunAsync(async () =>
            {
                // use a fresh, standard connection per attempt; a failed attempt's pooled connection is tainted
                await using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                // A fresh connection per attempt. QueryFirst throws on no rows, and after logging,
                // default(TEntity) is returned, for example 0 for int.
                return await connection.QueryFirstAsync<TEntity>(sql, param, commandTimeout: commandTimeout).ConfigureAwait(false);
            }, logger, "QueryFirstAsync").ConfigureAwait(false);
        }
        catch (SqlException sqlEx) when (SqlTransientRetry.IsTransient(sqlEx))
        {
            logger.LogWarning(sqlEx, "Transient SQL error persisted after retries: {SqlQuery}", sql);
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }

        return default;
    }

    public TEntity QueryFirstOrDefault<TEntity>(string sql, object? param = null, int commandTimeout = 600)
    {
        try
        {
            using (var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                // Neither sync QueryFirst nor this retries. Any error yields default(TEntity), the
                // same as "no row".
                return connection.QueryFirstOrDefault<TEntity>(sql, param, commandTimeout: commandTimeout);
            }
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }

        return default;
    }
    
    public async Task<TEntity> QueryFirstOrDefaultAsync<TEntity>(string sql, object? param = null, int commandTimeout = 600)
    {
        try
        {
            return await SqlTransientRetry.RunAsync(async () =>
            {
                // use a fresh, standard connection per attempt; a failed attempt's pooled connection is tainted
                await using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                return await connection.QueryFirstOrDefaultAsync<TEntity>(sql, param, commandTimeout: commandTimeout).ConfigureAwait(false);
            }, logger, "QueryFirstOrDefaultAsync").ConfigureAwait(false);
        }
        catch (SqlException sqlEx) when (SqlTransientRetry.IsTransient(sqlEx))
        {
            logger.LogWarning(sqlEx, "Transient SQL error persisted after retries: {SqlQuery}", sql);
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }

        return default;
    }

    public IEnumerable<TEntity> Find<TEntity>(Action<IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>>? statementOptions = null)
    {
        try
        {
            using (IDbConnection db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
        {
            return db.Find(statementOptions);
        }
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception when Find DB");
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Unexpected DB error");
        }

        // Errors return an empty sequence, so callers cannot tell a failure from no matching rows.
        return Array.Empty<TEntity>();
    }

    public async Task<IEnumerable<TEntity>> FindAsync<TEntity>(Action<IRangedBatchSelectSqlSqlStatementOptionsOptionsBuilder<TEntity>>? statementOptions = null)
    {
        try
        {
            await using (var db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                return await db.FindAsync(statementOptions).ConfigureAwait(false);
            }
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception when FindAsync DB");
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Unexpected DB error");
        }

        return Array.Empty<TEntity>();
    }

    /// <summary>
    ///    Executes a non-query SQL command using Dapper.
    ///    Includes exception handling and returns -1 on error.
    /// </summary>
    public int Execute(string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = 300, CommandType? commandType = null)
    {
        try
        {
            
            using (IDbConnection db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                // Execute the dynamically created SQL command using Dapper.
                return db.Execute(sql, param, transaction, commandTimeout, commandType);
            }
            
            
            
        }
        
        catch (SqlException sqlEx)
        {
            // SQL Server specific errors: 229 typically indicates 'EXECUTE permission denied'
            if (sqlEx.Number == 229 || sqlEx.Number == 300)
            {
                logger.LogWarning(sqlEx, "SQL permission denied: {SqlQuery}", sql);
            }
            else
            {
                logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        return -1;
    }

    /// <summary>
    ///    Executes a non-query SQL command asynchronously using Dapper.
    ///    Includes exception handling and returns -1 on error.
    /// </summary>
    public async Task<int> ExecuteAsync(string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = 300, CommandType? commandType = null)
    {
        try
        {
            // Each transient retry uses a new connection. A transaction passed in belongs to a
            // different connection, so a non-null transaction does not match the connection used
            // here.
            return await SqlTransientRetry.RunAsync(async () =>
            {
                // use a fresh, standard connection per attempt; a failed attempt's pooled connection is tainted
                await using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                return await connection.ExecuteAsync(sql, param, transaction, commandTimeout, commandType).ConfigureAwait(false);
            }, logger, "ExecuteAsync").ConfigureAwait(false);
        }
        catch (SqlException sqlEx)
        {
            // SQL Server specific errors: 229 typically indicates 'EXECUTE permission denied'
            if (SqlTransientRetry.IsPermissionDenied(sqlEx))
            {
                logger.LogWarning(sqlEx, "SQL permission denied (best-effort): {SqlQuery}", sql);
            }
            else if (SqlTransientRetry.IsTransient(sqlEx))
            {
                logger.LogWarning(sqlEx, "Transient SQL error persisted after retries: {SqlQuery}", sql);
            }
            else
            {
                logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        return -1;
    }

    public async Task<int> ExecuteWithRetryAsync(string sql, object? param = null, int commandTimeout = 600,
        bool skipTimeout = false)
    {
        SqlTimeouts? timeouts = null;
        if (!skipTimeout)
        {
            try
            {
                // Any failure leaves timeouts null. The fallback below then uses the caller's
                // commandTimeout, not 30 s.
                timeouts = await GetSqlTimeoutAsync(sql, commandTimeout).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to get SQL timeout for ExecuteWithRetryAsync");
            }
        }

        // Fallback if timeout retrieval failed
        timeouts ??= new SqlTimeouts
            { CommandTimeout = commandTimeout, TimeoutCount = 0, LastUpdate = DateTime.UtcNow };

        var retryCount = 0;
        var deadlockRetryCount = 0;
        SqlException? lastException = null;

        // Leaves the loop only by returning. Each pass uses a new connection, so a connection left
        // broken by a failed attempt is never reused.
        while (true)
        {
            try
            {
                // Open a fresh connection
                var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                        
                await using (connection)
                {
                    var rowsAffected = await connection
                        .ExecuteAsync(sql, param, commandTimeout: timeouts.CommandTimeout).ConfigureAwait(false);

                    // On success the stored timeout is raised to at least 600 s, and TimeoutCount
                    // is cleared once the record is more than 24 hours old. It is written back
                    // only when one of these changed.
                    if (timeouts.CommandTimeout > 0 && !skipTimeout)
                    {
                        var now = DateTime.UtcNow;
                        var ageHours = now.Subtract(timeouts.LastUpdate).TotalHours;
                        var updated = false;

                        if (ageHours > 24)
                        {
                            timeouts.TimeoutCount = 0;
                            updated = true;
                        }

                        if (timeouts.CommandTimeout < 600)
                        {
                            timeouts.CommandTimeout = 600;
                            updated = true;
                        }

                        if (updated)
                        {
                            await UpdateAsync(timeouts).ConfigureAwait(false);
                        }
                    }

                    return rowsAffected;
                }
            }
            catch (SqlException sqlEx)
            {
                lastException = sqlEx;

                // Deadlock/timeout handling (error 1205, -2)
                if (IsDeadlockOrTimeout(sqlEx) && deadlockRetryCount < DeadlockRetryCount)
                {
                    deadlockRetryCount++;
                    // Backoff doubles with each deadlock or timeout attempt: 100 ms, then 200 ms,
                    // then 400 ms for DeadlockRetryCount = 3. These attempts have their own
                    // counter, so they do not use up the general retries below.
                    var deadlockDelay = 50 * (int)Math.Pow(2, deadlockRetryCount);
                    logger.LogWarning(
                        "⏱️ Deadlock/timeout detected (error {ErrorNumber}) on attempt {Attempt}/{MaxAttempts}. " +
                        "Retrying in {Delay}ms. SQL: {SqlPreview}",
                        sqlEx.Number, deadlockRetryCount, DeadlockRetryCount, deadlockDelay,
                        sql.Length > 100 ? sql.Substring(0, 100) + "..." : sql);
                    await Task.Delay(deadlockDelay).ConfigureAwait(false);
                    continue;
                }

                // Permanent errors - don't retry (Invalid column name 'DataUpdate', error 207)
                if (sqlEx.Number == 207 || sqlEx.Number == 208) // Invalid column name or Invalid object name
                {
                    logger.LogError(sqlEx, "Permanent SQL error (column/table not found), not retrying: {SqlPreview}",
                        sql.Length > 100 ? sql.Substring(0, 100) + "..." : sql);
                    

                    return -1;
                }

                // Timeouts: increase timeout and retry; other errors are not retried
                if (retryCount >= MaxRetryCount)
                {
                    logger.LogError(lastException,
                        "❌ Max retries reached. Execute failed after {RetryCount} attempts. SQL: {SqlPreview}",
                        MaxRetryCount, sql.Length > 100 ? sql.Substring(0, 100) + "..." : sql);
                    return -1;
                }

                if (sqlEx.Number != -2)
                {
                    logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
                    return -1;
                }

                // With skipTimeout the object is only a local fallback with no SqlTimeouts row, so
                // the counters are not changed or persisted.
                if (!skipTimeout)
                {
                    timeouts.TimeoutCount++;
                    // Doubles the stored timeout and caps it at one hour. Starting from 600 s,
                    // retries run at 1200, 2400, then 3600. The value is written back, so later
                    // calls of the same SQL start from the raised timeout.
                    timeouts.CommandTimeout = Math.Min(timeouts.CommandTimeout * 2, MaxCommandTimeout);
                    await UpdateAsync(timeouts).ConfigureAwait(false);
                }

                retryCount++;
                // The general retry delay grows linearly: 100, 200, 300 ms.
                var delay = 100 * retryCount;
                logger.LogWarning(
                    "⚠️ SQL execution failed (error {ErrorNumber}). Retry {Retry}/{MaxRetries} in {Delay}ms. New timeout: {Timeout}s. SQL: {SqlPreview}",
                    sqlEx.Number, retryCount, MaxRetryCount, delay, timeouts.CommandTimeout,
                    sql.Length > 100 ? sql.Substring(0, 100) + "..." : sql);
                await Task.Delay(delay).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "❌ Unexpected exception during SQL execution: {SqlPreview}",
                    sql.Length > 100 ? sql.Substring(0, 100) + "..." : sql);
                return -1;
            }
        }
    }


    /// <summary> 
    /// Executes a command and returns the first column of the first row in the result set.
    /// Returns default(TEntity) if no results are found.
    /// </summary>
    public TEntity? ExecuteScalar<TEntity>(string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = 300, CommandType? commandType = null)
    {
        try
        {
            using (IDbConnection db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                return db.ExecuteScalar<TEntity>(sql, param, transaction, commandTimeout, commandType);
            }
        }
        catch (SqlException sqlEx)
        {
            // SQL Server specific errors: 229 typically indicates 'EXECUTE permission denied'
            if (sqlEx.Number == 229 || sqlEx.Number == 300)
            {
                logger.LogWarning(sqlEx, "SQL permission denied: {SqlQuery}", sql);
            }
            else
            {
                logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        return default;
    }
    
    /// <summary>
    /// Executes a command and returns the first column of the first row in the result set asynchronously.
    /// Returns default(TEntity) if no results are found.
    /// </summary>
    public async Task<TEntity?> ExecuteScalarAsync<TEntity>(string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = 300, CommandType? commandType = null)
    {
        try
        {
            await using (var db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                return await db.ExecuteScalarAsync<TEntity>(sql, param, transaction, commandTimeout, commandType).ConfigureAwait(false);
            }
        }
        catch (SqlException sqlEx)
        {
            // SQL Server specific errors: 229 typically indicates 'EXECUTE permission denied'
            if (sqlEx.Number == 229 || sqlEx.Number == 300)
            {
                logger.LogWarning(sqlEx, "SQL permission denied: {SqlQuery}", sql);
            }
            else
            {
                logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
            }
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);
        }
        return default;
    }

    /// <summary>
    /// Check if SQL exception is a deadlock or timeout
    /// Error 1205: Deadlock
    /// Error -2: Timeout
    /// </summary>
    private bool IsDeadlockOrTimeout(SqlException sqlEx)
    {
        // Error 1205: Transaction was deadlocked
        // Error -2: Timeout expired
        return sqlEx.Number == 1205 || sqlEx.Number == -2;
    }
    

    /// <summary>
    /// Async execute with handling for deadlocks, timeouts
    /// </summary>
    private async Task<List<TEntity>> ExecuteQueryWithRetryAsync<TEntity>(string sql, 
        object? param = null, SqlTimeouts timeouts = null)
    {
        // Fallback if GetSqlTimeoutAsync fails - create a default timeout object
        timeouts ??= new SqlTimeouts { CommandTimeout = 30, TimeoutCount = 0, LastUpdate = DateTime.UtcNow };
        
        int retryCount = 0;
        int deadlockRetryCount = 0;
        var connectionString = connectionStringProvider.ActiveConnectionString ?? string.Empty;
        bool hasModifiedConnectionString = false;
        SqlException? lastException = null;

        // loop until max retries reached
        while (true)
        {
            try
            {
                // Open a fresh connection and execute query
                await using (var connection = new SqlConnection(connectionString))
                {
                    var results =
                        await connection.QueryAsync<TEntity>(sql, param, commandTimeout: timeouts.CommandTimeout).ConfigureAwait(false);

                    // Adjusting timeouts:
                    // after 24 hours, we reset the timeout count, and the timeout is kept at a minimum of 600 seconds
                    if (timeouts.CommandTimeout > 0)
                    {
                        var currentDateTime = DateTime.UtcNow;
                        var ageDifference = currentDateTime.Subtract(timeouts.LastUpdate);
                        var ageHours = ageDifference.TotalHours;
                        bool updated = false;

                        if (ageHours > 24)
                        {
                            timeouts.TimeoutCount = 0; // reset timeout count after 24 hours
                            updated = true;
                        }

                        if (timeouts.CommandTimeout < 600)
                        {
                            timeouts.CommandTimeout = 600; // set to min 600 seconds on success
                            updated = true;
                        }

                        if (updated)
                        {
                            await UpdateAsync(timeouts).ConfigureAwait(false);
                        }
                    }

                    // Ensure we return a List<TEntity> explicitly
                    return results.ToList();
                }
                
                
            }
            catch (SqlException sqlEx)
            {
                lastException = sqlEx;

                // Same deadlock/timeout backoff as the execute path: 100, 200, 400 ms, counted
                // apart from retryCount.
                if (IsDeadlockOrTimeout(sqlEx) && deadlockRetryCount < DeadlockRetryCount)
                {
                    deadlockRetryCount++;
                    // Exponential backoff: 50ms * (2^attempt)
                    var deadlockDelay = 50 * (int)Math.Pow(2, deadlockRetryCount);
                    logger.LogWarning(
                        "Deadlock/timeout detected (error {ErrorNumber}) on attempt {Attempt}/{MaxAttempts}. Retrying in {Delay}ms",
                        sqlEx.Number, deadlockRetryCount, DeadlockRetryCount, deadlockDelay);
                    await Task.Delay(deadlockDelay).ConfigureAwait(false);
                    continue;
                }

                // Permanent errors - don't retry (Invalid column name 'DataUpdate', error 207)
                if (sqlEx.Number == 207 || sqlEx.Number == 208) // Invalid column name or Invalid object name
                {
                    logger.LogWarning(sqlEx, "Permanent SQL error (column/table not found), not retrying: {SqlPreview}",
                        sql.Length > 100 ? sql.Substring(0, 100) + "..." : sql);
                    // Return empty list instead of throwing exception for missing columns
                    return new List<TEntity>();
                }

                // Detect connection switch following MARS, very specific error code
                if (!hasModifiedConnectionString && retryCount < MaxRetryCount)
                {
                    if (sqlEx.Number == -2 || sqlEx.Number == 233 ||
                        sqlEx.Message.Contains("multiple active result sets", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add MARS to connection string
                        var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
                        // When MARS is already on, this branch does nothing and the error goes on
                        // to the general timeout-doubling retry.
                        if (!connectionStringBuilder.MultipleActiveResultSets)
                        {
                            connectionStringBuilder.MultipleActiveResultSets = true;
                            // Only the local copy of the connection string changes. The provider's
                            // active string stays as it was, so the next call starts again without
                            // MARS.
                            connectionString = connectionStringBuilder.ConnectionString;
                            hasModifiedConnectionString = true;

                            logger.LogWarning(
                                "MARS required for this query. Retrying with MARS enabled. Retry {RetryCount}/{MaxRetryCount}, Timeout: {Timeout}",
                                retryCount + 1, MaxRetryCount, timeouts.CommandTimeout);
                            retryCount++;
                            await Task.Delay(100 * retryCount).ConfigureAwait(false);
                            continue; // Immediately retry with modified connection string
                        }
                    }
                }

                // Once three retries are used, the caller gets an empty list. The last exception
                // is only logged.
                if (retryCount >= MaxRetryCount)
                {
                    logger.LogError(lastException,
                        "Max retries reached. Query failed after {RetryCount} attempts",
                        MaxRetryCount);

                    // return empty list instead of Exception
                    return new List<TEntity>();
                }

                if (sqlEx.Number != -2)
                {
                    logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
                    return new List<TEntity>();
                }

                // Increase timeout by 2x each retry, max 3600 seconds (1 hour)
                timeouts.TimeoutCount++;
                // Timeout growth: a 30 s fallback becomes 60, 120, 240. The stored 600 s becomes
                // 1200, 2400, 3600.
                timeouts.CommandTimeout = Math.Min(timeouts.CommandTimeout * 2, MaxCommandTimeout);
                await UpdateAsync(timeouts).ConfigureAwait(false);
                retryCount++;

                await Task.Delay(100 * retryCount).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);

                // return empty list instead of Exception
                return new List<TEntity>();
            }
        }
    }

    /// <summary>
    /// Sync execute with handling for deadlocks, timeouts
    /// </summary>
    private List<TEntity> ExecuteQueryWithRetry<TEntity>(string sql, object? param = null, SqlTimeouts timeouts = null,
        bool bufferedResults = true)
    {
        // Fallback if GetSqlTimeout fails - create a default timeout object
        if (timeouts == null)
        {
            timeouts = new SqlTimeouts { CommandTimeout = 30, TimeoutCount = 0, LastUpdate = DateTime.UtcNow };
        }
        
        int retryCount = 0;
        int deadlockRetryCount = 0;
        string connectionString = connectionStringProvider.ActiveConnectionString ?? string.Empty;
        bool hasModifiedConnectionString = false;
        SqlException? lastException = null;

        // loop until max retries reached
        while (true)
        {
            try
            {
                // No locking here - connection pooling handles concurrent connections
                using (var connection = new SqlConnection(connectionString))
                {
                    // Unbuffered results are streamed by the ToList below, which runs before the
                    // using block disposes the connection.
                    var results = connection.Query<TEntity>(sql, param,
                        buffered: bufferedResults, commandTimeout: timeouts.CommandTimeout);

                    // Adjusting timeouts:
                    // after 24 hours, we reset the timeout count, and the timeout is kept at a minimum of 600 seconds
                    if (timeouts.CommandTimeout > 0)
                    {
                        var currentDateTime = DateTime.UtcNow;
                        var ageDifference = currentDateTime.Subtract(timeouts.LastUpdate);
                        var ageHours = ageDifference.TotalHours;
                        bool updated = false;

                        if (ageHours > 24)
                        {
                            timeouts.TimeoutCount = 0; // reset timeout count after 24 hours
                            updated = true;
                        }

                        if (timeouts.CommandTimeout < 600)
                        {
                            timeouts.CommandTimeout = 600; // set to min 600 seconds on success
                            updated = true;
                        }

                        if (updated)
                        {
                            Update(timeouts);
                        }
                    }

                    // Ensure we return a List<TEntity> explicitly
                    return results.ToList();
                }
                
                
            }
            catch (SqlException sqlEx)
            {
                lastException = sqlEx;

                // Synchronous twin of the async retry loop. It blocks the calling thread with
                // Thread.Sleep for the same 100/200/400 ms backoff.
                if (IsDeadlockOrTimeout(sqlEx) && deadlockRetryCount < DeadlockRetryCount)
                {
                    deadlockRetryCount++;
                    // Exponential backoff: 50ms * (2^attempt)
                    var deadlockDelay = 50 * (int)Math.Pow(2, deadlockRetryCount);
                    logger.LogWarning(
                        "Deadlock/timeout detected (error {ErrorNumber}) on attempt {Attempt}/{MaxAttempts}. Retrying in {Delay}ms",
                        sqlEx.Number, deadlockRetryCount, DeadlockRetryCount, deadlockDelay);
                    Thread.Sleep(deadlockDelay);
                    continue;
                }

                // Detect connection switch following MARS, very specific error code
                if (!hasModifiedConnectionString && retryCount < MaxRetryCount)
                {
                    if (sqlEx.Number == -2 || sqlEx.Number == 233 ||
                        sqlEx.Message.Contains("multiple active result sets", StringComparison.OrdinalIgnoreCase))
                    {
                        // Add MARS to connection string
                        var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
                        if (!connectionStringBuilder.MultipleActiveResultSets)
                        {
                            connectionStringBuilder.MultipleActiveResultSets = true;
                            connectionString = connectionStringBuilder.ConnectionString;
                            hasModifiedConnectionString = true;

                            logger.LogWarning(
                                "MARS required for this query. Retrying with MARS enabled. Retry {RetryCount}/{MaxRetryCount}, Timeout: {Timeout}",
                                retryCount + 1, MaxRetryCount, timeouts.CommandTimeout);
                            retryCount++;
                            Thread.Sleep(100 * retryCount);
                            continue; // Immediately retry with modified connection string
                        }
                    }
                }

                if (retryCount >= MaxRetryCount)
                {
                    logger.LogError(lastException,
                        "Max retries reached. Query failed after {RetryCount} attempts",
                        MaxRetryCount);

                    // return empty list instead of Exception
                    return new List<TEntity>();
                }

                if (sqlEx.Number != -2)
                {
                    logger.LogError(sqlEx, "SQL Exception: {SqlQuery}, Params: {Parameters}", sql, param);
                    return new List<TEntity>();
                }

                // Increase timeout by 2x each retry, max 3600 seconds (1 hour)
                timeouts.TimeoutCount++;
                // Same doubling as the async loop, capped at MaxCommandTimeout (3600 s), and
                // persisted with the synchronous Update.
                timeouts.CommandTimeout = Math.Min(timeouts.CommandTimeout * 2, MaxCommandTimeout);
                Update(timeouts);
                retryCount++;

                Thread.Sleep(100 * retryCount);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Exception: {SqlQuery}, Params: {Parameters}", sql, param);

                // return empty list instead of Exception
                return new List<TEntity>();
            }
        }
    }

    #endregion SQL Execution

    #region SQL CRUD

    public bool Delete<TEntity>(TEntity entityToDelete, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
    {
        try
        {
            using (IDbConnection db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                // FastCrud is given an already open connection, and the using block closes it.
                db.Open();
                return db.Delete(entityToDelete, statementOptions);
            }
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception during Delete<TEntity>");
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Exception during Delete<TEntity>");
        }
        return false;
    }

    public async Task<bool> DeleteAsync<TEntity>(TEntity entityToDelete, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
    {
        try
        {
            await using (var db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                db.Open();
                return await db.DeleteAsync(entityToDelete, statementOptions).ConfigureAwait(false);
            }
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception during DeleteAsync<TEntity>");
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Exception during DeleteAsync<TEntity>");
        }
        return false;
    }

    public TEntity Insert<TEntity>(TEntity entityToUpdate, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
    {
        try
        {
            using (IDbConnection db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                db.Open();
                db.Insert(entityToUpdate, statementOptions);
                // Returns the entity as passed in. On failure the result is default, so callers
                // checking for null detect the error.
                return entityToUpdate;
            }
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception during Insert<TEntity>");
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Exception during Insert<TEntity>");
        }
        return default;
    }

    public async Task<TEntity> InsertAsync<TEntity>(TEntity entityToUpdate, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
    {
        try
        {
            await using (var db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                db.Open();
                await db.InsertAsync(entityToUpdate, statementOptions).ConfigureAwait(false);
                return entityToUpdate;
            }
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception during InsertAsync<TEntity>");
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Exception during InsertAsync<TEntity>");
        }
        return default;
    }
    public bool Update<TEntity>(TEntity entityToUpdate, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
    {
        try
        {
            // A SQL Server failover (primary->secondary) drops in-flight connections mid-write; retry a few times
            // so a long-running bulk update absorbs a single failover instead of crashing the UI. MM-1606.
            return SqlTransientRetry.Run(() =>
            {
                using IDbConnection db = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                db.Open();
                return db.Update(entityToUpdate, statementOptions);
            }, logger, "Update");
        }
        catch (SqlException sqlEx) when (SqlTransientRetry.IsTransient(sqlEx))
        {
            logger.LogWarning(sqlEx, "Transient SQL error persisted after retries during Update<{EntityType}>", typeof(TEntity).Name);
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception during Update<{EntityType}>", typeof(TEntity).Name);
        }
        catch (SqlTypeException sqlTypeEx)
        {
            logger.LogError(sqlTypeEx, "SqlTypeException (possible DateTime overflow) during Update<{EntityType}>. Check for DateTime.MinValue fields.", typeof(TEntity).Name);
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Exception during Update<{EntityType}>", typeof(TEntity).Name);
        }
        return false;
    }

    /// <summary>
    /// Async version of Update
    /// </summary>
    public async Task<bool> UpdateAsync<TEntity>(TEntity entityToUpdate, Action<IStandardSqlStatementOptionsBuilder<TEntity>>? statementOptions = null)
    {
        try
        {
            // A SQL Server failover (primary->secondary) drops in-flight connections mid-write; retry a few times
            // so a long-running bulk update absorbs a single failover instead of crashing the UI. MM-1606.
            return await SqlTransientRetry.RunAsync(async () =>
            {
                await using var db = new SqlConnection(connectionStringProvider.ActiveConnectionString);
                // A synchronous Open inside the async retry blocks a thread while the connection
                // opens.
                db.Open();
                return await db.UpdateAsync(entityToUpdate, statementOptions).ConfigureAwait(false);
            }, logger, "UpdateAsync").ConfigureAwait(false);
        }
        catch (SqlException sqlEx) when (SqlTransientRetry.IsTransient(sqlEx))
        {
            logger.LogWarning(sqlEx, "Transient SQL error persisted after retries during UpdateAsync<TEntity>");
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "SQL Exception during UpdateAsync<TEntity>");
        }
        catch (Exception ex)
        {
            // All other unexpected exceptions
            logger.LogError(ex, "Exception during UpdateAsync<TEntity>");
        }
        return false;
    }

    #endregion SQL CRUD

    #region Sql Connection & Transactions


    /// <summary>
    ///     Performs a quick check if can connect to database
    /// </summary>
    /// <returns></returns>
    public bool ValidateConnection()
    {
        try
        {
            using (IDbConnection db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                db.Open();
                // Opening is enough to count as valid. No query is run.
                return db.State == ConnectionState.Open;
            }
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> ValidateConnectionAsync()
    {
        try
        {
            await using (var db = new SqlConnection(connectionStringProvider.ActiveConnectionString))
            {
                // Any exception, including bad connection string syntax, gives false.
                await ((DbConnection)db).OpenAsync().ConfigureAwait(false);
                return db.State == ConnectionState.Open;
            }
        }
        catch
        {
            return false;
        }
    }
    #endregion Sql Connection & Transactions




    #region Store Group Handling


    
    /// <summary>
    /// MI9 and MarketPointPlus store branch codes in POSStoreNumber, so the group lookups join on
    /// that column for them.
    /// </summary>
    private string StoreGroupDetailStoreColumn =>
        applicationSettingsService.PointOfSaleSystemType is PointOfSaleSystemTypeEnum.Mi9 or PointOfSaleSystemTypeEnum.MARKETPOINTPLUS
            ? "POSStoreNumber"   // MI9, MarketPoint: StoreGroupDetail.POSStoreNumber holds branch codes
            : "StoreNumber";     // all other POS types: standard StoreNumber

    /// <summary>
    /// Only MarketPointPlus is listed here, even though MI9 also uses POSStoreNumber for the join.
    /// </summary>
    public bool StoreGroupDetailStoreNumberIsPosStoreNumber =>
        applicationSettingsService.PointOfSaleSystemType is PointOfSaleSystemTypeEnum.MARKETPOINTPLUS;

    public List<string> StoreListToStoreGroupList(List<string> stores)
    {
        var result = new List<string>();
        foreach (var store in stores)
        {
            // The column name comes from the fixed choice above and the store value is a
            // parameter. There is one query per store.
            string sql = $"""
                SELECT StoreGroups.GroupName
                          FROM StoreGroups
                          INNER JOIN StoreGroupDetail ON StoreGroups.ID = StoreGroupDetail.StoreGroups_ID
                          WHERE StoreGroupDetail.{StoreGroupDetailStoreColumn} = @StoreNumber
                """;
            var groups = Query<string>(sql, new { StoreNumber = store }, skipTimeout: false);

            if (groups != null)
            {
                foreach (var group in groups)
                {
                    // The result is made distinct ignoring case and keeps first-seen order.
                    if (!result.Contains(group, StringComparer.OrdinalIgnoreCase))
                    {
                        result.Add(group);
                    }
                }
            }
        }

        return result;
    }


    public List<string> StoreGroupListToStoreList(List<string> groups)
    {
        List<string> results = new();
        foreach (var group in groups)
        {
            string sql = $"""
                SELECT StoreGroupDetail.{StoreGroupDetailStoreColumn}
                      FROM StoreGroups
                      INNER JOIN StoreGroupDetail ON StoreGroups.ID = StoreGroupDetail.StoreGroups_ID
                      WHERE StoreGroups.GroupName = @GroupName
                """;
            var stores = Query<string>(sql, new { GroupName = group }, skipTimeout: false);

            if (stores != null)
            {
                foreach (var store in stores)
                {
                    if (!results.Contains(store, StringComparer.OrdinalIgnoreCase))
                    {
                        results.Add(store);
                    }
                }
            }
        }
        return results;
    }

    private async Task<List<string>> GetMi9MainTablesToSearchByStoreNumberAsync(
        Dictionary<string, List<string>> selectionFiltersDictionary)
    {
        var mainTableNamesToSearch = new List<string>();
        // MI9: Branch.Code & Branch.Name -> dbo.StoreGroups.GroupName
        if (selectionFiltersDictionary.TryGetValue("StoreNumber", out var requestedCodes))
        {
            // "code-name" selections are reduced to the code before the dash: "12-North" gives
            // "12".
            var codes = requestedCodes
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Split('-')[0].Trim())
                .ToList();
            var storeGroups = (await QueryAsync<string>("""
                                                        SELECT DISTINCT g.GroupName FROM (SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,
                                                                m.IgnoreRetailForGroupPrice
                                                         FROM StoreManagerInfo m
                                                         INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
                                                         WHERE m.Excluded = 0 AND m.DeleteDate IS NULL
                                                           AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0
                                                           AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0) g WHERE g.BranchCode IN @BranchCodes
                                                        """, new { BranchCodes = codes }).ConfigureAwait(false))
                ?.ToList();
            if (storeGroups?.Count > 0)
            {
                foreach (var groupName in storeGroups)
                {
                    // Table names are built from group names without checking that the tables
                    // exist.
                    mainTableNamesToSearch.Add($"StoreGroup_{groupName}_mainTable");
                }
            }
        }

        return mainTableNamesToSearch;
    }

    /// <summary>
    /// MM-1399: Adapts the store-routing keys of a main-table filter set to single-table mode,
    /// where one mastered main table holds every distinct store/group.
    /// </summary>
    private async Task ApplySingleTableGrainKeysAsync(IDictionary<string, List<string>> filters)
    {
        var grain = UseStoreGrouping;
        List<string>? groupsForStores = null;
        // A store filter only needs group resolution when grouping is on. Otherwise the policy
        // keys on StoreNumber directly.
        if (grain && filters.TryGetValue("StoreNumber", out var storeFilters))
        {
            // The single-table grain keys on StoreGroup whenever grouping is on, so resolve
            // store -> its groups up front because the rewrite itself is synchronous.
            groupsForStores = await ResolveStoreGroupsForStoresAsync(storeFilters);
        }

        SingleMainTablePolicy.ApplySingleTableGrainKeys(
            filters,
            grain,
            _ => groupsForStores ?? new List<string>(),
            StoreGroupListToStoreList,
            StoresToExclude);
    }

    /// <summary>
    /// Every store group name. For MI9 the group names are resolved through StoreManagerInfo,
    /// the same way as GetMi9MainTablesToSearchByStoreNumberAsync.
    /// </summary>
    public async Task<List<string>> GetStoreGroupNamesAsync()
    {
        var sql = applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9
            ? """
              SELECT DISTINCT g.GroupName FROM (SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,
                      m.IgnoreRetailForGroupPrice
               FROM StoreManagerInfo m
               INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
               WHERE m.Excluded = 0 AND m.DeleteDate IS NULL
                 AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0
                 AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0) g ORDER BY g.GroupName
              """
            : "SELECT DISTINCT GroupName FROM StoreGroups WHERE ISNULL(GroupName,'') <> '' ORDER BY GroupName";
        // Empty group names are removed in SQL for both branches.
        return ((await QueryAsync<string>(sql).ConfigureAwait(false)) ?? new List<string>()).ToList();
    }

    /// <summary>
    /// Resolves literal store numbers to their groups. MI9 resolves the branch code through
    /// StoreManagerInfo; every other POS groups by StoreGroupDetail.
    /// </summary>
    private async Task<List<string>> ResolveStoreGroupsForStoresAsync(List<string> stores)
    {
        if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9)
        {
            var branchCodes = stores
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Split('-')[0].Trim())
                .ToList();
            return ((await QueryAsync<string>(
                       """
                       SELECT DISTINCT g.GroupName FROM (SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,
                               m.IgnoreRetailForGroupPrice
                        FROM StoreManagerInfo m
                        INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
                        WHERE m.Excluded = 0 AND m.DeleteDate IS NULL
                          AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0
                          AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0) g WHERE g.BranchCode IN @BranchCodes
                       """,
                       new { BranchCodes = branchCodes }).ConfigureAwait(false)) ?? new List<string>()).ToList();
        }

        return StoreListToStoreGroupList(stores);
    }

    /// <summary>
    /// Active grain keys in a SingleMainTable: the distinct StoreGroup keys when store-grouping is
    /// on, otherwise the distinct StoreNumber keys.
    /// </summary>
    public async Task<List<string>> GetSingleTableActiveGrainKeysAsync()
    {
        // Single-table grain: the distinct groups when grouping is on, otherwise the distinct
        // stores. Blank values are removed after the query.
        var sql = UseStoreGrouping
            ? $"SELECT DISTINCT ISNULL([StoreGroup],'') FROM [{SingleMainTableName}] WHERE {SingleMainTablePolicy.GrainScopeSql(true, "")}"
            : $"SELECT DISTINCT [StoreNumber] FROM [{SingleMainTableName}] WHERE {SingleMainTablePolicy.GrainScopeSql(false, "")}";
        return (await QueryAsync<string>(sql).ConfigureAwait(false) ?? new List<string>())
            .Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
    }

    /// <summary>
    ///     Gets a list of main table names to summarize.
    ///     If store grouping or UseImportManager option is enabled, store group specific tables are included. 
    /// </summary>
    /// <returns>List of main table names to search.</returns>
    public async Task<List<string>> GetMainTablesToSummarize(Dictionary<string, List<string>> selectionFiltersDictionary)
    {
        var mainTableNamesToSearch = new List<string>();
        if (UseSingleMainTable)
        {
            // SingleMainTable (MM-1389/MM-1399): every store/group lives in one mastered main table
            // Adapt the store-routing keys to the grain.
            MainTableSelectionPolicy.RemoveEmptyRoutingKeys(selectionFiltersDictionary);
            await ApplySingleTableGrainKeysAsync(selectionFiltersDictionary);
            return new List<string> { SingleMainTableName };
        }
        if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9 && selectionFiltersDictionary.ContainsKey("StoreNumber"))
        {
            var mi9Tables = await GetMi9MainTablesToSearchByStoreNumberAsync(selectionFiltersDictionary);
            if (mi9Tables?.Count > 0) return mi9Tables;
        }

        if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
        {
            var searchTables = await GetMainTablesToSearchAsync(selectionFiltersDictionary);
            // Store and group filters are removed when none of the tables holds every store,
            // because each per-store table already limits the rows.
            if (!StoreRoutingFilterPolicy.AnyAllStoresTable(searchTables))
            {
                selectionFiltersDictionary.Remove("StoreNumber");
                // MM-1399: MarketPointPlus puts branch codes in StoreGroup. Keep StoreGroup only for
                // MarketPointPlus; strip it elsewhere.
                if (selectionFiltersDictionary.ContainsKey("StoreGroup") &&
                    applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.MARKETPOINTPLUS)
                {
                    selectionFiltersDictionary.Remove("StoreGroup");
                }
            }

            
            if (UseMySqlImportManager && !UseStoreGrouping)
            {
                // Get list of stores from the store manager info table that are not deleted or excluded and have a store number
                var useMySql = UseStoreManagerInfo;
                
                var storeManagerInfoList = (await QueryAsync<StoreManagerInfo>("SELECT * FROM [" + (useMySql ? "StoreManagerInfo" : "MySqlStoreManagerInfo") + "] WHERE DeleteDate IS NULL AND Excluded = 0") ?? [])
                    .Where(x => x.EffectiveStoreKey.Length > 0).ToList();
                if (storeManagerInfoList.Count > 0) // if store manager info is in database
                {
                    var selection = MainTableSelectionPolicy.PerStoreTables(
                        storeManagerInfoList.Select(x => x.EffectiveStoreKey), "Epicor", searchTables);
                    mainTableNamesToSearch.AddRange(selection.Tables);
                    foreach (var missing in selection.Missing)
                    {
                        logger.LogWarning("Table {MainTable} not found in searchTables", missing);
                    }
                }
                else
                {
                    // StoreManagerInfo is empty here, so the search falls back to the shared
                    // mainTable.
                    mainTableNamesToSearch.Add("mainTable");
                }
            }
            else
            {
                mainTableNamesToSearch = searchTables;
            }
        }
        else
        {
            // just 1 main table 
            mainTableNamesToSearch.Add("mainTable");
        }
        return mainTableNamesToSearch;
    }

    /// <summary>
    /// MM-1399 (salvage): Bring an orphaned per-store main table back into the flow by renaming
    /// it to the current table name and stamping its StoreNumber column with the new value so
    /// imports resume with all historical rows preserved. Returns true only when a rename was
    /// performed (caller can then rebuild the search list).
    /// </summary>
    public async Task<bool> RenamePerStoreMainTableAsync(string oldTableName, string newTableName, string newStoreNumber)
    {
        // Blank arguments or a rename to the same name (ignoring case) are refused without
        // touching the database.
        if (string.IsNullOrWhiteSpace(oldTableName) || string.IsNullOrWhiteSpace(newTableName) || string.IsNullOrWhiteSpace(newStoreNumber) ||
            string.Equals(oldTableName, newTableName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var renameLock = _tableRenameLocks.GetOrAdd("rename_" + oldTableName, _ => new SemaphoreSlim(1, 1));
        if (!await renameLock.WaitAsync(SemaphoreTimeoutMs).ConfigureAwait(false))
        {
            logger.LogWarning("Timeout waiting for table rename lock: {TableName}", oldTableName);
            return false;
        }
        try
        {
            // Re-verify under the lock: another instance may have already renamed it.
            var stillOrphaned = await ExecuteScalarAsync<int>(
                "SELECT CASE WHEN OBJECT_ID(@Old) IS NOT NULL AND OBJECT_ID(@New) IS NULL THEN 1 ELSE 0 END",
                new { Old = oldTableName, New = newTableName });
            if (stillOrphaned != 1)
            {
                logger.LogWarning(
                    "Not renaming [{Old}] to [{New}]: the source is gone or the target already exists.",
                    oldTableName, newTableName);
                return false;
            }

            await ExecuteAsync("EXEC sp_rename @OldName, @NewName", new { OldName = oldTableName, NewName = newTableName });
            // Every row is re-stamped, because the historical rows carry the store number of the
            // old table name.
            await ExecuteAsync($"UPDATE [{newTableName.Replace("]", "]]")}] SET StoreNumber = @New;", new { New = newStoreNumber });
            // Cached column metadata/index tracking is safe to clear: the shared SelectionLists table
            // and the renamed main table (sp_rename gave it a fresh object id).
            await ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"));
            // Only indexes whose names start with RSIX_ are dropped, and their ManagedIndexes
            // records under the old name are removed, so index tracking rebuilds for the renamed
            // table.
            await ExecuteAsync("DECLARE @drop NVARCHAR(MAX) = N'';\r\n" +
                               "SELECT @drop = @drop + N'DROP INDEX [' + i.name + N'] ON ' + QUOTENAME(@New) + N';'\r\n" +
                               "FROM sys.indexes i\r\n" +
                               "WHERE i.object_id = OBJECT_ID(@New) AND i.name LIKE 'RSIX[_]%';\r\n" +
                               "IF @drop <> N'' EXEC sp_executesql @drop;\r\n" +
                               "IF OBJECT_ID('ManagedIndexes') IS NOT NULL\r\n" +
                               "    DELETE FROM [ManagedIndexes] WHERE [TableName] = @Old;",
                new { Old = oldTableName, New = newTableName });

            logger.LogInformation(
                "Renamed orphaned main table [{Old}] to [{New}] and re-stamped StoreNumber to '{Store}'.",
                oldTableName, newTableName, newStoreNumber);
            return true;
        }
        finally
        {
            renameLock.Release();
        }
    }

    public async Task<List<string>> GetMainTablesToSearchAsync(Dictionary<string, List<string>> selectionFiltersDictionary)
    {
        // Single-table mode returns before any table discovery, and it rewrites the caller's
        // filter dictionary in place.
        if (UseSingleMainTable)
        {
            if (selectionFiltersDictionary == null)
            {
                selectionFiltersDictionary = new Dictionary<string, List<string>>();
            }
            // MM-1399: single-table mode has one mastered main table; adapt the store-routing keys
            // to the grain (store grouping -> StoreGroup over the grouped stores, else StoreNumber).
            MainTableSelectionPolicy.RemoveEmptyRoutingKeys(selectionFiltersDictionary);
            await ApplySingleTableGrainKeysAsync(selectionFiltersDictionary);
            return new List<string>() { SingleMainTableName };
        }


            // For MI9 with a StoreNumber filter, the group tables come from StoreManagerInfo. An
            // empty result falls through to normal discovery.
            if (applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.Mi9 && selectionFiltersDictionary.ContainsKey("StoreNumber"))
        {
            var mi9Tables = await GetMi9MainTablesToSearchByStoreNumberAsync(selectionFiltersDictionary);
            if (mi9Tables?.Count > 0) return mi9Tables;
        }

        if (selectionFiltersDictionary == null)
        {
            selectionFiltersDictionary = new Dictionary<string, List<string>>();
        }

        // MM-1399: An empty store-routing filter means "no store selector" — it is not a filter at all.
        var droppedEmptyFilterKeys = MainTableSelectionPolicy.RemoveEmptyRoutingKeys(selectionFiltersDictionary);
        if (droppedEmptyFilterKeys.Count > 0)
        {
            logger.LogWarning(
                "Dropping empty store-routing filter(s) [{Keys}] — an empty list names no store, so all main tables are discovered (MM-1399).",
                string.Join(", ", droppedEmptyFilterKeys));
        }

        var excludeStores = StoresToExclude;
        var mainTablesToSearch = new List<string>();
        var groupingUsable = UseStoreGrouping;
        var mainTableList = new List<string>();
        if (groupingUsable)
        {
            // list of names: StoreGroup_A_mainTable, StoreGroup_B_mainTable, etc.
            mainTableList = (await QueryAsync<string>(
                    $"SELECT name FROM sys.tables WHERE type=N'U' AND Name LIKE 'StoreGroup%mainTable' ") ??
                [])
                .ToList();
            // MM-1399: Grouping can only resolve a store to a group that has its own
            // StoreGroup_X_mainTable; without any, resolve the per-store tables instead.
            if (MainTableSelectionPolicy.GroupingIsUnusable(true, mainTableList.Count))
            {
                logger.LogWarning(
                    "Store grouping is enabled but no StoreGroup_*_mainTable exists — resolving per-store main tables instead. Define store groups in Options or turn Use Store Grouping off (MM-1399).");
                groupingUsable = false;
            }
        }

        if (groupingUsable)
        {
            // StoreNumber filter: convert to StoreGroup
            if (selectionFiltersDictionary.TryGetValue("StoreNumber", out var storeNumbers))
            {
                var storeGroupsForMainTables = StoreListToStoreGroupList(storeNumbers);
                selectionFiltersDictionary.Remove("StoreNumber");
                selectionFiltersDictionary.Add("StoreGroup", storeGroupsForMainTables);
            }

            if (!selectionFiltersDictionary.TryGetValue("StoreGroup", out var storeGroupNames))
            {
                // user wants all StoreGroups' main tables
                foreach (var mainTableName in mainTableList)
                {
                    if (!mainTableName.Contains('*')) // fix for: Process03_*_mainTable
                    {
                        var orGroupName = GetStoreOrGroupNameFromTableName(mainTableName);
                        // Excluded names are compared case-insensitively with group names, so a
                        // group name can be put on the exclude list.
                        if (!excludeStores.Contains(orGroupName, StringComparer.OrdinalIgnoreCase))
                        {
                            mainTablesToSearch.Add(mainTableName);
                        }
                        else
                        {
                            logger.LogInformation($"Attempt to Load {mainTableName} blocked because it is on Ignore List");
                        }
                    }
                }
            }
            else // user wants only some StoreGroup
            {
                foreach (var storeGroupName in storeGroupNames)
                {
                    if (!string.IsNullOrEmpty(storeGroupName) && !excludeStores.Contains(storeGroupName, StringComparer.OrdinalIgnoreCase))
                    {
                        // Group table names are built from the filter without checking that the
                        // table exists.
                        mainTablesToSearch.Add($"StoreGroup_{storeGroupName}_mainTable");
                    }
                    else
                    {
                        logger.LogInformation($"Attempt to Load StoreGroup_{storeGroupName}_mainTable blocked because it is on Ignore List");
                    }
                }
            }
        }
        else
        {
            // StoreGroup filter: convert to StoreNumber
            if (selectionFiltersDictionary.TryGetValue("StoreGroup", out var storeGroupFilter))
            {
                var storesForMainTables = StoreGroupListToStoreList(storeGroupFilter);
                selectionFiltersDictionary.Remove("StoreGroup");
                selectionFiltersDictionary.Add("StoreNumber", storesForMainTables);
            }

            // per-store main tables of the active POS type; group and single main tables are left out
            var storeGroupNamesLocal = (await QueryAsync<string>(
                    "SELECT name FROM sys.tables WHERE type=N'U' AND Name LIKE @NamePattern ",
                    new { NamePattern = applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemTypeName + "%mainTable" }) ??
                [])
                .Where(x => !x.StartsWith("StoreGroup_") && !SingleMainTablePolicy.IsSingleMainTable(x))
                .ToList();

            // user does not want to filter main tables by selected filters
            if (!selectionFiltersDictionary.ContainsKey("StoreNumber"))
            {
                // check if the current POSType uses the POS Main Table
                if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
                {
                    foreach (var mainTableName in storeGroupNamesLocal)
                    {
                        // Names containing '*' are never searched.
                        if (!mainTableName.Contains('*')) // fix for: Process03_*_mainTable
                        {
                            var tableName = mainTableName;
                            var storeOrGroupNumber = GetStoreOrGroupNameFromTableName(mainTableName);
                            // Normalises leading zeros in per-store table names: a table
                            // POS_0150_mainTable becomes POS_150_mainTable. The number "0" is left
                            // alone, since trimming would leave nothing.
                            if (storeOrGroupNumber.StartsWith('0') && !storeOrGroupNumber.Equals("0")) // fix for: Process03_0150information
                            {
                                string orginalTableName = tableName;
                                // String.Replace changes every occurrence of the zero-padded
                                // number in the name, not just the store segment.
                                string newTableName = tableName.Replace(storeOrGroupNumber, storeOrGroupNumber.TrimStart('0').PadLeft(1, '0'));
                                
                                // Keyed by the old table name, so two callers discovering the same
                                // padded table do not both run sp_rename. A caller that waits five
                                // minutes skips this table for this call.
                                var renameLock = _tableRenameLocks.GetOrAdd("rename_" + orginalTableName, _ => new SemaphoreSlim(1, 1));
                                if (!await renameLock.WaitAsync(SemaphoreTimeoutMs).ConfigureAwait(false))
                                {
                                    logger.LogWarning("Timeout waiting for table rename lock: {TableName}", orginalTableName);
                                }
                                else
                                {
                                    try
                                    {
                                        // Perform table rename
                                        await ExecuteAsync("EXEC sp_rename @OldName, @NewName", new { OldName = orginalTableName, NewName = newTableName });
                                        tableName = newTableName;
                                        
                                        // The cached selection lists refer to the old table name
                                        await ExecuteAsync(MeltaNex.TruncateTableIfExistsSQL("SelectionLists"));
                                        
                                        // Every row in the renamed table is re-stamped with the
                                        // trimmed store number, matching the table name.
                                        await ExecuteAsync(
                                            $"UPDATE [{tableName.Replace("]", "]]")}] SET StoreNumber = @StoreNumber;",
                                            new { StoreNumber = storeOrGroupNumber.TrimStart('0').PadLeft(1, '0') });

                                        // The exclude list is checked in both padded and trimmed
                                        // form, so an exclusion entered either way stops the
                                        // renamed table from being searched.
                                        if (!excludeStores.Contains(storeOrGroupNumber, StringComparer.OrdinalIgnoreCase) &&
                                            !excludeStores.Contains(storeOrGroupNumber.TrimStart('0').PadLeft(1, '0'), StringComparer.OrdinalIgnoreCase))
                                        {
                                            mainTablesToSearch.Add(newTableName);
                                        }
                                    }
                                    finally
                                    {
                                        renameLock.Release();
                                    }
                                }

                            }
                            else if (string.IsNullOrEmpty(storeOrGroupNumber))
                            {
                                // Empty store/group identifier indicates a malformed table name
                                logger.LogWarning("Skipping malformed table {TableName} — empty store/group identifier", tableName);
                            }
                            else if (!excludeStores.Contains(storeOrGroupNumber, StringComparer.OrdinalIgnoreCase))
                            {
                                mainTablesToSearch.Add(tableName);
                            }
                            else
                            {
                                logger.LogInformation($"Attempt to Load {tableName} blocked because it is on Ignore List");
                            }
                        }
                    }
                }
                else // just one main table
                {
                    mainTablesToSearch.Add("mainTable");
                }
            }

            // User selected stores
            else if (applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(applicationSettingsService.StoreNumber))
            {
                foreach (var testStore in selectionFiltersDictionary["StoreNumber"])
                {
                    // Selected stores are trimmed of leading zeros before the table name is built,
                    // but the exclude check uses the value as the user entered it.
                    var testStoreFormatted = testStore.TrimStart('0').PadLeft(1, '0');
                    if (!excludeStores.Contains(testStore, StringComparer.OrdinalIgnoreCase))
                    {
                        var x = $"{applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemTypeName}_{testStoreFormatted}_mainTable";
                        // A selected store is only searched when its per-store table really
                        // exists. Unknown stores are left out without any log.
                        if (storeGroupNamesLocal.Contains(x, StringComparer.OrdinalIgnoreCase))
                        {
                            mainTablesToSearch.Add(x);
                        }
                    }
                    else
                    {
                        logger.LogInformation($"Attempt to Load {applicationSettingsService.PointOfSaleSystem.PointOfSaleSystemTypeName}_{testStoreFormatted}__mainTable blocked because it is on Ignore List");
                    }
                }
            }
            else // just one main table
            {
                mainTablesToSearch.Add("mainTable");
            }
        }

        // Stamps StoreNumber in every resolved per-store table before returning. The search list
        // comes back sorted alphanumerically, so "2" sorts before "10".
        if (mainTablesToSearch.Count > 0)
        {
            // will alter the StoreNumber Values
            await NormalizeStoreNumbersAsync(mainTablesToSearch);

            return mainTablesToSearch.OrderBy(x => x, new AlphanumComparator()).ToList();
        }
        // No usable table gives an empty list, not "mainTable".
        return [];
    }

    /// <summary>
    /// Normalizes the StoreNumber column in each per-store main table to match its table-name
    /// store number (e.g. PosType_142_mainTable -> StoreNumber '142'). MM-1399: tables that are
    /// not per-store (single main table, StoreGroup_* tables) are skipped.
    /// </summary>
    private async Task NormalizeStoreNumbersAsync(List<string> mainTablesToSearch)
    {
        // Skips tables already handled by this instance. The set is cleared only by
        // ResetCachesForDatabaseChange.
        var tablesToNormalize = mainTablesToSearch.Where(t => !_storeNumbersNormalizedTables.Contains(t)).ToList();
        if (tablesToNormalize.Count == 0) return;

        // Use lock to prevent concurrency issues with modifying shared HashSet
        await _mainTableStoreNumbersLock.WaitAsync().ConfigureAwait(false);
        try
        {
            foreach (var mainTableName in tablesToNormalize)
            {
                // The name is recorded before the UPDATE runs, so a table whose update fails is
                // not tried again until the caches are reset.
                if (_storeNumbersNormalizedTables.Add(mainTableName))
                {
                    var storeNumber = GetStoreOrGroupNameFromTableName(mainTableName);
                    // MM-1399 (POS-3): the shared guard — never rewrite SingleMainTable and never
                    // stamp a store number onto a StoreGroup_* table.
                    if (!StoreRoutingFilterPolicy.ShouldNormalizeStoreNumber(mainTableName, storeNumber))
                    {
                        logger.LogInformation(
                            "Skipping StoreNumber normalization for {TableName} — it is not a per-store table.",
                            mainTableName);
                        continue;
                    }

                    try
                    {
                        // The StoreNumber value comes from the table name with leading zeros
                        // trimmed: the table for store 0142 is stamped "142".
                        var targetStoreNumber = storeNumber.TrimStart('0').PadLeft(1, '0');

                        // The WHERE clause only touches rows that differ or are NULL, so after the
                        // first pass a repeat run writes nothing.
                        await ExecuteAsync(
                            $"UPDATE [{mainTableName.Replace("]", "]]")}] SET StoreNumber = @StoreNumber WHERE StoreNumber IS NULL OR StoreNumber <> @StoreNumber;",
                            new { StoreNumber = targetStoreNumber },
                            commandTimeout: 120);
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning(ex, "Failed to update StoreNumber in table {TableName}", mainTableName);
                    }
                }
            }
        }
        finally
        {
            _mainTableStoreNumbersLock.Release();
        }
    }

    /// <summary>
    ///     Determines if SQL Server is installed (registered or service-installed, even if not running)
    /// </summary>
    /// <param name="setWaitIndicatorTextAsync"></param>
    /// <returns></returns>
    public async Task<bool> IsSqlServerInstalledAsync(Func<ProgressEventArgs, Task>? setWaitIndicatorTextAsync = null)
    {
        try
        {
            if (setWaitIndicatorTextAsync != null)
            {
                await setWaitIndicatorTextAsync(new ProgressEventArgs("Checking SQL Server installation"));
            }

            // Prefer registry-based detection (HKLM) of the installed instances.
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server"))
            {
                // The registry value is decisive whenever it is present. An empty instance list
                // returns false without checking services.
                if (key is not null)
                {
                    var installed = key.GetValue("InstalledInstances");
                    if (installed != null)
                    {
                        string[]? names = installed as string[];
                        return names != null && names.Length > 0;
                    }
                }
            }

            // Fallback: check common SQL Server Windows service names.
            if (setWaitIndicatorTextAsync != null)
            {
                await setWaitIndicatorTextAsync(new ProgressEventArgs("Checking SQL Server services"));
            }

            var services = ServiceController.GetServices();
            // Contains matches MSSQLSERVER anywhere in a service name, and the prefix matches
            // named instances.
            return services.Any(s =>
                s.ServiceName.Contains(SQL_SERVER_SERVICE, StringComparison.OrdinalIgnoreCase) ||
                s.ServiceName.StartsWith(SQL_NAMED_INSTANCE_PREFIX, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error checking if SQL Server is installed");
            return false;
        }
    }

    /// <summary>
    /// Determines if the database connection string is valid without relying on a stored static
    /// </summary>
    /// <param name="connectionString">MM1 or MM2</param>
    /// <returns></returns>
    private async Task<bool> CheckConnectionStringIsValidAsync(string connectionString)
    {
        // Connection validation is done per call

        if (string.IsNullOrEmpty(connectionString)) return false;
        return await TestConnectionAsync(connectionString);
    }
    public SQLServerStatus SqlServerStatus
    {
        get => sqlServerStatus;
        set
        {
            sqlServerStatus = value;
            // Handlers run only for non-null values, on the thread that sets the status.
            if (value != null)
            {
                foreach (var update in _statusUpdatedHandlers)
                {
                    update.Invoke(value);
                }
            }
        }
    }

    public async Task RefreshSQLServerStatusAsync(Func<ProgressEventArgs, Task>? setWaitIndicatorTextAsync = null)
    {
        var tmpSqlServerStatus = new SQLServerStatus();
        tmpSqlServerStatus.IsInstalled = await IsSqlServerInstalledAsync(setWaitIndicatorTextAsync);
        if (tmpSqlServerStatus.IsInstalled)
        {
            tmpSqlServerStatus.SQLServiceCheckResult = await GetSQLServicesStatusAsync(setWaitIndicatorTextAsync);
        }
 
        tmpSqlServerStatus.ActiveMM3ConnectionString = connectionStringProvider.ActiveConnectionString;
        // A fresh 3-second connection test, apart from the validation cache.
        tmpSqlServerStatus.ActiveConnectionStringIsValid = await CheckConnectionStringIsValidAsync(connectionStringProvider.ActiveConnectionString);

        SqlServerStatus = tmpSqlServerStatus;
    }

    private async Task<SQLServiceCheckResult> GetSQLServicesStatusAsync(Func<ProgressEventArgs, Task>? setWaitIndicatorTextAsync = null)
    {
        return new SQLServiceCheckResult(await GetSqlServerInstancesAsync(setWaitIndicatorTextAsync));
    }

    private readonly List<Action<SQLServerStatus>> _statusUpdatedHandlers = [];

    public static async Task<IEnumerable<SqlServerInstance>> GetSqlServerInstancesAsync(Func<ProgressEventArgs, Task>? setWaitIndicatorTextAsync = null)
    {
        if (setWaitIndicatorTextAsync != null)
        {
            await setWaitIndicatorTextAsync(new ProgressEventArgs("Scanning for SQL Servers"));
        }
        var instances = new List<SqlServerInstance>();
        //get local sql services for reference:
        foreach (var serviceController in ServiceController.GetServices().Where(s =>
                     s.ServiceName.StartsWith(SQL_NAMED_INSTANCE_PREFIX, StringComparison.OrdinalIgnoreCase)
                     || s.ServiceName.Contains(SQL_SERVER_SERVICE, StringComparison.OrdinalIgnoreCase)
                     || s.ServiceName.Contains(SQL_BROWSER_SERVICE, StringComparison.OrdinalIgnoreCase)))
        {
            string name;
            InstanceType instanceType;
            var instanceLocale = InstanceLocale.Local;

            // Browser entries are listed for information and are not connectable instances.
            if (serviceController.ServiceName.Contains(SQL_BROWSER_SERVICE, StringComparison.OrdinalIgnoreCase))
            {
                name = "SQL Browser";
                instanceType = InstanceType.SQLBrowser;
            }
            else if (serviceController.ServiceName == SQL_SERVER_SERVICE)
            {
                name = SQL_SERVER_SERVICE;
                instanceType = InstanceType.SQLServer;
            }
            else
            {
                // Strips the MSSQL$ prefix: "MSSQL$SQLEXPRESS" gives "SQLEXPRESS", which is then
                // classed as Express.
                name = serviceController.ServiceName.Replace(SQL_NAMED_INSTANCE_PREFIX, string.Empty);
                instanceType = name.Contains("SQLEXPRESS", StringComparison.CurrentCultureIgnoreCase)
                    ? InstanceType.SQLExpress
                    : InstanceType.SQLServer;
            }

            instances.Add(new SqlServerInstance
            {
                Name = name,
                InstanceLocale = instanceLocale,
                InstanceType = instanceType,
                Status = (ServiceStatus)serviceController.Status
            });
        }

        return instances;
    }

    private async Task<bool> TestConnectionAsync(string connectionString)
    {
        SqlConnectionStringBuilder builder;
        try
        {
            builder = new SqlConnectionStringBuilder(connectionString)
            {
                ConnectTimeout = 3 // Shorter timeout for initial connection test
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception during TestConnectionAsync");
            return false;
        }

        await using var connection = new SqlConnection(builder.ConnectionString);

        try
        {
            // The token bounds the open to three seconds even if the connect timeout is exceeded.
            // Cancellation logs as a timeout, not an error.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await connection.OpenAsync(cts.Token).ConfigureAwait(false);
            var serverVersion = connection.ServerVersion;
            var serverName = connection.DataSource;
            var databaseName = connection.Database;
            logger.LogInformation("Connected to {ServerName} ({ServerVersion}) - {DatabaseName}", serverName, serverVersion, databaseName);
            return true;
        }
        catch (SqlException sqlEx)
        {
            logger.LogError(sqlEx, "Connection Error TestConnectionAsync");
            return false;
        }
        catch (OperationCanceledException)
        {
            logger.LogWarning("Connection timeout to {DataSource}", connection.DataSource);
            return false;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Connection Error TestConnectionAsync");
            return false;
        }
        finally
        {
            if (connection.State == ConnectionState.Open)
            {
                connection.Close();
            }
        }
    }


    #endregion Store Group Handling

    #region Database Operations

    public async Task<string>  GetTableNameSelectStarSqlAsync(string tableName, string alias = null, List<string>? columnFieldNames = null)
    {
        try
        {
            // First, get the list of columns in the table
            var columnsSql = @"SELECT COLUMN_NAME
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_NAME = @TableName
                ORDER BY ORDINAL_POSITION";

            var columns = await QueryAsync<string>(columnsSql, new { TableName = tableName });

            // Build the SELECT statement with proper Var and Dif field handling
            var selectFields = new StringBuilder();
            foreach (var column in columns ?? Enumerable.Empty<string>())
            {
                // A null column list selects every column, while an empty list selects none and
                // yields "SELECT\n\nFROM".
                if (columnFieldNames == null || columnFieldNames.Contains(column))
                {
                    if (selectFields.Length > 0)
                        selectFields.Append(",\n");


                    // Handle special column types
                    if (column.EndsWith("Var"))
                    {
                        // Handle Var columns - calculate percentage change
                        var varSql = SqlSelectFieldGenerator.VariancePercent(column);
                        selectFields.Append(varSql);
                    }
                    else if (column.EndsWith("Dif"))
                    {
                        // Handle Dif columns - calculate difference
                        var difSql = SqlSelectFieldGenerator.Difference(column);
                        selectFields.Append(difSql);
                    }
                    // MM-1404: PSRule is stored with a trailing pipe (e.g. "INEU|"). Strip that trailing pipe when
                    // reading so it displays as just the rule name instead of "INEU|".
                    else if (column.Equals("PSRule", StringComparison.OrdinalIgnoreCase))
                    {
                        // Removes one trailing pipe after trimming: "INEU|" reads as "INEU".
                        // Values without it are returned as stored.
                        var psRuleSql = "CASE WHEN RIGHT(RTRIM(ISNULL(PSRule, '')), 1) = '|' \r\n" +
                                        "            THEN LEFT(RTRIM(ISNULL(PSRule, '')), LEN(RTRIM(ISNULL(PSRule, ''))) - 1)\r\n" +
                                        "        ELSE PSRule \r\n" +
                                        "    END AS PSRule";
                        selectFields.Append(psRuleSql);
                    }
                    else if (column.Equals("FMargin", StringComparison.OrdinalIgnoreCase))
                    {
                        // Handle FMargin column - calculate future price margin
                        var futurePriceRef = string.IsNullOrEmpty(alias) ? "[FuturePrice]" : $"[{alias}].[FuturePrice]";
                        var currentPriceRef = string.IsNullOrEmpty(alias) ? "[CurrentPrice]" : $"[{alias}].[CurrentPrice]";
                        var costRef = string.IsNullOrEmpty(alias) ? "[Cost]" : $"[{alias}].[Cost]";
                        var taxRef = string.IsNullOrEmpty(alias) ? "[TaxRate]" : $"[{alias}].[TaxRate]";

                        // FMargin is computed from the current row's prices, cost and tax rate
                        // through a database function, so that function must exist in the schema.
                        var fMarginSql = $"dbo.CalculateFuturePriceMargin({currentPriceRef}, {futurePriceRef}, {costRef}, {taxRef}) AS FMargin";
                        selectFields.Append(fMarginSql);
                    }
                    else
                    {
                        // Regular column
                        var columnAndAlias = string.IsNullOrEmpty(alias) ? $"[{column}]" : $"[{alias}].[{column}]";
                        selectFields.Append(columnAndAlias);
                    }
                }
            }

            // Return the SELECT statement with the table alias
            if (!string.IsNullOrEmpty(alias))
            {
                return $"SELECT\n{selectFields}\nFROM [{tableName}] [{alias}]";
            }
            else
            {
                return $"SELECT\n{selectFields}\nFROM [{tableName}]";
            }
        }
        catch (Exception)
        {
            // Fallback to simple SELECT * if column query fails
            return $"SELECT * FROM [{tableName}]";
        }
    }

    public async Task<Result<AlveTro.Common.Models.DapperModels.GlobalFileConfig>> UpsertGlobalFileConfigAsync(
        string section,
        string name,
        string key,
        string value,
        CancellationToken ct = default)
    {
        try
        {
            await using var db = dbContextFactory.Create();

            // The key is Section, Name and Key together. The first match is updated, otherwise a
            // new row is added.
            var gfc = await db.GlobalFileConfigs
                .FirstOrDefaultAsync(x => x.Section == section &&
                                          x.Name == name &&
                                          x.Key == key, ct);

            if (gfc == null)
            {
                gfc = new AlveTro.Data.Entities.Models.GlobalFileConfig
                {
                    Section = section,
                    Name = name,
                    Key = key,
                    Value = value
                };
                db.GlobalFileConfigs.Add(gfc);
            }
            else
            {
                gfc.Value = value;
                db.GlobalFileConfigs.Update(gfc);
            }

            await db.SaveChangesAsync(ct); // ← Required to actually save changes

            var vModel = new AlveTro.Common.Models.DapperModels.GlobalFileConfig
            {
                ID = gfc.Id,
                Section = gfc.Section,
                Name = gfc.Name,
                Key = gfc.Key,
                Value = gfc.Value
            };

            return Result<AlveTro.Common.Models.DapperModels.GlobalFileConfig>.Success(vModel);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "MERGE upsert failed");
            return Result<AlveTro.Common.Models.DapperModels.GlobalFileConfig>.Failure(ex);
        }
    }


    #endregion

    #region SQL Server Core Operations
    /// <summary>
    ///     Check if table exists in database
    /// </summary>
    /// <param name="tableName"></param>
    /// <returns></returns>
    public async Task<bool> TableExistsAsync(string tableName)
    {
        try
        {
            var selectSql = MeltaNex.TableExistsEquals1SQL(tableName);
                
            // QueryFirstAsync logs errors and returns 0, so every failure reads as "table
            // missing".
            var check = await QueryFirstAsync<int>(selectSql);
            if (check == 1) return true;
        }
        catch (Exception)
        {
        }
        return false;
    }

    /// <summary>
    ///  for oxford and others
    /// </summary>
    /// <param name="STOREorVENDOR"></param>
    /// <returns></returns>
    public DateTime GetDataUpdateDate(string STOREorVENDOR)
    {
        var listGfc =
            Find<GlobalFileConfig>(x => x.Where($"Section = 'DATA' AND Name = 'DATES' AND [Key] = @Key")
                .WithParameters(new { Key = STOREorVENDOR }));
        var gfc = listGfc.FirstOrDefault();
        if (gfc == null) return default(DateTime);
        // A value that does not parse gives DateTime.MinValue, the same as a missing row.
        DateTime.TryParse(gfc.Value, out var returnValue);
        return returnValue;
    }

    public async Task UpdateDataUpdateDateAsync(string STOREorVENDOR)
    {
        var lockKey = "dataupdate_" + STOREorVENDOR;
        var updateLock = _dataUpdateLocks.GetOrAdd(lockKey, _ => new SemaphoreSlim(1, 1));
        // The lock is per key, so only concurrent updates of the same date serialise.
        if (!await updateLock.WaitAsync(SemaphoreTimeoutMs).ConfigureAwait(false))
        {
            logger.LogWarning("Timeout waiting for data update lock: {Key}", STOREorVENDOR);
            return;
        }
        try
        {
            var listGfc = await FindAsync<GlobalFileConfig>(x =>
                x.Where($"Section = 'DATA' AND Name = 'DATES' AND [Key] = @Key")
                    .WithParameters(new { Key = STOREorVENDOR }));
            var gfc = listGfc.FirstOrDefault();

        if (gfc == null)
        {
            gfc = new GlobalFileConfig
            {
                Section = "DATA",
                Name = "DATES",
                Key = STOREorVENDOR,
                Value = DateTime.Now.ToString()
            };
            await InsertAsync(gfc);
        }
        else
        {
            gfc.Value = DateTime.Now.ToString();
            await UpdateAsync(gfc);
        }
        }
        finally
        {
            updateLock.Release();
        }
    }

    public List<string> GetGroupList(bool rebuild)
    {
        // groupList is readonly and never null, so without rebuild the existing list is returned.
        // After a reset it stays empty until rebuild is requested.
        if (groupList == null || rebuild)
        {
            if (UseStoreGrouping)
            {
                var searchTables = MainTableNameList(true);
                var aList = searchTables.Where(AlveTro.Common.Constants.SingleMainTablePolicy.IsStoreGroupMainTable).ToList();

                foreach (var x in aList)
                {
                    var storeOrGroupNumber = GetStoreOrGroupNameFromTableName(x);
                    // Adding keeps old entries, so a rebuild can add groups but never removes one
                    // that no longer has a table.
                    if (groupList != null && !string.IsNullOrEmpty(storeOrGroupNumber) && !groupList.Contains(storeOrGroupNumber, StringComparer.OrdinalIgnoreCase))
                    {
                        groupList.Add(storeOrGroupNumber);
                    }
                }
            }
        }

        return groupList ?? new List<string>();
    }
    #endregion

    #region Secure Database Creation

    /// <summary>
    /// Initialize a new database with AlveTro structure
    /// </summary>
    /// <param name="connectionString">Database connection string</param>
    /// <param name="vendorTypeName">Vendor type for PriceLevel configuration</param>
    /// <param name="storeNumber">Store number for ApplicationSettings</param>
    /// <param name="posTypeName">POS system type name</param>
    /// <returns>Result indicating success or failure</returns>
    public async Task<Result<bool>> InitializeNewAlveTroDatabaseAsync(
        string connectionString, string vendorTypeName, string storeNumber, string posTypeName)
    {
        try
        {
            using var connection = new SqlConnection(connectionString);

            // Use the consolidated script from SqlTableCreationScripts
            var finalScript = SqlTableCreationScripts.GetAllTableCreationScripts();

            // The creation script runs as one batch on a connection that Dapper opens. Any error
            // fails the whole call.
            await connection.ExecuteAsync(finalScript).ConfigureAwait(false);

            // Configure ApplicationSettings
            var settings = new[]
            {
                new { Setting = "StoreNumber", Value = storeNumber },
                // default form, migration resolves any stored alias; display kept as-is
                new { Setting = "PointOfSaleSystem", Value = PointOfSale.CanonicalName(posTypeName) ?? posTypeName },
                new { Setting = "LorraBexVendor", Value = vendorTypeName }
            };

            // Writes the setting if it exists and inserts it otherwise, so running initialisation
            // again overwrites these three values.
            const string insertSql = """

                                             IF EXISTS (SELECT 1 FROM [ApplicationSettings] WHERE [Setting] = @Setting)
                                                 UPDATE [ApplicationSettings] SET [Value] = @Value, [LastUpdate] = GETDATE() WHERE [Setting] = @Setting
                                             ELSE
                                                 INSERT INTO [ApplicationSettings] ([Setting],[Value],[ValueType],[CreateDate],[LastUpdate])
                                                 VALUES (@Setting, @Value, 'String', GETDATE(), GETDATE())
                                         """;

            foreach (var setting in settings)
            {
                await connection.ExecuteAsync(insertSql, setting).ConfigureAwait(false);
            }

            return Result<bool>.Success(true);
        }
        catch (SqlException sqlEx)
        {
            return Result<bool>.Failure(sqlEx);
        }
        catch (Exception ex)
        {
            return Result<bool>.Failure(ex);
        }
    }

    public bool UseMySqlCompass =>
        applicationSettingsService.PointOfSaleSystemType == PointOfSaleSystemTypeEnum.MYSQOMPASS &&
        applicationSettingsService.GetValue(ApplicationSettingKey.UseMySqlImportManager, false);

    public async Task<GetSpecificRSCResponse> GetSpecificRSCAsync(string storeNumber, bool storeNumberIsVendorNumber = false)
    {
        var response = new GetSpecificRSCResponse(storeNumber);

        // The GlobalFileConfig store->RSC mapping (STORERSC) decides which RSC rows a store loads.
        var globalRscsValues = await globalFileConfigService
            .GetGlobalFileConfigListAsync("SETTINGS", "STORERSC", "");
        // More than one distinct RSC according to GlobalFileConfig - user may have a multi-RSC integration
        if (globalRscsValues
                .Select(x => x.Value)
                .Distinct()
                .Count() > 1)
        {
            response.HasMultipleRSCs = true;
            var rscStoreNumber = storeNumber;
            // DRAVEZA catalogs map the location to its RSC store through the STOREMATCHUP mapping
            if (storeNumberIsVendorNumber == false && applicationSettingsService.PrimaryVendorType.UsesDravezaCatalog())
            {
                var storeMatchupValues = await globalFileConfigService
                    .GetKeyValuePairListAsync("SETTINGS", "STOREMATCHUP");
                var matchingPairs = storeMatchupValues
                    .Where(x => x.Value.TrimStart('0').PadLeft(1, '0') == storeNumber.TrimStart('0').PadLeft(1, '0')).ToList();
                if (matchingPairs.Count > 0)
                {
                    rscStoreNumber = matchingPairs.First().Key;
                }
                else if (storeMatchupValues.Count > 1)
                {
                    // Multi-store DRAVEZA mapping with no entry for this location: the store cannot be
                    // resolved to an RSC. Single-store DRAVEZA (one mapping) falls through.
                    if (storeNumber.Any(char.IsDigit)) // skip group names, which are mapped differently
                    {
                        logger.LogWarning("No Store/RSC mapping in GlobalFileConfig for Store {Store}.", storeNumber);
                    }
                }
            }

            var syncedRscs = (await QueryAsync<string>("SELECT RSC FROM MMVendorData GROUP BY RSC")) ?? [];
            // Keys are compared after trimming zeros on both sides, while the value match below
            // trims only the stored side.
            var explicitMappedRsc = globalRscsValues
                .Where(x => x.Key.TrimStart('0').PadLeft(1, '0')
                    .Equals(rscStoreNumber.TrimStart('0').PadLeft(1, '0'), StringComparison.Ordinal))
                .Select(x => new { x.Key, RSC = x.Value })
                .FirstOrDefault();
            // When no key matches, the match is tried on the mapped value instead, using the store
            // number without leading zeros.
            var legacyMappedRsc = explicitMappedRsc ?? globalRscsValues
                .Where(x => x.Value.TrimStart('0').PadLeft(1, '0')
                    .Equals(rscStoreNumber.TrimStart('0'), StringComparison.Ordinal))
                .Select(x => new { x.Key, RSC = x.Value })
                .FirstOrDefault();
            if (legacyMappedRsc == null || string.IsNullOrWhiteSpace(legacyMappedRsc.RSC))
            {
                response.Message = $"Store {storeNumber} has no RSC set in Store Manager.";
                logger.LogWarning("{Message} Its main table is not built until one is set.", response.Message);
            }
            else if (!syncedRscs.Contains(legacyMappedRsc.RSC.Trim(), StringComparer.Ordinal))
            {
                response.MappedRsc = legacyMappedRsc.RSC.Trim();
                response.Message = $"Store {storeNumber} is set to RSC '{response.MappedRsc}' but the synced vendor data has no rows for that RSC (have: {string.Join(", ", syncedRscs)}).";
                logger.LogWarning("{Message} Sync vendor data for RSC {Rsc}.", response.Message, response.MappedRsc);
            }
            else
            {
                response.MappedRsc = legacyMappedRsc.RSC.Trim();
                response.RSC = response.MappedRsc;
            }
        }



        return response;

    }

    /// <summary>
    /// Creates a new database named by the connection string's initial catalog and makes it the active connection.
    /// Returns false if a database with that name already exists or creation fails.
    /// </summary>
    public async Task<bool> CreateNewDatabaseFromConnectionString(string connectionString)
    {
        // A connection that opens means the catalog already exists, so creation is refused. Any
        // other connection failure is taken as "does not exist yet".
        if (await CheckConnectionStringIsValidAsync(connectionString))
        {
            progressUpdater.SetSplashScreenState("Database with that name already exists", "");
            await Task.Delay(3000);
            return false;
        }

        var builder = new SqlConnectionStringBuilder(connectionString) { ConnectTimeout = 5 };
        var newDatabaseName = builder.InitialCatalog;
        builder.InitialCatalog = "master"; // Switch context to 'master' for database creation

        try
        {
            await progressUpdater.RunWithSplashAsync(async () =>
            {
                using IDbConnection masterConnection = new SqlConnection(builder.ConnectionString);
                var createDatabaseSql = MeltaNex.CreateNewDatabaseSQL(newDatabaseName, "");
                await masterConnection.ExecuteAsync(createDatabaseSql).ConfigureAwait(false);
                // The new database becomes active only after CREATE succeeds. On failure the
                // previous connection stays active.
                await connectionStringProvider.SetActiveConnectionString(builder.DataSource, newDatabaseName);
            }, "Creating New Database...", null);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error creating new database");
            progressUpdater.SetSplashScreenState("Error creating database: " + ex.Message, "");
            await Task.Delay(4000);
        }

        return false;
    }

public async Task EnsureScriptsExecutedForVersionAsync(
    IEnumerable<(string Sql, Dictionary<string, object>? Parameters)> scripts,
    bool forceExecution = false)
{
    var currentVersion = AlveTroVersionSettings.ProgramVersionSemVer;

    // Build a deterministic hash from all script contents + parameters
    var combinedScripts = string.Concat(scripts
        .SelectMany(s =>
        {
            List<string> parts = [s.Sql];
            if (s.Parameters != null)
            {
                // Parameters are ordered by key, so the same dictionary in a different insertion
                // order gives the same hash. Values are written with their string form.
                parts.AddRange(s.Parameters.OrderBy(p => p.Key).Select(kvp => $"|{kvp.Key}={kvp.Value}"));
            }
            // The end marker after each script separates them. Moving text from the end of one
            // script to the start of the next changes the combined string and so the hash.
            parts.Add("--SCRIPT-END--");
            return parts;
        }));

    // The hash covers only the script contents and parameters, not the program version. The
    // version is the stored value, so every new version runs the same scripts once again.
    var scriptHash = Convert.ToBase64String(
        SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(combinedScripts)
        ));

    var optionKey = applicationSettingsService.BuildDynamicKey(DynamicSettingKey.ExecuteScriptsVersion, scriptHash);

    // Use semaphore to prevent concurrent script execution attempts
    // This ensures only one process executes and updates the option value, while concurrent attempts wait
    var semaphore = _scriptExecutionLocks.GetOrAdd(optionKey, _ => new SemaphoreSlim(1, 1));
    
    // The lock is per content hash and per instance. Two different script sets run in parallel,
    // while the same set waits up to five minutes and then throws TimeoutException.
    if (!await semaphore.WaitAsync(SemaphoreTimeoutMs).ConfigureAwait(false))
    {
        logger.LogWarning("Timeout waiting for script execution lock for key: {OptionKey}", optionKey);
        throw new TimeoutException($"Timeout waiting for script execution lock: {optionKey}");
    }
    try
    {
        // Check if scripts for this exact content already executed
        var valueRowLastRef = await applicationSettingsService
            .GetDynamicValueAsync(DynamicSettingKey.ExecuteScriptsVersion, string.Empty, scriptHash)
            .ConfigureAwait(false);

        // The stored value is compared inside the lock, so a caller that waited behind a
        // successful run sees the new version and returns without running again.
        if (valueRowLastRef == currentVersion && !forceExecution)
        {
            return; // already executed
        }

        bool allSucceeded = true;

        // Execute each script with parameters
        foreach (var (sql, parameters) in scripts)
        {
            try
            {
                // Pass the stored parameters dictionary directly
                await using var connection = new SqlConnection(ActiveConnectionString);
                await connection.ExecuteAsync(sql, parameters).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                allSucceeded = false;
                logger.LogError(ex, "Error executing script in EnsureScriptsExecutedForVersionAsync. SQL: {SqlSnippet}",
                    sql?.Length > 100 ? sql.Substring(0, 100) + "..." : sql);
            }
        }

        // Only set the option value if all scripts succeeded
        if (allSucceeded)
        {
            try
            {
                await applicationSettingsService
                    .SetDynamicValueAsync(DynamicSettingKey.ExecuteScriptsVersion, currentVersion, scriptHash).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error setting option value after executing all scripts");
            }
        }
    }
    finally
    {
        semaphore.Release();
    }
}

/// <summary>
/// Ensures that the specified SQL script is executed only once for the specified version.
/// Prevents repeated execution of upgrade scripts unless forced.
/// </summary>
public async Task EnsureScriptExecutedForVersionAsync(
    string sqlScript,
    Dictionary<string, object>? parameters = null,
    bool forceExecution = false)
{
    var currentVersion = AlveTroVersionSettings.ProgramVersionSemVer;

    // Build a deterministic hash from script + parameters
    string combinedString = sqlScript;
    // Without parameters the hash input is the raw script. A separate DynamicSettingKey is used,
    // so this hash never collides with the multi-script records.
    if (parameters != null)
    {
        combinedString += string.Concat(parameters
            .OrderBy(kvp => kvp.Key)
            .Select(kvp => $"|{kvp.Key}={kvp.Value}"));
    }

    var scriptHash = Convert.ToBase64String(
        SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(combinedString)
        ));

    var optionKey = applicationSettingsService.BuildDynamicKey(DynamicSettingKey.ExecuteScriptVersion, scriptHash);

    // Get or create semaphore for this specific script hash
    var semaphore = _scriptExecutionLocks.GetOrAdd(optionKey, _ => new SemaphoreSlim(1, 1));

    
    // Wait for exclusive access with timeout
    if (!await semaphore.WaitAsync(SemaphoreTimeoutMs).ConfigureAwait(false))
    {
        logger.LogWarning("Timeout waiting for script execution lock for key: {OptionKey}", optionKey);
        throw new TimeoutException($"Timeout waiting for script execution lock: {optionKey}");
    }
    try
    {
        // Check if this script has already been executed (inside lock to prevent race conditions)
        var lastExecutedValue = await applicationSettingsService
            .GetDynamicValueAsync(DynamicSettingKey.ExecuteScriptVersion, string.Empty, scriptHash).ConfigureAwait(false);

        if (lastExecutedValue == currentVersion && !forceExecution)
        {
            return; // Already executed for this version
        }

        // Execute the script
        await using var connection = new SqlConnection(ActiveConnectionString);
        await connection.ExecuteAsync(sqlScript, parameters).ConfigureAwait(false);

        // Record execution
        await applicationSettingsService
            .SetDynamicValueAsync(DynamicSettingKey.ExecuteScriptVersion, currentVersion, scriptHash).ConfigureAwait(false);
    }
    catch (Exception ex)
    {
        logger.LogError(ex, "Error executing script in EnsureScriptExecutedForVersionAsync\n{s}", sqlScript);
    }
    finally
    {
        semaphore.Release();
    }
}

    /// <summary>
    /// Executes a non-query command and returns the number of rows affected
    /// </summary>
    public async Task<Result<int>> ExecuteNonQueryAsync(string commandText, Dictionary<string, object>? parameters = null)
    {
        try
        {
            await using var connection = new SqlConnection(ActiveConnectionString);

            // Use the parameters dictionary directly if it already uses "@Name" keys
            var rowsAffected = await connection.ExecuteAsync(commandText, parameters).ConfigureAwait(false);

            logger.LogInformation("SQL command executed successfully. Rows affected: {RowsAffected}", rowsAffected);
            return Result<int>.Success(rowsAffected);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error executing SQL command: {CommandText}", commandText);
            return Result<int>.Failure(ex);
        }
    }

    /// <summary>
    /// Executes a query and returns the result as a DataTable
    /// </summary>
    public async Task<Result<DataTable>> ExecuteQueryAsync(string commandText, Dictionary<string, object>? parameters = null)
    {
        try
        {
            await using var connection = new SqlConnection(ActiveConnectionString);

            using var reader = await connection.ExecuteReaderAsync(commandText, parameters).ConfigureAwait(false);

            var dataTable = new DataTable();
            // DataTable.Load reads the whole first result set into memory.
            dataTable.Load(reader);

            logger.LogInformation("SQL query executed successfully. Rows returned: {RowCount}", dataTable.Rows.Count);
            return Result<DataTable>.Success(dataTable);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error executing SQL query: {CommandText}", commandText);
            return Result<DataTable>.Failure(ex);
        }
    }


    /// <summary>
    /// Gets vendor SKU type items with their values and display text
    /// </summary>
    /// <returns>List of vendor SKU type items for UI dropdowns</returns>
    public async Task<List<VendorSkuTypeItem>> GetVendorSkuTypeItemsAsync()
    {
        try
        {
            logger.LogInformation("Getting vendor SKU type items");
            
            // Return the standard vendor SKU type values with display text
            var items = new List<VendorSkuTypeItem>(3)
            {
                new VendorSkuTypeItem { DisplayText = "All", Value = 0 },
                new VendorSkuTypeItem { DisplayText = "Vendor", Value = 1 },
                new VendorSkuTypeItem { DisplayText = "Non-Vendor", Value = 2 }
            };

            return items;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting vendor SKU type items");
            return new List<VendorSkuTypeItem>();
        }
    }

    /// <summary>
    /// Gets the list of available comparison methods from the PriceLevel table
    /// </summary>
    /// <returns>A task that represents the asynchronous operation. The task result contains the list of comparison level items.</returns>
    public async Task<List<CompListItem>> GetCompListAsync()
    {
        try
        {
            logger.LogInformation("Getting comparison list");
            // A plain query without the retry or timeout handling. Errors give an empty list.
            await using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();

            var sql = @"SELECT 
    PriceLevelId as Id,
    PriceLevelName as Name,
    PriceLevelDescription as Description
FROM PriceLevel 
WHERE Active = 1
ORDER BY PriceLevelId";
                
            return (await connection.QueryAsync<CompListItem>(sql)).ToList();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting comparison list");
            return new List<CompListItem>();
        }
    }

    #endregion

}
