using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.SqlClient;

namespace AlveTro.Common.Services.Background;

/// <summary>
/// Dapper-backed <see cref="IBackgroundJobStatusService"/>. Opens a short-lived
/// connection per call rather than holding one.
///
/// Every method swallows nothing: a genuine SQL failure here should surface to the
/// worker's fault capture, but <see cref="Map"/> reads the later columns defensively
/// because a row that predates a column must not throw.
/// </summary>
public sealed class BackgroundJobStatusService : IBackgroundJobStatusService
{
    private readonly Func<string> connectionStringFactory;
    /// <summary>
    /// Only ever 0 or 1, and changed only through Interlocked, because callers can open connections
    /// concurrently.
    /// </summary>
    private int schemaEnsured; // 0 = not yet checked, 1 = done

    public BackgroundJobStatusService(Func<string> connectionStringFactory)
    {
        this.connectionStringFactory = connectionStringFactory;
    }

    // IF NOT EXISTS rather than drop-and-create: the table holds state a still-running
    // background service writes, and the UI reads it.
    private const string EnsureSchemaSql = """
        IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'BackgroundJobStatus')
        BEGIN
            CREATE TABLE [dbo].[BackgroundJobStatus](
                [JobType]         NVARCHAR(20)  NOT NULL CONSTRAINT [PK_BackgroundJobStatus] PRIMARY KEY,
                [State]           NVARCHAR(20)  NOT NULL,
                [CurrentPhase]    NVARCHAR(300) NULL,
                [ProgressCurrent] INT           NOT NULL CONSTRAINT [DF_BJS_ProgCur] DEFAULT(0),
                [ProgressTotal]   INT           NOT NULL CONSTRAINT [DF_BJS_ProgTot] DEFAULT(0),
                [Message]         NVARCHAR(MAX) NULL,
                [ProcessId]       INT           NULL,
                [TriggeredBy]     NVARCHAR(20)  NULL,
                [StartedUtc]      DATETIME2     NULL,
                [FinishedUtc]     DATETIME2     NULL,
                [HeartbeatUtc]    DATETIME2     NULL
            );
        END

        -- Added after the table shipped, so it needs its own idempotent ALTER: the CREATE above only runs on
        -- a database that has never had this table, and the machines testing the background service already do.
        IF COL_LENGTH('dbo.BackgroundJobStatus', 'IsDestructivePhase') IS NULL
        BEGIN
            ALTER TABLE [dbo].[BackgroundJobStatus]
                ADD [IsDestructivePhase] BIT NOT NULL CONSTRAINT [DF_BJS_Destructive] DEFAULT(0);
        END

        IF COL_LENGTH('dbo.BackgroundJobStatus', 'SidesRefreshed') IS NULL
        BEGIN
            ALTER TABLE [dbo].[BackgroundJobStatus]
                ADD [SidesRefreshed] NVARCHAR(40) NULL;
        END
        """;

    private async Task<SqlConnection> OpenAsync(CancellationToken ct)
    {
        // The factory is called on every open, so a changed connection string takes effect on the
        // next call.
        var cs = connectionStringFactory();
        var conn = new SqlConnection(cs);
        // If OpenAsync or the schema script throws, the connection is not returned or disposed
        // here.
        await conn.OpenAsync(ct).ConfigureAwait(false);

        // Once per instance, on whichever connection gets there first. Idempotent, so the
        // cost is one round-trip the first time and nothing afterwards.
        if (Interlocked.CompareExchange(ref schemaEnsured, 1, 0) == 0)
        {
            try
            {
                // This runs on the caller's connection and token. A cancelled first call therefore
                // resets the flag in the catch below, and the next call runs the script again.
                await conn.ExecuteAsync(new CommandDefinition(EnsureSchemaSql, cancellationToken: ct)).ConfigureAwait(false);
            }
            catch
            {
                // Retry next call rather than wedging on a transient failure.
                Interlocked.Exchange(ref schemaEnsured, 0);
                throw;
            }
        }

        return conn;
    }

    /// <inheritdoc />
    public async Task BeginAsync(
        BackgroundJobType jobType,
        BackgroundJobOwnerKind triggeredBy,
        CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);

        // MERGE, not DELETE+INSERT: the row must exist from the very first tick so the
        // UI has a stable JobType to pin the panel to, and so there is never a window
        // where no row exists at all.
        const string sql = """
            MERGE [dbo].[BackgroundJobStatus] AS t
            USING (SELECT @JobType AS JobType) AS s ON t.JobType = s.JobType
            WHEN MATCHED THEN UPDATE SET
                State='Running', CurrentPhase=NULL, ProgressCurrent=0, ProgressTotal=0, Message=NULL,
                ProcessId=@ProcessId, TriggeredBy=@TriggeredBy, StartedUtc=SYSUTCDATETIME(),
                FinishedUtc=NULL, HeartbeatUtc=SYSUTCDATETIME(), IsDestructivePhase=0, SidesRefreshed=NULL
            WHEN NOT MATCHED THEN INSERT (JobType, State, ProcessId, TriggeredBy, StartedUtc, HeartbeatUtc)
                VALUES (@JobType, 'Running', @ProcessId, @TriggeredBy, SYSUTCDATETIME(), SYSUTCDATETIME());
            """;

        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            JobType = jobType.FirstName().ToString(),
            ProcessId = Environment.ProcessId,
            TriggeredBy = triggeredBy.ToString(),
        }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task UpdateProgressAsync(
        BackgroundJobType jobType,
        string? phase,
        int current,
        int total,
        CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);

        // There is deliberately no "greatest value wins" logic here, only
        // "last write wins".
        const string sql = """
            UPDATE [dbo].[BackgroundJobStatus]
            SET CurrentPhase = COALESCE(@Phase, CurrentPhase),
                ProgressCurrent = @Current, ProgressTotal = @Total, HeartbeatUtc = SYSUTCDATETIME()
            WHERE JobType = @JobType;
            """;

        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            JobType = jobType.FirstName().ToString(),
            Phase = phase,
            Current = current,
            Total = total,
        }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task SetDestructivePhaseAsync(
        BackgroundJobType jobType,
        bool isDestructive,
        CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);

        const string sql = """
            UPDATE [dbo].[BackgroundJobStatus]
            SET IsDestructivePhase = @IsDestructive, HeartbeatUtc = SYSUTCDATETIME()
            WHERE JobType = @JobType;
            """;

        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            JobType = jobType.FirstName().ToString(),
            IsDestructive = isDestructive,
        }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task HeartbeatAsync(BackgroundJobType jobType, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);

        const string sql = "UPDATE [dbo].[BackgroundJobStatus] SET HeartbeatUtc = SYSUTCDATETIME() WHERE JobType = @JobType;";

        await conn.ExecuteAsync(new CommandDefinition(sql, new { JobType = jobType.FirstName().ToString() }, cancellationToken: ct))
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task CompleteAsync(
        BackgroundJobType jobType,
        BackgroundJobState finalState,
        string? message,
        string? sidesRefreshed = null,
        CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);

        const string sql = """
            UPDATE [dbo].[BackgroundJobStatus]
            SET State = @State, Message = @Message, FinishedUtc = SYSUTCDATETIME(), HeartbeatUtc = SYSUTCDATETIME(),
                IsDestructivePhase = 0, SidesRefreshed = @Sides
            WHERE JobType = @JobType;
            """;

        await conn.ExecuteAsync(new CommandDefinition(sql, new
        {
            JobType = jobType.FirstName().ToString(),
            State = finalState.ToString(),
            Message = message,
            Sides = sidesRefreshed,
        }, cancellationToken: ct)).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<BackgroundJobStatusRecord?> GetAsync(BackgroundJobType jobType, CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);

        const string sql = "SELECT * FROM [dbo].[BackgroundJobStatus] WHERE JobType = @JobType;";

        var rows = await conn.QueryAsync(new CommandDefinition(sql, new { JobType = jobType.FirstName().ToString() }, cancellationToken: ct))
            .ConfigureAwait(false);

        // JobType is the primary key, so there is at most one row. With no row this returns null.
        return rows.Select(Map).FirstOrDefault();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<BackgroundJobStatusRecord>> GetAllAsync(CancellationToken ct = default)
    {
        await using var conn = await OpenAsync(ct).ConfigureAwait(false);

        const string sql = "SELECT * FROM [dbo].[BackgroundJobStatus];";

        var rows = await conn.QueryAsync(new CommandDefinition(sql, cancellationToken: ct)).ConfigureAwait(false);

        return rows.Select(Map).ToList();
    }

    // Dapper hands SELECT * back as `dynamic` rows. Values that are null fall back to
    // a default through null-coalescing / cast-or-default.
    private static BackgroundJobStatusRecord Map(dynamic row)
    {
        return new BackgroundJobStatusRecord
        {
            JobType = Enum.TryParse<BackgroundJobType>((string)row.JobType, out var jt) ? jt : default,
            State = Enum.TryParse<BackgroundJobState>((string)row.State, out var st) ? st : default,
            CurrentPhase = row.CurrentPhase as string,
            ProgressCurrent = (int)(row.ProgressCurrent ?? 0),
            ProgressTotal = (int)(row.ProgressTotal ?? 0),
            Message = row.Message as string,
            ProcessId = row.ProcessId as int?,
            TriggeredBy = row.TriggeredBy is string tb && Enum.TryParse<BackgroundJobOwnerKind>(tb, out var owner) ? owner : null,
            StartedUtc = row.StartedUtc as DateTime?,
            FinishedUtc = row.FinishedUtc as DateTime?,
            HeartbeatUtc = row.HeartbeatUtc as DateTime?,
            IsDestructivePhase = TryReadBool(row, nameof(BackgroundJobStatusRecord.IsDestructivePhase)),
            SidesRefreshed = TryReadString(row, nameof(BackgroundJobStatusRecord.SidesRefreshed)),
        };
    }

    // These two columns postdate the rest. They are read through the row's dictionary
    // view, so a row without the column yields the default instead of throwing.
    private static string? TryReadString(dynamic row, string column)
    {
        try
        {
            // Dapper's dynamic rows expose an IDictionary<string, object?> view, so a missing key
            // can be probed instead of the member access throwing at runtime.
            var map = (System.Collections.Generic.IDictionary<string, object?>)row;
            // A missing column and a DBNull value both come back as null here, because "as string"
            // turns DBNull into null.
            return map.TryGetValue(column, out var v) ? v as string : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool TryReadBool(dynamic row, string column)
    {
        try
        {
            var map = (System.Collections.Generic.IDictionary<string, object?>)row;
            // Only a stored true counts: a missing column, a DBNull value or any non-bool value
            // all read as false.
            return map.TryGetValue(column, out var v) && v is bool b && b;
        }
        catch
        {
            return false;
        }
    }
}
