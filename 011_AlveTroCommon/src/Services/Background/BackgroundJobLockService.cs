using Dapper;
using Microsoft.Data.SqlClient;

namespace AlveTro.Common.Services.Background;

/// <summary>
/// A held lock. Dispose it to release. While alive it refreshes the heartbeat on an
/// interval <em>shorter than the stale threshold</em>, which is the whole point of
/// the column: without that, a long un-instrumented stretch would read as a crash
/// and let the other process start a second copy.
/// </summary>
public sealed class BackgroundJobLockHandle : IAsyncDisposable
{
    private readonly Func<CancellationToken, Task> heartbeatAsync;
    private readonly Func<Task> releaseAsync;
    private readonly Func<CancellationToken, Task>? onHeartbeatAsync;
    private readonly Task heartbeatLoop;
    private readonly CancellationTokenSource cts = new();
    private int disposed;

    internal BackgroundJobLockHandle(TimeSpan heartbeatInterval,
        Func<CancellationToken, Task> heartbeatAsync, Func<Task> releaseAsync,
        Func<CancellationToken, Task>? onHeartbeatAsync)
    {
        this.heartbeatAsync = heartbeatAsync;
        this.releaseAsync = releaseAsync;
        this.onHeartbeatAsync = onHeartbeatAsync;
        heartbeatLoop = RunHeartbeatLoopAsync(heartbeatInterval, cts.Token);
    }

    private async Task RunHeartbeatLoopAsync(TimeSpan interval, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // The delay comes before the first tick because acquisition has already written
                // HeartbeatUtc.
                await Task.Delay(interval, ct).ConfigureAwait(false);
                try
                {
                    await heartbeatAsync(ct).ConfigureAwait(false);
                    if (onHeartbeatAsync != null)
                        await onHeartbeatAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so disposal ends the loop, instead of being
                    // swallowed like other failures.
                    throw;
                }
                catch
                {
                    // A missed tick is tolerable; the next one still fires, and the
                    // stale threshold has room for several misses.
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first dispose runs the teardown, so release happens once even when disposal is
        // repeated or concurrent.
        if (Interlocked.CompareExchange(ref disposed, 1, 0) != 0) return;
        cts.Cancel();
        // The loop is stopped and awaited before release, so a heartbeat cannot land after the
        // release has cleared the row.
        try { await heartbeatLoop.ConfigureAwait(false); } catch { }
        try { await releaseAsync().ConfigureAwait(false); } catch { }
        cts.Dispose();
    }
}

/// <summary>
/// Cross-process mutual exclusion via a single row locked with <c>UPDLOCK,
/// HOLDLOCK</c> and kept alive by a heartbeat column. HOLDLOCK serialises
/// concurrent acquirers so the check and the claim act as one step.
/// </summary>
public sealed class BackgroundJobLockService : IBackgroundJobLockService
{
    private const string LockName = "Pipeline";

    private const string EnsureSchemaSql = @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'BackgroundJobLock')
BEGIN
    CREATE TABLE [dbo].[BackgroundJobLock](
        [LockName]        NVARCHAR(50)  NOT NULL CONSTRAINT [PK_BackgroundJobLock] PRIMARY KEY,
        [OwnerProcessId]  INT           NULL,
        [OwnerMachine]    NVARCHAR(128) NULL,
        [OwnerKind]       NVARCHAR(20)  NULL,
        [AcquiredUtc]     DATETIME2     NULL,
        [HeartbeatUtc]    DATETIME2     NULL
    );
END
IF NOT EXISTS (SELECT 1 FROM [dbo].[BackgroundJobLock] WHERE LockName = @LockName)
BEGIN
    INSERT INTO [dbo].[BackgroundJobLock] (LockName) VALUES (@LockName);
END";

    private readonly Func<string> connectionStringFactory;
    private readonly TimeSpan staleAfter;
    private readonly TimeSpan heartbeatInterval;
    private int schemaEnsured;

    public BackgroundJobLockService(Func<string> connectionStringFactory,
        TimeSpan? staleAfter = null, TimeSpan? heartbeatInterval = null)
    {
        this.connectionStringFactory = connectionStringFactory;
        // Two minutes against thirty-second heartbeats allows about three missed ticks before the
        // lock reads as abandoned.
        this.staleAfter = staleAfter ?? TimeSpan.FromMinutes(2);
        this.heartbeatInterval = heartbeatInterval ?? TimeSpan.FromSeconds(30);
    }

    private async Task<SqlConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new SqlConnection(connectionStringFactory());
        await connection.OpenAsync(ct).ConfigureAwait(false);
        // Only the first opener in the process runs the schema script. Later connections skip it
        // unless it failed, which resets the flag.
        if (Interlocked.CompareExchange(ref schemaEnsured, 1, 0) == 0)
            try
            {
                await connection.ExecuteAsync(new CommandDefinition(EnsureSchemaSql, new { LockName }, cancellationToken: ct)).ConfigureAwait(false);
            }
            catch
            {
                // A transient first failure must not leave the guard thinking the schema
                // is settled: on a pooled connection this process lives for days, and a
                // missed CREATE that is never retried ends in "Invalid object name" far
                // from its cause.
                Interlocked.Exchange(ref schemaEnsured, 0);
                throw;
            }
        return connection;
    }

    public async Task<BackgroundJobLockHandle?> TryAcquireAsync(BackgroundJobOwnerKind ownerKind,
        Func<CancellationToken, Task>? onHeartbeatAsync = null, CancellationToken ct = default)
    {
        // One round trip either way it goes: the conditional UPDATE both tests
        // and takes, and ROWCOUNT reports which. A separate SELECT-then-UPDATE
        // would be two statements with the same lost race for no benefit.
        var sql = $@"
UPDATE [dbo].[BackgroundJobLock] WITH (UPDLOCK, HOLDLOCK)
SET OwnerProcessId = @Pid, OwnerMachine = @Machine, OwnerKind = @Kind,
    AcquiredUtc = SYSUTCDATETIME(), HeartbeatUtc = SYSUTCDATETIME()
WHERE LockName = @LockName
  AND (OwnerProcessId IS NULL
       OR HeartbeatUtc IS NULL
       OR HeartbeatUtc < DATEADD(SECOND, -{(int)staleAfter.TotalSeconds}, SYSUTCDATETIME()));
SELECT @@ROWCOUNT;";

        var pid = Environment.ProcessId;
        var machine = Environment.MachineName;
        var connection = await OpenAsync(ct).ConfigureAwait(false);

        await using (connection)
        {
            var acquired = await connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, new
            {
                LockName,
                Pid = pid,
                Machine = machine,
                Kind = ownerKind.ToString()
            }, cancellationToken: ct)).ConfigureAwait(false);

            // The connection is disposed before the handle is built; each heartbeat and the
            // release open their own connection.
            if (acquired != 1) return null;
        }

        return new BackgroundJobLockHandle(
            heartbeatInterval,
            heartbeatAsync: c => HeartbeatAsync(pid, machine, c),
            releaseAsync: () => ReleaseAsync(pid, machine),
            onHeartbeatAsync: onHeartbeatAsync);
    }

    public async Task<bool> IsHeldAsync(CancellationToken ct = default)
    {
        // Purely an advisory display read; no HOLDLOCK, which would be harmless
        // here anyway (two readers cannot deadlock a single-row SELECT).
        var sql = $@"
SELECT CASE WHEN EXISTS (
    SELECT 1 FROM [dbo].[BackgroundJobLock]
    WHERE LockName = @LockName
      AND OwnerProcessId IS NOT NULL
      AND HeartbeatUtc IS NOT NULL
      AND HeartbeatUtc >= DATEADD(SECOND, -{(int)staleAfter.TotalSeconds}, SYSUTCDATETIME())
) THEN 1 ELSE 0 END;";

        var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using (connection)
        {
            var held = await connection.ExecuteScalarAsync<int>(new CommandDefinition(sql, new { LockName }, cancellationToken: ct)).ConfigureAwait(false);
            return held == 1;
        }
    }

    private async Task HeartbeatAsync(int pid, string machine, CancellationToken ct)
    {
        var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using (connection)
        {
            await connection.ExecuteAsync(new CommandDefinition(@"
UPDATE [dbo].[BackgroundJobLock] SET HeartbeatUtc = SYSUTCDATETIME()
WHERE LockName = @LockName AND OwnerProcessId = @Pid AND OwnerMachine = @Machine;",
                new { LockName, Pid = pid, Machine = machine }, cancellationToken: ct)).ConfigureAwait(false);
        }
    }

    private async Task ReleaseAsync(int pid, string machine)
    {
        // Guarded on ownership, not just LockName: if this process somehow stalled
        // past the stale threshold and the other one legitimately took over, a blind
        // release would wipe the new owner's claim out from under it.
        var connection = await OpenAsync(CancellationToken.None).ConfigureAwait(false);
        await using (connection)
        {
            await connection.ExecuteAsync(new CommandDefinition(@"
UPDATE [dbo].[BackgroundJobLock]
SET OwnerProcessId = NULL, OwnerMachine = NULL, OwnerKind = NULL, HeartbeatUtc = NULL
WHERE LockName = @LockName AND OwnerProcessId = @Pid AND OwnerMachine = @Machine;",
                new { LockName, Pid = pid, Machine = machine })).ConfigureAwait(false);
        }
    }
}
