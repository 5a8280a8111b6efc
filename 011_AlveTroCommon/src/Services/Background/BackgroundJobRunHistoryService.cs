/*
 * Stores one row per background job run in a SQL Server table and reads the newest rows back.
 * Every call opens its own connection through OpenAsync, which on first success for this instance
 * runs a script creating the table and its StartedUtc index if they are absent. AppendAsync
 * inserts a row and prunes the table in the same batch; GetRecentAsync reads rows newest first and
 * rebuilds each record through Map.
 */
using Dapper;
using Microsoft.Data.SqlClient;

namespace AlveTro.Common.Services.Background;

/// <summary>DB-backed, bounded run history.</summary>
public sealed class BackgroundJobRunHistoryService : IBackgroundJobRunHistoryService
{
    /// <summary>
    /// Upper bound on rows kept; the prune in AppendAsync deletes every row whose Id falls outside
    /// the highest 1000 Ids.
    /// </summary>
    private const int RetentionRows = 1000;
    private readonly Func<string?> connectionStringFactory;
    /// <summary>
    /// 0 until a caller claims the schema script, then 1; an int so Interlocked can swap it
    /// atomically across concurrent callers.
    /// </summary>
    private int schemaEnsured;

    private const string EnsureSchemaSql = @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'BackgroundJobRunHistory')
BEGIN
    CREATE TABLE [dbo].[BackgroundJobRunHistory](
        [Id]              BIGINT IDENTITY(1,1) CONSTRAINT [PK_BackgroundJobRunHistory] PRIMARY KEY,
        [JobType]         NVARCHAR(20)  NOT NULL,
        [TriggeredBy]     NVARCHAR(20)  NOT NULL,
        [State]           NVARCHAR(20)  NOT NULL,
        [StartedUtc]      DATETIME2     NOT NULL,
        [FinishedUtc]     DATETIME2     NULL,
        [DurationSeconds] FLOAT         NOT NULL CONSTRAINT [DF_BJRH_Dur] DEFAULT(0),
        [Message]         NVARCHAR(MAX) NULL,
        [RecordsRead]     INT           NULL,
        [RecordsAdded]    INT           NULL,
        [RecordsUpdated]  INT           NULL,
        [RecordsDeleted]  INT           NULL,
        [AppVersion]      NVARCHAR(50)  NULL,
        [ProcessId]       INT           NULL
    );
    CREATE INDEX [IX_BackgroundJobRunHistory_StartedUtc] ON [dbo].[BackgroundJobRunHistory]([StartedUtc] DESC);
END";

    public BackgroundJobRunHistoryService(Func<string?> connectionStringFactory) => this.connectionStringFactory = connectionStringFactory;

    private async Task<SqlConnection> OpenAsync(CancellationToken ct)
    {
        // The factory is called on every open, so each connection uses whatever string it returns
        // at that moment.
        var cs = connectionStringFactory();
        var conn = new SqlConnection(cs);
        await conn.OpenAsync(ct).ConfigureAwait(false);
        // Only the caller that swaps 0 to 1 runs the script; on failure the catch resets the flag
        // to 0 so a later open tries again, and the exception still reaches the caller.
        if (Interlocked.CompareExchange(ref schemaEnsured, 1, 0) == 0)
        {
            try { await conn.ExecuteAsync(new CommandDefinition(EnsureSchemaSql, cancellationToken: ct)).ConfigureAwait(false); }
            catch { Interlocked.Exchange(ref schemaEnsured, 0); throw; }
        }
        // The caller owns the open connection and must dispose it, as both public methods do with
        // await using.
        return conn;
    }

    public async Task AppendAsync(BackgroundJobRunHistoryRecord record, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        // Insert and prune run as one command; with 1000 rows present, inserting Id 1001 leaves
        // Ids 2 to 1001 and deletes Id 1. Pruning goes by Id, while reads sort by StartedUtc.
        const string sql = @"
INSERT INTO [dbo].[BackgroundJobRunHistory]
    (JobType, TriggeredBy, State, StartedUtc, FinishedUtc, DurationSeconds, Message,
     RecordsRead, RecordsAdded, RecordsUpdated, RecordsDeleted, AppVersion, ProcessId)
VALUES
    (@JobType, @TriggeredBy, @State, @StartedUtc, @FinishedUtc, @DurationSeconds, @Message,
     @RecordsRead, @RecordsAdded, @RecordsUpdated, @RecordsDeleted, @AppVersion, @ProcessId);

-- Prune beyond the retention cap (keep the most recent rows).
DELETE FROM [dbo].[BackgroundJobRunHistory]
WHERE Id NOT IN (SELECT TOP (@Retention) Id FROM [dbo].[BackgroundJobRunHistory] ORDER BY Id DESC);";
        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            JobType = record.JobType.FirstName().ToString(),
            TriggeredBy = record.TriggeredBy.ToString(),
            State = record.State.ToString(),
            record.StartedUtc,
            record.FinishedUtc,
            record.DurationSeconds,
            record.Message,
            record.RecordsRead,
            record.RecordsAdded,
            record.RecordsUpdated,
            record.RecordsDeleted,
            record.AppVersion,
            record.ProcessId,
            Retention = RetentionRows,
        }, cancellationToken: ct)).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<BackgroundJobRunHistoryRecord>> GetRecentAsync(int max = 100, BackgroundJobType? jobType = null, CancellationToken ct = default)
    {
        // The filter text is a fixed literal; the job type value itself travels as a parameter, so
        // it never enters the SQL string.
        var where = jobType.HasValue ? "WHERE JobType = @JobType" : string.Empty;
        var sql = $"SELECT TOP (@Max) * FROM [dbo].[BackgroundJobRunHistory] {where} ORDER BY StartedUtc DESC;";
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);
        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { Max = max, JobType = jobType?.FirstName().ToString() }, cancellationToken: ct)).ConfigureAwait(false);
        return rows.Select(Map).ToList();
    }

    /// <summary>
    /// Text that does not parse as its enum falls back to Nightly, App or Succeeded, and a null
    /// DurationSeconds becomes 0, so odd stored values yield a record instead of an exception.
    /// </summary>
    private static BackgroundJobRunHistoryRecord Map(dynamic r) => new()
    {
        Id = (long)r.Id,
        JobType = Enum.TryParse<BackgroundJobType>((string)r.JobType, out var jt) ? jt : BackgroundJobType.Nightly,
        TriggeredBy = r.TriggeredBy is string t && Enum.TryParse<BackgroundJobOwnerKind>(t, out var k) ? k : BackgroundJobOwnerKind.App,
        State = Enum.TryParse<BackgroundJobState>((string)r.State, out var s) ? s : BackgroundJobState.Succeeded,
        StartedUtc = (DateTime)r.StartedUtc,
        FinishedUtc = r.FinishedUtc as DateTime?,
        DurationSeconds = r.DurationSeconds != null ? Convert.ToDouble(r.DurationSeconds) : 0,
        Message = r.Message as string,
        RecordsRead = r.RecordsRead as int?,
        RecordsAdded = r.RecordsAdded as int?,
        RecordsUpdated = r.RecordsUpdated as int?,
        RecordsDeleted = r.RecordsDeleted as int?,
        AppVersion = r.AppVersion as string,
        ProcessId = r.ProcessId as int?,
    };
}
