using System.Globalization;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Data;
using AlveTro.Database.Models;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.Logging;

namespace AlveTro.Database.Services;

/// <summary>
/// Creates, checks, migrates and maintains the AlveTro database on SQL Server. Every operation
/// reports failure through Result; the expected schema is the EF model of AlveTroDbContext.
/// </summary>
public class DatabaseManager : IDatabaseManager
{
    /// <summary>
    /// EF Core's default name for its history table, read below from the dbo schema only.
    /// </summary>
    private const string MigrationsHistoryTable = "__EFMigrationsHistory";

    private readonly IConnectionStringProvider connectionStringProvider;
    private readonly ISchemaConfig schemaConfig;
    private readonly ILogger<DatabaseManager> logger;

    public DatabaseManager(
        IConnectionStringProvider connectionStringProvider,
        ISchemaConfig schemaConfig,
        ILogger<DatabaseManager> logger)
    {
        this.connectionStringProvider = connectionStringProvider;
        this.schemaConfig = schemaConfig;
        this.logger = logger;
    }

    public Task<Result<AlveTro.Database.Models.DatabaseInfo>> CreateDatabaseAsync(string serverName, string databaseName, string? userName = null, string? password = null, CancellationToken cancellationToken = default)
        => CreateOrEnsureAsync(serverName, databaseName, userName, password, failIfExists: true, cancellationToken);

    public Task<Result<AlveTro.Database.Models.DatabaseInfo>> EnsureDatabaseAsync(string serverName, string databaseName, string? userName = null, string? password = null, CancellationToken cancellationToken = default)
        => CreateOrEnsureAsync(serverName, databaseName, userName, password, failIfExists: false, cancellationToken);

    private async Task<Result<AlveTro.Database.Models.DatabaseInfo>> CreateOrEnsureAsync(
        string serverName, string databaseName, string? userName, string? password, bool failIfExists, CancellationToken cancellationToken)
    {
        try
        {
            // Existence is checked and the database created from master, because the target
            // database may not exist yet and cannot be connected to.
            await using (var master = new SqlConnection(BuildConnectionString(serverName, "master", userName, password)))
            {
                await master.OpenAsync(cancellationToken);

                await using var existsCmd = new SqlCommand("SELECT DB_ID(@name)", master);
                existsCmd.Parameters.AddWithValue("@name", databaseName);
                // DB_ID returns NULL for an unknown name, which arrives as DBNull. Either null or
                // DBNull means the database is absent.
                var exists = await existsCmd.ExecuteScalarAsync(cancellationToken) is not (null or DBNull);

                if (exists && failIfExists)
                {
                    return Result<AlveTro.Database.Models.DatabaseInfo>.Failure($"Database '{databaseName}' already exists on '{serverName}'.");
                }

                if (!exists)
                {
                    // A database name cannot be passed as a parameter, so it is bracketed into the
                    // text. Timeout 0 lifts the time limit, since creating a database can outlast
                    // the default timeout.
                    await using var createCmd = new SqlCommand($"CREATE DATABASE {Bracket(databaseName)}", master) { CommandTimeout = 0 };
                    await createCmd.ExecuteNonQueryAsync(cancellationToken);
                    logger.LogInformation("Created database {Database} on {Server}", databaseName, serverName);
                }
            }

            // Read over a fresh connection to the database itself, opened after the master
            // connection is disposed.
            var info = await ReadDatabaseInfoAsync(BuildConnectionString(serverName, databaseName, userName, password), cancellationToken);
            return Result<AlveTro.Database.Models.DatabaseInfo>.Success(info);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Could not create or open database {Database} on {Server}", databaseName, serverName);
            return Result<AlveTro.Database.Models.DatabaseInfo>.Failure($"Could not create or open database '{databaseName}' on '{serverName}': {ex.Message}", ex);
        }
    }

    public async Task<Result<SchemaValidationResult>> ValidateDatabaseSchemaAsync(string? connectionString = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null argument means the active connection string.
            connectionString ??= connectionStringProvider.ActiveConnectionString;

            // Keyed "schema.table", e.g. "dbo.Orders". Lookups ignore case, so model names match
            // catalog names spelled in another case.
            var actualColumns = new Dictionary<string, List<ColumnInfo>>(StringComparer.OrdinalIgnoreCase);
            var actualIndexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            await using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync(cancellationToken);

                await using (var cmd = new SqlCommand(
                    "SELECT TABLE_SCHEMA, TABLE_NAME, COLUMN_NAME, DATA_TYPE, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS", conn))
                await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        var table = reader.GetString(0) + "." + reader.GetString(1);
                        if (!actualColumns.TryGetValue(table, out var columns))
                        {
                            actualColumns[table] = columns = new List<ColumnInfo>();
                        }

                        // IS_NULLABLE holds the text "YES" or "NO".
                        columns.Add(new ColumnInfo(reader.GetString(2), reader.GetString(3), reader.GetString(4) == "YES"));
                    }
                }

                // Unnamed rows in sys.indexes are heaps, so they are filtered out. Keys are
                // "schema.table.index".
                await using (var cmd = new SqlCommand(
                    "SELECT s.name, t.name, i.name FROM sys.indexes i JOIN sys.tables t ON t.object_id = i.object_id JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE i.name IS NOT NULL", conn))
                await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        actualIndexes.Add(reader.GetString(0) + "." + reader.GetString(1) + "." + reader.GetString(2));
                    }
                }
            }

            var missingTables = new List<string>();
            var missingColumns = new List<string>();
            var typeMismatches = new List<string>();
            var missingIndexes = new List<string>();

            // The expected schema comes from the EF model, so validating needs no migrations to be
            // applied.
            await using var context = CreateContext(connectionString);
            foreach (var entityType in context.Model.GetEntityTypes())
            {
                var tableName = entityType.GetTableName();
                if (tableName == null)
                {
                    // A null table name means the entity is not mapped to a table.
                    continue; // mapped to a view or a query, not a table
                }

                // No schema in the model means dbo, giving the same "schema.table" key that was
                // built from the catalog.
                var schema = entityType.GetSchema() ?? "dbo";
                var table = schema + "." + tableName;
                // Column and index names are resolved for this particular table, because a
                // property can map to different names in different tables.
                var storeObject = StoreObjectIdentifier.Table(tableName, schema);

                if (!actualColumns.TryGetValue(table, out var columns))
                {
                    // Several entity types can share one table, so a missing table is listed only
                    // once.
                    if (!missingTables.Contains(table, StringComparer.OrdinalIgnoreCase)) missingTables.Add(table);
                    continue;
                }

                foreach (var property in entityType.GetProperties())
                {
                    var columnName = property.GetColumnName(storeObject);
                    // Null when the property has no column in this table.
                    if (columnName == null) continue;

                    var actual = columns.FirstOrDefault(c => c.ColumnName.Equals(columnName, StringComparison.OrdinalIgnoreCase));
                    if (actual == null)
                    {
                        missingColumns.Add($"{table}.{columnName}");
                        continue;
                    }

                    var expectedType = property.GetColumnType(storeObject);
                    // Only base type names are compared. INFORMATION_SCHEMA's DATA_TYPE carries no
                    // length, e.g. expected "nvarchar(200)" and found "nvarchar" count as equal.
                    if (!string.Equals(BaseTypeName(expectedType), BaseTypeName(actual.DataType), StringComparison.OrdinalIgnoreCase))
                    {
                        typeMismatches.Add($"{table}.{columnName}: expected {expectedType}, found {actual.DataType}");
                    }
                }

                foreach (var index in entityType.GetIndexes())
                {
                    var indexName = index.GetDatabaseName(storeObject);
                    // Only indexes the model names are checked. Extra indexes in the database are
                    // not reported.
                    if (indexName != null && !actualIndexes.Contains(table + "." + indexName))
                    {
                        missingIndexes.Add($"{table}.{indexName}");
                    }
                }
            }

            // Valid only when all four lists are empty.
            var isValid = missingTables.Count == 0 && missingColumns.Count == 0 && typeMismatches.Count == 0 && missingIndexes.Count == 0;
            return Result<SchemaValidationResult>.Success(new SchemaValidationResult(isValid, missingTables, missingColumns, typeMismatches, missingIndexes));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Schema validation failed");
            return Result<SchemaValidationResult>.Failure($"Schema validation failed: {ex.Message}", ex);
        }
    }

    public async Task<Result<MigrationResult>> ApplyMigrationsAsync(
        Action<string>? progressCallback = null,
        Action<double, double>? progressPercentage = null,
        CancellationToken cancellationToken = default)
    {
        // Declared outside the try so the failure result can still list the migrations applied
        // before the error.
        var applied = new List<string>();
        try
        {
            await using var context = CreateContext(connectionStringProvider.ActiveConnectionString);

            progressCallback?.Invoke("Checking for pending migrations...");
            var pending = (await context.Database.GetPendingMigrationsAsync(cancellationToken)).ToList();
            if (pending.Count == 0)
            {
                progressCallback?.Invoke("The database is up to date.");
                return Result<MigrationResult>.Success(new MigrationResult(true, 0, applied, new List<string>()));
            }

            // One migration at a time, so progress can be reported and a failure names the
            // migration it stopped at; the ones before it stay applied.
            var migrator = context.GetService<IMigrator>();
            for (var i = 0; i < pending.Count; i++)
            {
                progressCallback?.Invoke($"Applying migration {pending[i]} ({i + 1} of {pending.Count})");
                // Migrating to pending[i] applies everything up to that id. Because the earlier
                // ones are already in, that is just this one.
                await migrator.MigrateAsync(pending[i], cancellationToken);
                applied.Add(pending[i]);
                // Passes (done, total), e.g. (2, 5), not a percentage; the caller divides.
                progressPercentage?.Invoke(i + 1, pending.Count);
            }

            logger.LogInformation("Applied {Count} migration(s)", applied.Count);
            return Result<MigrationResult>.Success(new MigrationResult(true, applied.Count, applied, new List<string>()));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Applying migrations failed after {Count} migration(s)", applied.Count);
            // A failure still carries the partial MigrationResult, with the exception message as
            // its only error.
            return Result<MigrationResult>.Failure(new MigrationResult(false, applied.Count, applied, new List<string> { ex.Message }), ex);
        }
    }

    public async Task<Result<MaintenanceResult>> PerformMaintenanceAsync(
        MaintenanceOptions options,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Keyed by option name. The value is a count, a status text, or the error message of a
            // failed step.
            var results = new Dictionary<string, object>();
            var success = true;

            // All steps share this one connection and act on the database it opens.
            await using var conn = new SqlConnection(connectionStringProvider.ActiveConnectionString);
            await conn.OpenAsync(cancellationToken);

            // Each step runs on its own; a failing step is recorded and the next one still runs.
            async Task StepAsync(string name, Func<Task<object>> step)
            {
                // Only SqlException is caught here. Any other exception ends the whole run through
                // the outer catch and its Failure result.
                try
                {
                    results[name] = await step();
                }
                catch (SqlException ex)
                {
                    // One failed step clears the overall flag, but the method still returns
                    // Success.
                    success = false;
                    results[name] = ex.Message;
                    logger.LogWarning(ex, "Maintenance step {Step} failed", name);
                }
            }

            if (options.RebuildIndexes)
            {
                await StepAsync(nameof(options.RebuildIndexes), async () =>
                {
                    var tables = new List<string>();
                    // QUOTENAME already brackets the names, so they go into ALTER INDEX unchanged.
                    // is_ms_shipped = 0 leaves out system tables.
                    await using (var cmd = new SqlCommand(
                        "SELECT QUOTENAME(s.name) + '.' + QUOTENAME(t.name) FROM sys.tables t JOIN sys.schemas s ON s.schema_id = t.schema_id WHERE t.is_ms_shipped = 0", conn))
                    await using (var reader = await cmd.ExecuteReaderAsync(cancellationToken))
                    {
                        while (await reader.ReadAsync(cancellationToken)) tables.Add(reader.GetString(0));
                    }

                    // An error on one table ends this step, and the tables after it are not
                    // rebuilt.
                    foreach (var table in tables)
                    {
                        await ExecuteAsync(conn, $"ALTER INDEX ALL ON {table} REBUILD", cancellationToken);
                    }

                    // The step's result is the number of tables rebuilt.
                    return tables.Count;
                });
            }

            if (options.UpdateStatistics)
            {
                await StepAsync(nameof(options.UpdateStatistics), async () =>
                {
                    await ExecuteAsync(conn, "EXEC sp_updatestats", cancellationToken);
                    return "Completed";
                });
            }

            if (options.CleanupOldData)
            {
                // Nothing in the application defines which rows count as old, so nothing is deleted.
                results[nameof(options.CleanupOldData)] = "Skipped: no retention rule is defined for this database";
            }

            if (options.CheckIntegrity)
            {
                await StepAsync(nameof(options.CheckIntegrity), async () =>
                {
                    // Corruption is raised as errors, which land in the step's catch.
                    await ExecuteAsync(conn, "DBCC CHECKDB WITH NO_INFOMSGS", cancellationToken);
                    return "No errors found";
                });
            }

            if (options.ShrinkDatabase)
            {
                await StepAsync(nameof(options.ShrinkDatabase), async () =>
                {
                    // 0 is the current database.
                    await ExecuteAsync(conn, "DBCC SHRINKDATABASE (0) WITH NO_INFOMSGS", cancellationToken);
                    return "Completed";
                });
            }

            // Returned as Success even when steps failed; callers check the success flag in
            // MaintenanceResult.
            return Result<MaintenanceResult>.Success(new MaintenanceResult(success, results));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Database maintenance failed");
            return Result<MaintenanceResult>.Failure($"Database maintenance failed: {ex.Message}", ex);
        }
    }

    public async Task<Result<DatabaseHealthInfo>> GetDatabaseHealthAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            var connectionString = connectionStringProvider.ActiveConnectionString;
            var issues = new List<string>();
            string version;
            long size;
            int tableCount;

            await using (var conn = new SqlConnection(connectionString))
            {
                await conn.OpenAsync(cancellationToken);
                // sys.database_files.size counts 8 KB pages. The bigint cast keeps the sum from
                // overflowing int, e.g. 300,000 pages × 8192 = 2,457,600,000 bytes.
                await using var cmd = new SqlCommand(@"
SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)),
       (SELECT SUM(CAST(size AS bigint)) * 8192 FROM sys.database_files),
       (SELECT COUNT(*) FROM sys.tables WHERE is_ms_shipped = 0),
       d.state_desc,
       d.user_access_desc
FROM sys.databases d
WHERE d.database_id = DB_ID();", conn);
                await using var reader = await cmd.ExecuteReaderAsync(cancellationToken);
                // DB_ID() is the connected database, so the query yields exactly one row.
                await reader.ReadAsync(cancellationToken);

                version = reader.GetString(0);
                // SUM over no rows gives NULL, which is reported as size 0.
                size = reader.IsDBNull(1) ? 0 : reader.GetInt64(1);
                tableCount = reader.GetInt32(2);
                var state = reader.GetString(3);
                var access = reader.GetString(4);
                if (state != "ONLINE") issues.Add($"The database is {state}.");
                if (access != "MULTI_USER") issues.Add($"The database is in {access} mode.");
            }

            await using var context = CreateContext(connectionString);
            // Counts migrations defined in the EF assembly that the history table does not list.
            var pending = (await context.Database.GetPendingMigrationsAsync(cancellationToken)).Count();
            if (pending > 0) issues.Add($"{pending} migration(s) have not been applied.");

            return Result<DatabaseHealthInfo>.Success(new DatabaseHealthInfo(version, size, tableCount, pending > 0, issues));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Database health check failed");
            return Result<DatabaseHealthInfo>.Failure($"Database health check failed: {ex.Message}", ex);
        }
    }

    private AlveTroDbContext CreateContext(string connectionString)
    {
        var options = new DbContextOptionsBuilder<AlveTroDbContext>()
            .UseSqlServer(connectionString)
            .Options;
        return new AlveTroDbContext(options, schemaConfig);
    }

    private static async Task<AlveTro.Database.Models.DatabaseInfo> ReadDatabaseInfoAsync(string connectionString, CancellationToken ct)
    {
        await using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync(ct);

        string version;
        DateTime created;
        bool online;
        bool hasHistory;
        // OBJECT_ID with type 'U' finds only a user table. The CASE is cast to bit so GetBoolean
        // can read it.
        await using (var cmd = new SqlCommand(@"
SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128)), d.create_date, d.state_desc,
       CAST(CASE WHEN OBJECT_ID(@history, N'U') IS NULL THEN 0 ELSE 1 END AS bit)
FROM sys.databases d
WHERE d.database_id = DB_ID();", conn))
        {
            cmd.Parameters.AddWithValue("@history", "dbo." + MigrationsHistoryTable);
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            await reader.ReadAsync(ct);
            version = reader.GetString(0);
            created = reader.GetDateTime(1);
            online = reader.GetString(2) == "ONLINE";
            hasHistory = reader.GetBoolean(3);
        }

        DateTime? lastMigration = null;
        if (hasHistory)
        {
            await using var cmd = new SqlCommand($"SELECT MAX(MigrationId) FROM [dbo].{Bracket(MigrationsHistoryTable)}", conn);
            // MigrationIds start with a yyyyMMddHHmmss stamp, so the string MAX is the latest one.
            // An empty table gives no string and a null date.
            lastMigration = ParseMigrationDate(await cmd.ExecuteScalarAsync(ct) as string);
        }

        var builder = new SqlConnectionStringBuilder(connectionString);
        // The server comes from the connection string and the database name from the open
        // connection.
        return new AlveTro.Database.Models.DatabaseInfo(builder.DataSource, conn.Database, version, online, created, lastMigration);
    }

    private static async Task ExecuteAsync(SqlConnection conn, string sql, CancellationToken ct)
    {
        // Timeout 0 lifts the time limit; rebuilds, CHECKDB and shrink can run for a long time.
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 0 };
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// EF migration ids start with their UTC creation time, e.g. "20240131120000_Initial".
    /// </summary>
    private static DateTime? ParseMigrationDate(string? migrationId) =>
        migrationId is { Length: >= 14 }
        && DateTime.TryParseExact(migrationId[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)
            ? date
            : null;

    /// <summary>
    /// "nvarchar(50)" and "nvarchar" name the same type here; length and precision are not compared.
    /// </summary>
    private static string BaseTypeName(string? storeType)
    {
        // Null and empty both map to "", so two columns with no type name compare equal.
        if (string.IsNullOrEmpty(storeType)) return string.Empty;
        var paren = storeType.IndexOf('(');
        // E.g. "decimal(18,2)" becomes "decimal".
        return (paren < 0 ? storeType : storeType[..paren]).Trim();
    }

    private static string BuildConnectionString(string serverName, string databaseName, string? userName, string? password)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = databaseName,
            TrustServerCertificate = true,
            IntegratedSecurity = string.IsNullOrEmpty(userName)
        };

        if (!string.IsNullOrEmpty(userName))
        {
            builder.UserID = userName;
            // A null password is sent as an empty one.
            builder.Password = password ?? string.Empty;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Closing brackets are doubled so the name stays one identifier, e.g. "a]b" becomes "[a]]b]".
    /// </summary>
    private static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";
}
