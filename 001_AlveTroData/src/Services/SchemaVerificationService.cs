/*
 * Checks a live SQL Server database against the Entity Framework model that the schema config
 * produces, and reports what the database lacks. It reads the database catalog with raw SQL
 * queries. It then compares that catalog, case-insensitively, with the model's table, column,
 * foreign key, index and primary key names, recording each expected name it cannot find. The
 * checks run in a fixed order on one open connection. The result gets a pass/fail flag, a text
 * report built from the collected lists, and the elapsed time, and an exception is turned into a
 * failed result instead of being thrown.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Data;
using System.Diagnostics;
using System.Text;

namespace AlveTro.Data.Services;

/// <summary>
/// Holds no state besides the logger, so one instance can serve any number of verifications.
/// </summary>
public class SchemaVerificationService : ISchemaVerificationService
{
    private readonly ILogger<SchemaVerificationService> _logger;

    public SchemaVerificationService(ILogger<SchemaVerificationService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Returns the result instead of throwing; the optional logMessage callback receives short
    /// progress lines before each phase, while the injected logger gets only the start, end and
    /// failure messages.
    /// </summary>
    public async Task<DataSchemaVerificationResult> VerifyDatabaseSchemaAsync(
        string connectionString,
        ISchemaConfig schemaConfig,
        Action<string>? logMessage = null,
        CancellationToken cancellationToken = default)
    {
        var result = new DataSchemaVerificationResult();
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting schema verification");
            logMessage?.Invoke("Connecting to database for verification...");

            // Create DbContext with SchemaConfig for runtime model
            var optionsBuilder = new DbContextOptionsBuilder<AlveTroDbContext>();
            optionsBuilder.UseSqlServer(connectionString);

            // The context is built with the schema config so that its model reflects the runtime
            // configuration rather than a fixed mapping; await using disposes it when the method
            // exits, on success or on exception.
            await using var dbContext = new AlveTroDbContext(optionsBuilder.Options, schemaConfig);

            // Get expected tables from runtime model
            var runtimeModel = dbContext.Model;
            // Entity types whose table name is null are dropped, and names differing only in case
            // count once, so two entity types mapped to the same table give one expected table and
            // TablesVerified counts distinct tables.
            var runtimeTables = runtimeModel.GetEntityTypes()
                .Select(e => e.GetTableName())
                .Where(n => n != null)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            logMessage?.Invoke($"Verifying {runtimeTables.Count} expected tables...");

            // Get actual database schema
            var connection = dbContext.Database.GetDbConnection();
            await connection.OpenAsync(cancellationToken);

            var dbSchema = new Dictionary<string, List<string>>();

            // Get ALL database columns in one query
            using (var command = connection.CreateCommand())
            {
                // Rows carry only the table name and no schema name, so same-named tables in
                // different schemas share one column list.
                command.CommandText = @"
                    SELECT TABLE_NAME, COLUMN_NAME
                    FROM INFORMATION_SCHEMA.COLUMNS
                    ORDER BY TABLE_NAME, COLUMN_NAME";

                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    var tableName = reader.GetString(0);
                    var columnName = reader.GetString(1);

                    // Groups the flat rows into one column list per table; for rows (Orders, Id),
                    // (Orders, Total) the entry becomes Orders → [Id, Total].
                    if (!dbSchema.TryGetValue(tableName, out var cols))
                    {
                        cols = [];
                        dbSchema[tableName] = cols;
                    }

                    cols.Add(columnName);
                }
            }

            var dbTables = dbSchema.Keys.ToList();

            // Counts the tables the model expects, not the tables actually found.
            result.TablesVerified = runtimeTables.Count;

            // Check for missing tables
            logMessage?.Invoke("Checking for missing tables...");
            foreach (var tableName in runtimeTables)
            {
                if (tableName != null && !dbTables.Contains(tableName, StringComparer.OrdinalIgnoreCase))
                {
                    result.MissingTables.Add(tableName);
                }
            }

            // Check columns for each table
            logMessage?.Invoke("Checking for missing columns...");

            foreach (var entityType in runtimeModel.GetEntityTypes())
            {
                var tableName = entityType.GetTableName();
                // Columns are checked only for tables that exist, so a missing table is reported
                // once under MissingTables and not again for each of its columns.
                if (tableName != null && dbSchema.TryGetValue(tableName, out var dbColumnList))
                {
                    foreach (var property in entityType.GetProperties())
                    {
                        var columnName = property.GetColumnName();

                        if (columnName != null && !dbColumnList.Contains(columnName, StringComparer.OrdinalIgnoreCase))
                        {
                            result.MissingColumns.Add((tableName, columnName));
                        }
                    }
                }
            }

            // Check foreign keys
            logMessage?.Invoke("Checking foreign keys...");

            // Constraint names are gathered for the whole database, so a model foreign key counts
            // as present when any table has a constraint with that name.
            var dbForeignKeys = new List<string>();

            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT f.name
                    FROM sys.foreign_keys f
                    ORDER BY f.name";

                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    dbForeignKeys.Add(reader.GetString(0));
                }
            }

            foreach (var entityType in runtimeModel.GetEntityTypes())
            {
                var foreignKeys = entityType.GetForeignKeys();
                foreach (var fk in foreignKeys)
                {
                    // The constraint name is the one the model gives the foreign key, so the check
                    // passes only when the database uses the same names.
                    var constraintName = fk.GetConstraintName();
                    if (constraintName != null && !dbForeignKeys.Contains(constraintName, StringComparer.OrdinalIgnoreCase))
                    {
                        result.MissingForeignKeys.Add(constraintName);
                    }
                }
            }

            // Check indexes
            logMessage?.Invoke("Checking indexes...");

            var dbIndexes = new List<string>();

            using (var command = connection.CreateCommand())
            {
                // Unnamed rows are excluded and primary key indexes are left to the later
                // primary-key check; the join with sys.tables keeps only indexes that belong to
                // tables.
                command.CommandText = @"
                    SELECT i.name
                    FROM sys.indexes i
                    INNER JOIN sys.tables t ON i.object_id = t.object_id
                    WHERE i.name IS NOT NULL AND i.is_primary_key = 0
                    ORDER BY i.name";

                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    dbIndexes.Add(reader.GetString(0));
                }
            }

            foreach (var entityType in runtimeModel.GetEntityTypes())
            {
                var indexes = entityType.GetIndexes();
                foreach (var index in indexes)
                {
                    // Index names come from the model's mapping, so an index that exists under a
                    // different name is reported as missing.
                    var indexName = index.GetDatabaseName();
                    if (indexName != null && !dbIndexes.Contains(indexName, StringComparer.OrdinalIgnoreCase))
                    {
                        result.MissingIndexes.Add(indexName);
                    }
                }
            }

            // Check primary keys
            logMessage?.Invoke("Checking primary keys...");

            var dbPrimaryKeys = new List<string>();

            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
                    SELECT i.name
                    FROM sys.indexes i
                    INNER JOIN sys.tables t ON i.object_id = t.object_id
                    WHERE i.is_primary_key = 1 AND i.name IS NOT NULL
                    ORDER BY i.name";

                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                while (await reader.ReadAsync(cancellationToken))
                {
                    dbPrimaryKeys.Add(reader.GetString(0));
                }
            }

            // Entity types without a primary key return null here and are skipped.
            foreach (var entityType in runtimeModel.GetEntityTypes())
            {
                var primaryKey = entityType.FindPrimaryKey();
                if (primaryKey != null)
                {
                    var keyName = primaryKey.GetName();
                    if (keyName != null && !dbPrimaryKeys.Contains(keyName, StringComparer.OrdinalIgnoreCase))
                    {
                        result.MissingPrimaryKeys.Add(keyName);
                    }
                }
            }

            // IsValid must be set before the report is generated, because the report prints the
            // pass/fail status.
            result.IsValid = result.TotalDifferences == 0;
            result.DetailedReport = GenerateDetailedReport(result);

            _logger.LogInformation("Schema verification completed: {Status}, {DifferenceCount} differences",
                result.IsValid ? "PASSED" : "FAILED", result.TotalDifferences);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Schema verification failed with exception");
            result.IsValid = false;
            result.DetailedReport = "Verification failed: " + ex.Message;
        }
        finally
        {
            // Runs on both paths, so Duration is set even for a failed verification.
            stopwatch.Stop();
            result.Duration = stopwatch.Elapsed;
        }

        return result;
    }

    /// <summary>
    /// Writes a fixed header and then one section for each non-empty list, each followed by a blank
    /// line. Empty categories leave no trace, so a passing result is the header alone.
    /// </summary>
    private static string GenerateDetailedReport(DataSchemaVerificationResult result)
    {
        var report = new StringBuilder();
        report.AppendLine("Schema Verification Report");
        report.AppendLine("==========================");
        report.AppendLine($"Tables Verified: {result.TablesVerified}");
        report.AppendLine($"Overall Status: {(result.IsValid ? "PASSED" : "FAILED")}");
        report.AppendLine($"Total Differences: {result.TotalDifferences}");
        report.AppendLine();

        if (result.MissingTables.Count > 0)
        {
            // One missing table "Orders" produces "Missing Tables (1):" followed by "  - Orders".
            report.AppendLine($"Missing Tables ({result.MissingTables.Count}):");
            foreach (var table in result.MissingTables)
            {
                report.AppendLine($"  - {table}");
            }
            report.AppendLine();
        }

        if (result.MissingColumns.Count > 0)
        {
            report.AppendLine($"Missing Columns ({result.MissingColumns.Count}):");
            // Each entry is a (table, column) tuple, printed as table.column, for example "  -
            // Orders.Total".
            foreach (var (table, column) in result.MissingColumns)
            {
                report.AppendLine($"  - {table}.{column}");
            }
            report.AppendLine();
        }

        // This section appears only when something has put entries in TypeMismatches, which the
        // verification above does not do.
        if (result.TypeMismatches.Count > 0)
        {
            report.AppendLine($"Type Mismatches ({result.TypeMismatches.Count}):");
            foreach (var mismatch in result.TypeMismatches)
            {
                // Each mismatch line shows the type the model expects next to the type the
                // database reports.
                report.AppendLine($"  - {mismatch.TableName}.{mismatch.ColumnName}: Expected {mismatch.ModelType}, Got {mismatch.DatabaseType}");
            }
            report.AppendLine();
        }

        if (result.MissingForeignKeys.Count > 0)
        {
            report.AppendLine($"Missing Foreign Keys ({result.MissingForeignKeys.Count}):");
            foreach (var fk in result.MissingForeignKeys)
            {
                report.AppendLine($"  - {fk}");
            }
            report.AppendLine();
        }

        if (result.MissingIndexes.Count > 0)
        {
            report.AppendLine($"Missing Indexes ({result.MissingIndexes.Count}):");
            foreach (var index in result.MissingIndexes)
            {
                report.AppendLine($"  - {index}");
            }
            report.AppendLine();
        }

        if (result.MissingPrimaryKeys.Count > 0)
        {
            report.AppendLine($"Missing Primary Keys ({result.MissingPrimaryKeys.Count}):");
            foreach (var pk in result.MissingPrimaryKeys)
            {
                report.AppendLine($"  - {pk}");
            }
            report.AppendLine();
        }

        return report.ToString();
    }
}
