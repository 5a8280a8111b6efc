/*
 * Checks that the provider's active SQL Server connection string can actually open a connection,
 * and caches a success so repeat checks skip the round trip. It also reads server facts (version
 * details, data file folder, compatibility level) and can raise the database compatibility level.
 * It can create a new database by connecting to master on the same server and then switching the
 * provider to the new name. Every method opens its own short-lived SqlConnection from the
 * provider's current string, so the only state shared between calls is the cached validated string
 * and the cached version row.
 */
using Azure;
using Dapper;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.DataImport.Helpers;
using AlveTro.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Threading.Tasks;

namespace AlveTro.Services.Database; 

public class DatabaseConnectionValidationService
{
    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly ILogger<DatabaseConnectionValidationService> logger;
    /// <summary>
    /// Holds the last connection string that opened successfully; null means nothing is validated
    /// yet or the last attempt failed.
    /// </summary>
    private string validatedConnectionString;
    /// <summary>
    /// Single-slot gate so only one caller at a time runs the async validation and writes the
    /// cached string.
    /// </summary>
    private readonly SemaphoreSlim _validationLock = new(1, 1);
    /// <summary>
    /// Cached first row of the version query; it stays null after a failure, so the next read
    /// queries again.
    /// </summary>
    private SQLServerVersionResult sQLServerVersionDetails = null;

    public DatabaseConnectionValidationService(
        IConnectionStringProvider connectionStringProvider,
        ILogger<DatabaseConnectionValidationService> logger)
    {
        this.connectionStringProvider = connectionStringProvider;
        this.logger = logger;
    }

    public string ActiveConnectionString => connectionStringProvider.ActiveConnectionString;
    public string ActiveSqlServerName => connectionStringProvider.ActiveServerName;
    public string ActiveDatabaseName => connectionStringProvider.ActiveDatabaseName;

    public async Task<bool> SqlConnectionIsValidAsync()
    {
        // Fast path without the lock: it revalidates only when nothing is cached, the active
        // string is null, or it differs from the cached one, ignoring case.
        if (validatedConnectionString is null ||
            connectionStringProvider.ActiveConnectionString is null ||
            !connectionStringProvider.ActiveConnectionString.Equals(validatedConnectionString, StringComparison.OrdinalIgnoreCase))
        {
            await _validationLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The same test again under the lock, because another caller may have validated
                // the same string while this one waited.
                if (validatedConnectionString is null ||
                    connectionStringProvider.ActiveConnectionString is null ||
                    !connectionStringProvider.ActiveConnectionString.Equals(validatedConnectionString, StringComparison.OrdinalIgnoreCase))
                {

                    var result = await ValidateConnectionAsync();
                    // A failure clears the cache, so the next call tries to connect again instead
                    // of reusing an older success.
                    validatedConnectionString = result ? connectionStringProvider.ActiveConnectionString : null;
                    return result;
                }
            }
            finally
            {
                _validationLock.Release();
            }
        }

        // Reached on the fast path and when a waiting caller finds the string already validated.
        return true;
    }

    /// <summary>
    /// Synchronous check with no caching; any exception, including a malformed string, gives false.
    /// </summary>
    public bool ValidateConnection()
    {
        try
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            connection.Open();
            return connection.State == ConnectionState.Open;
        }
        catch { return false; }
    }

    private async Task<bool> ValidateConnectionAsync()
    {
        try
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync().ConfigureAwait(false);
            return connection.State == ConnectionState.Open;
        }
        catch { return false; }
    }

    public SQLServerVersionResult SQLServerVersionDetails
    {
        get
        {
            if (sQLServerVersionDetails is null)
            {
                try
                {
                    string sql = MeltaNex.GetSQLServerVersionDetailsSql();
                    using (var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
                    {
                        IEnumerable<SQLServerVersionResult> queryResults = connection.Query<SQLServerVersionResult>(sql);
                        // Dapper opens and closes the connection itself for Query, so no explicit
                        // Open is needed here.
                        sQLServerVersionDetails = queryResults?.FirstOrDefault() ?? Array.Empty<SQLServerVersionResult>().FirstOrDefault();
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Error retrieving SQL Server version details");
                }
            }
            // Callers never get null: a failed lookup yields a new, unpopulated result object.
            return sQLServerVersionDetails ?? new SQLServerVersionResult();
        }
    }

    public async Task<bool> EnsureMaxCompatibilityLevelAsync()
    {
        try
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);

            // Only ever raises the level, never lowers it. For example, a ProductVersion of 15.0.x
            // gives major 15 through PARSENAME part 4, so maxCompat is 150; a database at 140 is
            // altered to 150, while one already at 150 is left as it is.
            const string sql = """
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
                    'ALTER DATABASE ' + QUOTENAME(DB_NAME()) + ' SET COMPATIBILITY_LEVEL = ' + CAST(@maxCompat AS NVARCHAR) + ';';
                EXEC(@sql);
            END;
            """;

            // Any SQL error, such as missing ALTER DATABASE permission, ends in the catch and
            // returns false instead of throwing.
            await connection.ExecuteAsync(sql);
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
        using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);

        const string sql = """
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
        """;

        // Throws when the query returns no row, unlike most methods here, which return a fallback.
        return await connection.QueryFirstOrDefaultAsync<SqlServerVersionInfoResult>(sql)
               ?? throw new InvalidOperationException("Failed to retrieve SQL Server info.");
    }

    public string SQLDataPath
    {
        get
        {
            using var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            // Takes the folder of master's primary data file by cutting the path just before
            // master.mdf, matched in lowercase; for example C:\Data\master.mdf gives C:\Data\.
            string sql = "SELECT SUBSTRING(physical_name, 1, CHARINDEX(N'master.mdf', LOWER(physical_name)) - 1) " +
                                             "FROM master.sys.master_files " +
                                             "WHERE database_id = 1 AND file_id = 1";
            IEnumerable<string> queryResults = connection.Query<string>(sql);
            return queryResults?.FirstOrDefault();
        }
    }

    private async Task<bool> CheckConnectionStringIsValidAsync(string connectionString)
    {
        // Null or empty input counts as not connectable, without a connection attempt.
        if (string.IsNullOrEmpty(connectionString)) return false;
        return await TestConnectionAsync(connectionString);
    }

    private async Task<bool> TestConnectionAsync(string connectionString)
    {
        SqlConnectionStringBuilder builder;
        try
        {
            // Parsing the string can throw on bad keywords; that case is logged and reported as
            // false.
            builder = new(connectionString)
            {
                ConnectTimeout = 3
            };
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception during TestConnectionAsync");
            return false;
        }

        using var connection = new SqlConnection(builder.ConnectionString);

        try
        {
            // The 3-second token bounds OpenAsync alongside the 3-second ConnectTimeout;
            // cancellation arrives as OperationCanceledException and is logged as a timeout.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));

            await connection.OpenAsync(timeoutCts.Token).ConfigureAwait(false);
            string connectedServerVersion = connection.ServerVersion;
            string connectedDataSource = connection.DataSource;
            string connectedDatabase = connection.Database;

            logger.LogInformation("Connected to {ServerName} ({ServerVersion}) - {DatabaseName}",
                connectedDataSource, connectedServerVersion, connectedDatabase);
            return true;
        }
        catch (SqlException ex)
        {
            logger.LogError(ex, "Connection Error TestConnectionAsync");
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
            // Closes only when the open succeeded; the using declaration disposes the connection
            // either way.
            if (connection.State == ConnectionState.Open)
                connection.Close();
        }
    }

    public async Task<bool> CreateNewDatabaseFromConnectionString(string connectionString,
        IProgressUpdaterService progressUpdater)
    {
        // A string that already connects is taken to mean the database exists. Any other failure,
        // such as an unreachable server, falls through to the creation attempt.
        if (await CheckConnectionStringIsValidAsync(connectionString))
        {
            progressUpdater.SetSplashScreenState("Database with that name already exists", "");
            await Task.Delay(3000);
            return false;
        }

        try
        {
            SqlConnectionStringBuilder builder = new(connectionString)
            {
                ConnectTimeout = 5
            };

            string newDatabaseName = builder.InitialCatalog;
            // The target database does not exist yet, so the connection has to use master to run
            // the creation script.
            builder.InitialCatalog = "master"; // Switch context to 'master' for database creation

            await progressUpdater.RunWithSplashAsync(async () =>
            {
                // Create the database
                using var masterConnection = new SqlConnection(builder.ConnectionString);

                string sql = MeltaNex.CreateNewDatabaseSQL(newDatabaseName, "");

                await masterConnection.ExecuteAsync(sql).ConfigureAwait(false);

                // Update the connection string to use the new database
                await connectionStringProvider.SetActiveConnectionString(builder.DataSource, newDatabaseName);
            }, "Creating New Database...");

            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error creating new database");
            // The message stays on the splash screen for four seconds before false is returned.
            progressUpdater.SetSplashScreenState("Error creating database: " + ex.Message, "");
            await Task.Delay(4000);
        }
        return false;
    }
}
