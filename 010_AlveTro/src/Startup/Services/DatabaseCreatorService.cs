using System.Data;
using System.Xml.Linq;
using AlveTro.Common.Enums;
using AlveTro.Data;
using AlveTro.Data.Services;
using AlveTro.Startup.Models;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System.Text;
using System.Diagnostics;
using System.IO;

namespace AlveTro.Startup.Services;

/// <summary>
/// Implementation of database creator service.
/// Uses EF Core Migrations for schema creation.
/// </summary>
public class DatabaseCreatorService : IDatabaseCreatorService
{
    private readonly ILogger<DatabaseCreatorService> _logger;
    private readonly IDatabaseCreationLogger _creationLogger;
    private readonly IMigrationBasedSchemaCreator _schemaCreator;
    private readonly ISchemaVerificationService _schemaVerifier;
    private readonly ISchemaConfig _schemaConfig;

    // 6-step process: Check, Create DB, Schema, Data, Verify, Finalize
    private const int TotalSteps = 6;

    public DatabaseCreatorService(
        ILogger<DatabaseCreatorService> logger,
        IDatabaseCreationLogger creationLogger,
        IMigrationBasedSchemaCreator schemaCreator,
        ISchemaVerificationService schemaVerifier,
        ISchemaConfig schemaConfig)
    {
        _logger         = logger;
        _creationLogger = creationLogger;
        _schemaCreator  = schemaCreator;
        _schemaVerifier = schemaVerifier;
        _schemaConfig   = schemaConfig;
    }

    /// <inheritdoc />
    public async Task<DatabaseCreationResult> CreateDatabaseAsync(
        string serverName,
        string databaseName,
        string storeNumber,
        string? storeName,
        int vendorId,
        string? vendorName,
        string? rscCode,
        int posSystemId,
        string? posSystemName,
        bool useWindowsAuthentication = true,
        string? userName = null,
        string? password = null,
        Action<string>? setStatus = null,
        Action<int, int>? setProgress = null,
        CancellationToken cancellationToken = default)
    {
        // The total duration covers every step, including the online wait and writing the log
        // file, and is also reported on failure.
        var totalStopwatch = Stopwatch.StartNew();
        var result = new DatabaseCreationResult
        {
            ServerName = serverName,
            DatabaseName = databaseName
        };

        // Build connection strings
        var masterConnectionString = BuildMasterConnectionString(serverName, useWindowsAuthentication, userName, password);
        var databaseCreatedInThisAttempt = false;  // Tracked for cleanup-on-failure

        try
        {
            _logger.LogInformation("Starting database creation: {DatabaseName} on {ServerName}", databaseName, serverName);
            _creationLogger.StartCreation(databaseName, serverName);

            var databaseConnectionString = BuildDatabaseConnectionString(serverName, databaseName, useWindowsAuthentication, userName, password);

            // Derive schema-level vendor/POS names from numeric IDs at the top of the creation context.
            // These strings are THE canonical identifiers for schema selection — they flow down from here.
            // vendorId=0 means "None" (generic) — passes null so only generic .sql files run.
            var vendorTypeName = vendorId != 0 && Enum.IsDefined(typeof(VendorTypeEnum), vendorId) ? ((VendorTypeEnum)vendorId).ToString() : null;
            // The same config object goes to both migrations and verification, so the schema is
            // checked against exactly the vendor and POS it was built for.
            ISchemaConfig creationSchemaConfig = new ExplicitSchemaConfig(_schemaConfig, vendorTypeName, posSystemName);

            // Step 1: Check if database already exists
            var currentStep = 1;
            // Progress is reported as the current step out of TotalSteps (6), before each step
            // starts. Step 6 therefore reports 6/6 before finalizing.
            setProgress?.Invoke(currentStep, TotalSteps);
            setStatus?.Invoke("Checking if database exists...");
            _creationLogger.LogStepStart(currentStep, "Checking database existence");
            var stepStopwatch = Stopwatch.StartNew();

            // This early return does not pass through the outer catch. A database that already
            // exists is reported and left untouched, and the cleanup drop never runs for it.
            if (await DatabaseExistsAsync(masterConnectionString, databaseName, cancellationToken))
            {
                _logger.LogWarning("Database {DatabaseName} already exists on {ServerName}", databaseName, serverName);
                _creationLogger.LogStepFailure(currentStep, "Checking database existence", $"Database '{databaseName}' already exists", null);
                result.Success = false;
                result.ErrorMessage = $"Database '{databaseName}' already exists on server '{serverName}'.";
                result.LogContent = _creationLogger.GetLogContent();
                return result;
            }
            _creationLogger.LogStep("Database does not exist - proceeding with creation");
            _creationLogger.LogStepSuccess(currentStep, "Checking database existence", stepStopwatch.Elapsed);

            // Step 2: Create database
            currentStep = 2;
            setProgress?.Invoke(currentStep, TotalSteps);
            setStatus?.Invoke("Creating database...");
            _creationLogger.LogStepStart(currentStep, "Creating empty database");
            stepStopwatch.Restart();

            try
            {
                // Query SQL Server's actual default data path from the registry before attempting
                // CREATE DATABASE. This avoids failures on self-hosted SQL installs where
                // the default filestream location is non-standard (e.g. C:\SQLServer\Data).
                var sqlDataPath = await GetSqlServerDefaultDataPathAsync(masterConnectionString, cancellationToken);
                _creationLogger.LogStep($"SQL Server data path: {sqlDataPath}");

                await CreateEmptyDatabaseAsync(masterConnectionString, databaseName, sqlDataPath, cancellationToken);
                // This flag is set only after CreateEmptyDatabaseAsync returns. Failed ALTER
                // DATABASE settings are caught inside that method, so they still count as a
                // created database. A failing CREATE leaves the flag false, and the outer handler
                // then drops nothing.
                databaseCreatedInThisAttempt = true;
                _creationLogger.LogStep("Database '" + databaseName + "' created successfully");
                _creationLogger.LogStepSuccess(currentStep, "Creating empty database", stepStopwatch.Elapsed);
                _logger.LogInformation("Empty database {DatabaseName} created successfully", databaseName);
            }
            catch (Exception ex)
            {
                _creationLogger.LogStepFailure(currentStep, "Creating empty database", ex.Message, ex);
                throw;
            }

            // CreateEmptyDatabaseAsync() issues ALTER DATABASE (RECOVERY SIMPLE, AUTO_CLOSE OFF, etc.)
            // immediately after CREATE DATABASE, which can leave the database in a transitional state.
            // SqlConnection.ClearAllPools() is NOT sufficient here: it only triggers on connection
            // close but the pool drain loop does not guarantee the server has applied all ALTER DATABASE
            // SET statements before any newly opened connection executes ExecuteNonQueryAsync.
            //
            // Instead, poll sys.databases.state_desc until the database reports 'ONLINE'.
            // This is the correct authoritative signal that SQL Server will accept user connections.
            // Timeout after 30 seconds; a database that stays in RECOVERING/RECOVERY_PENDING means
            // SQL Server itself failed to bring it online and subsequent operations will fail anyway.
            await WaitForDatabaseOnlineAsync(masterConnectionString, databaseName, cancellationToken);

            // Step 3: Apply schema via EF Core Migrations
            currentStep = 3;
            setProgress?.Invoke(currentStep, TotalSteps);
            setStatus?.Invoke("Applying database schema...");
            _creationLogger.LogStepStart(currentStep, "Applying EF Core migrations");
            stepStopwatch.Restart();

            try
            {
                _creationLogger.LogStep("Creating tables from EF Core model...");
                _creationLogger.LogStep($"Schema config: vendorType={vendorTypeName}, posType={posSystemName}");

                // EF Core Migrations -> full table schema
                // IMPORTANT: pass the explicit schemaConfig so we use the vendor/POS selected in the
                // editor UI, NOT whatever the app's current settings (which may be stale or unset).
                var schemaResult = await _schemaCreator.CreateSchemaFromMigrationsAsync(
                    databaseConnectionString,
                    creationSchemaConfig,
                    logTableCreated: tableName => _creationLogger.LogTableCreated(tableName),
                    logMessage: message => _creationLogger.LogStep(message),
                    cancellationToken);

                if (!schemaResult.Success)
                {
                    _creationLogger.LogStepFailure(currentStep, "Applying EF Core migrations", schemaResult.ErrorMessage ?? "Migration failed", schemaResult.Exception);
                    // Throwing here sends control to the outer catch. That catch drops the
                    // database created in step 2 and returns Success = false.
                    throw new InvalidOperationException($"Failed to apply migrations: {schemaResult.ErrorMessage}", schemaResult.Exception);
                }

                result.TablesCreated = schemaResult.TablesCreated.Count;
                _creationLogger.LogStep($"Created {schemaResult.TablesCreated.Count} tables");

                _creationLogger.LogStepSuccess(currentStep, "Applying EF Core migrations", stepStopwatch.Elapsed);
                _logger.LogInformation("Schema created: {TableCount} tables",
                    schemaResult.TablesCreated.Count);
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                _creationLogger.LogStepFailure(currentStep, "Applying EF Core migrations", ex.Message, ex);
                throw;
            }

            // Step 4: Insert initial data
            currentStep = 4;
            setProgress?.Invoke(currentStep, TotalSteps);
            setStatus?.Invoke("Inserting initial data...");
            _creationLogger.LogStepStart(currentStep, "Inserting initial data");
            stepStopwatch.Restart();

            try
            {
                await InsertInitialDataAsync(databaseConnectionString, storeNumber, storeName, vendorId, vendorName, rscCode, posSystemId, posSystemName, cancellationToken);

                _creationLogger.LogStep("About table populated");
                _creationLogger.LogStep("GlobalFileConfig initialized (System)");
                _creationLogger.LogStep("ApplicationSettings seeded with store credentials");
                _creationLogger.LogStepSuccess(currentStep, "Inserting initial data", stepStopwatch.Elapsed);
                _logger.LogInformation("Initial data inserted into {DatabaseName}", databaseName);
            }
            catch (Exception ex)
            {
                _creationLogger.LogStepFailure(currentStep, "Inserting initial data", ex.Message, ex);
                throw;
            }

            // Step 5: Verify schema
            currentStep = 5;
            setProgress?.Invoke(currentStep, TotalSteps);
            setStatus?.Invoke("Verifying database schema...");
            _creationLogger.LogStepStart(currentStep, "Schema verification");
            stepStopwatch.Restart();

            try
            {
                // Verify the database by comparing against the selected schema config
                var verificationResult = await _schemaVerifier.VerifyDatabaseSchemaAsync(
                    databaseConnectionString,
                    creationSchemaConfig,
                    logMessage: message => _creationLogger.LogStep(message),
                    cancellationToken: cancellationToken);

                // The verifier's result is copied into the model type returned to the startup UI.
                // Type mismatches with null types become empty strings.
                result.VerificationResult = new Models.SchemaVerificationResult
                {
                    IsValid = verificationResult.IsValid,
                    TablesVerified = verificationResult.TablesVerified,
                    MissingTables = verificationResult.MissingTables,
                    MissingColumns = verificationResult.MissingColumns,
                    MissingForeignKeys = verificationResult.MissingForeignKeys,
                    MissingIndexes = verificationResult.MissingIndexes,
                    MissingPrimaryKeys = verificationResult.MissingPrimaryKeys,
                    DetailedReport = verificationResult.DetailedReport,
                    TypeMismatches = verificationResult.TypeMismatches.Select(tm => new Models.SchemaTypeMismatch
                    {
                        TableName = tm.TableName,
                        ColumnName = tm.ColumnName,
                        ExpectedType = tm.ModelType ?? "",
                        ActualType = tm.DatabaseType ?? ""
                    }).ToList()
                };

                // Log verification result
                _creationLogger.LogVerificationResult(result.VerificationResult);

                _creationLogger.LogStepSuccess(currentStep, "Schema verification", stepStopwatch.Elapsed);

                // A schema that differs from the expected one is only logged. Success is still set
                // to true, and the differences are returned in VerificationResult.
                if (!verificationResult.IsValid)
                {
                    _logger.LogWarning("Schema verification found {DifferenceCount} differences",
                        verificationResult.TotalDifferences);
                    // Don't fail - database was created successfully, just log the differences
                }
            }
            catch (Exception ex)
            {
                _creationLogger.LogStepFailure(currentStep, "Schema verification", ex.Message, ex);
                _logger.LogError(ex, "Schema verification failed but database was created");
                // Don't fail the overall operation for verification errors
            }

            // Step 6: Finalize
            currentStep = 6;
            setProgress?.Invoke(currentStep, TotalSteps);
            setStatus?.Invoke("Finalizing...");

            totalStopwatch.Stop();
            result.TotalDuration = totalStopwatch.Elapsed;

            // Complete logging
            var verificationSuccess = result.VerificationResult?.IsValid ?? true;
            _creationLogger.CompleteCreation(verificationSuccess, totalStopwatch.Elapsed);

            // Write log file
            try
            {
                result.LogFilePath = await _creationLogger.WriteLogFileAsync();
                _logger.LogInformation("Creation log written to: {LogPath}", result.LogFilePath);
            }
            catch (Exception logEx)
            {
                _logger.LogWarning(logEx, "Failed to write creation log file");
                // Don't fail the overall operation for log file issues
            }

            result.LogContent = _creationLogger.GetLogContent();
            result.Success = true;
            result.ConnectionString = databaseConnectionString;

            _logger.LogInformation("Database creation completed successfully for {DatabaseName} in {Duration:F2}s",
                databaseName, totalStopwatch.Elapsed.TotalSeconds);

            return result;
        }
        catch (Exception ex)
        {
            totalStopwatch.Stop();
            _logger.LogError(ex, "Failed to create database {DatabaseName} on {ServerName}", databaseName, serverName);

            // Clean up the orphaned database so the operator can retry without a naming conflict.
            // Only drop if WE created it (not if it pre-existed — pre-existing DBs are rejected early).
            if (databaseCreatedInThisAttempt)
            {
                try
                {
                    // CancellationToken.None lets the cleanup drop run even when the failure was
                    // caused by cancelling the caller's token. Passing the caller's token would
                    // make the drop throw immediately in that case and leave the partial database
                    // behind.
                    await DropDatabaseAsync(masterConnectionString, databaseName, CancellationToken.None);
                    _logger.LogInformation("Cleaned up orphaned database {DatabaseName} after creation failure", databaseName);
                }
                catch (Exception dropEx)
                {
                    _logger.LogWarning(dropEx,
                        "Failed to clean up orphaned database {DatabaseName} — manual cleanup may be required", databaseName);
                }
            }

            _creationLogger.CompleteCreation(false, totalStopwatch.Elapsed);
            result.LogContent = _creationLogger.GetLogContent();
            
            // Try to save log file even on failure
            try 
            { 
                result.LogFilePath = await _creationLogger.WriteLogFileAsync();
            } 
            catch { }

            result.Success = false;
            result.ErrorMessage = $"Failed to create database: {ex.Message}";
            result.TotalDuration = totalStopwatch.Elapsed;

            return result;
        }
    }

    /// <summary>
    /// Check if database exists.
    /// </summary>
    private async Task<bool> DatabaseExistsAsync(string masterConnectionString, string databaseName,
        CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(masterConnectionString);
        await connection.OpenAsync(cancellationToken);

        const string sql = "SELECT COUNT(*) FROM sys.databases WHERE name = @databaseName";

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@databaseName", databaseName);

        // COUNT(*) returns an int. The null fallback only matters if no scalar comes back at all.
        var count = (int)(await command.ExecuteScalarAsync(cancellationToken) ?? 0);
        return count > 0;
    }

    /// <summary>
    /// Determine SQL Server's default data path; returns an empty string if it cannot be read.
    /// </summary>
    private async Task<string> GetSqlServerDefaultDataPathAsync(string masterConnectionString, CancellationToken cancellationToken)
    {
        try
        {
            await using var connection = new SqlConnection(masterConnectionString);
            await connection.OpenAsync(cancellationToken);

            // Read the registered default data path from the registry and fall back to
            // SERVERPROPERTY('InstanceDefaultDataPath') if it is not set.
            const string sql = @"
                DECLARE @defaultDataPath NVARCHAR(512);
                EXEC master.dbo.xp_instance_regread
                    N'HKEY_LOCAL_MACHINE',
                    N'Software\Microsoft\MSSQLServer\MSSQLServer',
                    N'DefaultData',
                    @defaultDataPath OUTPUT;
                SELECT ISNULL(@defaultDataPath, CONVERT(NVARCHAR(512), SERVERPROPERTY('InstanceDefaultDataPath')));";

            await using var command = new SqlCommand(sql, connection);
            var result = await command.ExecuteScalarAsync(cancellationToken);
            // ISNULL falls back to SERVERPROPERTY('InstanceDefaultDataPath') when the registry
            // value is missing. If both are null, the result is an empty string.
            return result?.ToString() ?? string.Empty;
        }
        catch (Exception ex)
        {
            // Any error reading the path is logged and turned into an empty string, so database
            // creation never fails at this point.
            _logger.LogWarning(ex, "Could not determine SQL Server default data path — will use default CREATE DATABASE syntax");
            return string.Empty;
        }
    }

    /// <summary>
    /// Create empty database, explicitly specifying the SQL Server data path when known.
    ///
    /// A bare <c>CREATE DATABASE [name];</c> relies on the SQL Server service account
    /// (typically a local/virtual account like NT SERVICE\MSSQLSERVER) having write access to
    /// the registered default data path. On self-hosted installs where SQL Server was configured
    /// with a non-standard data path (e.g. C:\SQLServer\Data instead of
    /// C:\Program Files\Microsoft SQL Server\MSSQLxx.X\MSSQL\DATA), the service account cannot
    /// write there and the engine raises Error 5184.
    ///
    /// Using the data path SQL Server reports for itself, the explicit FILENAME prevents the engine from
    /// falling back to a derived filestream path that it may not have write access to.
    /// If the explicit attempt fails, a bare CREATE DATABASE is issued instead.
    /// </summary>
    private async Task CreateEmptyDatabaseAsync(string masterConnectionString, string databaseName,
        string dataPath, CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(masterConnectionString);
        await connection.OpenAsync(cancellationToken);

        // QuoteIdentifier doubles closing brackets, so a]b becomes [a]]b]. The literal form
        // doubles single quotes for the N'' file names, so O'Neil becomes O''Neil.
        var quotedName = QuoteIdentifier(databaseName);
        var literalName = databaseName.Replace("'", "''");

        // Attempt 1: Explicit MDF path using SQL Server's own default data path.
        var createdWithExplicitPath = false;

        if (!string.IsNullOrEmpty(dataPath))
        {
            // The file names are built from the raw database name, while the SQL literal below
            // escapes single quotes.
            var mdfPath = Path.Combine(dataPath, $"{databaseName}.mdf");
            var ldfPath = Path.Combine(dataPath, $"{databaseName}_log.ldf");

            var explicitSql = new StringBuilder();
            explicitSql.AppendLine($"CREATE DATABASE {quotedName}");
            explicitSql.AppendLine($"ON PRIMARY");
            explicitSql.AppendLine($"(");
            explicitSql.AppendLine($"  NAME = N'{literalName}',");
            explicitSql.AppendLine($"  FILENAME = N'{mdfPath.Replace("'", "''")}',");
            // The data file starts at 100 MB and grows by 10 MB. The log starts at 10 MB and grows
            // by 10 percent.
            explicitSql.AppendLine($"  SIZE = 100MB,");
            explicitSql.AppendLine($"  MAXSIZE = UNLIMITED,");
            explicitSql.AppendLine($"  FILEGROWTH = 10MB");
            explicitSql.AppendLine($")");
            explicitSql.AppendLine($"LOG ON");
            explicitSql.AppendLine($"(");
            explicitSql.AppendLine($"  NAME = N'{literalName}_log',");
            explicitSql.AppendLine($"  FILENAME = N'{ldfPath.Replace("'", "''")}',");
            explicitSql.AppendLine($"  SIZE = 10MB,");
            explicitSql.AppendLine($"  MAXSIZE = UNLIMITED,");
            explicitSql.AppendLine($"  FILEGROWTH = 10%");
            explicitSql.AppendLine($");");

            try
            {
                await using var cmd = new SqlCommand(explicitSql.ToString(), connection);
                // CREATE DATABASE with a 100 MB data file can take longer than the default command
                // timeout, so this allows 120 s.
                cmd.CommandTimeout = 120;
                await cmd.ExecuteNonQueryAsync(cancellationToken);
                createdWithExplicitPath = true;
            }
            catch (SqlException ex)
            {
                _logger.LogWarning(ex,
                    "CREATE DATABASE with explicit file path failed — retrying with default location");
                // Fall through to bare CREATE DATABASE attempt below
            }
        }

        // Attempt 2: Bare CREATE DATABASE — lets SQL Server choose its own permissible location.
        // Only executed if the explicit path attempt did not succeed.
        if (!createdWithExplicitPath)
        {
            // With no ON or LOG ON clause, SQL Server picks the file names and locations itself.
            await using var command = new SqlCommand($"CREATE DATABASE {quotedName};", connection);
            command.CommandTimeout = 120;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }

        // Post-create ALTER DATABASE settings applied to the newly created database.
        // Each ALTER is wrapped in its own try/catch block so a failure in one setting does
        // not abort the remaining settings — SQL Server ALTER DATABASE statements are NOT
        // transactional and do NOT need to be chained.
        string[] postCreateAlters =
        [
            $"ALTER DATABASE {quotedName} SET RECOVERY SIMPLE",
            $"ALTER DATABASE {quotedName} SET AUTO_CLOSE OFF",
            $"ALTER DATABASE {quotedName} SET AUTO_SHRINK OFF",
            $"ALTER DATABASE {quotedName} SET AUTO_CREATE_STATISTICS ON",
            $"ALTER DATABASE {quotedName} SET AUTO_UPDATE_STATISTICS ON"
        ];
        // All settings run on the same master connection in this order. A failing one is logged
        // and skipped, so the database can end up with only some of them applied.
        foreach (var stmt in postCreateAlters)
        {
            try
            {
                await using var alterCmd = new SqlCommand(stmt, connection);
                // Each ALTER has its own 30 s limit, so one slow setting cannot hold up the rest
                // beyond that.
                alterCmd.CommandTimeout = 30;
                await alterCmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                // Non-fatal: partially applied settings do not prevent database use.
                // Log and continue to the next setting.
                _logger.LogWarning(ex,
                    "Non-fatal ALTER DATABASE setting failed (continuing): {Statement}", stmt);
            }
        }

        // NOTE: Waiting for the database to become available is handled upstream by WaitForDatabaseOnlineAsync(),
        // which polls sys.databases.state_desc until the database reports 'ONLINE'.
    }

    /// <summary>
    /// Polls <c>sys.databases.state_desc</c> until the newly created database reports
    /// <c>'ONLINE'</c>, or until the timeout elapses.
    ///
    /// WHY THIS IS NEEDED instead of SqlConnection.ClearAllPools():
    /// ADO.NET's pool clear is connection-close driven — it has no guarantee about server-side
    /// readiness. SQL Server applies post-create ALTER DATABASE settings (RECOVERY SIMPLE,
    /// AUTO_SHRINK OFF, etc.) and may not have committed them all when CreateEmptyDatabase
    /// returns. A polling loop reading state_desc is the authoritative signal.
    /// </summary>
    private async Task WaitForDatabaseOnlineAsync(string masterConnectionString, string databaseName,
        CancellationToken cancellationToken)
    {
        const int timeoutSeconds = 30;
        const int pollIntervalMs = 500;

        var sw = Stopwatch.StartNew();
        _logger.LogInformation(
            "Waiting for database {DatabaseName} to come online (timeout: {TimeoutSeconds}s)",
            databaseName, timeoutSeconds);
        _creationLogger.LogStep("Waiting for database to become accessible...");

        // With a 30 s limit and 500 ms between polls, this makes at most about 60 checks, plus the
        // time each connection attempt takes. Running out of time only logs a warning; the method
        // returns normally and the migration step runs anyway.
        while (sw.Elapsed.TotalSeconds < timeoutSeconds)
        {
            try
            {
                using var connection = new SqlConnection(masterConnectionString);
                await connection.OpenAsync(cancellationToken);

                const string sql =
                    "SELECT state_desc FROM sys.databases WHERE name = @name";
                using var cmd = new SqlCommand(sql, connection);
                cmd.Parameters.AddWithValue("@name", databaseName);
                var result = await cmd.ExecuteScalarAsync(cancellationToken);
                // A null scalar means no row matched the name. It is logged as "not found" and the
                // loop keeps polling.
                var state = result?.ToString();

                if (string.Equals(state, "ONLINE", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogInformation(
                        "Database {DatabaseName} is ONLINE after {Elapsed:F1}s",
                        databaseName, sw.Elapsed.TotalSeconds);
                    _creationLogger.LogStep($"Database online after {sw.Elapsed.TotalSeconds:F1}s");
                    return;
                }

                _logger.LogDebug("Database {DatabaseName} state: {State} — waiting...", databaseName, state ?? "not found");
            }
            catch (Exception ex)
            {
                // Ignore transient errors while database is still initializing
                _logger.LogDebug(ex, "Master connection check failed — waiting...");
            }

            await Task.Delay(pollIntervalMs, cancellationToken);
        }

        // Timed out — log warning but don't throw; the migration step will surface the real error
        _logger.LogWarning(
            "Database {DatabaseName} did not reach ONLINE state within {TimeoutSeconds}s — proceeding anyway",
            databaseName, timeoutSeconds);
        _creationLogger.LogStep($"Warning: database online check timed out after {timeoutSeconds}s — attempting schema creation");
    }

    /// <summary>
    /// Drops a database by name on the server identified by the given master connection string.
    /// Used only when a creation attempt fails mid-way to clean up the orphaned partial database.
    /// </summary>
    private async Task DropDatabaseAsync(string masterConnectionString, string databaseName,
        CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(masterConnectionString);
        await connection.OpenAsync(cancellationToken);

        // SET SINGLE_USER ROLLBACK IMMEDIATE forcibly disconnects any lingering connections so
        // the DROP can succeed.
        var quotedName = QuoteIdentifier(databaseName);
        // Identifiers cannot be passed as parameters, so the bracket-quoted name goes straight
        // into ALTER and DROP. The existence test uses the @name parameter. If the database is
        // already gone, the batch does nothing and does not throw.
        var sql = $@"
            IF EXISTS (SELECT 1 FROM sys.databases WHERE name = @name)
            BEGIN
                ALTER DATABASE {quotedName} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
                DROP DATABASE {quotedName};
            END";

        await using var command = new SqlCommand(sql, connection);
        command.Parameters.AddWithValue("@name", databaseName);
        // ROLLBACK IMMEDIATE can wait for open transactions to roll back, so the drop is given 60
        // s.
        command.CommandTimeout = 60;
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Insert initial data into About, GlobalFileConfig, and ApplicationSettings tables
    /// after EF Migrations have created the schema.
    /// </summary>
    private async Task InsertInitialDataAsync(string connectionString, string storeNumber, string? storeName,
        int vendorId, string? vendorName, string? rscCode,
        int posSystemId, string? posSystemName, CancellationToken cancellationToken)
    {
        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);

        // Convert enum IDs to their string names for any settings that consume strings (e.g. VendorService)
        var vendorTypeName = vendorId != 0 && Enum.IsDefined(typeof(VendorTypeEnum), vendorId) ? ((VendorTypeEnum)vendorId).ToString() : string.Empty;

        // Insert About table values (metadata)
        const string aboutSql = @"
            INSERT INTO [dbo].[About] ([Setting], [Value])
            SELECT v.Setting, v.Value
            FROM (VALUES
                ('DatabaseVersion', '2.0'),
                ('CreatedDate', @createdDate),
                ('CreationMethod', 'EFCoreMigrations'),
                ('StoreNumber', @storeNumber),
                ('StoreName', @storeName),
                ('VendorId', @vendorId),
                ('VendorName', @vendorName),
                ('PrimaryVendorId', @vendorId),
                ('PrimaryVendorName', @vendorName),
                ('RSC', @rscCode),
                ('RSCCode', @rscCode),
                ('POSSystemId', @posSystemId),
                ('POSSystemName', @posSystemName),
                ('POSSystem_Name', @posSystemName)
            ) AS v(Setting, Value)
            WHERE v.Value IS NOT NULL
              AND NOT EXISTS (SELECT 1 FROM [dbo].[About] a WHERE a.[Setting] = v.Setting);";

        await using (var aboutCommand = new SqlCommand(aboutSql, connection))
        {
            // The creation date is stored as local server-client time text in the form yyyy-MM-dd
            // HH:mm:ss, not as a date value.
            aboutCommand.Parameters.AddWithValue("@createdDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            aboutCommand.Parameters.AddWithValue("@storeNumber", storeNumber);
            aboutCommand.Parameters.AddWithValue("@storeName", (object?)storeName ?? DBNull.Value);
            aboutCommand.Parameters.AddWithValue("@vendorId", vendorId.ToString());
            aboutCommand.Parameters.AddWithValue("@vendorName", (object?)vendorName ?? DBNull.Value);
            aboutCommand.Parameters.AddWithValue("@rscCode",    (object?)rscCode   ?? DBNull.Value);
            aboutCommand.Parameters.AddWithValue("@posSystemId", posSystemId.ToString());
            aboutCommand.Parameters.AddWithValue("@posSystemName", (object?)posSystemName ?? DBNull.Value);

            await aboutCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // Insert GlobalFileConfig System values - mark database as initialized.
        // WHERE NOT EXISTS guards against primary key violation on repeated runs.
        const string fileConfigSql = @"
            INSERT INTO [dbo].[GlobalFileConfig] ([Section], [Name], [Key], [Value])
            SELECT v.Section, v.Name, v.[Key], v.Value
            FROM (VALUES
                ('System', 'Configuration', 'Initialized', 'true'),
                ('System', 'Configuration', 'CreatedViaEFCore', 'true')
            ) AS v(Section, Name, [Key], Value)
            WHERE NOT EXISTS (
                SELECT 1 FROM [dbo].[GlobalFileConfig] g
                WHERE g.[Section] = v.Section AND g.[Name] = v.Name AND g.[Key] = v.[Key]
            );";

        // Running this again adds nothing. Existing Section/Name/Key rows keep their current
        // values.
        await using (var fileConfigCommand = new SqlCommand(fileConfigSql, connection))
        {
            await fileConfigCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        // Seed ApplicationSettings with the core store/vendor identification settings.
        // MERGE (upsert) so re-running on an existing database refreshes values without
        // duplicating rows.
        const string appSettingsSql = @"
            MERGE [dbo].[ApplicationSettings] AS target
            USING (VALUES
                ('StoreNumber', @storeNumber),
                ('StoreName', @storeName),
                ('LorraBexVendor', @vendorTypeName),
                ('PointOfSaleSystem', @posSystemName),
                ('RSC', @rscCode)
            ) AS source(Setting, Value)
            ON target.[Setting] = source.Setting
            WHEN MATCHED THEN
                UPDATE SET [Value] = source.Value, [LastUpdate] = GETDATE()
            WHEN NOT MATCHED THEN
                INSERT ([Setting], [Value], [ValueType], [CreateDate], [LastUpdate])
                VALUES (source.Setting, source.Value, 'String', GETDATE(), GETDATE());";

        await using (var appSettingsCommand = new SqlCommand(appSettingsSql, connection))
        {
            appSettingsCommand.Parameters.AddWithValue("@storeNumber",    storeNumber);
            appSettingsCommand.Parameters.AddWithValue("@storeName",      storeName      ?? string.Empty);
            appSettingsCommand.Parameters.AddWithValue("@vendorTypeName", vendorTypeName);
            appSettingsCommand.Parameters.AddWithValue("@posSystemName",  posSystemName  ?? string.Empty);
            appSettingsCommand.Parameters.AddWithValue("@rscCode",        rscCode        ?? string.Empty);

            await appSettingsCommand.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <inheritdoc />
    public async Task<Models.SchemaVerificationResult?> EnsureDatabaseSchemaInitializedAsync(
        string connectionString, string storeNumber, string? storeName,
        int vendorId, string? vendorName, string? rscCode,
        int posSystemId, string? posSystemName,
        CancellationToken cancellationToken = default)
    {
        // Derive string enum names from IDs so the schema config uses canonical enum
        // names — NOT the human-readable display names.
        var vendorTypeName = vendorId != 0 && Enum.IsDefined(typeof(VendorTypeEnum), vendorId) ? ((VendorTypeEnum)vendorId).ToString() : null;
        // The names used are enum names, not display names. A vendor id of 0 or an undefined id
        // selects only generic schema files, as in CreateDatabaseAsync.
        ISchemaConfig creationSchemaConfig = new ExplicitSchemaConfig(_schemaConfig, vendorTypeName, posSystemName);

        _logger.LogInformation(
            "EnsureDatabaseSchemaInitialized: applying migrations and seed data " +
            "(store {StoreNumber}, vendor {VendorType}, POS {PosType})",
            storeNumber, vendorTypeName, posSystemName);

        // Pass the explicit schemaConfig so the runner uses exactly the vendor/POS selected in the
        // editor login dialog — NOT whatever the previous app session left in the OS environment.
        var result = await _schemaCreator.CreateSchemaFromMigrationsAsync(
            connectionString,
            creationSchemaConfig,
            logTableCreated: tableName => _logger.LogDebug("Table ensured: {TableName}", tableName),
            logMessage: message => _logger.LogDebug("{Message}", message),
            cancellationToken);

        if (!result.Success)
        {
            // Migration failure is thrown to the caller. Only verification failures below are
            // turned into a null return.
            throw new InvalidOperationException(
                $"Failed to apply migrations to existing database: {result.ErrorMessage}",
                result.Exception);
        }

        _logger.LogInformation(
            "EnsureDatabaseSchemaInitialized: migrations applied ({TableCount} tables ensured)", result.TablesCreated.Count);

        // Re-populate settings/lookup tables; the inserts skip existing rows.
        await InsertInitialDataAsync(
            connectionString, storeNumber, storeName,
            vendorId, vendorName, rscCode,
            posSystemId, posSystemName,
            cancellationToken);

        // Run schema verification and return the result so the startup UI can display it.
        try
        {
            var verResult = await _schemaVerifier.VerifyDatabaseSchemaAsync(
                connectionString,
                creationSchemaConfig,
                logMessage: message => _logger.LogDebug("{Message}", message),
                cancellationToken: cancellationToken);

            if (!verResult.IsValid)
            {
                _logger.LogWarning(
                    "EnsureDatabaseSchemaInitialized: schema verification found {DifferenceCount} differences",
                    verResult.TotalDifferences);
            }

            // A null ModelType or DatabaseType maps to an empty string, so callers never see null
            // types in a mismatch.
            return new Models.SchemaVerificationResult
            {
                IsValid = verResult.IsValid,
                TablesVerified = verResult.TablesVerified,
                MissingTables = verResult.MissingTables,
                MissingColumns = verResult.MissingColumns,
                MissingForeignKeys = verResult.MissingForeignKeys,
                MissingIndexes = verResult.MissingIndexes,
                MissingPrimaryKeys = verResult.MissingPrimaryKeys,
                DetailedReport = verResult.DetailedReport,
                TypeMismatches = verResult.TypeMismatches.Select(tm => new SchemaTypeMismatch
                {
                    TableName = tm.TableName,
                    ColumnName = tm.ColumnName,
                    ExpectedType = tm.ModelType ?? "",
                    ActualType = tm.DatabaseType ?? ""
                }).ToList()
            };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "EnsureDatabaseSchemaInitialized: schema verification threw (non-fatal)");
            // Null means verification could not run, not that the schema is valid. Migrations and
            // seed data have already been applied at this point.
            return null;
        }
    }

    /// <summary>
    /// Quote a database name as a bracketed SQL Server identifier.
    /// </summary>
    private static string QuoteIdentifier(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Build connection string for master database.
    /// </summary>
    private static string BuildMasterConnectionString(string serverName, bool useWindowsAuthentication,
        string? userName, string? password)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = "master",
            ConnectTimeout = 30
        };

        if (useWindowsAuthentication)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.IntegratedSecurity = false;
            // With SQL authentication the user name and password are passed as given. Windows
            // authentication ignores both.
            builder.UserID = userName;
            builder.Password = password;
        }

        return builder.ConnectionString;
    }

    /// <summary>
    /// Build connection string for target database.
    /// </summary>
    private static string BuildDatabaseConnectionString(string serverName, string databaseName,
        bool useWindowsAuthentication, string? userName, string? password)
    {
        var builder = new SqlConnectionStringBuilder
        {
            DataSource = serverName,
            InitialCatalog = databaseName,
            MultipleActiveResultSets = true,
            ConnectTimeout = 30
        };

        if (useWindowsAuthentication)
        {
            builder.IntegratedSecurity = true;
        }
        else
        {
            builder.IntegratedSecurity = false;
            builder.UserID = userName;
            builder.Password = password;
        }

        return builder.ConnectionString;
    }

}
