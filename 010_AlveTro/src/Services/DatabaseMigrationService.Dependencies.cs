using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services
{
    public partial class DatabaseMigrationService
    {
        private const int MaxTransientAttempts = 3;

        /// <summary>
        /// SQL Server errors raised when an ALTER COLUMN is blocked by an index, key or constraint
        /// on the column: 5074 ("The object ... is dependent on column ...") and 4922 ("ALTER TABLE
        /// ALTER COLUMN ... failed because one or more objects access this column").
        /// </summary>
        private static readonly int[] DependencyErrorNumbers = [5074, 4922];

        private static readonly Regex AlterColumnRegex = new(
            @"^\s*ALTER\s+TABLE\s+(?:\[?(?<schema>\w+)\]?\.)?\[?(?<table>\w+)\]?\s+ALTER\s+COLUMN\s+\[?(?<column>\w+)\]?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Runs one schema command inside <paramref name="tx"/>. A transient error is retried while
        /// the transaction is still alive. When an ALTER COLUMN is blocked by the indexes, primary
        /// key or foreign keys on the column, those are dropped, the command is run, and the
        /// indexes and primary key are created again. False when the command could not be applied;
        /// the caller then rolls the transaction back.
        /// </summary>
        private async Task<bool> TryApplySchemaCommandWithDependenciesAsync(DbConnection connection, DbTransaction tx, string sqlCommand)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    await ExecuteSchemaCommandAsync(connection, tx, sqlCommand);
                    return true;
                }
                catch (SqlException ex) when (DependencyErrorNumbers.Contains(ex.Number) && tx is SqlTransaction sqlTx)
                {
                    _logger.LogInformation("Schema command blocked by dependent objects ({Number}); rebuilding them around it: {SqlCommand}",
                        ex.Number, sqlCommand);
                    return await ApplyAroundColumnDependenciesAsync(connection, sqlTx, sqlCommand);
                }
                catch (DbException ex) when (IsTransient(ex) && attempt < MaxTransientAttempts
                                             && (tx as SqlTransaction)?.Connection is not null)
                {
                    _logger.LogWarning(ex, "Transient error applying schema command (attempt {Attempt} of {Max}); retrying",
                        attempt, MaxTransientAttempts);
                    await Task.Delay(TimeSpan.FromSeconds(attempt));
                }
                catch (DbException ex)
                {
                    _logger.LogWarning(ex, "Schema command failed: {SqlCommand}", sqlCommand);
                    return false;
                }
            }
        }

        private async Task<bool> ApplyAroundColumnDependenciesAsync(DbConnection connection, SqlTransaction tx, string sqlCommand)
        {
            Match match = AlterColumnRegex.Match(sqlCommand);
            if (!match.Success)
            {
                _logger.LogWarning("Blocked schema command is not an ALTER COLUMN; cannot rebuild its dependencies: {SqlCommand}", sqlCommand);
                return false;
            }

            string table = match.Groups["table"].Value;
            string column = match.Groups["column"].Value;

            try
            {
                // Read what to recreate while it still exists: the index definitions, and the
                // primary key's columns (the drop step removes the key).
                List<string> creates = await GetColumnDependentCreateSqlAsync(connection, tx, table, column);
                List<string> primaryKeyColumns = await HasPrimaryKeyAsync(connection, table, tx)
                    ? await GetPrimaryKeyColumnsAsync(connection, table, tx)
                    : [];
                List<string> drops = await GetColumnDependentDropSqlAsync(connection, tx, table, column);

                foreach (string drop in drops)
                {
                    await ExecuteSchemaCommandAsync(connection, tx, drop);
                }

                await ExecuteSchemaCommandAsync(connection, tx, sqlCommand);

                if (primaryKeyColumns.Count > 0 && !await HasPrimaryKeyAsync(connection, table, tx))
                {
                    creates.Insert(0,
                        $"ALTER TABLE [{table}] ADD CONSTRAINT [PK_{table}] PRIMARY KEY ({string.Join(", ", primaryKeyColumns.Select(c => $"[{c}]"))});");
                }

                foreach (string create in creates)
                {
                    await ExecuteSchemaCommandAsync(connection, tx, create);
                }

                _logger.LogInformation("Applied {SqlCommand} after dropping {Drops} and recreating {Creates} dependent object(s)",
                    sqlCommand, drops.Count, creates.Count);
                return true;
            }
            catch (DbException ex)
            {
                _logger.LogWarning(ex, "Could not apply {SqlCommand} around its dependent objects on [{Table}].[{Column}]",
                    sqlCommand, table, column);
                return false;
            }
        }

        private static async Task ExecuteSchemaCommandAsync(DbConnection connection, DbTransaction tx, string sql)
        {
            await using DbCommand cmd = connection.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            await cmd.ExecuteNonQueryAsync();
        }
    }
}
