/*
 * Stores the single pending-pipeline row, keyed by Id 1, in a SQL Server table through Dapper.
 * Every public method opens its own connection through OpenAsync, which runs a create-if-missing
 * table script the first time for each service instance. SaveAsync inserts or overwrites the row.
 * DeferAsync, AcceptAsync and MarkAppliedAsync only update a row that already exists, so they
 * change nothing until SaveAsync has created it. ClearAsync deletes the row.
 */
using System.Data;

using Dapper;

using Microsoft.Data.SqlClient;

namespace AlveTro.Common.Services.Background
{
    /// <summary>
    /// Datasource boundary for <see cref="PendingPipelineWork"/> — all SQL for the row lives here.
    ///
    /// Self-creates its own table on first use (once per process; retried on the next call if that
    /// fails) rather than relying on a migration.
    /// </summary>
    public sealed class PendingPipelineWorkService : IPendingPipelineWorkService
    {
        /// <summary>
        /// Invoked on every OpenAsync call, so each operation uses the connection string that is
        /// current at that moment.
        /// </summary>
        private readonly Func<string> connectionStringFactory;
        /// <summary>
        /// Stays 0 until a caller claims the schema script, then becomes 1; it goes back to 0 if
        /// that script throws.
        /// </summary>
        private int schemaEnsured;

        /// <summary>
        /// The IF NOT EXISTS check on sys.tables by name makes reruns do nothing once the table
        /// exists; the one-row rule comes from every query using Id 1.
        /// </summary>
        private const string EnsureSchemaSql = @"
IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name = 'PendingPipelineWork')
BEGIN
    CREATE TABLE [dbo].[PendingPipelineWork](
        [Id]                 INT           NOT NULL CONSTRAINT [PK_PendingPipelineWork] PRIMARY KEY,
        [Token]              NVARCHAR(64)  NOT NULL,
        [StepNames]          NVARCHAR(400) NOT NULL,
        [ExecuteStrategy]    BIT           NOT NULL CONSTRAINT [DF_PPW_ExecStrategy] DEFAULT(0),
        [State]              NVARCHAR(20)  NOT NULL,
        [CreatedUtc]         DATETIME2     NOT NULL,
        [DeferUntilUtc]      DATETIME2     NULL,
        [DeferCount]         INT           NOT NULL CONSTRAINT [DF_PPW_DeferCount] DEFAULT(0),
        [SelectionRuleText]  NVARCHAR(MAX) NULL,
        [ActiveStrategyName] NVARCHAR(200) NULL
    );
END";

        /// <summary>Connection string is resolved per call (not at construction) so a settings-reload
        /// elsewhere in the app is picked up without recreating this service.</summary>
        public PendingPipelineWorkService(Func<string> connectionStringFactory)
        {
            this.connectionStringFactory = connectionStringFactory;
        }

        private async Task<SqlConnection> OpenAsync(CancellationToken ct)
        {
            var connection = new SqlConnection(connectionStringFactory());
            await connection.OpenAsync(ct).ConfigureAwait(false);
            // CompareExchange returns the old value, so only the caller that swaps 0 to 1 runs the
            // script; later callers skip it.
            if (Interlocked.CompareExchange(ref schemaEnsured, 1, 0) == 0)
            {
                try
                {
                    await connection.ExecuteAsync(new CommandDefinition(EnsureSchemaSql, cancellationToken: ct)).ConfigureAwait(false);
                }
                catch
                {
                    // Reopening the gate lets the next OpenAsync retry the script, and throw
                    // passes the original exception on to the caller.
                    Interlocked.Exchange(ref schemaEnsured, 0);
                    throw;
                }
            }
            return connection;
        }

        public async Task SaveAsync(PendingPipelineWork work, CancellationToken ct = default)
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            // An existing row is overwritten with DeferUntilUtc, DeferCount, SelectionRuleText and
            // ActiveStrategyName reset, so a new run keeps no earlier deferrals or acceptance; a
            // missing row is inserted with DeferCount 0.
            const string sql = @"
MERGE [dbo].[PendingPipelineWork] AS t
USING (SELECT 1 AS Id) AS s ON t.Id = s.Id
WHEN MATCHED THEN UPDATE SET
    Token=@Token, StepNames=@StepNames, ExecuteStrategy=@ExecuteStrategy, State=@State,
    CreatedUtc=@CreatedUtc, DeferUntilUtc=NULL, DeferCount=0,
    SelectionRuleText=NULL, ActiveStrategyName=NULL
WHEN NOT MATCHED THEN INSERT (Id, Token, StepNames, ExecuteStrategy, State, CreatedUtc, DeferCount)
    VALUES (1, @Token, @StepNames, @ExecuteStrategy, @State, @CreatedUtc, 0);";
            // Only these five properties are sent, so any defer or acceptance values already set
            // on work are ignored.
            await connection.ExecuteAsync(new CommandDefinition(sql, new { work.Token, work.StepNames, work.ExecuteStrategy, work.State, work.CreatedUtc }, cancellationToken: ct)).ConfigureAwait(false);
        }

        public async Task<PendingPipelineWork?> GetAsync(CancellationToken ct = default)
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            const string sql = @"SELECT * FROM [dbo].[PendingPipelineWork] WHERE Id = 1;";
            // Columns map onto PendingPipelineWork properties by name, and the call returns null
            // when no row exists.
            return await connection.QueryFirstOrDefaultAsync<PendingPipelineWork>(new CommandDefinition(sql, cancellationToken: ct)).ConfigureAwait(false);
        }

        public async Task DeferAsync(DateTime untilUtc, CancellationToken ct = default)
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            const string sql = @"
UPDATE [dbo].[PendingPipelineWork]
SET State = @State, DeferUntilUtc = @Until, DeferCount = DeferCount + 1
WHERE Id = 1;";
            // Each call adds one to DeferCount, so two deferrals after a save leave it at 2; with
            // no row, the UPDATE affects nothing and raises no error.
            await connection.ExecuteAsync(new CommandDefinition(sql, new { State = "Deferred", Until = untilUtc }, cancellationToken: ct)).ConfigureAwait(false);
        }

        public async Task AcceptAsync(string selectionRuleText, string activeStrategyName, CancellationToken ct = default)
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            const string sql = @"
UPDATE [dbo].[PendingPipelineWork]
SET State = @State, SelectionRuleText = @Rule, ActiveStrategyName = @Strategy
WHERE Id = 1;";
            // Records the accepted selection rule and strategy, and leaves the step list and defer
            // fields unchanged.
            await connection.ExecuteAsync(new CommandDefinition(sql, new { State = "Accepted", Rule = selectionRuleText, Strategy = activeStrategyName }, cancellationToken: ct)).ConfigureAwait(false);
        }

        public async Task MarkAppliedAsync(CancellationToken ct = default)
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            const string sql = @"
UPDATE [dbo].[PendingPipelineWork]
SET State = @State, StepNames = ''
WHERE Id = 1;";
            // Emptying StepNames makes StepList return an empty list, while the row itself stays
            // until ClearAsync removes it.
            await connection.ExecuteAsync(new CommandDefinition(sql, new { State = "Applied" }, cancellationToken: ct)).ConfigureAwait(false);
        }

        public async Task ClearAsync(CancellationToken ct = default)
        {
            await using var connection = await OpenAsync(ct).ConfigureAwait(false);
            const string sql = @"DELETE FROM [dbo].[PendingPipelineWork] WHERE Id = 1;";
            await connection.ExecuteAsync(new CommandDefinition(sql, cancellationToken: ct)).ConfigureAwait(false);
        }
    }
}
