/*
 * Brings the database schema in line with what the schema comparer expects: it asks the comparer
 * for safe and breaking SQL, merges them (breaking SQL only on request), splits the text on GO
 * lines and runs each batch in its own transaction over one shared open connection. Optional
 * splash-screen callbacks receive status text and progress, and per-batch failures are collected
 * without stopping later batches. Private helpers query SQL Server catalog views through a
 * caller's connection and transaction to build DROP and CREATE statements for the indexes and keys
 * tied to one column. A second pair of methods reads, compares and stores a migration version
 * string in application settings.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Common.Models;
using AlveTro.Data;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services
{
    public partial class DatabaseMigrationService : IDatabaseMigrationService
    {
        /// <summary>
        /// Each call to UpdateDatabaseSchemaAsync creates its own context from this factory, and
        /// that context's single connection runs every batch of the call.
        /// </summary>
        private readonly AlveTroDbContextFactory _alveTroDbContextFactory;
        private readonly ILogger<DatabaseMigrationService> _logger;
        private readonly ISchemaComparer _schemaComparer;
        private readonly IApplicationSettingsService _applicationSettingsService;
        /// <summary>
        /// Checked both for recreated index key columns and for recreated primary key columns;
        /// exceeding it throws rather than returning the partial list of CREATE statements.
        /// </summary>
        private const int MaxColumns = 32; // SQL Server limit

        public DatabaseMigrationService(
            AlveTroDbContextFactory alveTroDbContextFactory,
            ILogger<DatabaseMigrationService> logger,
            ISchemaComparer schemaComparer,
            IApplicationSettingsService applicationSettingsService)
        {
            _alveTroDbContextFactory = alveTroDbContextFactory;
            _logger = logger;
            _schemaComparer = schemaComparer;
            _applicationSettingsService = applicationSettingsService;
        }

        /// <summary>
        /// Returns Success when nothing needs applying or when every batch was either applied or
        /// skipped. It returns Failure with the comparison result when some batches failed. A
        /// failing batch is recorded in the result and the loop moves on to the next one.
        /// </summary>
        public async Task<Result<UpdateSchemaResult>> UpdateDatabaseSchemaAsync(
            bool applyBreakingChangesNow,
            Action<string>? setSplashScreenState = null,
            Action<double, double>? setSplashScreenProgress = null,
            bool isStartupStep = false)
        {
            Result<UpdateSchemaResult> result = new Result<UpdateSchemaResult>();
            try
            {
                setSplashScreenState?.Invoke("Comparing database schemas...");
                SchemeComparisonResult comparisonResult = await _schemaComparer.CompareSchemasAsync(
                    setSplashScreenState, setSplashScreenProgress);

                // The value is set before any SQL runs so the outer catch can still return the
                // comparison together with the exception; it stays null only when the comparer
                // itself throws.
                UpdateSchemaResult unit = new UpdateSchemaResult(comparisonResult);
                result.Value = unit;

                // Returning here avoids creating a context and opening a connection when both
                // script lists are empty.
                if (comparisonResult.SafeSql.Count == 0 && comparisonResult.BreakingSql.Count == 0)
                {
                    setSplashScreenState?.Invoke("No schema updates required.");
                    _logger.LogInformation("No schema updates required.");
                    return Result<UpdateSchemaResult>.Success(result.Value);
                }

                // await using disposes the context when the method exits, whether by return or by
                // exception, after the connection opened below has been used for all batches.
                await using AlveTroDbContext dbContext = _alveTroDbContextFactory.Create();
                DbConnection connection = dbContext.Database.GetDbConnection();
                await connection.OpenAsync();

                // ToList builds a new list, so adding the breaking SQL never alters
                // comparisonResult.SafeSql; safe statements always come before breaking ones.
                List<string> allSql = comparisonResult.SafeSql.ToList();
                if (applyBreakingChangesNow)
                {
                    allSql.AddRange(comparisonResult.BreakingSql);
                }
                else if (comparisonResult.BreakingSql.Count > 0)
                {
                    setSplashScreenState?.Invoke("Potential breaking changes detected but they will NOT be applied.");
                    setSplashScreenProgress?.Invoke(3, 10);
                    // Outside startup the warning stays on screen for three seconds before batches
                    // run; during startup there is no pause.
                    if (!isStartupStep)
                    {
                        await Task.Delay(3000);
                    }

                    _logger.LogWarning("Breaking changes detected. They have NOT been applied.");
                    _logger.LogWarning("See log file or 'SchemaFixes_BREAKING.sql' for manual review.");
                }

                // The scripts are joined with GO separators and then split on lines holding only
                // GO, case-insensitively, with surrounding whitespace allowed. Multiline lets ^
                // and $ match at line boundaries. For example, ["A\nGO\nB", "C"] becomes three
                // pieces, around A, B and C, and whitespace-only pieces are dropped. Pieces may
                // keep their leading and trailing newlines.
                List<string> commandLines = Regex.Split(
                    string.Join("\nGO\n", allSql),
                    @"^\s*GO\s*$",
                    RegexOptions.Multiline | RegexOptions.IgnoreCase)
                    .Where(line => !string.IsNullOrWhiteSpace(line))
                    .ToList();

                // Counts both executed and skipped pieces, so the final comparison with
                // commandLines.Count treats a skip as an applied update.
                int successCount = 0;
                for (int i = 0; i < commandLines.Count; i++)
                {
                    string sqlCommand = commandLines[i];
                    try
                    {
                        setSplashScreenState?.Invoke($"Applying schema update {i + 1} of {commandLines.Count}");
                        // Progress is reported as the one-based batch number over the total, for
                        // example 2 of 5 while running the second of five pieces.
                        setSplashScreenProgress?.Invoke(i + 1, commandLines.Count);

                        // Only pieces whose very first characters are "--" take this path; they
                        // run no SQL and count as successes.
                        if (sqlCommand.StartsWith("--"))
                        {
                            successCount++;
                            continue;
                        }

                        // Defensive guard: a command whose target is a database VIEW rather than a
                        // table is skipped and counted as applied.
                        if (await IsCommandTargetingViewAsync(connection, sqlCommand))
                        {
                            successCount++;
                            _logger.LogDebug("Skipped schema command {Index}/{Total} — target is a view, not a table: {SqlCommand}",
                                i + 1, commandLines.Count, sqlCommand);
                            continue;
                        }

                        // A separate transaction per batch means a failure rolls back only that
                        // batch, and batches committed earlier stay in the database.
                        DbTransaction tx = await connection.BeginTransactionAsync();
                        try
                        {
                            if (await TryApplySchemaCommandWithDependenciesAsync(connection, tx, sqlCommand))
                            {
                                await tx.CommitAsync();
                                successCount++;
                                _logger.LogDebug("Successfully applied schema command {Index}/{Total}: {SqlCommand}",
                                    i + 1, commandLines.Count, sqlCommand);
                            }
                            else
                            {
                                // A false result from the dependency-aware apply step is not an
                                // exception: the batch is rolled back, an
                                // InvalidOperationException naming it is recorded, and the loop
                                // continues.
                                await tx.RollbackAsync();
                                _logger.LogWarning("Failed to apply schema command {Index}/{Total}: {SqlCommand}. Transaction rolled back.",
                                    i + 1, commandLines.Count, sqlCommand);
                                result.AddException(new InvalidOperationException($"Schema update {i + 1} failed: {sqlCommand}"));
                            }
                        }
                        finally
                        {
                            // Disposal runs after commit or rollback, and also when either of them
                            // throws; that exception then reaches the per-batch catch below.
                            await tx.DisposeAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from a single batch is shown, logged and collected, and
                        // the batch is left out of successCount, which makes the overall result a
                        // Failure.
                        setSplashScreenState?.Invoke($"Error applying schema update {i + 1}. Check log files.\n\n{ex.Message}");
                        _logger.LogError(ex, "Failed to execute SQL command: {SqlCommand}", sqlCommand);
                        result.AddException(ex);
                    }
                }

                // Forces the progress display to full after the loop, whatever values the
                // per-batch calls reported.
                setSplashScreenProgress?.Invoke(10, 10);
                if (!isStartupStep)
                {
                    await Task.Delay(3000);
                }

                // With breaking changes withheld and no safe SQL, allSql is empty. The joined text
                // "" splits into one empty piece that the filter removes, so 0 equals 0 and the
                // run reports success without executing anything.
                if (successCount == commandLines.Count)
                {
                    setSplashScreenState?.Invoke("Schema updates applied successfully.");
                    _logger.LogInformation("Applied all {Count} schema updates successfully.", commandLines.Count);
                    return Result<UpdateSchemaResult>.Success(result.Value);
                }
                else
                {
                    setSplashScreenState?.Invoke($"Applied {successCount} of {commandLines.Count} schema updates. Check log files.");
                    _logger.LogWarning("Applied {SuccessCount} of {TotalCount} schema updates.", successCount, commandLines.Count);
                    // The returned failure carries the comparison value and one summary exception
                    // such as "Applied 3 of 5 schema updates.".
                    return Result<UpdateSchemaResult>.Failure(result.Value,
                        new InvalidOperationException($"Applied {successCount} of {commandLines.Count} schema updates."));
                }
            }
            catch (Exception ex)
            {
                setSplashScreenState?.Invoke("Critical error during schema update: " + ex.Message);
                _logger.LogError(ex, "Critical error during schema update.");
                result.AddException(ex);
                // Reaching here with a null value means the comparer threw. Later errors, such as
                // a failed connection open, return the comparison as well.
                return result.Value == null
                    ? Result<UpdateSchemaResult>.Failure(ex)
                    : Result<UpdateSchemaResult>.Failure(result.Value, ex);
            }
        }

        /// <summary>
        /// Returns true when <paramref name="sqlCommand"/>'s target object currently exists as a
        /// database VIEW rather than a table. Such a command is treated as an already-applied
        /// no-op rather than a hard failure.
        /// </summary>
        private static async Task<bool> IsCommandTargetingViewAsync(DbConnection connection, string sqlCommand)
        {
            // When no target object name can be taken from the command, it is treated as not a
            // view and runs normally.
            string? objectName = SchemaColumnSql.TryGetCommandTargetObject(sqlCommand);
            if (objectName == null)
            {
                return false;
            }

            // This runs before the batch's transaction begins, so the command needs no Transaction
            // assigned.
            await using DbCommand cmd = connection.CreateCommand();
            // OBJECT_ID with type 'V' is non-null only when the name resolves to a view, so the
            // scalar is 1 for a view and 0 otherwise; the name is passed as a parameter.
            cmd.CommandText = "SELECT CASE WHEN OBJECT_ID(@name, 'V') IS NOT NULL THEN 1 ELSE 0 END";
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = "@name";
            p.Value = objectName;
            cmd.Parameters.Add(p);

            object? result = await cmd.ExecuteScalarAsync();
            return Convert.ToInt32(result) == 1;
        }

        /// <summary>
        /// Only a SqlException can count as transient, by looking up its Number in a fixed list;
        /// every other DbException returns false.
        /// </summary>
        private bool IsTransient(DbException ex)
        {
            if (ex is SqlException sqlEx)
            {
                int[] transientErrorNumbers = [1205, -2, 10054, 10060, 40197, 40501, 40613];
                return transientErrorNumbers.Contains(sqlEx.Number);
            }
            return false;
        }

        /// <summary>
        /// Collects DROP statements for the objects that involve one column of a table:
        /// non-primary-key indexes and unique constraints, then primary key constraints, then
        /// foreign keys whose referencing columns include it. All queries run inside the caller's
        /// transaction.
        /// </summary>
        private async Task<List<string>> GetColumnDependentDropSqlAsync(DbConnection conn, SqlTransaction tx, string table, string column)
        {
            var drops = new List<string>();

            await using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Primary key indexes are excluded here because the second query below handles
                // them as constraints.
                cmd.CommandText = @"
                    SELECT i.name, i.is_unique_constraint
                    FROM sys.indexes i
                    JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
                    JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
                    JOIN sys.tables t ON t.object_id = i.object_id
                    WHERE t.name = @Table AND c.name = @Column AND i.is_primary_key = 0;";
                cmd.Parameters.Add(new SqlParameter("@Table", table));
                cmd.Parameters.Add(new SqlParameter("@Column", column));

                await using DbDataReader reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // An index that backs a UNIQUE constraint can only be removed by dropping the
                    // constraint. A plain index uses DROP INDEX; for example, IX_Foo on T gives
                    // "DROP INDEX [IX_Foo] ON [T];".
                    drops.Add(reader.GetBoolean(1)
                        ? $"ALTER TABLE [{table}] DROP CONSTRAINT [{reader.GetString(0)}];"
                        : $"DROP INDEX [{reader.GetString(0)}] ON [{table}];");
                }
            }

            await using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Finds primary key constraints whose underlying unique index contains the column.
                cmd.CommandText = @"
                    SELECT kc.name
                    FROM sys.key_constraints kc
                    JOIN sys.tables t ON kc.parent_object_id = t.object_id
                    JOIN sys.index_columns ic ON ic.object_id = t.object_id AND ic.index_id = kc.unique_index_id
                    JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                    WHERE kc.type = 'PK' AND t.name = @Table AND c.name = @Column;";
                cmd.Parameters.Add(new SqlParameter("@Table", table));
                cmd.Parameters.Add(new SqlParameter("@Column", column));

                await using DbDataReader reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    drops.Add($"ALTER TABLE [{table}] DROP CONSTRAINT [{reader.GetString(0)}];");
                }
            }

            await using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // Matches foreign keys on the given table where the column is on the referencing
                // side of the key.
                cmd.CommandText = @"
                    SELECT fk.name
                    FROM sys.foreign_keys fk
                    JOIN sys.foreign_key_columns fkc ON fk.object_id = fkc.constraint_object_id
                    JOIN sys.columns c ON fkc.parent_object_id = c.object_id AND fkc.parent_column_id = c.column_id
                    JOIN sys.tables t ON fk.parent_object_id = t.object_id
                    WHERE t.name = @Table AND c.name = @Column;";
                cmd.Parameters.Add(new SqlParameter("@Table", table));
                cmd.Parameters.Add(new SqlParameter("@Column", column));

                await using DbDataReader reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    drops.Add($"ALTER TABLE [{table}] DROP CONSTRAINT [{reader.GetString(0)}];");
                }
            }

            return drops;
        }

        /// <summary>
        /// Builds CREATE statements for every non-primary-key index on the table that involves the
        /// column, each with its key columns in key order. When the table has no primary key, it
        /// adds an ADD CONSTRAINT statement built from the primary key columns it can read. Query
        /// rows are grouped by index name first, and SQL is generated afterwards.
        /// </summary>
        private async Task<List<string>> GetColumnDependentCreateSqlAsync(DbConnection conn, SqlTransaction tx, string table, string column)
        {
            var creates = new List<string>();
            // Index names are matched case-insensitively, and each entry holds the uniqueness flag
            // and the ordered key column names.
            var indexMap = new Dictionary<string, (bool IsUnique, List<string> Columns)>(StringComparer.OrdinalIgnoreCase);

            await using (DbCommand cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // EXISTS keeps only indexes that contain the column, while the outer rows return
                // all of their key columns. For example, IX_A on (X, Y) with column Y yields rows
                // X then Y, which becomes "CREATE INDEX [IX_A] ON [T] ([X], [Y]);".
                cmd.CommandText = @"
                    SELECT i.name, i.is_unique, c.name, ic.key_ordinal
                    FROM sys.indexes i
                    JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
                    JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
                    JOIN sys.tables t ON t.object_id = i.object_id
                    WHERE t.name = @Table AND i.is_primary_key = 0 AND ic.is_included_column = 0
                      AND EXISTS (
                          SELECT 1
                          FROM sys.index_columns ic2
                          JOIN sys.columns c2 ON ic2.object_id = c2.object_id AND ic2.column_id = c2.column_id
                          WHERE ic2.object_id = i.object_id AND ic2.index_id = i.index_id AND c2.name = @Column)
                    ORDER BY i.name, ic.key_ordinal";
                cmd.Parameters.Add(new SqlParameter("@Table", table));
                cmd.Parameters.Add(new SqlParameter("@Column", column));

                await using DbDataReader reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    string indexName = reader.GetString(0);
                    bool isUnique = reader.GetBoolean(1);
                    string columnName = reader.GetString(2);

                    // The tuple is a value type, but its List is a reference, so adding to
                    // value.Columns updates the list stored in the dictionary without writing the
                    // entry back.
                    if (!indexMap.TryGetValue(indexName, out var value))
                    {
                        value = (isUnique, new List<string>());
                        indexMap[indexName] = value;
                    }

                    if (!value.Columns.Contains(columnName, StringComparer.OrdinalIgnoreCase))
                    {
                        value.Columns.Add(columnName);
                    }
                }
            }

            foreach (var (name, (isUnique, indexColumns)) in indexMap)
            {
                if (indexColumns.Count == 0)
                {
                    _logger.LogWarning("No columns found for index {IndexName} on table {Table}. Skipping.", name, table);
                    continue;
                }

                // Throwing here aborts the whole method, so no CREATE statements are returned for
                // any index.
                if (indexColumns.Count > MaxColumns)
                {
                    _logger.LogError("Index {IndexName} on table {Table} has {ColumnCount} columns, exceeding SQL Server limit of {MaxColumns}.",
                        name, table, indexColumns.Count, MaxColumns);
                    throw new InvalidOperationException($"Cannot recreate index {name} with {indexColumns.Count} columns. SQL Server limit is {MaxColumns}.");
                }

                var stringList = indexColumns.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                string uniqueText = isUnique ? "UNIQUE " : string.Empty;
                string columnsText = string.Join(", ", stringList.Select(c => $"[{c}]"));
                // The statement carries only the UNIQUE keyword, the index name, the table and the
                // key columns; included columns and other index options are not reproduced.
                creates.Add($"CREATE {uniqueText}INDEX [{name}] ON [{table}] ({columnsText});");
                _logger.LogDebug("Generated create index SQL: {CreateSql}", creates[^1]);
            }

            // A primary key statement is considered only when the table has none at the moment of
            // the query, and it is added only if the column lookup returns names.
            if (!await HasPrimaryKeyAsync(conn, table, tx))
            {
                var pkColumns = await GetPrimaryKeyColumnsAsync(conn, table, tx);
                if (pkColumns.Count > 0)
                {
                    if (pkColumns.Count > MaxColumns)
                    {
                        _logger.LogError("Primary key on table {Table} has {ColumnCount} columns, exceeding SQL Server limit of {MaxColumns}.",
                            table, pkColumns.Count, MaxColumns);
                        throw new InvalidOperationException($"Cannot recreate primary key on {table} with {pkColumns.Count} columns. SQL Server limit is {MaxColumns}.");
                    }

                    // The constraint name is always PK_ plus the table name; table Orders with
                    // column Id gives "ALTER TABLE [Orders] ADD CONSTRAINT [PK_Orders] PRIMARY KEY
                    // ([Id]);".
                    string pkSql = $"ALTER TABLE [{table}] ADD CONSTRAINT [PK_{table}] PRIMARY KEY ({string.Join(", ", pkColumns.Select(c => $"[{c}]"))});";
                    creates.Add(pkSql);
                    _logger.LogDebug("Generated create PK SQL: {CreateSql}", pkSql);
                }
            }
            else
            {
                _logger.LogDebug("Primary key already exists on table {Table}. Skipping creation.", table);
            }

            return creates;
        }

        /// <summary>
        /// Counts primary key constraints on tables with the given name, inside the caller's
        /// transaction, and reports whether there is at least one.
        /// </summary>
        private async Task<bool> HasPrimaryKeyAsync(DbConnection conn, string table, SqlTransaction tx)
        {
            await using DbCommand cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
                SELECT COUNT(*)
                FROM sys.key_constraints kc
                JOIN sys.tables t ON kc.parent_object_id = t.object_id
                WHERE kc.type = 'PK' AND t.name = @Table";
            cmd.Parameters.Add(new SqlParameter("@Table", table));
            var count = Convert.ToInt32(await cmd.ExecuteScalarAsync());
            return count > 0;
        }

        /// <summary>
        /// Reads primary key column names from INFORMATION_SCHEMA in ORDINAL_POSITION order; the
        /// two views are joined on constraint name only.
        /// </summary>
        private async Task<List<string>> GetPrimaryKeyColumnsAsync(DbConnection conn, string table, SqlTransaction tx)
        {
            var result = new List<string>();
            await using DbCommand cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = @"
                SELECT c.COLUMN_NAME
                FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE c 
                    ON tc.CONSTRAINT_NAME = c.CONSTRAINT_NAME
                WHERE tc.TABLE_NAME = @Table AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
                ORDER BY c.ORDINAL_POSITION";
            cmd.Parameters.Add(new SqlParameter("@Table", table));

            await using DbDataReader reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                result.Add(reader.GetString(0));
            }
            return result;
        }

        public async Task<bool> DatabaseNeedsMigrationCheckAsync(string currentProgramVersionSemVer)
        {
            try
            {
                var storedVersion = await _applicationSettingsService.GetValueAsync(ApplicationSettingKey.DatabaseMigrationVersion, "1.0.0.0");

                if (storedVersion == "1.0.0.0")
                {
                    // Writing the value back when it equals the default stores the setting, so
                    // later reads find a real value.
                    await _applicationSettingsService.SetValueAsync(ApplicationSettingKey.DatabaseMigrationVersion, "1.0.0.0");
                }

                return storedVersion != currentProgramVersionSemVer;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if database needs migration.");
                // Any error while reading or writing the setting is logged and reported as no
                // migration needed.
                return false;
            }
        }

        /// <summary>
        /// Stores the given version string and reports failure as false after logging, instead of
        /// throwing.
        /// </summary>
        public async Task<bool> SetMigrationVersionAsync(string programVersionSemVer)
        {
            try
            {
                await _applicationSettingsService.SetValueAsync(ApplicationSettingKey.DatabaseMigrationVersion, programVersionSemVer);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error setting database migration version.");
                return false;
            }
        }
    }
}
