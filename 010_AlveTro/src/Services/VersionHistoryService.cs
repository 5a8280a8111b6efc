/*
 * Keeps a SQL Server table of release history, LocalVersionHistory, in the active database.
 * EnsureTableExistsAsync creates the table from a script beside the application or from the
 * embedded fallback. SyncFromCloudAsync merges release records from the API client by version, and
 * StampInstalledVersionAsync records when the running version was first seen installed.
 * GetHistoryAsync reads rows back newest first. Each method opens its own connection, returns
 * early without a connection string and logs instead of throwing, so the table must exist before
 * the other calls can succeed.
 */
using Dapper;
using AlveTro.Common;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

public class VersionHistoryService : IVersionHistoryService
{
    private readonly IConnectionStringProvider _connectionStringProvider;
    private readonly IApiClientService _apiClientService;
    private readonly ILogger<VersionHistoryService> _logger;

    public VersionHistoryService(IConnectionStringProvider connectionStringProvider,
                                 IApiClientService apiClientService,
                                 ILogger<VersionHistoryService> logger)
    {
        _connectionStringProvider = connectionStringProvider;
        _apiClientService = apiClientService;
        _logger = logger;
    }

    /// <summary>
    /// Read once through the static CreateTableSql initializer, so a changed script file is only
    /// picked up after a restart; a missing file quietly falls back to the embedded script.
    /// </summary>
    private static string LoadCreateTableSql()
    {
        var sqlPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SQLScripts", "CreateLocalVersionHistoryTable.sql");
        if (!File.Exists(sqlPath))
        {
            return FallbackCreateTableSql;
        }

        return File.ReadAllText(sqlPath);
    }

    public async Task EnsureTableExistsAsync()
    {
        try
        {
            var connectionString = _connectionStringProvider.ActiveConnectionString;
            if (string.IsNullOrEmpty(connectionString)) return;

            await using var connection = new SqlConnection(connectionString);
            // The fallback script checks sys.objects first, so running it on every start leaves an
            // existing table and its rows alone.
            await connection.ExecuteAsync(CreateTableSql);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to ensure LocalVersionHistory table exists");
        }
    }

    public async Task SyncFromCloudAsync()
    {
        try
        {
            var releases = await _apiClientService.GetVersionHistoryAsync(50);
            if (releases is null || releases.Count == 0) return;

            var connectionString = _connectionStringProvider.ActiveConnectionString;
            if (string.IsNullOrEmpty(connectionString)) return;

            await using var connection = new SqlConnection(connectionString);

            // Matching on Version relies on the unique constraint; an update refreshes published
            // metadata but never InstalledAt, so a stamp from StampInstalledVersionAsync survives
            // later syncs.
            var sql = @"MERGE [dbo].[LocalVersionHistory] AS target
USING (SELECT @Version AS Version) AS source ON target.Version = source.Version
WHEN MATCHED THEN
    UPDATE SET
        PublishedAt   = @PublishedAt,
        BriefSummary  = @BriefSummary,
        PublicHtml    = @PublicHtml,
        SyncedAt      = @SyncedAt
WHEN NOT MATCHED THEN
    INSERT (Version, PublishedAt, BriefSummary, PublicHtml, InstalledAt, SyncedAt)
    VALUES (@Version, @PublishedAt, @BriefSummary, @PublicHtml, NULL, @SyncedAt);";

            // One timestamp is shared by the whole batch; each release is its own statement with
            // no transaction, so rows merged before a failure stay.
            var now = DateTime.UtcNow;
            foreach (var release in releases)
            {
                await connection.ExecuteAsync(sql, new { release.Version, release.PublishedAt, release.BriefSummary, release.PublicHtml, SyncedAt = now });
            }

            _logger.LogInformation("Version history synced: {Count} records", releases.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to sync version history from cloud — non-critical, continuing");
        }
    }

    public async Task StampInstalledVersionAsync()
    {
        try
        {
            var version = AlveTroVersionSettings.ProgramVersionSemVer;
            if (string.IsNullOrEmpty(version)) return;

            var connectionString = _connectionStringProvider.ActiveConnectionString;
            if (string.IsNullOrEmpty(connectionString)) return;

            await using var connection = new SqlConnection(connectionString);

            // First try to update existing record
            var updateSql = "UPDATE [dbo].[LocalVersionHistory] SET InstalledAt = @Now WHERE Version = @Version AND InstalledAt IS NULL";
            // The InstalledAt IS NULL condition keeps the first install time, so a restart on the
            // same version updates nothing.
            var updated = await connection.ExecuteAsync(updateSql, new { Now = DateTime.UtcNow, Version = version });

            // If no record exists, create one with the current time as publish date
            if (updated == 0)
            {
                // Zero updated rows means either no row or one already stamped; the count tells
                // them apart, so a stamped version is not inserted again against the unique
                // constraint.
                var exists = await connection.ExecuteScalarAsync<int>(
                    "SELECT COUNT(1) FROM [dbo].[LocalVersionHistory] WHERE Version = @Version", new { Version = version });

                if (exists == 0)
                {
                    // The install time is also written as PublishedAt; a later sync of this
                    // version overwrites PublishedAt and keeps InstalledAt, so either call order
                    // ends in the same row.
                    var insertSql = @"INSERT INTO [dbo].[LocalVersionHistory] (Version, PublishedAt, BriefSummary, PublicHtml, InstalledAt, SyncedAt)
VALUES (@Version, @Now, NULL, NULL, @Now, @Now)";
                    await connection.ExecuteAsync(insertSql, new { Version = version, Now = DateTime.UtcNow });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to stamp installed version — non-critical, continuing");
        }
    }

    public async Task<List<LocalVersionHistoryEntry>> GetHistoryAsync(bool installedOnly = false)
    {
        try
        {
            var connectionString = _connectionStringProvider.ActiveConnectionString;
            if (string.IsNullOrEmpty(connectionString)) return [];

            await using var connection = new SqlConnection(connectionString);

            // Only these two fixed strings are interpolated; the PublishedAt ordering matches the
            // descending index in the fallback script.
            var where = installedOnly ? "WHERE InstalledAt IS NOT NULL" : "";
            var sql = $"SELECT * FROM [dbo].[LocalVersionHistory] {where} ORDER BY PublishedAt DESC";

            return (await connection.QueryAsync<LocalVersionHistoryEntry>(sql)).AsList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to query version history");
            // An empty list comes back both without a connection string and on any error.
            return [];
        }
    }

    /// <summary>
    /// FallbackCreateTableSql is a const, so it is already available when this initializer calls
    /// LoadCreateTableSql during type initialization.
    /// </summary>
    private static readonly string CreateTableSql = LoadCreateTableSql();

    private const string FallbackCreateTableSql = """
IF NOT EXISTS (SELECT 1 FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[LocalVersionHistory]') AND type = 'U')
BEGIN
    CREATE TABLE [dbo].[LocalVersionHistory] (
        [LocalVersionHistoryId] INT           IDENTITY(1,1) NOT NULL,
        [Version]               NVARCHAR(50)  NOT NULL,
        [PublishedAt]           DATETIME2     NOT NULL,
        [BriefSummary]          NVARCHAR(500) NULL,
        [PublicHtml]            NVARCHAR(MAX) NULL,
        [InstalledAt]           DATETIME2     NULL,
        [SyncedAt]              DATETIME2     NOT NULL,
        CONSTRAINT [PK_LocalVersionHistory]          PRIMARY KEY ([LocalVersionHistoryId]),
        CONSTRAINT [UQ_LocalVersionHistory_Version]  UNIQUE ([Version])
    );
    CREATE INDEX [IX_LocalVersionHistory_PublishedAt] ON [dbo].[LocalVersionHistory] ([PublishedAt] DESC);
END
""";
}
