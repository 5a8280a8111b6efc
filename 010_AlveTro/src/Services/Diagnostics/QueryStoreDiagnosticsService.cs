/*
 * Keeps a registry table, dbo.ManagedIndexes, of index definitions and replays them against the
 * active database. It also reads Query Store and the missing-index DMVs to report slow queries and
 * suggest new indexes. Rows are added by seeding main tables and dbo.Store, by per-field selection
 * box indexing and from DMV suggestions, and each row is tagged with a Source value. The rebuild
 * methods read the enabled rows and run each stored statement on a connection with a 30-second
 * lock timeout. They then stamp success, disable rows whose table or column is gone, or count
 * failures until the row is disabled. Two flags cache per-database checks and ResetDatabaseState
 * clears both; most database-facing methods log their own exceptions and return empty or zero.
 */
using System.Data;
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common.Models.Diagnostics;

namespace AlveTro.Services.Diagnostics;

/// <summary>
/// Queries SQL Server Query Store DMVs for strategy query performance data.
/// Surfaces slow queries and missing index recommendations.
/// Tolerant of missing/disabled Query Store — returns empty results and logs a debug message.
/// </summary>
public class QueryStoreDiagnosticsService : IQueryStoreDiagnosticsService
{
    /// <summary>
    /// Supplies both the connection string and the database name; every method reads
    /// ActiveConnectionString at call time, so a database switch takes effect on the next call
    /// without rebuilding the service.
    /// </summary>
    private readonly AlveTro.Common.Services.IConnectionStringProvider _connectionStringProvider;
    private readonly ILogger<QueryStoreDiagnosticsService> _logger;
    /// <summary>
    /// Set only by EnsureQueryStoreEnabledAsync; while false, AnalyzeStrategyPerformanceAsync and
    /// PurgeStaleDataAsync return without touching the database, so that method must run first
    /// after construction or after ResetDatabaseState.
    /// </summary>
    private bool _queryStoreAvailable;
    /// <summary>
    /// Set true only after EnsureManagedIndexTableAsync finishes every setup step; a failed step
    /// leaves it false so the next caller repeats the whole setup.
    /// </summary>
    private bool _managedIndexTableVerified;

    /// <summary>
    /// Session lock wait applied by OpenIndexMaintenanceConnectionAsync, in milliseconds: a DDL
    /// statement blocked for more than 30 seconds fails with error 1222, which the build loops log
    /// as a busy table and skip.
    /// </summary>
    private const int IndexMaintenanceLockTimeoutMs = 30000;
    /// <summary>
    /// Per-command timeout in seconds for each CREATE, ALTER or DROP INDEX statement; separate from
    /// the lock wait, it bounds the statement itself at three minutes.
    /// </summary>
    private const int IndexMaintenanceCommandTimeoutSeconds = 180;
    /// <summary>
    /// RecordIndexBuildFailureAsync disables a row once its FailureCount reaches this value; a
    /// successful build resets the count to 0, so the failures must come in a row.
    /// </summary>
    private const int MaxConsecutiveIndexBuildFailures = 3;

    public QueryStoreDiagnosticsService(
        AlveTro.Common.Services.IConnectionStringProvider connectionStringProvider,
        ILogger<QueryStoreDiagnosticsService> logger)
    {
        _connectionStringProvider = connectionStringProvider;
        _logger = logger;
    }

    /// <summary>
    /// True when a table name refers to a main (product) table — mainTable or a prefixed
    /// <c>{prefix}_mainTable</c>. These tables are indexed by the curated RSIX_ seed set,
    /// so DMV-driven auto-creation is gated off.
    /// </summary>
    public static bool IsMainTableName(string? tableName) =>
        !string.IsNullOrWhiteSpace(tableName)
        && (tableName.Equals("mainTable", StringComparison.OrdinalIgnoreCase)
            || tableName.EndsWith("_mainTable", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Opens a connection for index maintenance (rebuild/create) work. SET LOCK_TIMEOUT makes the
    /// session wait at most ~30s for a busy table instead of blocking the application.
    /// </summary>
    private async Task<SqlConnection> OpenIndexMaintenanceConnectionAsync()
    {
        // The caller owns the returned connection and disposes it; the builders wrap it in await
        // using so the session setting lasts exactly as long as their work.
        var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
        await connection.OpenAsync();
        // SET LOCK_TIMEOUT is session-scoped, so it applies to every later command on this
        // connection; the value interpolated here is the integer constant, not input.
        await connection.ExecuteAsync($"SET LOCK_TIMEOUT {IndexMaintenanceLockTimeoutMs};");
        return connection;
    }

    /// <summary>
    /// Called when the active database changes; clearing both flags makes the next
    /// EnsureManagedIndexTableAsync redo its setup and keeps Query Store work off until
    /// EnsureQueryStoreEnabledAsync runs again.
    /// </summary>
    public void ResetDatabaseState()
    {
        _managedIndexTableVerified = false;
        _queryStoreAvailable = false;
        _logger.LogDebug("QueryStoreDiagnosticsService state reset for database change");
    }

    /// <summary>
    /// Returns whether Query Store can be used and caches that answer in _queryStoreAvailable. It
    /// checks the server major version, then is_query_store_on for the current database, and turns
    /// the store on with ALTER DATABASE only when it is off; every failure path sets the flag false
    /// and returns false instead of throwing.
    /// </summary>
    public async Task<bool> EnsureQueryStoreEnabledAsync()
    {
        try
        {
            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();

            // ServerVersion has the form "15.00.2000", so the text before the first dot, 15, is
            // the major version; a null version yields 0, which falls below 13, and a non-numeric
            // first part throws inside int.Parse and lands in the general catch.
            var versionNumber = connection.ServerVersion != null
                ? int.Parse(connection.ServerVersion.Split('.')[0]) : 0;
            // Major version 13 is the first that the log message below ties to Query Store
            // support.
            if (versionNumber < 13)
            {
                _logger.LogInformation(
                    "Query Store requires SQL Server 2016 or later (version {Version} detected). Performance diagnostics disabled.",
                    versionNumber);
                _queryStoreAvailable = false;
                return false;
            }

            // DB_NAME() names the database this connection opened, so the check needs no
            // parameter; the CAST to BIT lets Dapper map the column straight to bool.
            var isOn = await connection.ExecuteScalarAsync<bool>(
                "SELECT CAST(is_query_store_on AS BIT) FROM sys.databases WHERE name = DB_NAME()");
            if (isOn)
            {
                _logger.LogInformation("Query Store is already enabled for performance diagnostics");
                _queryStoreAvailable = true;
                return true;
            }

            // The ALTER DATABASE target comes from the provider's database name, not DB_NAME(); a
            // null name becomes "Unknown", which is bracket-quoted like any other name.
            var dbName = _connectionStringProvider.ActiveDatabaseName ?? "Unknown";
            // Settings: a 100 MB cap, automatic capture and size-based cleanup, a 30-day stale
            // threshold and a 900-second flush interval; PurgeStaleDataAsync later measures usage
            // against the cap stored here.
            var enableSql = $@"
ALTER DATABASE {QuoteSqlIdentifier(dbName)} SET QUERY_STORE = ON (
    OPERATION_MODE = READ_WRITE,
    MAX_STORAGE_SIZE_MB = 100,
    QUERY_CAPTURE_MODE = AUTO,
    STALE_QUERY_THRESHOLD_DAYS = 30,
    DATA_FLUSH_INTERVAL_SECONDS = 900,
    SIZE_BASED_CLEANUP_MODE = AUTO
);";

            // Error 102 is a syntax error; when the server rejects the statement that way, the
            // same settings are retried without STALE_QUERY_THRESHOLD_DAYS, and a failure of the
            // retry falls through to the outer catches.
            try
            {
                await connection.ExecuteAsync(enableSql);
            }
            catch (SqlException ex) when (ex.Number == 102)
            {
                _logger.LogDebug("Retrying Query Store enable without STALE_QUERY_THRESHOLD_DAYS");
                var fallbackSql = $@"
ALTER DATABASE {QuoteSqlIdentifier(dbName)} SET QUERY_STORE = ON (
    OPERATION_MODE = READ_WRITE,
    MAX_STORAGE_SIZE_MB = 100,
    QUERY_CAPTURE_MODE = AUTO,
    DATA_FLUSH_INTERVAL_SECONDS = 900,
    SIZE_BASED_CLEANUP_MODE = AUTO
);";
                await connection.ExecuteAsync(fallbackSql);
            }

            _logger.LogInformation("Query Store enabled successfully for performance diagnostics");
            _queryStoreAvailable = true;
            return true;
        }
        catch (SqlException ex) when (ex.Number == 262 || ex.Number == 5011)
        {
            // Errors 262 and 5011 are the permission failures this method expects from ALTER
            // DATABASE; they are logged with the message only, while the general catch below logs
            // the full exception.
            _logger.LogWarning(
                "Insufficient permissions to enable Query Store. Performance diagnostics disabled. Error: {Error}",
                ex.Message);
            _queryStoreAvailable = false;
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enable Query Store — performance diagnostics disabled");
            _queryStoreAvailable = false;
            return false;
        }
    }

    /// <summary>
    /// executionStart bounds the Query Store intervals that GetSlowQueriesAsync reads; the
    /// missing-index read ignores it. Both helpers catch their own errors, so one list can be
    /// filled while the other comes back empty.
    /// </summary>
    public async Task<QueryStoreAnalysisResult> AnalyzeStrategyPerformanceAsync(DateTime executionStart)
    {
        var result = new QueryStoreAnalysisResult();

        // Without Query Store the freshly constructed result is returned untouched, and no
        // connection is opened.
        if (!_queryStoreAvailable)
        {
            return result;
        }

        try
        {
            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();

            result.MissingIndexes = await GetMissingIndexRecommendationsAsync(connection);
            result.SlowQueries = await GetSlowQueriesAsync(connection, executionStart);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to analyze strategy query performance");
        }

        return result;
    }

    /// <summary>
    /// Clears all Query Store data once storage passes 80% of its cap; it never trims partially,
    /// and below the threshold it only logs.
    /// </summary>
    public async Task PurgeStaleDataAsync()
    {
        if (!_queryStoreAvailable) return;

        try
        {
            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();

            var usage = await connection.QueryFirstOrDefaultAsync<QueryStoreUsage>(@"
SELECT
    current_storage_size_mb AS CurrentSizeMb,
    max_storage_size_mb AS MaxSizeMb
FROM sys.database_query_store_options");

            // A missing options row or a zero cap skips the purge, which also keeps the division
            // below from dividing by zero.
            if (usage != null && usage.MaxSizeMb > 0)
            {
                // Example: 85 MB of 100 MB gives 85.0, which is above 80, so the store is cleared;
                // exactly 80.0 is not above 80 and only logs. The double cast stops 85 / 100 from
                // integer-dividing to 0.
                var usagePercent = (double)usage.CurrentSizeMb / usage.MaxSizeMb * 100;
                if (usagePercent > 80)
                {
                    var dbName = _connectionStringProvider.ActiveDatabaseName ?? "Unknown";
                    // SET QUERY_STORE CLEAR removes all captured queries and runtime statistics
                    // for the database, not only old ones.
                    await connection.ExecuteAsync($"ALTER DATABASE {QuoteSqlIdentifier(dbName)} SET QUERY_STORE CLEAR");
                    _logger.LogInformation(
                        "Query Store data purged (was at {Usage:F0}% of {Max}MB capacity)",
                        usagePercent, usage.MaxSizeMb);
                }
                else
                {
                    _logger.LogDebug(
                        "Query Store storage at {Usage:F0}% ({Current}MB / {Max}MB) — no purge needed",
                        usagePercent, usage.CurrentSizeMb, usage.MaxSizeMb);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to purge Query Store data");
        }
    }

    /// <summary>
    /// Opens its own connection for callers outside an analysis pass; the private overload catches
    /// its own query errors, so this outer catch mostly covers opening the connection.
    /// </summary>
    public async Task<List<MissingIndexRecommendation>> GetMissingIndexRecommendationsAsync()
    {
        try
        {
            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();
            return await GetMissingIndexRecommendationsAsync(connection);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve missing index recommendations");
            return new List<MissingIndexRecommendation>();
        }
    }

    /// <summary>
    /// Builds the candidate list for AutoCreateHighImpactIndexesAsync: raw DMV rows collapsed to
    /// one per logical index, filtered against registered names and sorted by ImpactScore, highest
    /// first.
    /// </summary>
    public async Task<List<MissingIndexRecommendation>> GetDeduplicatedRecommendationsAsync()
    {
        try
        {
            // The public overload opens its own connection and returns an empty list on failure,
            // which the next line passes straight back.
            var raw = await GetMissingIndexRecommendationsAsync();
            if (raw.Count == 0) return raw;

            // Deduplicate by (TableName, EqualityColumns, InequalityColumns) — keep highest impact per grouping.
            // This targets duplicate rows that represent the same logical index (same table + same columns),
            // collapsing rows differing only by included columns.
            var deduped = raw
                .GroupBy(r => (
                    TableName: r.TableName?.ToUpperInvariant(),
                    EqualityColumns: r.EqualityColumns?.ToUpperInvariant(),
                    InequalityColumns: r.InequalityColumns?.ToUpperInvariant()))
                .Select(g => g.OrderByDescending(r => r.ImpactScore).First())
                .ToList();

            // Cross-reference against already-managed indexes
            var managed = await GetManagedIndexesAsync();
            // GetManagedIndexesAsync returns an empty list on failure, which skips this filter.
            // Example: two rows for table T with equality [A] scoring 900 and 300 collapse to the
            // 900 row; if its statement names [IX_A] and IX_A is registered in any case, that row
            // is then removed.
            if (managed.Count > 0)
            {
                // Disabled registry rows are included, so a disabled registration still suppresses
                // its recommendation.
                var existingNames = new HashSet<string>(
                    managed.Select(m => m.IndexName),
                    StringComparer.OrdinalIgnoreCase);

                // Drop recommendations whose index name (derived from CreateIndexStatement) is already managed.
                deduped = deduped.Where(r => !existingNames.Contains(ExtractIndexName(r.CreateIndexStatement))).ToList();
            }

            // GroupBy keeps first-seen order rather than score order, so the list is sorted again
            // before returning.
            return deduped.OrderByDescending(r => r.ImpactScore).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get deduplicated recommendations");
            return new List<MissingIndexRecommendation>();
        }
    }

    /// <summary>
    /// Creates or repairs dbo.ManagedIndexes once per database; the registry readers and builders
    /// call it first, and after one success the flag makes later calls return at once.
    /// </summary>
    public async Task EnsureManagedIndexTableAsync()
    {
        if (_managedIndexTableVerified) return;
        try
        {
            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();

            // Ensure the ManagedIndexes table lives in dbo — some legacy client databases
            // have it in a different schema which causes "Invalid object name" errors.
            await connection.ExecuteAsync(@"
IF EXISTS (SELECT 1 FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id
           WHERE t.name = 'ManagedIndexes' AND s.name <> 'dbo')
BEGIN
    DECLARE @dropSql NVARCHAR(200) = N'DROP TABLE ' +
        QUOTENAME((SELECT s.name FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id
                    WHERE t.name = 'ManagedIndexes' AND s.name <> 'dbo')) +
        N'.' + QUOTENAME('ManagedIndexes');
    EXEC sp_executesql @dropSql;
END");

            // Runs after the drop above, so a table found outside dbo is replaced by a fresh empty
            // dbo table without its old rows; the unique IndexName constraint lets each name be
            // registered once.
            await connection.ExecuteAsync(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables t JOIN sys.schemas s ON t.schema_id = s.schema_id
               WHERE t.name = 'ManagedIndexes' AND s.name = 'dbo')
BEGIN
    CREATE TABLE dbo.ManagedIndexes (
        Id INT IDENTITY(1,1) PRIMARY KEY,
        TableName NVARCHAR(200) NOT NULL,
        IndexName NVARCHAR(200) NOT NULL,
        CreateStatement NVARCHAR(MAX) NOT NULL,
        CreatedDate DATETIME2 NOT NULL DEFAULT GETDATE(),
        Source NVARCHAR(50) NOT NULL DEFAULT 'DMV',
        IsEnabled BIT NOT NULL DEFAULT 1,
        LastRebuiltDate DATETIME2 NULL,
        FailureCount INT NOT NULL DEFAULT 0,
        CONSTRAINT UQ_ManagedIndexes_Name UNIQUE (IndexName)
    );
END");

            // Add LastRebuiltDate column to existing tables (migration for upgrades)
            await connection.ExecuteAsync(@"
IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.ManagedIndexes') AND name = 'LastRebuiltDate')
    SELECT 1; -- already has column, no-op
ELSE IF OBJECT_ID('dbo.ManagedIndexes', 'U') IS NOT NULL
    EXEC sp_executesql N'ALTER TABLE dbo.ManagedIndexes ADD LastRebuiltDate DATETIME2 NULL';");

            // Add FailureCount column to existing tables (migration for upgrades)
            await connection.ExecuteAsync(@"
IF EXISTS (SELECT 1 FROM sys.columns WHERE object_id = OBJECT_ID('dbo.ManagedIndexes') AND name = 'FailureCount')
    SELECT 1; -- already has column, no-op
ELSE IF OBJECT_ID('dbo.ManagedIndexes', 'U') IS NOT NULL
    EXEC sp_executesql N'ALTER TABLE dbo.ManagedIndexes ADD FailureCount INT NOT NULL DEFAULT 0';");

            // Clean up old DROP INDEX records that were incorrectly stored as managed indexes
            var cleanedUp = await connection.ExecuteAsync(@"
DELETE FROM dbo.ManagedIndexes
WHERE CreateStatement LIKE '%DROP INDEX%'
  AND CreateStatement NOT LIKE '%CREATE%INDEX%'");
            // cleanedUp is the DELETE's affected row count; a row whose statement holds both DROP
            // INDEX and a CREATE ... INDEX pattern is kept.
            if (cleanedUp > 0)
                _logger.LogInformation("Removed {Count} invalid managed index entries with DROP statements", cleanedUp);

            // Reached only when every statement above succeeded.
            _managedIndexTableVerified = true;
            _logger.LogDebug("ManagedIndexes registry table verified");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to ensure ManagedIndexes table exists");
        }
    }

    /// <summary>
    /// Returns all registry rows, disabled ones included, ordered by table then index name; on any
    /// failure it returns an empty list, which callers cannot tell apart from an empty registry.
    /// </summary>
    public async Task<List<ManagedIndex>> GetManagedIndexesAsync()
    {
        try
        {
            await EnsureManagedIndexTableAsync();
            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();

            var result = await connection.QueryAsync<ManagedIndex>(@"
SELECT Id, TableName, IndexName, CreateStatement, CreatedDate, LastRebuiltDate, Source, IsEnabled
FROM dbo.ManagedIndexes
ORDER BY TableName, IndexName");
            return result.AsList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to retrieve managed indexes");
            return new List<ManagedIndex>();
        }
    }

    /// <summary>
    /// Registers a DMV recommendation under the name read from its statement's first bracketed
    /// identifier, without building the index.
    /// </summary>
    public async Task AddManagedIndexAsync(MissingIndexRecommendation recommendation)
    {
        try
        {
            // Validate the CREATE statement is complete before persisting
            var stmt = recommendation.CreateIndexStatement;
            // Statements built by the missing-index query end in ')' from the column list or the
            // INCLUDE list, so any other ending is taken as truncated and the row is not stored.
            if (string.IsNullOrWhiteSpace(stmt) || !stmt.TrimEnd().EndsWith(')'))
            {
                _logger.LogWarning(
                    "Skipping index for {TableName} — CREATE statement appears truncated ({Length} chars)",
                    recommendation.TableName, stmt?.Length ?? 0);
                return;
            }

            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();

            // For a DMV statement such as CREATE NONCLUSTERED INDEX [IX_A_B] ON ..., this yields
            // IX_A_B.
            var indexName = ExtractIndexName(recommendation.CreateIndexStatement);
            // IF NOT EXISTS turns a second registration of the same name into a no-op instead of a
            // unique-constraint error.
            await connection.ExecuteAsync(@"
IF NOT EXISTS (SELECT 1 FROM dbo.ManagedIndexes WHERE IndexName = @IndexName)
    INSERT INTO dbo.ManagedIndexes (TableName, IndexName, CreateStatement, Source)
    VALUES (@TableName, @IndexName, @CreateStatement, 'DMV')",
                new
                {
                    recommendation.TableName,
                    IndexName = indexName,
                    recommendation.CreateIndexStatement
                });
            _logger.LogInformation(
                "Added managed index {IndexName} for table {TableName}",
                indexName, recommendation.TableName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to add managed index for {TableName}", recommendation.TableName);
        }
    }

    /// <summary>
    /// Deletes only the registry row; a physical index of that name stays on its table.
    /// </summary>
    public async Task RemoveManagedIndexAsync(string indexName)
    {
        try
        {
            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();

            await connection.ExecuteAsync(@"
DELETE FROM dbo.ManagedIndexes WHERE IndexName = @IndexName",
                new { IndexName = indexName });
            _logger.LogInformation("Removed managed index {IndexName}", indexName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to remove managed index {IndexName}", indexName);
        }
    }

    /// <summary>
    /// Builds the enabled registry rows for one table. With forceRebuild false, indexes already in
    /// sys.indexes are skipped; dataOnChange rebuilds on-disk indexes with ALTER INDEX ... REBUILD
    /// instead of rerunning CREATE; onlineRebuild adds ONLINE = ON where the engine edition allows
    /// it.
    /// </summary>
    public async Task RebuildManagedIndexesForTableAsync(string tableName, bool forceRebuild = true,
        bool onlineRebuild = false, bool dataOnChange = false, bool includeSelectionLists = false)
    {
        // SelectionLists is handled first by calling this method with includeSelectionLists left
        // false, so the recursion is one level deep and its errors are caught inside that call.
        if (includeSelectionLists)
        {
            await RebuildManagedIndexesForTableAsync("SelectionLists", forceRebuild, onlineRebuild, dataOnChange);
        }

        try
        {
            await EnsureManagedIndexTableAsync();
            // One maintenance connection serves the whole table, so the 30-second lock wait covers
            // the edition check and every statement below.
            await using var connection = await OpenIndexMaintenanceConnectionAsync();
            // Online index operations exist on Enterprise/Developer (3), Azure SQL Database (5) and
            // Managed Instance (8); elsewhere the build runs offline.
            bool online = onlineRebuild
                && await connection.ExecuteScalarAsync<int>("SELECT CAST(SERVERPROPERTY('EngineEdition') AS int);") is 3 or 5 or 8;

            // TableName must match the stored value, such as Store for the seed index on
            // dbo.Store.
            var indexes = await connection.QueryAsync<ManagedIndex>(@"
SELECT Id, TableName, IndexName, CreateStatement FROM dbo.ManagedIndexes WHERE TableName = @TableName AND IsEnabled = 1",
                new { TableName = tableName });

            var indexList = indexes.AsList();
            // With no enabled rows the method returns before any sys.indexes read or summary log.
            if (indexList.Count == 0) return;

            // When not forcing a full rebuild, check which indexes already exist on the target table
            // to avoid unnecessary CREATE INDEX calls that can trigger schema-change contention
            var existingOnDisk = new HashSet<string>();
            // dataOnChange needs the on-disk set to choose REBUILD over CREATE, even when
            // forceRebuild is true; sys.indexes is matched by index name alone.
            if (!forceRebuild || dataOnChange)
            {
                var diskCheck = await connection.QueryAsync<string>(@"
SELECT mi.IndexName
FROM dbo.ManagedIndexes mi
INNER JOIN sys.indexes si ON si.name = mi.IndexName
WHERE mi.TableName = @TableName AND mi.IsEnabled = 1",
                    new { TableName = tableName });
                // Case-insensitive, so an index named ix_a on disk matches a row registered as
                // IX_A.
                existingOnDisk = new HashSet<string>(diskCheck, StringComparer.OrdinalIgnoreCase);
            }

            int created = 0, skipped = 0;
            foreach (var index in indexList)
            {
                // Per row: forceRebuild false and already on disk means skipped; dataOnChange and
                // on disk means ALTER INDEX REBUILD; every other case runs the stored CREATE
                // statement.
                if (!forceRebuild && existingOnDisk.Contains(index.IndexName))
                {
                    skipped++;
                    continue;
                }

                // With online on, WithOnlineOption adds WITH (ONLINE = ON) after the first CREATE
                // INDEX clause, which ends at a ';', a following END or the text's end: "...([C])
                // END" becomes "...([C]) WITH (ONLINE = ON) END".
                try
                {
                    // When the table's data has changed, an index already on disk is rebuilt
                    // rather than left as it is.
                    var sql = dataOnChange && existingOnDisk.Contains(index.IndexName)
                        ? $"ALTER INDEX {QuoteSqlIdentifier(index.IndexName)} ON {QuoteSqlIdentifier(tableName)} REBUILD" + (online ? " WITH (ONLINE = ON)" : "")
                        : online ? WithOnlineOption(index.CreateStatement) : index.CreateStatement;
                    // On success LastRebuiltDate is stamped and FailureCount reset to 0, which is
                    // what makes the failure limit count consecutive failures only.
                    await connection.ExecuteAsync(sql, commandTimeout: IndexMaintenanceCommandTimeoutSeconds);
                    await connection.ExecuteAsync(@"
UPDATE dbo.ManagedIndexes SET LastRebuiltDate = GETDATE(), FailureCount = 0 WHERE Id = @Id",
                        new { Id = index.Id });
                    created++;
                }
                catch (SqlException idxEx) when (idxEx.Number == 1913)
                {
                    // Error 1913 means the name already exists; it counts as created but leaves
                    // LastRebuiltDate and FailureCount unchanged.
                    _logger.LogDebug("Index {IndexName} already exists on {TableName}", index.IndexName, tableName);
                    created++;
                }
                catch (SqlException idxEx) when (idxEx.Number == 207 || idxEx.Number == 1911)
                {
                    // Errors 207 and 1911 come from a missing column; the row is disabled at once,
                    // without failure counting, so later passes skip it.
                    _logger.LogDebug(
                        "Disabling index {IndexName} on {TableName} — referenced column no longer exists",
                        index.IndexName, tableName);
                    await connection.ExecuteAsync(@"
UPDATE dbo.ManagedIndexes SET IsEnabled = 0 WHERE Id = @Id",
                        new { Id = index.Id });
                }
                catch (SqlException idxEx) when (idxEx.Number == 1222)
                {
                    // Lock timeout from the session setting: nothing is recorded, so the row is
                    // tried again on the next pass.
                    _logger.LogDebug(
                        "Index build for {IndexName} on {TableName} skipped — table busy (lock timeout)",
                        index.IndexName, tableName);
                }
                catch (Exception idxEx)
                {
                    // Any other error counts toward the failure limit;
                    // RecordIndexBuildFailureAsync reuses this open connection and swallows its
                    // own errors, so the loop goes on.
                    _logger.LogWarning(idxEx, "Failed to create managed index {IndexName} on {TableName}",
                        index.IndexName, tableName);
                    await RecordIndexBuildFailureAsync(connection, index.Id, index.IndexName);
                }
            }

            // skipped counts on-disk indexes and created counts successes plus 1913 hits;
            // disabled, busy and failed rows appear in neither count.
            if (skipped > 0)
                _logger.LogInformation("Managed indexes for {TableName}: {Skipped} already exist on disk, {Created} created", tableName, skipped, created);
            else if (created > 0)
                _logger.LogInformation("Rebuilt {Count}/{Total} managed indexes for {TableName}", created, indexList.Count, tableName);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to rebuild managed indexes for {TableName}", tableName);
        }
    }

    // The CREATE INDEX clause of a managed statement: up to its ';', the END of its IF block, or the end.
    private static readonly System.Text.RegularExpressions.Regex CreateIndexClause = new(
        @"(CREATE\s+(?:UNIQUE\s+)?(?:(?:NON)?CLUSTERED\s+)?INDEX\b.*?)(?=\s*;|\s+END\b|\s*$)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

    /// <summary>
    /// Adds ONLINE = ON to the CREATE INDEX of a managed statement; managed statements carry no
    /// WITH clause of their own.
    /// </summary>
    private static string WithOnlineOption(string createStatement) =>
        CreateIndexClause.Replace(createStatement, "$1 WITH (ONLINE = ON)", 1);

    /// <summary>
    /// Runs the same build loop over every enabled row of every table, without the online or
    /// REBUILD options. progress gets one message per row, skipped rows included, such as
    /// "Rebuilding indexes — T [3 of 40]".
    /// </summary>
    public async Task RebuildAllManagedIndexesAsync(bool forceRebuild = true, Action<string>? progress = null)
    {
        try
        {
            await EnsureManagedIndexTableAsync();
            await using var connection = await OpenIndexMaintenanceConnectionAsync();

            var indexes = await connection.QueryAsync<ManagedIndex>(@"
SELECT Id, TableName, IndexName, CreateStatement FROM dbo.ManagedIndexes WHERE IsEnabled = 1");

            var indexList = indexes.AsList();
            if (indexList.Count == 0) return;

            // When not forcing a full rebuild, check which indexes already exist on disk
            // to avoid unnecessary CREATE INDEX calls that can trigger schema-change contention
            var existingOnDisk = new HashSet<string>();
            // With forceRebuild true the set stays empty, so every enabled row runs its CREATE
            // statement.
            if (!forceRebuild)
            {
                var diskCheck = await connection.QueryAsync<string>(@"
SELECT mi.IndexName
FROM dbo.ManagedIndexes mi
INNER JOIN sys.indexes si ON si.name = mi.IndexName
WHERE mi.IsEnabled = 1");
                existingOnDisk = new HashSet<string>(diskCheck, StringComparer.OrdinalIgnoreCase);
            }

            int created = 0, skipped = 0, processed = 0;
            foreach (var index in indexList)
            {
                processed++;
                progress?.Invoke($"Rebuilding indexes — {index.TableName} [{processed} of {indexList.Count}]");

                if (!forceRebuild && existingOnDisk.Contains(index.IndexName))
                {
                    skipped++;
                    continue;
                }

                try
                {
                    // The stored statement runs as is; this loop never adds ONLINE.
                    await connection.ExecuteAsync(index.CreateStatement, commandTimeout: IndexMaintenanceCommandTimeoutSeconds);
                    await connection.ExecuteAsync(@"
UPDATE dbo.ManagedIndexes SET LastRebuiltDate = GETDATE(), FailureCount = 0 WHERE Id = @Id",
                        new { Id = index.Id });
                    created++;
                }
                catch (SqlException idxEx) when (idxEx.Number == 1913)
                {
                    // Already exists: counted as created, with the row left unchanged.
                    created++;
                }
                catch (SqlException idxEx) when (idxEx.Number == 1222)
                {
                    _logger.LogDebug(
                        "Index build for {IndexName} skipped — table busy (lock timeout)",
                        index.IndexName);
                }
                catch (SqlException idxEx) when (idxEx.Number == 1088 || idxEx.Number == 208)
                {
                    // Errors 1088 and 208 come from a missing target table; this loop disables
                    // such rows, while the per-table method sends them to failure counting.
                    _logger.LogDebug(
                        "Disabling index {IndexName} — target table does not exist",
                        index.IndexName);
                    await connection.ExecuteAsync(@"
UPDATE dbo.ManagedIndexes SET IsEnabled = 0 WHERE Id = @Id",
                        new { Id = index.Id });
                }
                catch (SqlException idxEx) when (idxEx.Number == 207 || idxEx.Number == 1911)
                {
                    _logger.LogDebug(
                        "Disabling index {IndexName} — referenced column no longer exists",
                        index.IndexName);
                    await connection.ExecuteAsync(@"
UPDATE dbo.ManagedIndexes SET IsEnabled = 0 WHERE Id = @Id",
                        new { Id = index.Id });
                }
                catch (Exception idxEx)
                {
                    _logger.LogWarning(idxEx, "Failed to create managed index {IndexName}", index.IndexName);
                    await RecordIndexBuildFailureAsync(connection, index.Id, index.IndexName);
                }
            }

            // A summary is logged whenever enabled rows existed, even when nothing was created.
            if (skipped > 0)
                _logger.LogInformation("Managed indexes: {Skipped} already exist on disk, {Created} created, {Total} total", skipped, created, indexList.Count);
            else
                _logger.LogInformation("Rebuilt {Count}/{Total} managed indexes", created, indexList.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to rebuild all managed indexes");
        }
    }

    /// <summary>
    /// Records a managed index build failure. After MaxConsecutiveIndexBuildFailures the index is
    /// disabled so a permanently-broken definition stops being retried on every rebuild pass.
    /// </summary>
    private async Task RecordIndexBuildFailureAsync(SqlConnection connection, int id, string indexName)
    {
        try
        {
            // OUTPUT INSERTED.FailureCount returns the incremented value from the same UPDATE, so
            // no separate read is needed; a row at 2 goes to 3 and is disabled below.
            var failures = await connection.ExecuteScalarAsync<int>(@"
UPDATE dbo.ManagedIndexes SET FailureCount = FailureCount + 1 OUTPUT INSERTED.FailureCount WHERE Id = @Id",
                new { Id = id });

            // The >= test also disables a row whose count already passed the limit.
            if (failures >= MaxConsecutiveIndexBuildFailures)
            {
                await connection.ExecuteAsync(
                    "UPDATE dbo.ManagedIndexes SET IsEnabled = 0 WHERE Id = @Id",
                    new { Id = id });
                _logger.LogWarning(
                    "Managed index {IndexName} disabled after {Count} consecutive build failures — it will no longer be retried",
                    indexName, failures);
            }
        }
        catch (Exception ex)
        {
            // Logged at debug level and swallowed, so a bookkeeping error does not interrupt the
            // caller's build loop.
            _logger.LogDebug(ex, "Failed to record build failure for managed index {IndexName}", indexName);
        }
    }

    /// <summary>
    /// Returns the names of enabled registry rows that have a same-named index in sys.indexes on
    /// any table; the set is case-insensitive and empty on failure, and its shape matches the
    /// existingOnDisk parameter of EnsureSelectionBoxFieldIndexesAsync.
    /// </summary>
    public async Task<HashSet<string>> CheckIndexExistenceOnDiskAsync()
    {
        try
        {
            await EnsureManagedIndexTableAsync();
            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();

            var result = await connection.QueryAsync<string>(@"
SELECT mi.IndexName
FROM dbo.ManagedIndexes mi
INNER JOIN sys.indexes si ON si.name = mi.IndexName
WHERE mi.IsEnabled = 1");
            var onDisk = new HashSet<string>(result, StringComparer.OrdinalIgnoreCase);
            _logger.LogDebug("Index disk check: {Count} of managed indexes exist on disk", onDisk.Count);
            return onDisk;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to check index existence on disk");
            return new HashSet<string>();
        }
    }

    /// <summary>
    /// Registers a given definition without building it; Source defaults to Seed, the only source
    /// whose definitions SeedCriticalIndexesAsync refreshes. Unlike AddManagedIndexAsync it does
    /// not check the statement's ending or ensure the table first.
    /// </summary>
    public async Task AddManagedIndexDirectAsync(string tableName, string indexName, string createStatement, string source = "Seed")
    {
        try
        {
            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();
            await connection.ExecuteAsync(@"
IF NOT EXISTS (SELECT 1 FROM dbo.ManagedIndexes WHERE IndexName = @IndexName)
    INSERT INTO dbo.ManagedIndexes (TableName, IndexName, CreateStatement, Source)
    VALUES (@TableName, @IndexName, @CreateStatement, @Source)",
                new { TableName = tableName, IndexName = indexName, CreateStatement = createStatement, Source = source });
            _logger.LogDebug("Seeded managed index {IndexName} for table {TableName} (source: {Source})", indexName, tableName, source);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to add managed index {IndexName} for {TableName}", indexName, tableName);
        }
    }

    /// <summary>
    /// For each main table it registers and builds RSIX_{table}_{field} unless that name is already
    /// in existingOnDisk, and returns how many were built or found built. Table S1_mainTable and
    /// field Region give RSIX_S1_mainTable_Region. The caller's set is updated in place, so later
    /// calls with the same set skip these.
    /// </summary>
    public async Task<int> EnsureSelectionBoxFieldIndexesAsync(string fieldName, List<string> mainTableNames, HashSet<string> existingOnDisk)
    {
        int created = 0;
        try
        {
            foreach (var mainTableName in mainTableNames)
            {
                var indexName = $"RSIX_{mainTableName}_{fieldName}";
                // Only the caller's set is consulted here; sys.indexes is not read.
                if (existingOnDisk.Contains(indexName)) continue;

                var createSql = AlveTro.DataImport.Helpers.MeltaNex.CreateNonClusteredIndex(mainTableName, fieldName, indexName);

                // Registration comes before the build, so a table that is busy now still has an
                // enabled SelectionBox row for a later rebuild pass.
                await AddManagedIndexDirectAsync(mainTableName, indexName, createSql, "SelectionBox");

                try
                {
                    // A fresh maintenance connection per index, disposed at the end of this try
                    // block.
                    await using var connection = await OpenIndexMaintenanceConnectionAsync();
                    await connection.ExecuteAsync(createSql, commandTimeout: IndexMaintenanceCommandTimeoutSeconds);
                    await connection.ExecuteAsync(
                        "UPDATE dbo.ManagedIndexes SET LastRebuiltDate = GETDATE() WHERE IndexName = @IndexName",
                        new { IndexName = indexName });
                }
                catch (SqlException idxEx) when (idxEx.Number == 1913)
                {
                    // Index already exists on disk — nothing to build
                }
                catch (SqlException idxEx) when (idxEx.Number == 1088 || idxEx.Number == 208)
                {
                    // continue skips the set update and the count, while the registry row added
                    // above stays in place.
                    _logger.LogDebug("Skipping index {IndexName} — target table does not exist", indexName);
                    continue;
                }
                catch (SqlException idxEx) when (idxEx.Number == 1222)
                {
                    _logger.LogDebug("Index build for {IndexName} skipped — table busy (lock timeout); will retry next pass", indexName);
                    continue;
                }

                // Reached after a build or a 1913 hit; any other exception leaves the loop through
                // the outer catch and ends work on the remaining tables.
                existingOnDisk.Add(indexName);
                created++;
                _logger.LogInformation("Created selection box index {IndexName} on {TableName} for field {FieldName}", indexName, mainTableName, fieldName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to ensure selection box index for field {FieldName}", fieldName);
        }
        // Returns the count reached before any outer failure.
        return created;
    }

    // Fields that get automatic non-clustered indexes on every main table.
    public static readonly string[] CriticalSeedColumns =
    {
        "StoreNumber", "SKU", "Dept", "Class", "VendorNumber", "PrimeVendor",
        "ProductGroup", "ProductGroup2", "Location", "PricingStrategy",
        "DRAVEZA_Taxonomy1Desc"
    };

    /// <summary>
    /// Seed indexes for a main table flagged <see cref="AlveTro.Common.Constants.SingleMainTablePolicy.IsSingleMainTable"/>:
    /// mainTable-semantic columns the selection box would supply for multi-file clients, but which a
    /// single-file client never hosts in selection boxes.
    /// </summary>
    public static IEnumerable<(string IndexName, string CreateSql)> SingleMainTableSeedIndexes(string table) =>
        AlveTro.Common.Constants.SingleMainTablePolicy.SeedIndexSql(table);

    /// <summary>
    /// Registers the seed definitions without building them. The dbo.Store pair index comes first
    /// unless isSyreLin is true. Each main table then gets one index per CriticalSeedColumns entry
    /// and the filtered FuturePrice index, plus the policy's indexes when the single-main-table
    /// policy flags it. Two unflagged main tables with isSyreLin false give 1 + 2 × 12 = 25 seeds.
    /// </summary>
    public async Task SeedCriticalIndexesAsync(List<string> mainTableNames, bool isSyreLin)
    {
        try
        {
            await EnsureManagedIndexTableAsync();

            // Critical indexes: singleton dbo.Store combined index + per-field non-clustered indexes on every main table.
            var seeds = new List<(string TableName, string IndexName, string CreateSql)>();

            // The Store index is left out when isSyreLin is true. Its SQL checks that the columns
            // exist and the index is missing, so it is safe to run again.
            if (!isSyreLin)
            {
                const string storeIndexName = "RSIX_Store_StoreNumberSKU";
                // Guarded by column and index-name checks, so the statement does nothing on a
                // Store table lacking StoreNumber or SKU, or when the index already exists.
                string storeCreateSql = $@"IF EXISTS(SELECT 1 FROM sys.columns WHERE Name = N'StoreNumber' AND Object_ID = Object_ID(N'dbo.Store'))
   AND EXISTS(SELECT 1 FROM sys.columns WHERE Name = N'SKU' AND Object_ID = Object_ID(N'dbo.Store'))
BEGIN
    IF NOT EXISTS(SELECT name FROM sys.indexes WHERE name = N'{storeIndexName}')
    BEGIN
        CREATE NONCLUSTERED INDEX [{storeIndexName}] ON [dbo].[Store]([StoreNumber],[SKU])
    END
END";
                // Stored under TableName Store, the value a per-table rebuild call must pass.
                seeds.Add(("Store", storeIndexName, storeCreateSql));
            }

            foreach (var table in mainTableNames)
            {
                foreach (var column in CriticalSeedColumns)
                {
                    // Table S1_mainTable and column SKU give RSIX_S1_mainTable_SKU; the RSIX_
                    // prefix is what CleanupNonSeedIndexesOnMainTablesAsync keeps.
                    var indexName = $"RSIX_{table}_{column}";
                    var createSql = AlveTro.DataImport.Helpers.MeltaNex.CreateNonClusteredIndex(table, column, indexName);
                    seeds.Add((table, indexName, createSql));
                }

                // Filtered index on FuturePrice, covering only rows that carry a non-zero future price.
                var fpIndexName = $"RSIX_{table}_FuturePrice";
                // The outer check makes the statement a no-op on tables without a FuturePrice
                // column; the WHERE clause limits the index to rows whose FuturePrice is neither
                // null nor zero.
                var fpCreateSql = $@"IF EXISTS(SELECT 1 FROM sys.columns WHERE Name = N'FuturePrice' AND Object_ID = Object_ID(N'dbo.{table}'))
BEGIN
    IF NOT EXISTS(SELECT name FROM sys.indexes WHERE name = N'{fpIndexName}')
    BEGIN
        CREATE NONCLUSTERED INDEX [{fpIndexName}]
        ON [dbo].[{table}](FuturePrice)
        WHERE FuturePrice IS NOT NULL AND FuturePrice <> 0
    END
END";
                seeds.Add((table, fpIndexName, fpCreateSql));

                // Single main tables also get the seed indexes from the single-main-table policy.
                if (AlveTro.Common.Constants.SingleMainTablePolicy.IsSingleMainTable(table))
                {
                    foreach (var (indexName, createSql) in SingleMainTableSeedIndexes(table))
                        seeds.Add((table, indexName, createSql));
                }
            }

            // Opened only after the seed list is complete, so errors from the policy calls above
            // happen before any connection exists.
            await using var connection = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
            await connection.OpenAsync();

            // One read of all registered names, compared case-insensitively, decides between
            // insert and refresh for each seed.
            var existing = await connection.QueryAsync<string>(@"SELECT IndexName FROM dbo.ManagedIndexes");
            var registered = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);

            int inserted = 0, repaired = 0;
            foreach (var (tableName, indexName, createSql) in seeds)
            {
                // The refresh changes only rows whose Source is Seed and whose text differs, so a
                // same-named SelectionBox or DMV row keeps its definition; repaired adds each
                // UPDATE's row count, 0 or 1.
                if (registered.Contains(indexName))
                {
                    // Already registered seeds get their definition refreshed when it changed.
                    repaired += await connection.ExecuteAsync(@"
UPDATE dbo.ManagedIndexes
SET CreateStatement = @CreateStatement, TableName = @TableName
WHERE IndexName = @IndexName AND Source = 'Seed' AND CreateStatement <> @CreateStatement", new
                    {
                        TableName = tableName,
                        IndexName = indexName,
                        CreateStatement = createSql
                    });
                    continue;
                }

                // IF NOT EXISTS covers a row added after the read above; inserted counts each seed
                // sent here, even one the guard skipped.
                await connection.ExecuteAsync(@"
IF NOT EXISTS (SELECT 1 FROM dbo.ManagedIndexes WHERE IndexName = @IndexName)
    INSERT INTO dbo.ManagedIndexes (TableName, IndexName, CreateStatement, Source)
    VALUES (@TableName, @IndexName, @CreateStatement, 'Seed')",
                    new
                    {
                        TableName = tableName,
                        IndexName = indexName,
                        CreateStatement = createSql
                    });
                inserted++;
            }

            if (repaired > 0)
                _logger.LogInformation("Critical indexes: {Repaired} stale seed definition(s) refreshed", repaired);
            if (inserted > 0)
                _logger.LogInformation(
                    "Critical indexes seeded for {Count} main table(s): {Inserted} new registration(s)",
                    mainTableNames.Count, inserted);
            else
                _logger.LogDebug(
                    "Critical indexes already registered for {Count} main table(s)",
                    mainTableNames.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to seed critical indexes");
        }
    }

    /// <summary>
    /// Drops every nonclustered index on the given main tables that is not an RSIX_* seed index
    /// and not one of the deliberate IX_GroupMain_* indexes. Primary keys and unique constraints are kept.
    /// These indexes get migrated from old seasonal databases and bloat every INSERT/UPDATE to the table.
    /// </summary>
    public async Task<int> CleanupNonSeedIndexesOnMainTablesAsync(List<string> mainTableNames)
    {
        // Counts only indexes actually dropped; failures for single indexes are logged and not
        // counted.
        int dropped = 0;
        try
        {
            await EnsureManagedIndexTableAsync();
            // Maintenance connection, so each DROP INDEX waits at most 30 seconds for locks and
            // may run up to 180 seconds.
            await using var connection = await OpenIndexMaintenanceConnectionAsync();

            // Remove DMV-sourced registrations targeting main tables; main tables only use the seed set.
            var purged = await connection.ExecuteAsync(@"
DELETE FROM dbo.ManagedIndexes
WHERE Source = 'DMV'
  AND (TableName = 'mainTable' OR TableName LIKE '%[_]mainTable')");
            // LIKE '%[_]mainTable' escapes the underscore so it matches a literal '_', mirroring
            // IsMainTableName; string comparison follows the database collation.
            if (purged > 0)
                _logger.LogInformation("Purged {Count} DMV-sourced managed index registration(s) on main tables", purged);

            foreach (var mainTableName in mainTableNames)
            {
                // Candidates per table are nonclustered indexes (type 2) that are named, not a
                // primary key or unique constraint, not prefixed RSIX_ (literal underscore) and
                // not one of the two named IX_GroupMain indexes. An absent table makes OBJECT_ID
                // null and yields no rows.
                var unseededIndexes = await connection.QueryAsync<string>(@"
SELECT i.name
FROM sys.indexes i
WHERE i.object_id = OBJECT_ID(@Table)
  AND i.type = 2                      -- nonclustered only
  AND i.is_primary_key = 0
  AND i.is_unique_constraint = 0
  AND i.name IS NOT NULL
  AND i.name NOT LIKE 'RSIX[_]%'
  AND i.name NOT IN ('IX_GroupMain_Sku', 'IX_GroupMain_PSRuleInt')  -- deliberate SyrelinDbMaintenance indexes",
                    new { Table = $"dbo.{mainTableName}" });

                foreach (var indexName in unseededIndexes)
                {
                    try
                    {
                        // Both names are bracket-quoted, since the index name comes from the
                        // catalog and DDL cannot take parameters.
                        await connection.ExecuteAsync(
                            $"DROP INDEX {QuoteSqlIdentifier(indexName)} ON [dbo].{QuoteSqlIdentifier(mainTableName)}",
                            commandTimeout: IndexMaintenanceCommandTimeoutSeconds);
                        dropped++;
                        _logger.LogInformation(
                            "Dropped non-seed index {IndexName} from main table {TableName}",
                            indexName, mainTableName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Failed to drop non-seed index {IndexName} from {TableName}",
                            indexName, mainTableName);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to clean up non-seed indexes on main tables");
        }
        return dropped;
    }

    /// <summary>
    /// Doubles every ']' so the name stays one identifier: a]b becomes [a]]b].
    /// </summary>
    private static string QuoteSqlIdentifier(string name)
        => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// Builds and registers DMV suggestions scoring at least impactThreshold, skipping main tables
    /// and truncated statements, and returns how many were built or found present. With the default
    /// 500, a score of 10000 qualifies and 499.9 does not.
    /// </summary>
    public async Task<int> AutoCreateHighImpactIndexesAsync(int impactThreshold = 500)
    {
        int created = 0, skippedMainTable = 0;
        try
        {
            // Candidates arrive deduplicated, already filtered against every registered name and
            // sorted highest score first.
            var recommendations = await GetDeduplicatedRecommendationsAsync();
            var highImpact = recommendations.Where(r => r.ImpactScore >= impactThreshold).ToList();
            if (highImpact.Count == 0) return 0;

            // Tracks names handled in this call only, so two candidates that yield one name are
            // built once.
            var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            await using var connection = await OpenIndexMaintenanceConnectionAsync();

            foreach (var rec in highImpact)
            {
                // Validate the CREATE statement is complete (not truncated by max length or SQL error)
                if (!rec.CreateIndexStatement.TrimEnd().EndsWith(')'))
                    continue;

                // Main tables use the curated RSIX_ seed set, so DMV suggestions for them are skipped here.
                if (IsMainTableName(rec.TableName))
                {
                    skippedMainTable++;
                    continue;
                }

                var indexName = ExtractIndexName(rec.CreateIndexStatement);
                if (existingNames.Contains(indexName)) continue;

                try
                {
                    // Build first, register second: a DMV row is added only after the index exists
                    // or error 1913 reports that it already does.
                    await connection.ExecuteAsync(rec.CreateIndexStatement, commandTimeout: IndexMaintenanceCommandTimeoutSeconds);
                    await RegisterDmvIndexAsync(connection, rec.TableName, indexName, rec.CreateIndexStatement);
                    created++;
                    existingNames.Add(indexName);
                    _logger.LogInformation(
                        "Auto-created high-impact index {IndexName} (score: {Score:N0}) on {TableName}",
                        indexName, rec.ImpactScore, rec.TableName);
                }
                catch (SqlException ex) when (ex.Number == 1913)
                {
                    await RegisterDmvIndexAsync(connection, rec.TableName, indexName, rec.CreateIndexStatement);
                    created++;
                    existingNames.Add(indexName);
                }
                catch (SqlException ex) when (ex.Number == 1222)
                {
                    // Another index build on the same table is still holding a schema lock.
                    // Skip this one; the next pass will pick it up once the table is free.
                    _logger.LogDebug(
                        "Index build for {IndexName} skipped — table busy (lock timeout); will retry next pass",
                        indexName);
                }
                catch (Exception ex)
                {
                    // Other errors are logged without registering, so the suggestion is neither
                    // counted nor kept in the registry.
                    _logger.LogWarning(ex, "Failed to auto-create index {IndexName}", indexName);
                }
            }

            if (skippedMainTable > 0)
                _logger.LogInformation(
                    "Skipped {Count} DMV index recommendation(s) targeting main tables — main tables use the curated RSIX_ seed set",
                    skippedMainTable);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to auto-create high-impact indexes");
        }
        return created;
    }

    /// <summary>
    /// Returns the INSERT's row count, 0 when the name was already registered; the callers here
    /// ignore it.
    /// </summary>
    private static Task<int> RegisterDmvIndexAsync(SqlConnection connection, string tableName, string indexName, string createStatement)
        => connection.ExecuteAsync(@"
IF NOT EXISTS (SELECT 1 FROM dbo.ManagedIndexes WHERE IndexName = @IndexName)
    INSERT INTO dbo.ManagedIndexes (TableName, IndexName, CreateStatement, Source)
    VALUES (@TableName, @IndexName, @CreateStatement, 'DMV')",
            new { TableName = tableName, IndexName = indexName, CreateStatement = createStatement });

    /// <summary>
    /// Detects managed indexes that reference columns no longer present in any active selection box allocation.
    /// Excludes critical seed columns (they should always have indexes).
    /// Only considers indexes on the main tables.
    /// </summary>
    public async Task<List<ManagedIndex>> DetectStaleIndexesAsync(
        List<string> activeFieldNames, List<string> mainTableNames)
    {
        // Returns the registry rows on main tables whose single indexed column is neither
        // protected nor active; nothing is dropped or deleted here, and disabled rows are checked
        // too.
        var staleIndexes = new List<ManagedIndex>();
        try
        {
            var managed = await GetManagedIndexesAsync();
            // An empty active list returns no stale rows instead of reporting every non-protected
            // index.
            if (managed.Count == 0 || activeFieldNames.Count == 0)
                return staleIndexes;

            // Critical seed columns must never be deleted — they're needed for performance
            var protectedColumns = new HashSet<string>(CriticalSeedColumns, StringComparer.OrdinalIgnoreCase)
            {
                "Sku" // Alternative spelling of SKU used in some queries
            };

            var activeFieldSet = new HashSet<string>(activeFieldNames, StringComparer.OrdinalIgnoreCase);
            // Table names compare case-insensitively against each row's TableName.
            var mainTableSet = new HashSet<string>(mainTableNames, StringComparer.OrdinalIgnoreCase);

            foreach (var index in managed)
            {
                // Only check indexes on main tables
                if (!mainTableSet.Contains(index.TableName)) continue;

                // Extract single column name from the CreateStatement
                var columnName = ExtractSingleColumnFromCreate(index.CreateStatement);
                // Null covers multi-column indexes and statements without a parsable column list;
                // such rows are never reported.
                if (string.IsNullOrEmpty(columnName)) continue;

                // Skip critical seed columns (always protected)
                if (protectedColumns.Contains(columnName)) continue;

                // If the column is no longer referenced by any active field, it's stale
                if (!activeFieldSet.Contains(columnName))
                {
                    // Example: RSIX_S1_mainTable_Region with active fields Dept and Color is
                    // stale; it is kept when Region is active, and an SKU index is always kept.
                    staleIndexes.Add(index);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to detect stale indexes");
        }
        return staleIndexes;
    }

    /// <summary>
    /// Removes stale indexes from the ManagedIndexes registry.
    /// Returns the number of indexes removed.
    /// </summary>
    public async Task<int> RemoveStaleIndexesAsync(
        List<string> activeFieldNames, List<string> mainTableNames)
    {
        // Deletes registry rows only, so the physical indexes stay on their tables. removed counts
        // each stale row passed to RemoveManagedIndexAsync, which logs a failure rather than
        // throwing.
        var stale = await DetectStaleIndexesAsync(activeFieldNames, mainTableNames);
        if (stale.Count == 0) return 0;

        int removed = 0;
        foreach (var index in stale)
        {
            await RemoveManagedIndexAsync(index.IndexName);
            removed++;
        }

        _logger.LogInformation(
            "Removed {Count} stale managed index(es) referencing columns no longer in selection boxes", removed);
        return removed;
    }

    /// <summary>
    /// Extracts the index name from the first bracketed identifier of a CREATE INDEX statement.
    /// Falls back to a generated name when no bracketed name is found.
    /// </summary>
    private static string ExtractIndexName(string createStatement)
    {
        // Takes the text between the first '[' and the first ']': for CREATE NONCLUSTERED INDEX
        // [IX_A_B] ON [dbo].[T] this is IX_A_B, so the index name must be the first bracketed
        // identifier.
        var openBracket = createStatement.IndexOf('[');
        var closeBracket = createStatement.IndexOf(']');
        if (openBracket >= 0 && closeBracket > openBracket)
            return createStatement[(openBracket + 1)..closeBracket];

        // "IX_Managed_" is 11 characters and the N-format GUID is 32 hex digits; the first 30
        // characters keep 19 of them. Each call draws a new GUID.
        return $"IX_Managed_{Guid.NewGuid():N}"[..30];
    }

    /// <summary>
    /// Extracts the single column name from a CREATE INDEX statement (e.g. "ON [dbo].[TableName] ([ColumnName] ASC)").
    /// Returns null if the statement references multiple columns.
    /// </summary>
    private static string? ExtractSingleColumnFromCreate(string createStatement)
    {
        // Match the column list in parentheses after the table name
        // e.g. ...ON [dbo].[mainTable] ([StoreNumber] ASC)...
        var onIndex = createStatement.IndexOf("] ON ", StringComparison.OrdinalIgnoreCase);
        // Example: for CREATE NONCLUSTERED INDEX [IX] ON [dbo].[T] ([StoreNumber] ASC), "] ON " is
        // found and skipping 4 characters leaves " [dbo].[T] ([StoreNumber] ASC)". The " ON "
        // fallback handles an index name without brackets.
        if (onIndex < 0) onIndex = createStatement.IndexOf(" ON ", StringComparison.OrdinalIgnoreCase);
        if (onIndex < 0) return null;

        var afterOn = createStatement.Substring(onIndex + 4);
        // The first '(' after ON opens the column list, and the matching ')' is searched from
        // there.
        var openParen = afterOn.IndexOf('(');
        if (openParen < 0) return null;

        var closeParen = afterOn.IndexOf(')', openParen);
        if (closeParen < 0) return null;

        // In the example this is "[StoreNumber] ASC", which becomes "StoreNumber" once the
        // brackets and sort words are stripped.
        var columnPart = afterOn[(openParen + 1)..closeParen].Trim();

        // Bail if multiple columns (comma-separated) — we only handle single-column indexes
        if (columnPart.Contains(',')) return null;

        // Extract just the column name (strip brackets, ASC/DESC, etc.)
        var name = columnPart.Replace("[", "").Replace("]", "").Replace(" ASC", "").Replace(" DESC", "").Trim();
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>
    /// Reads the top 10 missing-index suggestions for the current database, ranked by ImpactScore,
    /// and assembles each CREATE statement in SQL.
    /// </summary>
    private async Task<List<MissingIndexRecommendation>> GetMissingIndexRecommendationsAsync(SqlConnection connection)
    {
        try
        {
            // ImpactScore is (seeks + scans) × average cost × average impact: 40 seeks, 10 scans,
            // cost 2.5 and impact 80 give 50 × 2.5 × 80 = 10000. The name joins the columns with
            // brackets removed and ', ' turned into '_', so equality [A], [B] with inequality [C]
            // gives [IX_A_B_C] ON [dbo].[T] ([A], [B], [C]). The NVARCHAR(MAX) cast types the
            // whole concatenation as MAX.
            var result = await connection.QueryAsync<MissingIndexRecommendation>(@"
SELECT TOP 10
    OBJECT_NAME(d.object_id, DB_ID()) AS TableName,
    d.equality_columns AS EqualityColumns,
    d.inequality_columns AS InequalityColumns,
    d.included_columns AS IncludedColumns,
    gs.user_seeks AS UserSeeks,
    CAST((gs.user_seeks + gs.user_scans) * gs.avg_total_user_cost * gs.avg_user_impact AS FLOAT) AS ImpactScore,
    CAST('CREATE NONCLUSTERED INDEX [IX_' AS NVARCHAR(MAX)) +
        REPLACE(REPLACE(REPLACE(
            ISNULL(d.equality_columns, '') +
            CASE WHEN d.inequality_columns IS NOT NULL
                 THEN '_' + d.inequality_columns ELSE '' END,
            '[', ''), ']', ''), ', ', '_') +
        '] ON [dbo].[' + OBJECT_NAME(d.object_id, DB_ID()) + ']' +
        ' (' + ISNULL(d.equality_columns, '') +
        CASE WHEN d.equality_columns IS NOT NULL AND d.inequality_columns IS NOT NULL
             THEN ', ' ELSE '' END +
        ISNULL(d.inequality_columns, '') + ')' +
        CASE WHEN d.included_columns IS NOT NULL
             THEN ' INCLUDE (' + d.included_columns + ')' ELSE '' END
    AS CreateIndexStatement
FROM sys.dm_db_missing_index_groups g
JOIN sys.dm_db_missing_index_group_stats gs ON g.index_group_handle = gs.group_handle
JOIN sys.dm_db_missing_index_details d ON g.index_handle = d.index_handle
WHERE d.database_id = DB_ID()
ORDER BY ImpactScore DESC;");

            return result.AsList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query missing index recommendations");
            return new List<MissingIndexRecommendation>();
        }
    }

    /// <summary>
    /// Returns up to 10 queries whose average duration since executionStart is over one second;
    /// errors return an empty list.
    /// </summary>
    private async Task<List<SlowQueryDetail>> GetSlowQueriesAsync(SqlConnection connection, DateTime executionStart)
    {
        try
        {
            // Query Store durations are microseconds, so HAVING > 1000000 means over one second
            // and /1000.0 gives milliseconds: 2500000 becomes 2500.0. The NOT LIKE filters drop
            // this service's own diagnostic queries, and text is cut to 500 characters before
            // grouping.
            var result = await connection.QueryAsync<SlowQueryDetail>(@"
SELECT TOP 10
    q.query_id AS QueryId,
    SUBSTRING(qt.query_sql_text, 1, 500) AS QueryText,
    SUM(rs.count_executions) AS ExecutionCount,
    AVG(rs.avg_duration) / 1000.0 AS AvgDurationMs,
    MAX(rs.max_duration) / 1000.0 AS MaxDurationMs,
    AVG(rs.avg_logical_io_reads) AS AvgLogicalReads
FROM sys.query_store_query q
JOIN sys.query_store_query_text qt ON q.query_text_id = qt.query_text_id
JOIN sys.query_store_plan p ON q.query_id = p.query_id
JOIN sys.query_store_runtime_stats rs ON p.plan_id = rs.plan_id
JOIN sys.query_store_runtime_stats_interval rsi ON rs.runtime_stats_interval_id = rsi.runtime_stats_interval_id
WHERE rsi.start_time >= @ExecutionStart
  AND qt.query_sql_text NOT LIKE '%query_store%'
  AND qt.query_sql_text NOT LIKE '%sys.dm_db_missing_index%'
  AND qt.query_sql_text NOT LIKE '%database_query_store_options%'
GROUP BY q.query_id, SUBSTRING(qt.query_sql_text, 1, 500)
HAVING AVG(rs.avg_duration) > 1000000
ORDER BY AVG(rs.avg_duration) DESC;",
                new { ExecutionStart = executionStart });

            return result.AsList();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to query slow queries from Query Store");
            return new List<SlowQueryDetail>();
        }
    }

    /// <summary>
    /// Holds the two size columns read from sys.database_query_store_options for
    /// PurgeStaleDataAsync.
    /// </summary>
    private class QueryStoreUsage
    {
        public long CurrentSizeMb { get; set; }
        public long MaxSizeMb { get; set; }
    }
}
