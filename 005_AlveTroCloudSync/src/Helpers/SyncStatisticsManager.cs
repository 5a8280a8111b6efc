/*
 * Keeps a per-table log of sync runs in a SQL Server table, [dbo].[SyncStatistics], and uses it to
 * decide when a full sync is due. A run follows a fixed order: RecordSyncStartAsync inserts an
 * 'InProgress' row and returns its identity Id, and the caller then passes that Id to either
 * RecordSyncSuccessAsync or RecordSyncFailureAsync, which update the same row. The read methods
 * query the newest successful rows to report history and to flag tables whose last full sync is
 * too old. Each method opens and disposes its own connection, and only the constants are shared.
 * The read methods and the start method create the table first if needed; the success, failure and
 * purge methods assume it already exists.
 */
using Microsoft.Data.SqlClient;
using System.Data;

namespace AlveTro.CloudSync.Helpers;

/// <summary>
/// Manages sync statistics tracking for historical analysis and monitoring.
/// Stores a detailed log of all sync operations in [dbo].[SyncStatistics] table.
/// </summary>
public static class SyncStatisticsManager
{
    /// <summary>
    /// Number of days after which a full sync is recommended to handle tombstone cleanup.
    /// </summary>
    private const int FULL_REFRESH_INTERVAL_DAYS = 30;

    /// <summary>
    /// How long to keep sync statistics history (days).
    /// </summary>
    private const int HISTORY_RETENTION_DAYS = 730; // 2 years

    /// <summary>
    /// SQL command timeout in seconds.
    /// </summary>
    private const int COMMAND_TIMEOUT_SECONDS = 120;

    /// <summary>
    /// Ensures the SyncStatistics table exists.
    /// </summary>
    public static async Task EnsureSyncStatisticsTableAsync(string connectionString)
    {
        // The using declaration closes the connection when the method returns, including when the
        // command throws.
        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        // The IF NOT EXISTS guard lets this run on every call without error. It checks only that
        // the table exists in dbo, so the three indexes are created only together with the table.
        // If the table already exists without them, they are not added later. The filtered index
        // covers only 'Success' rows, which is the filter used by the last-sync queries below.
        using var cmd = new SqlCommand(@"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'SyncStatistics' AND schema_id = SCHEMA_ID('dbo'))
BEGIN
    CREATE TABLE [dbo].[SyncStatistics](
        [Id] [bigint] IDENTITY(1,1) NOT NULL,
        [TableName] [nvarchar](256) NOT NULL,
        [SyncType] [nvarchar](20) NOT NULL, -- 'Full' or 'Incremental'
        [SyncStartTimeUtc] [datetime2](3) NOT NULL,
        [SyncEndTimeUtc] [datetime2](3) NULL,
        [DurationMs] [bigint] NULL,
        [Status] [nvarchar](20) NOT NULL, -- 'Success', 'Failed', 'InProgress'
        
        -- RowVersion watermarks
        [StartingRowVersionHex] [nvarchar](20) NULL,
        [EndingRowVersionHex] [nvarchar](20) NULL,
        [MinRowVersionSyncedHex] [nvarchar](20) NULL,
        [MaxRowVersionSyncedHex] [nvarchar](20) NULL,
        
        -- Record statistics
        [RecordsInserted] [int] NULL DEFAULT 0,
        [RecordsUpdated] [int] NULL DEFAULT 0,
        [RecordsDeleted] [int] NULL DEFAULT 0,
        [RecordsProcessed] [int] NULL DEFAULT 0,
        [TombstonesKept] [int] NULL DEFAULT 0,
        [TotalRowsBefore] [bigint] NULL,
        [TotalRowsAfter] [bigint] NULL,
        
        -- Batch information
        [BatchCount] [int] NULL,
        [BatchSize] [int] NULL,
        
        -- Error tracking
        [ErrorMessage] [nvarchar](max) NULL,
        [ErrorDetails] [nvarchar](max) NULL,
        
        -- Metadata
        [MachineName] [nvarchar](256) NULL,
        [FilterApplied] [nvarchar](1000) NULL,
        [SchemaRecreated] [bit] NOT NULL DEFAULT 0,
        [ForcedFullRefresh] [bit] NOT NULL DEFAULT 0,
        [Metadata] [nvarchar](max) NULL,
        
        CONSTRAINT [PK_SyncStatistics] PRIMARY KEY CLUSTERED ([Id] ASC)
    ) ON [PRIMARY] TEXTIMAGE_ON [PRIMARY];

    -- Index for finding last sync by table
    CREATE NONCLUSTERED INDEX [IX_SyncStatistics_TableName_SyncStart] 
    ON [dbo].[SyncStatistics] ([TableName] ASC, [SyncStartTimeUtc] DESC)
    INCLUDE ([SyncType], [Status], [SyncEndTimeUtc]);

    -- Index for querying recent syncs
    CREATE NONCLUSTERED INDEX [IX_SyncStatistics_SyncStartTimeUtc] 
    ON [dbo].[SyncStatistics] ([SyncStartTimeUtc] DESC)
    INCLUDE ([TableName], [SyncType], [Status], [RecordsProcessed]);

    -- Index for finding last full sync
    CREATE NONCLUSTERED INDEX [IX_SyncStatistics_TableName_SyncType_Success] 
    ON [dbo].[SyncStatistics] ([TableName] ASC, [SyncType] ASC, [Status] ASC, [SyncStartTimeUtc] DESC)
    WHERE [Status] = 'Success';
END;", conn)
        {
            // Every command in this class uses the same 120-second timeout instead of the
            // SqlCommand default.
            CommandTimeout = SyncStatisticsManager.COMMAND_TIMEOUT_SECONDS
        };

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Checks if a full sync is required for a table based on last successful full sync date.
    /// </summary>
    public static async Task<bool> RequiresFullRefreshAsync(string connectionString, string tableName)
    {
        // Makes sure the table exists, using a separate connection, so a first call on an empty
        // database returns true instead of failing on a missing table.
        await SyncStatisticsManager.EnsureSyncStatisticsTableAsync(connectionString);

        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        // TOP 1 with a descending sort returns the start time of the newest successful full sync,
        // or no row if there is none. Failed, in-progress and incremental runs are ignored.
        using var cmd = new SqlCommand(@"
SELECT TOP 1 SyncStartTimeUtc
FROM dbo.SyncStatistics
WHERE TableName = @TableName 
  AND SyncType = 'Full' 
  AND Status = 'Success'
ORDER BY SyncStartTimeUtc DESC;", conn)
        {
            CommandTimeout = SyncStatisticsManager.COMMAND_TIMEOUT_SECONDS
        };

        cmd.Parameters.AddWithValue("@TableName", tableName);
        var result = await cmd.ExecuteScalarAsync();

        // ExecuteScalarAsync returns null when the query finds no row, so a table that has never
        // had a successful full sync always needs one.
        if (result == null || result is DBNull)
        {
            return true; // No previous full sync
        }

        // The age is measured from the start of the last full sync, not its end. The value comes
        // from SYSUTCDATETIME(), so it is compared with DateTime.UtcNow.
        var lastFullSync = Convert.ToDateTime(result);
        // The age is in fractional days. A sync started 30.0 days ago gives true, and one started
        // 29.9 days ago gives false. The summary query instead counts midnight crossings with
        // DATEDIFF(DAY). For a sync started at 23:00 and checked at 01:00 thirty calendar days
        // later, it reports 30 while this line sees about 29.08, so the two can disagree near the
        // threshold.
        return (DateTime.UtcNow - lastFullSync).TotalDays >= SyncStatisticsManager.FULL_REFRESH_INTERVAL_DAYS;
    }

    /// <summary>
    /// Gets the last sync information for a table.
    /// </summary>
    public static async Task<SyncStatisticsInfo?> GetLastSyncInfoAsync(string connectionString, string tableName)
    {
        // Unlike RequiresFullRefreshAsync, the query below matches successful runs of either sync
        // type, so the result may be a Full or an Incremental run.
        await SyncStatisticsManager.EnsureSyncStatisticsTableAsync(connectionString);

        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        using var cmd = new SqlCommand(@"
SELECT TOP 1
    Id,
    TableName,
    SyncType,
    SyncStartTimeUtc,
    SyncEndTimeUtc,
    DurationMs,
    Status,
    RecordsInserted,
    RecordsUpdated,
    RecordsDeleted,
    RecordsProcessed,
    MaxRowVersionSyncedHex,
    ForcedFullRefresh
FROM dbo.SyncStatistics
WHERE TableName = @TableName 
  AND Status = 'Success'
ORDER BY SyncStartTimeUtc DESC;", conn)
        {
            CommandTimeout = SyncStatisticsManager.COMMAND_TIMEOUT_SECONDS
        };

        cmd.Parameters.AddWithValue("@TableName", tableName);

        // The ordinals in the object initializer follow the SELECT column order. Adding or
        // reordering columns requires changing both together.
        using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            // Nullable columns are checked with IsDBNull before reading. ForcedFullRefresh is read
            // directly because the table declares it NOT NULL with a default of 0.
            return new SyncStatisticsInfo
            {
                Id = reader.GetInt64(0),
                TableName = reader.GetString(1),
                SyncType = reader.GetString(2),
                SyncStartTimeUtc = reader.GetDateTime(3),
                SyncEndTimeUtc = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                DurationMs = reader.IsDBNull(5) ? null : reader.GetInt64(5),
                Status = reader.GetString(6),
                RecordsInserted = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                RecordsUpdated = reader.IsDBNull(8) ? null : reader.GetInt32(8),
                RecordsDeleted = reader.IsDBNull(9) ? null : reader.GetInt32(9),
                RecordsProcessed = reader.IsDBNull(10) ? null : reader.GetInt32(10),
                MaxRowVersionSyncedHex = reader.IsDBNull(11) ? null : reader.GetString(11),
                ForcedFullRefresh = reader.GetBoolean(12)
            };
        }

        // Returns null when no successful run is recorded for the table.
        return null;
    }

    /// <summary>
    /// Records a sync operation start and returns the sync ID.
    /// Call this FIRST before performing sync operations.
    /// </summary>
    public static async Task<long> RecordSyncStartAsync(
        string connectionString,
        string tableName,
        string syncType,
        bool forcedFullRefresh = false,
        string? filterApplied = null)
    {
        // Ensures the table exists, so starting a run is what creates the table for the success
        // and failure calls that follow.
        await SyncStatisticsManager.EnsureSyncStatisticsTableAsync(connectionString);

        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        // The start time and machine name are set on the server by SYSUTCDATETIME() and
        // HOST_NAME(), not by the client clock. OUTPUT INSERTED.Id returns the new identity value
        // in the same round trip.
        using var cmd = new SqlCommand(@"
INSERT INTO dbo.SyncStatistics (
    TableName, 
    SyncType, 
    SyncStartTimeUtc, 
    Status, 
    MachineName, 
    ForcedFullRefresh,
    FilterApplied
)
OUTPUT INSERTED.Id
VALUES (
    @TableName, 
    @SyncType, 
    SYSUTCDATETIME(), 
    'InProgress', 
    HOST_NAME(), 
    @ForcedFullRefresh,
    @FilterApplied
);", conn)
        {
            CommandTimeout = SyncStatisticsManager.COMMAND_TIMEOUT_SECONDS
        };

        cmd.Parameters.AddWithValue("@TableName", tableName);
        cmd.Parameters.AddWithValue("@SyncType", syncType);
        cmd.Parameters.AddWithValue("@ForcedFullRefresh", forcedFullRefresh);
        // A null filter is sent as DBNull.Value because SqlClient does not send a C# null
        // parameter value as SQL NULL.
        cmd.Parameters.AddWithValue("@FilterApplied", filterApplied ?? (object)DBNull.Value);

        // This Id is the handle that RecordSyncSuccessAsync or RecordSyncFailureAsync must receive
        // to close the same row.
        return Convert.ToInt64(await cmd.ExecuteScalarAsync());
    }

    /// <summary>
    /// Records successful sync operation completion.
    /// </summary>
    public static async Task RecordSyncSuccessAsync(
        string connectionString,
        long syncId,
        int recordsInserted,
        int recordsUpdated,
        int recordsDeleted,
        int recordsProcessed,
        long totalRowsBefore,
        long totalRowsAfter,
        string? maxRowVersionHex = null,
        int? batchCount = null,
        int? batchSize = null,
        bool schemaRecreated = false,
        int? tombstonesKept = null)
    {
        // Does not create the table; it relies on RecordSyncStartAsync having run first for this
        // syncId.
        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        // DurationMs is computed on the server from the stored start time, so client clock skew
        // does not affect it. DATEDIFF with MILLISECOND returns int and raises an error if the run
        // spans more than about 24.8 days. An Id that matches no row updates nothing and raises no
        // error.
        using var cmd = new SqlCommand(@"
UPDATE dbo.SyncStatistics
SET 
    SyncEndTimeUtc = SYSUTCDATETIME(),
    DurationMs = DATEDIFF(MILLISECOND, SyncStartTimeUtc, SYSUTCDATETIME()),
    Status = 'Success',
    RecordsInserted = @RecordsInserted,
    RecordsUpdated = @RecordsUpdated,
    RecordsDeleted = @RecordsDeleted,
    RecordsProcessed = @RecordsProcessed,
    TotalRowsBefore = @TotalRowsBefore,
    TotalRowsAfter = @TotalRowsAfter,
    MaxRowVersionSyncedHex = @MaxRowVersionHex,
    BatchCount = @BatchCount,
    BatchSize = @BatchSize,
    SchemaRecreated = @SchemaRecreated,
    TombstonesKept = @TombstonesKept
WHERE Id = @SyncId;", conn)
        {
            CommandTimeout = SyncStatisticsManager.COMMAND_TIMEOUT_SECONDS
        };

        cmd.Parameters.AddWithValue("@SyncId", syncId);
        cmd.Parameters.AddWithValue("@RecordsInserted", recordsInserted);
        cmd.Parameters.AddWithValue("@RecordsUpdated", recordsUpdated);
        cmd.Parameters.AddWithValue("@RecordsDeleted", recordsDeleted);
        cmd.Parameters.AddWithValue("@RecordsProcessed", recordsProcessed);
        cmd.Parameters.AddWithValue("@TotalRowsBefore", totalRowsBefore);
        cmd.Parameters.AddWithValue("@TotalRowsAfter", totalRowsAfter);
        // The optional watermark, batch figures and tombstone count are stored as NULL when not
        // supplied. The table defaults apply only on insert, so they do not take effect here.
        cmd.Parameters.AddWithValue("@MaxRowVersionHex", maxRowVersionHex ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@BatchCount", batchCount ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@BatchSize", batchSize ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("@SchemaRecreated", schemaRecreated);
        cmd.Parameters.AddWithValue("@TombstonesKept", tombstonesKept ?? (object)DBNull.Value);

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Records failed sync operation.
    /// </summary>
    public static async Task RecordSyncFailureAsync(
        string connectionString,
        long syncId,
        string errorMessage,
        string? errorDetails = null)
    {
        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        // Uses the same end-time and duration calculation as the success update, but leaves every
        // record count NULL.
        using var cmd = new SqlCommand(@"
UPDATE dbo.SyncStatistics
SET 
    SyncEndTimeUtc = SYSUTCDATETIME(),
    DurationMs = DATEDIFF(MILLISECOND, SyncStartTimeUtc, SYSUTCDATETIME()),
    Status = 'Failed',
    ErrorMessage = @ErrorMessage,
    ErrorDetails = @ErrorDetails
WHERE Id = @SyncId;", conn)
        {
            CommandTimeout = SyncStatisticsManager.COMMAND_TIMEOUT_SECONDS
        };

        cmd.Parameters.AddWithValue("@SyncId", syncId);
        cmd.Parameters.AddWithValue("@ErrorMessage", errorMessage);
        // Missing error details are stored as NULL, while errorMessage is passed as given.
        cmd.Parameters.AddWithValue("@ErrorDetails", errorDetails ?? (object)DBNull.Value);

        await cmd.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Cleans up old sync statistics (older than retention period).
    /// </summary>
    public static async Task PurgeOldStatisticsAsync(string connectionString)
    {
        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        // Rows are aged by their start time, so a run started just before the cutoff is deleted
        // even if it ended after it.
        using var cmd = new SqlCommand(@"
DELETE FROM dbo.SyncStatistics
WHERE SyncStartTimeUtc < DATEADD(DAY, @RetentionDays, SYSUTCDATETIME());", conn)
        {
            CommandTimeout = SyncStatisticsManager.COMMAND_TIMEOUT_SECONDS
        };

        // The retention value is passed negated, so DATEADD moves back 730 days. For example, on a
        // run on day 800, every row started before day 70 is deleted.
        cmd.Parameters.AddWithValue("@RetentionDays", -SyncStatisticsManager.HISTORY_RETENTION_DAYS);

        // ExecuteNonQueryAsync returns the number of rows deleted.
        var deletedCount = await cmd.ExecuteNonQueryAsync();
        if (deletedCount > 0)
        {
            // Prints a line only when something was removed; a purge that deletes nothing writes
            // no output.
            Console.WriteLine($"[SyncStatistics] Purged {deletedCount:N0} old sync records (older than {HISTORY_RETENTION_DAYS} days)");
        }
    }

    /// <summary>
    /// Gets sync summary for a table across all sync operations.
    /// </summary>
    public static async Task<TableSyncSummary?> GetTableSyncSummaryAsync(string connectionString, string tableName)
    {
        // Creates the table if needed, so the summary works on a database that has no sync history
        // yet.
        await SyncStatisticsManager.EnsureSyncStatisticsTableAsync(connectionString);

        using var conn = new SqlConnection(connectionString);
        await conn.OpenAsync();

        // RecentStats is an aggregate with no GROUP BY, so it always yields exactly one row, even
        // when there are no matching runs. The ON 1=1 left joins then attach the at-most-one rows
        // from the two TOP 1 CTEs, so the query returns one row whose last-sync columns may be
        // NULL. Over zero rows, COUNT gives 0 and SUM gives NULL. The 30-day window in RecentStats
        // is written as a literal and is not tied to the refresh constant.
        using var cmd = new SqlCommand(@"
WITH LastFullSync AS (
    SELECT TOP 1 
        SyncStartTimeUtc,
        RecordsProcessed,
        DurationMs
    FROM dbo.SyncStatistics
    WHERE TableName = @TableName 
      AND SyncType = 'Full' 
      AND Status = 'Success'
    ORDER BY SyncStartTimeUtc DESC
),
LastIncrementalSync AS (
    SELECT TOP 1 
        SyncStartTimeUtc,
        RecordsInserted,
        RecordsUpdated,
        RecordsDeleted,
        RecordsProcessed,
        DurationMs
    FROM dbo.SyncStatistics
    WHERE TableName = @TableName 
      AND SyncType = 'Incremental' 
      AND Status = 'Success'
    ORDER BY SyncStartTimeUtc DESC
),
RecentStats AS (
    SELECT 
        COUNT(*) as TotalSyncs,
        SUM(CASE WHEN Status = 'Success' THEN 1 ELSE 0 END) as SuccessfulSyncs,
        SUM(CASE WHEN Status = 'Failed' THEN 1 ELSE 0 END) as FailedSyncs,
        SUM(ISNULL(RecordsInserted, 0)) as TotalInserted,
        SUM(ISNULL(RecordsUpdated, 0)) as TotalUpdated,
        SUM(ISNULL(RecordsDeleted, 0)) as TotalDeleted
    FROM dbo.SyncStatistics
    WHERE TableName = @TableName 
      AND SyncStartTimeUtc >= DATEADD(DAY, -30, SYSUTCDATETIME())
)
SELECT 
    @TableName as TableName,
    lfs.SyncStartTimeUtc as LastFullSyncUtc,
    lfs.RecordsProcessed as LastFullSyncRecords,
    lfs.DurationMs as LastFullSyncDurationMs,
    lis.SyncStartTimeUtc as LastIncrementalSyncUtc,
    lis.RecordsInserted as LastIncrInserted,
    lis.RecordsUpdated as LastIncrUpdated,
    lis.RecordsDeleted as LastIncrDeleted,
    lis.RecordsProcessed as LastIncrProcessed,
    lis.DurationMs as LastIncrDurationMs,
    rs.TotalSyncs as Last30DaysSyncCount,
    rs.SuccessfulSyncs as Last30DaysSuccessCount,
    rs.FailedSyncs as Last30DaysFailureCount,
    rs.TotalInserted as Last30DaysInserted,
    rs.TotalUpdated as Last30DaysUpdated,
    rs.TotalDeleted as Last30DaysDeleted,
    CASE 
        WHEN lfs.SyncStartTimeUtc IS NULL THEN 1
        WHEN DATEDIFF(DAY, lfs.SyncStartTimeUtc, SYSUTCDATETIME()) >= @FullRefreshDays THEN 1
        ELSE 0
    END as RequiresFullRefresh
FROM RecentStats rs
LEFT JOIN LastFullSync lfs ON 1=1
LEFT JOIN LastIncrementalSync lis ON 1=1;", conn)
        {
            CommandTimeout = SyncStatisticsManager.COMMAND_TIMEOUT_SECONDS
        };

        cmd.Parameters.AddWithValue("@TableName", tableName);
        // Only the RequiresFullRefresh column uses this constant. The CASE returns 1 both when no
        // full sync exists and when DATEDIFF(DAY) reaches 30.
        cmd.Parameters.AddWithValue("@FullRefreshDays", SyncStatisticsManager.FULL_REFRESH_INTERVAL_DAYS);

        using var reader = await cmd.ExecuteReaderAsync();
        // Because the query always returns one row, this branch is taken whenever the query
        // succeeds.
        if (await reader.ReadAsync())
        {
            // The 30-day sums are read as NULL-to-0, which covers the zero-row case described for
            // RecentStats. The last-sync fields stay null when the matching CTE found nothing.
            // RequiresFullRefresh maps the integer CASE result to a bool.
            return new TableSyncSummary
            {
                TableName = reader.GetString(0),
                LastFullSyncUtc = reader.IsDBNull(1) ? null : reader.GetDateTime(1),
                LastFullSyncRecords = reader.IsDBNull(2) ? null : reader.GetInt32(2),
                LastFullSyncDurationMs = reader.IsDBNull(3) ? null : reader.GetInt64(3),
                LastIncrementalSyncUtc = reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                LastIncrInserted = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                LastIncrUpdated = reader.IsDBNull(6) ? null : reader.GetInt32(6),
                LastIncrDeleted = reader.IsDBNull(7) ? null : reader.GetInt32(7),
                LastIncrProcessed = reader.IsDBNull(8) ? null : reader.GetInt32(8),
                LastIncrDurationMs = reader.IsDBNull(9) ? null : reader.GetInt64(9),
                Last30DaysSyncCount = reader.IsDBNull(10) ? 0 : reader.GetInt32(10),
                Last30DaysSuccessCount = reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                Last30DaysFailureCount = reader.IsDBNull(12) ? 0 : reader.GetInt32(12),
                Last30DaysInserted = reader.IsDBNull(13) ? 0 : reader.GetInt32(13),
                Last30DaysUpdated = reader.IsDBNull(14) ? 0 : reader.GetInt32(14),
                Last30DaysDeleted = reader.IsDBNull(15) ? 0 : reader.GetInt32(15),
                RequiresFullRefresh = reader.GetInt32(16) == 1
            };
        }

        // Reached only if the reader returns no row.
        return null;
    }
}

/// <summary>
/// Information about a specific sync operation.
/// </summary>
public class SyncStatisticsInfo
{
    /// <summary>
    /// Holds one row of SyncStatistics as mapped by GetLastSyncInfoAsync; the Id is the value
    /// returned by RecordSyncStartAsync.
    /// </summary>
    public long Id { get; set; }
    public string TableName { get; set; } = string.Empty;
    public string SyncType { get; set; } = string.Empty;
    /// <summary>
    /// Read from a datetime2 column, so the reader returns it with DateTimeKind.Unspecified even
    /// though the stored value is UTC.
    /// </summary>
    public DateTime SyncStartTimeUtc { get; set; }
    public DateTime? SyncEndTimeUtc { get; set; }
    public long? DurationMs { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// The record counts are nullable to match the table, and are null for rows never closed by
    /// RecordSyncSuccessAsync.
    /// </summary>
    public int? RecordsInserted { get; set; }
    public int? RecordsUpdated { get; set; }
    public int? RecordsDeleted { get; set; }
    public int? RecordsProcessed { get; set; }
    /// <summary>
    /// Holds the hex string as the success call stored it; this class does not parse or validate
    /// it.
    /// </summary>
    public string? MaxRowVersionSyncedHex { get; set; }
    public bool ForcedFullRefresh { get; set; }

    /// <summary>
    /// Converts the stored milliseconds into a TimeSpan, so 1500 becomes 1.5 seconds. It is null
    /// when the run has no recorded duration.
    /// </summary>
    public TimeSpan? Duration => this.DurationMs.HasValue ? TimeSpan.FromMilliseconds(this.DurationMs.Value) : null;
}
