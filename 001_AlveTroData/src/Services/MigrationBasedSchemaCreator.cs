using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace AlveTro.Data.Services;

/// <summary>
/// Builds the whole database straight from the EF Core model rather than by applying migrations:
/// one CREATE TABLE per table, then foreign keys, then indexes. It assumes the target tables do
/// not exist yet.
/// </summary>
public class MigrationBasedSchemaCreator : IMigrationBasedSchemaCreator
{
    private readonly ILogger<MigrationBasedSchemaCreator> _logger;

    public MigrationBasedSchemaCreator(ILogger<MigrationBasedSchemaCreator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Never throws for ordinary failures; errors land in the result. Success means at least one
    /// dbo table exists afterwards, even if some statements failed or the tables were already
    /// there.
    /// </summary>
    public async Task<MigrationSchemaCreationResult> CreateSchemaFromMigrationsAsync(
        string connectionString,
        ISchemaConfig schemaConfig,
        Action<string>? logTableCreated = null,
        Action<string>? logMessage = null,
        CancellationToken cancellationToken = default)
    {
        var result = new MigrationSchemaCreationResult();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting schema creation using EF Core model comparison");

            logMessage?.Invoke("Initializing EF Core context...");

            // Create DbContext to get the EF Core model
            var optionsBuilder = new DbContextOptionsBuilder<AlveTroDbContext>();
            optionsBuilder.UseSqlServer(connectionString);

            await using var dbContext = new AlveTroDbContext(optionsBuilder.Options, schemaConfig);

            // Open database connection
            var connection = dbContext.Database.GetDbConnection();
            // Up to five open attempts one second apart. The filter lets the fifth failure escape
            // straight to the outer catch, so lastOpenError is only non-null here if the loop
            // ended without a successful open.
            Exception? lastOpenError = null;
            const int maxConnectionAttempts = 5;
            for (int attempt = 1; attempt <= maxConnectionAttempts; attempt++)
            {
                try
                {
                    await connection.OpenAsync(cancellationToken);
                    lastOpenError = null;
                    break;
                }
                catch (Exception exOpen) when (attempt < maxConnectionAttempts)
                {
                    lastOpenError = exOpen;
                    _logger.LogWarning(
                        "Schema creator connection attempt {Attempt}/5 failed, retrying in 1000ms: {Message}",
                        attempt,
                        exOpen.Message);
                    await Task.Delay(1000, cancellationToken);
                }
            }
            if (lastOpenError != null)
            {
                throw lastOpenError;
            }

            // Get the EF Core model
            var model = dbContext.Model;
            var entityTypes = model.GetEntityTypes().ToList();

            _logger.LogInformation("EF Core model contains {Count} entity types", entityTypes.Count);
            logMessage?.Invoke($"Model contains {entityTypes.Count} entity types");

            logMessage?.Invoke("Generating schema SQL...");
            
            // Generate SQL for all tables in the model
            var sqlStatements = GenerateSchemaCreationSql(model, logTableCreated);
            
            _logger.LogInformation("Generated {Count} SQL statements", sqlStatements.Count);
            logMessage?.Invoke($"Generated {sqlStatements.Count} SQL statements");

            // Execute statements sequentially via the raw ADO.NET connection.
            // Do NOT route DDL through dbContext.Database.ExecuteSqlRawAsync:
            // that applies the SQL-Server execution strategy (transaction wrapper /
            // retries), and a failed statement can poison the DbContext's shared
            // connection — which made every subsequent statement fail in turn.
            // Failed statements are logged and execution continues.
            var successCount = 0;
            // Statements are joined with GO and split again, so each generated statement runs as
            // its own command. A GO line inside a statement would cut it in two.
            var commandLines = SplitSqlStatements(sqlStatements);

            for (int i = 0; i < commandLines.Count; i++)
            {
                var sqlCommand = commandLines[i];

                // Blank and comment-only chunks count as applied so the success count matches the
                // chunk total when nothing failed.
                if (string.IsNullOrWhiteSpace(sqlCommand))
                {
                    result.SqlStatementsApplied.Add(sqlCommand);
                    successCount++;
                    continue;
                }

                var cmdBody = StripLeadingComments(sqlCommand);
                if (string.IsNullOrWhiteSpace(cmdBody))
                {
                    result.SqlStatementsApplied.Add(sqlCommand);
                    successCount++;
                    continue;
                }

                try
                {
                    logMessage?.Invoke($"Applying schema statement {i + 1} of {commandLines.Count}");
                    using (var command = connection.CreateCommand())
                    {
                        command.CommandText = sqlCommand;
                        // Sixty seconds per statement; index creation on an empty database should
                        // fit well inside this.
                        command.CommandTimeout = 60;
                        await command.ExecuteNonQueryAsync(cancellationToken);
                    }
                    result.SqlStatementsApplied.Add(sqlCommand);
                    successCount++;
                    _logger.LogDebug("Applied SQL statement {Index}/{Total}", i + 1, commandLines.Count);
                }
                catch (Exception ex)
                {
                    // A failed statement is only logged. Later statements still run, so a missing
                    // table shows up as failed foreign keys and indexes that refer to it.
                    _logger.LogWarning(ex, "Failed to execute SQL: {SqlCommand}", sqlCommand);
                }
            }

            // Get list of created tables
            result.TablesCreated = await GetCreatedTablesAsync(connection, cancellationToken);
            
            _logger.LogInformation(
                "Created {Count} tables ({SuccessCount}/{TotalCount} statements succeeded)",
                result.TablesCreated.Count,
                successCount,
                commandLines.Count);
            
            // Success hinges on tables existing, not on every statement succeeding; a run where 3
            // of 40 statements failed still reports success.
            result.Success = result.TablesCreated.Count > 0;
            if (!result.Success)
            {
                result.ErrorMessage = "No tables were created";
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create schema from model");
            result.Success = false;
            result.ErrorMessage = ex.Message;
            result.Exception = ex;
        }
        finally
        {
            stopwatch.Stop();
            result.Duration = stopwatch.Elapsed;
        }

        return result;
    }

    /// <summary>
    /// Generates CREATE TABLE, foreign key and index statements from the EF Core model.
    /// </summary>
    private List<string> GenerateSchemaCreationSql(IModel model, Action<string>? logTableCreated)
    {
        var sqlStatements = new List<string>();

        // Generate CREATE TABLE statements for all entity types
        foreach (var entityType in model.GetEntityTypes())
        {
            // GetTableName ignores the schema, so every table is created in the connection's
            // default schema.
            var tableName = entityType.GetTableName();
            if (string.IsNullOrEmpty(tableName))
                continue;

            // Entity types sharing a table (inheritance, owned types) get one CREATE TABLE,
            // emitted for the owner or root type with the columns of every sharing type.
            var tableTypes = model.GetEntityTypes()
                .Where(e => e.GetTableName() == tableName)
                .OrderBy(e => e.IsOwned())
                .ThenBy(e => e.BaseType != null)
                .ToList();
            if (tableTypes[0] != entityType)
                continue;

            // Log table being created
            if (logTableCreated != null)
                logTableCreated(tableName);

            var sb = new StringBuilder();
            sb.AppendLine($"-- CREATE TABLE [{tableName}]");
            sb.AppendLine($"CREATE TABLE [{tableName}] (");

            var columns = new List<string>();
            var seenColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Add columns
            foreach (var property in tableTypes.SelectMany(e => e.GetProperties()))
            {
                var columnName = property.GetColumnName() ?? property.Name;
                if (!seenColumns.Add(columnName))
                    continue;
                // Properties without an explicit column type become NVARCHAR(MAX), which SQL
                // Server cannot use as a key or index column.
                var columnType = property.GetColumnType() ?? "NVARCHAR(MAX)";
                var nullable = property.IsColumnNullable() ? "NULL" : "NOT NULL";
                
                // Handle IDENTITY columns
                var isIdentity = property.GetAnnotations()
                    .Any(a => a.Name == "SqlServer:ValueGenerationStrategy" && 
                              a.Value?.ToString() == "IdentityColumn");
                
                var identity = isIdentity ? " IDENTITY(1,1)" : string.Empty;

                // EF models the configured entity default as a database DEFAULT constraint
                // (GetDefaultValueSql). Without emitting it here, a table created from this SQL
                // gets no column defaults, so a raw INSERT that omits the column fails with
                // NULL instead of receiving the default.
                var defaultClause = string.Empty;
                var defaultSql = property.GetDefaultValueSql();
                // SQL text from HasDefaultValueSql wins over a CLR default; a null CLR default
                // adds no clause.
                if (!string.IsNullOrWhiteSpace(defaultSql))
                {
                    defaultClause = " DEFAULT (" + defaultSql + ")";
                }
                else if (property.TryGetDefaultValue(out var defaultValue) && defaultValue != null)
                {
                    defaultClause = " DEFAULT (" + FormatDefaultLiteral(defaultValue) + ")";
                }

                columns.Add($"    [{columnName}] {columnType}{identity} {nullable}{defaultClause}");
            }

            // The "\n" join mixes with AppendLine's Environment.NewLine; SQL Server accepts
            // either.
            sb.AppendLine(string.Join(",\n", columns));

            // Add primary key constraint
            var primaryKey = entityType.FindPrimaryKey();
            if (primaryKey != null && primaryKey.Properties.Any())
            {
                var pkColumns = primaryKey.Properties
                    .Select(p => $"[{p.GetColumnName() ?? p.Name}]");
                // The leading comma continues the column list, since the last column has no
                // trailing comma.
                sb.AppendLine($",    CONSTRAINT [PK_{tableName}] PRIMARY KEY ({string.Join(", ", pkColumns)})");
            }

            sb.AppendLine(");");
            sqlStatements.Add(sb.ToString());
        }

        // Generate foreign key constraints
        foreach (var entityType in model.GetEntityTypes())
        {
            var tableName = entityType.GetTableName();
            if (string.IsNullOrEmpty(tableName))
                continue;

            foreach (var foreignKey in entityType.GetForeignKeys())
            {
                var fkColumns = foreignKey.Properties.Select(p => $"[{p.GetColumnName() ?? p.Name}]");
                var principalTable = foreignKey.PrincipalEntityType.GetTableName();
                
                if (string.IsNullOrEmpty(principalTable))
                    continue;
                
                var principalColumns = foreignKey.PrincipalKey.Properties
                    .Select(p => $"[{p.GetColumnName() ?? p.Name}]");

                // The fallback name repeats for two foreign keys between the same tables; the
                // second ALTER then fails and is skipped.
                var constraintName = foreignKey.GetConstraintName() ?? $"FK_{tableName}_{principalTable}";
                
                var fkSql = $@"-- FOREIGN KEY [{constraintName}]
ALTER TABLE [{tableName}] ADD CONSTRAINT [{constraintName}]
FOREIGN KEY ({string.Join(", ", fkColumns)})
REFERENCES [{principalTable}] ({string.Join(", ", principalColumns)});";
                
                sqlStatements.Add(fkSql);
            }
        }

        // Generate index statements (if any)
        foreach (var entityType in model.GetEntityTypes())
        {
            var tableName = entityType.GetTableName();
            if (string.IsNullOrEmpty(tableName))
                continue;

            foreach (var index in entityType.GetIndexes())
            {
                var indexColumns = index.Properties.Select(p => $"[{p.GetColumnName() ?? p.Name}]");
                var indexName = index.GetDatabaseName() ?? $"IX_{tableName}_{string.Join("_", index.Properties.Select(p => p.Name))}";
                var uniqueness = index.IsUnique ? "UNIQUE " : string.Empty;
                
                // Every index is created NONCLUSTERED, whatever the model says about clustering.
                // Index filters and included columns are not emitted.
                var indexSql = $"-- INDEX [{indexName}]\nCREATE {uniqueness}NONCLUSTERED INDEX [{indexName}] ON [{tableName}] ({string.Join(", ", indexColumns)});";
                
                sqlStatements.Add(indexSql);
            }
        }

        return sqlStatements;
    }

    /// <summary>
    /// Renders a CLR default value as a SQL literal for a CREATE TABLE DEFAULT (...)
    /// constraint. Only simple scalar defaults are handled; anything more complex is
    /// expected to be supplied via HasDefaultValueSql (GetDefaultValueSql) instead.
    /// </summary>
    private static string FormatDefaultLiteral(object value)
    {
        // Example: true becomes 1, O'Brien becomes N'O''Brien', and an enum uses its numeric
        // value. Other types fall back to invariant-culture ToString, for example 1.5 becomes 1.5.
        return value switch
        {
            bool b => b ? "1" : "0",
            string s => "N'" + s.Replace("'", "''") + "'",
            DateTime dt => $"'{dt:yyyy-MM-ddTHH:mm:ss.fff}'",
            DateTimeOffset dto => "'" + dto.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture) + "'",
            Guid g => "'" + g.ToString() + "'",
            char c => "N'" + (c == '\'' ? "''" : c.ToString()) + "'",
            TimeSpan ts => "'" + ts.ToString("c", CultureInfo.InvariantCulture) + "'",
            Enum e => Convert.ToInt64(e).ToString(CultureInfo.InvariantCulture),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "NULL",
        };
    }

    /// <summary>
    /// Splits SQL into executable command chunks using GO separators.
    /// </summary>
    private static List<string> SplitSqlStatements(List<string> sqlStatements)
    {
        // Join all statements with GO
        var allSql = string.Join("\nGO\n", sqlStatements);

        // Split by GO (case-insensitive, on its own line)
        return Regex.Split(allSql, @"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)
            .Where(line => !string.IsNullOrWhiteSpace(line))
            .ToList();
    }

    /// <summary>
    /// Gets the list of tables created.
    /// </summary>
    private static async Task<List<string>> GetCreatedTablesAsync(
        System.Data.Common.DbConnection connection,
        CancellationToken cancellationToken)
    {
        var tables = new List<string>();

        try
        {
            const string query = @"
                SELECT t.name
                FROM sys.tables t
                INNER JOIN sys.schemas s ON t.schema_id = s.schema_id
                WHERE s.name = 'dbo'
                ORDER BY t.name";

            using (var command = connection.CreateCommand())
            {
                command.CommandText = query;
                
                using (var reader = await command.ExecuteReaderAsync(cancellationToken))
                {
                    while (await reader.ReadAsync(cancellationToken))
                    {
                        tables.Add(reader.GetString(0));
                    }
                }
            }
        }
        catch
        {
            // Ignore errors when getting table list
        }

        return tables;
    }

    /// <summary>
    /// Strips leading SQL comment lines so a statement that only contains comments
    /// is treated as a no-op.
    /// </summary>
    private static string StripLeadingComments(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql))
        {
            return string.Empty;
        }

        var lines = sql.Split('\n');
        var result = new StringBuilder();
        var seenCode = false;
        foreach (var line in lines)
        {
            var trimmed = line.TrimStart();
            if (!seenCode && trimmed.StartsWith("--"))
            {
                continue;
            }
            seenCode = true;
            result.AppendLine(line);
        }
        return result.ToString().Trim();
    }
}
