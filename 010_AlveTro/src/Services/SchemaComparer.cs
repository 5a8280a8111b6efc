/*
 * Compares the Entity Framework model of the AlveTro database context with the live SQL Server
 * schema, and turns each mismatch it detects into a report and two lists of SQL statements.
 * CompareSchemasAsync opens one connection from a fresh context and reads column, identity,
 * foreign key, index and primary key metadata through catalog queries. It records each difference
 * as a SchemaDifference tagged with an issue type string. BuildPrettyReport groups those
 * differences by table for display, and BuildFixSql maps each issue type to SQL text, splitting it
 * between a safeSql list and a breakingSql list. WriteLogFilesAsync is a separate static step that
 * writes a finished result to disk.
 */
using AlveTro.Common.Services;
using AlveTro.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using System.Text;
using System.Text.RegularExpressions;

namespace AlveTro.Services;

/// <summary>
/// Keeps no state between calls beyond its two injected dependencies, so each comparison builds its
/// own context and connection.
/// </summary>
public class SchemaComparer : ISchemaComparer
{
    /// <summary>
    /// Used only to write warnings when a model foreign key has no structural match in the
    /// database.
    /// </summary>
    private readonly ILogger<SchemaComparer> _logger;
    /// <summary>
    /// Each call to CompareSchemasAsync creates and disposes its own context from this factory.
    /// </summary>
    private readonly AlveTroDbContextFactory alveTroDbContextFactory;
    /// <summary>
    /// Both dependencies come from the caller, and nothing is opened until CompareSchemasAsync
    /// runs.
    /// </summary>
    public SchemaComparer(AlveTroDbContextFactory alveTroDbContextFactory, ILogger<SchemaComparer> logger)
    {
        _logger = logger;
        this.alveTroDbContextFactory = alveTroDbContextFactory;
    }

    /// <summary>
    /// Both callbacks are optional. The state callback receives a phase label, and the progress
    /// callback receives a position and a total. The result carries the raw differences, the
    /// grouped report and the two SQL lists. No exception is caught here, so a failing catalog
    /// query propagates to the caller.
    /// </summary>
    public async Task<SchemeComparisonResult> CompareSchemasAsync(Action<string>? setSplashScreenState = null, Action<double, double>? setSplashScreenProgress = null)
    {
        SchemeComparisonResult result = new();
        // Collects differences in detection order: missing tables first, then for each shared
        // table its column, foreign key, index and primary key findings. BuildFixSql later walks
        // them in this same order.
        List<SchemaDifference> differences = [];

        // Build an in-memory model from your existing DbContext (same DB, same connection string)
        await using AlveTroDbContext alveTroDbContext = alveTroDbContextFactory.Create();

        // The compiled model gives table, column, type, nullability and annotation metadata for
        // each entity type without touching the database.
        IModel runtimeModel = alveTroDbContext.Model;

        // Use a raw connection to query the DB schema
        DbConnection connection = alveTroDbContext.Database.GetDbConnection();

        setSplashScreenState?.Invoke("Connecting to database...");
        // The connection is opened once and reused by every catalog query below, including the
        // helper methods that receive it.
        await connection.OpenAsync();

        // 1. Get current DB schema

        // --- Get schema info, including character lengths ---
        Dictionary<string, List<(string Column, string FullType, string IsNullable, bool IsIdentity)>> dbSchema = [];
        // Holds the raw INFORMATION_SCHEMA rows per table name before identity data is known. It
        // is later folded into dbSchema, whose tuples carry one rebuilt type string instead of
        // separate length, precision and scale values.
        Dictionary<string, List<(string Column, string DataType, string IsNullable, int? CharMaxLen, byte? NumericPrecision, int? NumericScale)>> tempDbSchema = [];

        using (DbCommand command = connection.CreateCommand())
        {
            // Rows come back sorted by table and then column name. INFORMATION_SCHEMA.COLUMNS
            // lists view columns as well as table columns, and reports CHARACTER_MAXIMUM_LENGTH as
            // -1 for (max) types, which BuildFullDbType relies on.
            command.CommandText = """
    SELECT TABLE_NAME, COLUMN_NAME, DATA_TYPE, IS_NULLABLE, CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE
    FROM INFORMATION_SCHEMA.COLUMNS
    ORDER BY TABLE_NAME, COLUMN_NAME;
    """;
            setSplashScreenState?.Invoke("Loading Tables...");
            // Progress arrives as a step and a total, 1 of 10 here. The fixed steps used are 1, 2,
            // 3, 3, 4, 8 and 9, with per-table positions reported in between.
            setSplashScreenProgress?.Invoke(1, 10);
            // The one-millisecond delay yields to the caller before the query runs, and only when
            // a state callback was supplied. The same pattern follows every phase label below.
            if (setSplashScreenState is not null)
            {
                await Task.Delay(1);
            }
            using DbDataReader reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Columns are read by position in SELECT order: table, column, type and
                // nullability, then length, precision and scale.
                string table = reader.GetString(0);
                string column = reader.GetString(1);
                string dataType = reader.GetString(2);
                string isNullable = reader.GetString(3);
                // A NULL length, precision or scale becomes a null value, which lets
                // BuildFullDbType fall back to the bare type name or to its decimal default.
                int? characterMaximumLength = reader.IsDBNull(4) ? null : reader.GetInt32(4);
                byte? numericPrecision = reader.IsDBNull(5) ? null : reader.GetByte(5);
                int? numericScale = reader.IsDBNull(6) ? null : reader.GetInt32(6);

                // Groups column rows under their table name, and the first row seen for a table
                // creates its list.
                if (!tempDbSchema.TryGetValue(table, out List<(string Column, string DataType, string IsNullable, int? CharMaxLen, byte? NumericPrecision, int? NumericScale)>? columns))
                {
                    columns = [];
                    tempDbSchema[table] = columns;
                }

                columns.Add((column, dataType, isNullable, characterMaximumLength, numericPrecision, numericScale));
            }
            // The reader is closed before the next command because a SQL Server connection without
            // multiple active result sets allows only one open reader at a time.
            await reader.CloseAsync();

            // Now get identity info
            using (DbCommand identityCommand = connection.CreateCommand())
            {
                // Joining sys.columns to sys.tables covers user tables only, so view columns get
                // no entry here.
                identityCommand.CommandText = """
    SELECT t.name AS TableName, c.name AS ColumnName, c.is_identity
    FROM sys.columns c
    INNER JOIN sys.tables t ON t.object_id = c.object_id
    ORDER BY t.name, c.column_id;
    """;
                setSplashScreenState?.Invoke("Verifying Identity Columns...");
                setSplashScreenProgress?.Invoke(2, 10);
                if (setSplashScreenState is not null)
                {
                    await Task.Delay(1);
                }
                // Build a dictionary for identity lookup
                Dictionary<(string, string), bool> identityLookup = [];
                using (DbDataReader identityReader = await identityCommand.ExecuteReaderAsync())
                {
                    while (await identityReader.ReadAsync())
                    {
                        string table = identityReader.GetString(0);
                        string column = identityReader.GetString(1);
                        bool isIdentity = identityReader.GetBoolean(2);
                        // The tuple key uses ordinal, case-sensitive string comparison, so the
                        // lookup during the merge below needs the same spelling that sys.columns
                        // returns.
                        identityLookup[(table, column)] = isIdentity;
                    }
                }

                // Now merge identity info into dbSchema
                foreach (KeyValuePair<string, List<(string Column, string DataType, string IsNullable, int? CharMaxLen, byte? NumericPrecision, int? NumericScale)>> tableEntry in tempDbSchema)
                {
                    string tableName = tableEntry.Key;
                    List<(string Column, string DataType, string IsNullable, int? CharMaxLen, byte? NumericPrecision, int? NumericScale)> columns = tableEntry.Value;

                    // Each table's entry is rebuilt here with one type string per column. For
                    // example, nvarchar with length 50 becomes nvarchar(50), and decimal with
                    // precision 10 and scale 2 becomes decimal(10,2).
                    dbSchema[tableName] = [];
                    foreach ((string column, string dataType, string isNullable, int? charMaxLen, byte? numPrecision, int? numScale) in columns)
                    {
                        string fullType = BuildFullDbType(dataType, charMaxLen, numPrecision, numScale);
                        // A column without a lookup entry, such as a view column, counts as
                        // non-identity.
                        bool isIdentity = identityLookup.TryGetValue((tableName, column), out bool v) && v;
                        dbSchema[tableName].Add((column, fullType, isNullable, isIdentity));
                    }
                }
            }

            // 2. Walk the runtime model & compare with DB schema
            List<string> runtimeTables = [.. runtimeModel.GetEntityTypes().Select(e => e.GetTableName()).Where(n => n is not null).Distinct(StringComparer.OrdinalIgnoreCase)!];

            // Table names on both sides are compared case-insensitively in the set operations that
            // follow.
            List<string?> dbTables = [.. dbSchema.Keys];

            setSplashScreenState?.Invoke("Checking Tables...");
            setSplashScreenProgress?.Invoke(3, 10);
            if (setSplashScreenState is not null)
            {
                await Task.Delay(1);
            }

            // Missing tables in DB
            foreach (string? missingTable in runtimeTables.Except(dbTables, StringComparer.OrdinalIgnoreCase))
            {
                // Only tables that are in the model but absent from the database are reported.
                // Database tables without an entity are ignored.
                differences.Add(new SchemaDifference
                {
                    TableName = missingTable,
                    IssueType = "MissingTable",
                    Detail = $"[Missing Table in Database] {missingTable}"
                });
            }

            // Column, foreign key, index and primary key checks all run inside the per-table loop
            // below. These two labels only announce that phase.
            setSplashScreenState?.Invoke("Checking Columns...");
            setSplashScreenProgress?.Invoke(3, 10);
            if (setSplashScreenState is not null)
            {
                await Task.Delay(1);
            }


            setSplashScreenState?.Invoke("Checking Constraints...");
            setSplashScreenProgress?.Invoke(4, 10);
            if (setSplashScreenState is not null)
            {
                await Task.Delay(1);
            }
            // For each runtime table present in DB, check details
            List<string?> commonTables = [.. runtimeTables.Intersect(dbTables, StringComparer.OrdinalIgnoreCase)];
            // Intersect yields names from runtimeTables, so each name keeps the model's spelling.
            foreach (string? table in commonTables)
            {
                // IndexOf gives the table's position for display. With 12 shared tables, the third
                // one shows "Checking Table 3 of 12" but reports progress 2 of 12, because the
                // progress value is zero-based.
                setSplashScreenState?.Invoke($"Checking Table {commonTables.IndexOf(table) + 1} of {commonTables.Count}...");
                setSplashScreenProgress?.Invoke(commonTables.IndexOf(table), commonTables.Count);

                if (table is null)
                {
                    continue;
                }

                // When several entity types map to one table, only the first match in the model is
                // checked.
                IEntityType entityType = runtimeModel.GetEntityTypes().First(e => string.Equals(e.GetTableName(), table, StringComparison.OrdinalIgnoreCase));

                // ---- Column checks ----
                List<string?> modelProps = [.. entityType.GetProperties().Where(p => !p.IsShadowProperty()).Select(p => p.GetColumnName()).Where(c => c is not null).Distinct(StringComparer.OrdinalIgnoreCase)];
                // modelProps leaves out shadow properties, so a column backing only a shadow
                // property is neither reported missing nor compared.
                List<string?> dbCols = [.. dbSchema[table].Select(c => c.Column)];

                // Missing columns in DB
                foreach (string? missingCol in modelProps.Except(dbCols, StringComparer.OrdinalIgnoreCase))
                {
                    // A model column absent from the database yields one MissingColumn entry
                    // carrying the column name, which BuildFixSql uses to find the property again.
                    differences.Add(new SchemaDifference
                    {
                        TableName = table,
                        ColumnName = missingCol,
                        IssueType = "MissingColumn",
                        Detail = $"- Missing Column '{missingCol}'"
                    });
                }

                // Compare common columns: property type, nullability, identity
                foreach (string? columnName in modelProps.Intersect(dbCols, StringComparer.OrdinalIgnoreCase).ToList())
                {
                    // Columns named ROWVERSION are excluded from the type, nullability and
                    // identity checks by name alone.
                    if (columnName.Equals("ROWVERSION", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Both lookups use First, and a match exists because columnName came from the
                    // intersection of these two name lists.
                    IProperty prop = entityType.GetProperties().First(p =>
                        p.GetColumnName().Equals(columnName, StringComparison.OrdinalIgnoreCase));
                    (string Column, string FullType, string IsNullable, bool IsIdentity) dbCol = dbSchema[table].First(c => c.Column.Equals(columnName, StringComparison.OrdinalIgnoreCase));

                    string dbFullType = dbCol.FullType;
                    string dbNullableStr = dbCol.IsNullable;
                    bool dbIsIdentity = dbCol.IsIdentity;

                    // Type comparison
                    string? modelType = prop.GetColumnType();
                    // INFORMATION_SCHEMA reports nullability as the text YES or NO, and only YES
                    // counts as nullable.
                    bool dbIsNullable = dbNullableStr.Equals("YES", StringComparison.OrdinalIgnoreCase);

                    // Type comparison (using lengths)
                    if (!string.Equals(NormalizeTypeName(modelType), NormalizeTypeName(dbFullType), StringComparison.OrdinalIgnoreCase))
                    {
                        // Both type strings pass through NormalizeTypeName first, so nvarchar(50)
                        // and NVARCHAR (50) both become nvarchar50 and match, and datetime2
                        // matches datetime. The entry also stores both nullabilities so
                        // BuildFixSql can write the full ALTER COLUMN clause.
                        differences.Add(new SchemaDifference
                        {
                            TableName = table,
                            ColumnName = columnName,
                            IssueType = "TypeMismatch",
                            ModelType = modelType,
                            DatabaseType = dbFullType,
                            ModelIsNullable = prop.IsColumnNullable(),
                            DatabaseIsNullable = dbIsNullable,
                            Detail = $"- Column '{columnName}' Type mismatch: Model={modelType} DB={dbFullType}"
                        });
                    }

                    // Nullability
                    if (prop.IsColumnNullable() != dbIsNullable)
                    {
                        // One column can produce both a TypeMismatch entry and a
                        // NullabilityMismatch entry.
                        differences.Add(new SchemaDifference
                        {
                            TableName = table,
                            ColumnName = columnName,
                            IssueType = "NullabilityMismatch",
                            ModelIsNullable = prop.IsColumnNullable(),
                            DatabaseIsNullable = dbIsNullable,
                            Detail = $"- Column '{columnName}' Nullability mismatch: Model={(prop.IsColumnNullable() ? "NULL" : "NOT NULL")} DB={(dbIsNullable ? "NULL" : "NOT NULL")}"
                        });
                    }

                    // Identity / ValueGenerationStrategy
                    bool modelHasIdentity = prop.GetAnnotations().Any(a => a.Name == "SqlServer:ValueGenerationStrategy"
                                                                         && a.Value?.ToString() == "IdentityColumn");

                    // On the model side, identity means the SQL Server value generation annotation
                    // reads IdentityColumn. Any other strategy, or no annotation, counts as
                    // non-identity.
                    if (modelHasIdentity != dbIsIdentity)
                    {
                        differences.Add(new SchemaDifference
                        {
                            TableName = table,
                            ColumnName = columnName,
                            IssueType = "IdentityMismatch",
                            Detail = $"- Column '{columnName}' Identity mismatch: Model={(modelHasIdentity ? "Identity" : "No Identity")} DB={(dbIsIdentity ? "Identity" : "No Identity")}"
                        });
                    }
                }

                // Get DB foreign keys once before the FK loop
                List<DbForeignKey> dbForeignKeys = await GetCurrentForeignKeysAsync(connection);

                // Loop through model foreign keys
                foreach (IForeignKey? fk in entityType.GetForeignKeys())
                {
                    // GetConstraintName gives the name the model expects in the database. If a
                    // database key with that name exists on any table, every structural check for
                    // this key is skipped.
                    string modelFkName = fk.GetConstraintName();

                    // Skip if the model constraint name exists
                    if (!string.IsNullOrEmpty(modelFkName) &&
                        dbForeignKeys.Any(db => string.Equals(db.Name, modelFkName, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // Extract columns and table info from the model
                    string fromTable = table!;
                    // A model entity without an explicit schema is compared as dbo.
                    string fromSchema = entityType.GetSchema() ?? "dbo";
                    string[] fromCols = [.. fk.Properties.Select(p => p.GetColumnName())];

                    IEntityType principalEntity = fk.PrincipalEntityType;
                    string toTable = principalEntity.GetTableName()!;
                    string toSchema = principalEntity.GetSchema() ?? "dbo";
                    string[] toCols = [.. fk.PrincipalKey.Properties.Select(p => p.GetColumnName())];

                    // Check if DB has a matching FK by name OR by from/to table and columns
                    bool existsInDb = dbForeignKeys.FirstOrDefault(existing =>
                        string.Equals(existing.FromTable, fromTable, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(existing.FromSchema, fromSchema, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(existing.ToTable, toTable, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(existing.ToSchema, toSchema, StringComparison.OrdinalIgnoreCase) &&
                        existing.FromColumns.OrderBy(c => c).SequenceEqual(fromCols.OrderBy(c => c), StringComparer.OrdinalIgnoreCase) &&
                        existing.ToColumns.OrderBy(c => c).SequenceEqual(toCols.OrderBy(c => c), StringComparer.OrdinalIgnoreCase)
                    ) != null;

                    // The structural match sorts both column lists before comparing, so column
                    // order inside the key does not matter. A database key on (B, A) matches a
                    // model key on (A, B).
                    if (!existsInDb)
                    {
                        // Candidates are the database keys leaving the same table and schema. They
                        // are only logged, listing what exists next to the unmatched model key.
                        List<DbForeignKey> candidates = [.. dbForeignKeys
                            .Where(existing =>
                                string.Equals(existing.FromTable, fromTable, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(existing.FromSchema, fromSchema, StringComparison.OrdinalIgnoreCase))];

                        if (candidates.Count > 0)
                        {
                            _logger.LogWarning("⚠️ No matching FK found for: {FromTable}.{FromCols} → {ToTable}.{ToCols}",
                                fromTable, string.Join(", ", fromCols), toTable, string.Join(", ", toCols));

                            foreach (DbForeignKey candidate in candidates)
                            {
                                _logger.LogWarning(
                                    "→ Existing DB FK: {Name} | {FromSchema}.{FromTable}({FromCols}) → {ToSchema}.{ToTable}({ToCols})",
                                    candidate.Name,
                                    candidate.FromSchema, candidate.FromTable, string.Join(", ", candidate.FromColumns),
                                    candidate.ToSchema, candidate.ToTable, string.Join(", ", candidate.ToColumns));
                            }
                        }

                        // Detail embeds the model constraint name, and BuildFixSql later searches
                        // Detail with Contains to find the matching foreign key.
                        string displayName = modelFkName ?? "(unnamed)";
                        differences.Add(new SchemaDifference
                        {
                            TableName = fromTable,
                            IssueType = "MissingForeignKey",
                            Detail = $"- Missing foreign key: {displayName} ({string.Join(", ", fromCols)} → {toTable}.{string.Join(", ", toCols)})"
                        });
                    }
                }

                // An index matches when the table, the uniqueness and the column sequence are all
                // the same. Index names are not compared, so an index renamed in the database
                // still matches.
                List<DbIndex> dbIndexes = await GetCurrentIndexesAsync(connection);

                foreach (IIndex? modelIndex in entityType.GetIndexes())
                {
                    string tableName = entityType.GetTableName()!;
                    string[] indexColumns = [.. modelIndex.Properties.Select(p => p.GetColumnName())];
                    bool isUnique = modelIndex.IsUnique;

                    // Column order counts here. A model index on (A, B) does not match a database
                    // index on (B, A), so it is reported missing.
                    bool matchFound = dbIndexes.Any(dbIdx =>
                    {
                        return string.Equals(dbIdx.Table, tableName, StringComparison.OrdinalIgnoreCase)
                          && dbIdx.IsUnique == isUnique
                          && dbIdx.Columns.SequenceEqual(indexColumns, StringComparer.OrdinalIgnoreCase);
                    });

                    if (!matchFound)
                    {
                        // GetDatabaseName supplies the name that BuildFixSql looks for inside
                        // Detail when it writes the CREATE INDEX statement.
                        string? indexName = modelIndex.GetDatabaseName() ?? "(unnamed)";
                        differences.Add(new SchemaDifference
                        {
                            TableName = tableName,
                            IssueType = "MissingIndex",
                            Detail = $"- Missing index: {indexName} ({(isUnique ? "UNIQUE " : string.Empty)}{string.Join(", ", indexColumns)})"
                        });
                    }
                }


                IKey? modelPk = entityType.FindPrimaryKey();
                // The helper returns the key columns in ordinal order, or null when the table has
                // no primary key constraint.
                string[]? dbPkCols = await GetPrimaryKeyColumnsAsync(connection, table);

                // A keyless entity type skips the primary key check entirely, whatever the
                // database has.
                if (modelPk is not null)
                {
                    string[] modelPkCols = [.. modelPk.Properties.Select(p => p.GetColumnName()).Where(n => n is not null)];

                    if (dbPkCols == null)
                    {
                        differences.Add(new SchemaDifference
                        {
                            TableName = table,
                            IssueType = "MissingPrimaryKey",
                            Detail = $"- Table is missing primary key: Model = ({string.Join(", ", modelPkCols)})"
                        });
                    }
                    else if (!modelPkCols.SequenceEqual(dbPkCols, StringComparer.OrdinalIgnoreCase))
                    {
                        // Column order counts here as well. A model key (TenantId, Id) against a
                        // database key (Id, TenantId) is reported as a mismatch.
                        differences.Add(new SchemaDifference
                        {
                            TableName = table,
                            IssueType = "PrimaryKeyMismatch",
                            Detail = $"- Primary key mismatch: Model = ({string.Join(", ", modelPkCols)}), DB = ({string.Join(", ", dbPkCols)})"
                        });
                    }
                }
            }

            setSplashScreenState?.Invoke("Generating Fixes...");
            setSplashScreenProgress?.Invoke(8, 10);
            if (setSplashScreenState is not null)
            {
                await Task.Delay(1);
            }
            // Populate result
            result.Differences = differences;
            // The report and both SQL lists are derived from the same difference list, in one pass
            // each.
            result.PrettyReport = BuildPrettyReport(differences);
            (List<string> safeSql, List<string> breakingSql) = BuildFixSql(differences, runtimeModel);
            result.SafeSql = safeSql;
            result.BreakingSql = breakingSql;
            setSplashScreenState?.Invoke("Comparison complete.");
            setSplashScreenProgress?.Invoke(9, 10);
            if (setSplashScreenState is not null)
            {
                // This final one-second delay runs only with a state callback, and leaves the
                // completion label in place before the method returns.
                await Task.Delay(1000);
            }
            return result;
        }
    }
    /// <summary>
    /// Filters constraints by table name only, joins key columns on constraint name, and orders by
    /// ORDINAL_POSITION so the array follows the key's column order. The table name is passed as a
    /// parameter rather than placed in the SQL text. An empty result becomes null, which the caller
    /// reads as a missing primary key.
    /// </summary>
    private static async Task<string[]?> GetPrimaryKeyColumnsAsync(DbConnection connection, string tableName)
    {
        using DbCommand command = connection.CreateCommand();
        command.CommandText = @"
        SELECT c.COLUMN_NAME
        FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
        JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE c 
            ON tc.CONSTRAINT_NAME = c.CONSTRAINT_NAME
        WHERE tc.TABLE_NAME = @tableName
          AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
        ORDER BY c.ORDINAL_POSITION";

        DbParameter param = command.CreateParameter();
        param.ParameterName = "@tableName";
        param.Value = tableName;
        command.Parameters.Add(param);

        var columns = new List<string>();
        using DbDataReader reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            columns.Add(reader.GetString(0));
        }

        return columns.Count > 0 ? [.. columns] : null;
    }


    // Name, Table, Columns, IsUnique
    private static async Task<List<DbIndex>> GetCurrentIndexesAsync(DbConnection connection)
    {
        // Reads every enabled, named, non-primary-key index on user tables and returns one DbIndex
        // per index name, with its columns in key_ordinal order.
        List<DbIndex> indexes = [];

        using DbCommand command = connection.CreateCommand();
        // Rows arrive sorted by table, index and key ordinal, so appending them in read order
        // keeps each index's columns in key order.
        command.CommandText = @"
    SELECT 
        t.name AS TableName,
        i.name AS IndexName,
        i.is_unique,
        c.name AS ColumnName,
        ic.key_ordinal
    FROM sys.indexes i
    INNER JOIN sys.tables t ON i.object_id = t.object_id
    INNER JOIN sys.index_columns ic ON i.object_id = ic.object_id AND i.index_id = ic.index_id
    INNER JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
    WHERE i.is_primary_key = 0 AND i.is_disabled = 0 AND i.name IS NOT NULL
    ORDER BY t.name, i.name, ic.key_ordinal;
    ";

        // Indexes are grouped by name using case-insensitive comparison, and the table and
        // uniqueness come from the first row seen for each name.
        var indexMap = new Dictionary<string, (string Table, bool IsUnique, List<string> Columns)>(StringComparer.OrdinalIgnoreCase);

        using DbDataReader reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            string? table = reader.GetString(0);
            string? indexName = reader.GetString(1);
            bool isUnique = reader.GetBoolean(2);
            string? columnName = reader.GetString(3);

            if (!indexMap.TryGetValue(indexName, out (string Table, bool IsUnique, List<string> Columns) value))
            {
                value = (table, isUnique, []);
                indexMap[indexName] = value;
            }

            // The tuple is a copy, but Columns is the same list object stored in the map, so this
            // add updates the stored entry.
            value.Columns.Add(columnName);
        }

        foreach (KeyValuePair<string, (string Table, bool IsUnique, List<string> Columns)> kvp in indexMap)
        {
            (string Table, bool IsUnique, List<string> Columns) = kvp.Value;
            indexes.Add(new DbIndex(kvp.Key, Table, [.. Columns], IsUnique)); // The key is the index name
        }

        return indexes;
    }

    /// <summary>
    /// Makes type strings comparable by lowercasing and removing parentheses and spaces, then
    /// restoring (max) and folding datetime2 into datetime and numeric into decimal. For example,
    /// NVARCHAR(MAX) becomes nvarchar(max) and decimal(18, 2) becomes decimal18,2. Because
    /// nvarcharmax contains varcharmax, the first (max) replacement already restores both forms.
    /// </summary>
    private static string NormalizeTypeName(string typeName)
    {
        return typeName.ToLowerInvariant()
                       .Replace("(", string.Empty) // remove open paren
                       .Replace(")", string.Empty) // remove close paren
                       .Replace(" ", string.Empty) // remove spaces
                       .Replace("varcharmax", "varchar(max)")
                       .Replace("nvarcharmax", "nvarchar(max)")
                       .Replace("datetime2", "datetime")
                       .Replace("numeric", "decimal");
    }
    /// <summary>
    /// Reads each foreign key column pair on user tables from the catalog views and folds the rows
    /// into one DbForeignKey per constraint name, with schema and table names for both ends.
    /// </summary>
    private static async Task<List<DbForeignKey>> GetCurrentForeignKeysAsync(DbConnection connection)
    {
        DbCommand command = connection.CreateCommand();
        // Ordering by constraint and constraint_column_id keeps paired columns aligned, so
        // FromColumns[i] references ToColumns[i].
        command.CommandText = @"SELECT
    fk.name AS FKName,
    s1.name AS FromSchema,
    t1.name AS FromTable,
    c1.name AS FromColumn,
    s2.name AS ToSchema,
    t2.name AS ToTable,
    c2.name AS ToColumn,
    fkc.constraint_column_id AS Ordinal
FROM sys.foreign_keys fk
JOIN sys.foreign_key_columns fkc ON fk.object_id = fkc.constraint_object_id
JOIN sys.tables t1 ON fkc.parent_object_id = t1.object_id
JOIN sys.columns c1 ON fkc.parent_object_id = c1.object_id AND fkc.parent_column_id = c1.column_id
JOIN sys.schemas s1 ON t1.schema_id = s1.schema_id
JOIN sys.tables t2 ON fkc.referenced_object_id = t2.object_id
JOIN sys.columns c2 ON fkc.referenced_object_id = c2.object_id AND fkc.referenced_column_id = c2.column_id
JOIN sys.schemas s2 ON t2.schema_id = s2.schema_id
ORDER BY fk.name, fkc.constraint_column_id;";

        List<DbForeignKey> dbFks = [];

        // Keyed by constraint name with the default ordinal comparison. The first row of a
        // constraint sets its schemas and tables, and later rows only add columns.
        var temp = new Dictionary<string, (string FromSchema, string FromTable, List<string> FromCols,
                                             string ToSchema, string ToTable, List<string> ToCols)>();

        using DbDataReader reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            string? name = reader.GetString(0);
            string? fromSchema = reader.GetString(1);
            string? fromTable = reader.GetString(2);
            string? fromCol = reader.GetString(3);
            string? toSchema = reader.GetString(4);
            string? toTable = reader.GetString(5);
            string? toCol = reader.GetString(6);

            if (!temp.ContainsKey(name))
            {
                temp[name] = (fromSchema, fromTable, new List<string>(),
                              toSchema, toTable, new List<string>());
            }

            // The tuple read from the dictionary is a copy, but its lists are shared references,
            // so these adds land in the stored entry.
            temp[name].FromCols.Add(fromCol);
            temp[name].ToCols.Add(toCol);
        }

        foreach (KeyValuePair<string, (string FromSchema, string FromTable, List<string> FromCols,
                                                string ToSchema, string ToTable, List<string> ToCols)> kvp in temp)
        {
            (string? name, (string FromSchema, string FromTable, List<string> FromCols,
                                                string ToSchema, string ToTable, List<string> ToCols) c) = kvp;
            dbFks.Add(new DbForeignKey(
                name,
                c.FromSchema,
                c.FromTable,
                [.. c.FromCols],
                c.ToSchema,
                c.ToTable,
                [.. c.ToCols]
            ));
        }

        return dbFks;
    }

    #region methods
    /// <summary>
    /// Groups differences by table, sorts the groups by table name, and emits a header line, one
    /// indented Detail line per difference and a blank separator. Two missing columns in Orders
    /// yield "Table: Orders", two lines starting with two spaces, and an empty line. Within a
    /// group, entries keep their detection order.
    /// </summary>
    private static List<string> BuildPrettyReport(List<SchemaDifference> differences)
    {
        List<string> report = [];

        var grouped = differences
            .GroupBy(x => x.TableName)
            .OrderBy(g => g.Key)
            .ToList();

        foreach (IGrouping<string, SchemaDifference> group in grouped)
        {
            report.Add("Table: " + group.Key);
            foreach (SchemaDifference diff in group)
            {
                report.Add("  " + diff.Detail);
            }
            report.Add(string.Empty);
        }

        return report;
    }

    /// <summary>
    /// Turns each difference into SQL text by issue type. MissingColumn output, including its
    /// warnings, and widening type changes go to safeSql, and everything else goes to breakingSql.
    /// Foreign keys of newly created tables are held in a third list and appended after all other
    /// breaking statements, so they come after every CREATE TABLE.
    /// </summary>
    private static (List<string> Safe, List<string> Breaking) BuildFixSql(List<SchemaDifference> differences, IModel model)
    {
        List<string> safeSql = [];
        List<string> breakingSql = [];
        List<string> postCreateSafeSql = [];

        foreach (SchemaDifference? diff in differences)
        {
            switch (diff.IssueType)
            {
                case "MissingTable":
                    // Entity lookup here uses exact, case-sensitive table name equality, while the
                    // difference itself was found with case-insensitive comparison.
                    IEntityType? entity = model.GetEntityTypes()
                        .FirstOrDefault(e => e.GetTableName() == diff.TableName);

                    if (entity is null)
                    {
                        breakingSql.Add($"-- WARNING: Could not find EF model for table '{diff.TableName}'");
                        continue;
                    }

                    StringBuilder createTable = new();
                    createTable.AppendLine($"CREATE TABLE [{diff.TableName}] (");

                    foreach (IProperty? prop in entity.GetProperties())
                    {
                        string columnName = prop.GetColumnName();
                        // A property without an explicit column type falls back to NVARCHAR(MAX)
                        // in the generated DDL.
                        string sqlType = prop.GetColumnType() ?? "NVARCHAR(MAX)";
                        string nullability = prop.IsColumnNullable() ? "NULL" : "NOT NULL";
                        string identity = prop.GetAnnotations().Any(a => a.Name == "SqlServer:ValueGenerationStrategy"
                                                                         && a.Value?.ToString() == "IdentityColumn")
                                                ? " IDENTITY(1,1)"
                                                : string.Empty;

                        // Each column line ends with a comma and a line break, including the last
                        // one.
                        createTable.AppendLine($"    [{columnName}] {sqlType}{identity} {nullability},");
                    }

                    // createTable[^3] is the third character from the end. When AppendLine writes
                    // a two-character line break such as \r\n, that character is the trailing
                    // comma, and cutting three characters removes both the comma and the line
                    // break.
                    if (createTable[^3] == ',') // remove last comma
                    {
                        createTable.Length -= 3;
                    }

                    createTable.AppendLine();

                    // Primary Key from model
                    IKey? pk = entity.FindPrimaryKey();
                    IEnumerable<string> pkCols = pk?.Properties.Select(p => $"[{p.GetColumnName()}]") ?? [];

                    // A table without a primary key gets no constraint line. For table Orders with
                    // key Id the line is ", CONSTRAINT [PK_Orders] PRIMARY KEY ([Id])", whose
                    // leading comma separates it from the last column.
                    if (pkCols.Any())
                    {
                        createTable.AppendLine($",    CONSTRAINT [PK_{diff.TableName}] PRIMARY KEY ({string.Join(", ", pkCols)})");
                    }

                    createTable.AppendLine(");");
                    // The CREATE TABLE statement goes to breakingSql right away, preceded by a
                    // comment line naming the table.
                    breakingSql.Add($"-- CREATE TABLE [{diff.TableName}]");
                    breakingSql.Add(createTable.ToString());

                    // Foreign Keys from model
                    foreach (IForeignKey? fk in entity.GetForeignKeys())
                    {
                        // The constraint name falls back to FK_ followed by the table and
                        // principal table names when the model gives none.
                        var fromCols = fk.Properties.Select(p => $"[{p.GetColumnName()}]");
                        string? toTable = fk.PrincipalEntityType.GetTableName();
                        var toCols = fk.PrincipalKey.Properties.Select(p => $"[{p.GetColumnName()}]");
                        string fkName = fk.GetConstraintName() ?? $"FK_{diff.TableName}_{toTable}";

                        // These ALTER statements wait in postCreateSafeSql, so a key pointing at
                        // another table created in the same run follows that table's CREATE TABLE.
                        postCreateSafeSql.Add($"""
    ALTER TABLE [{diff.TableName}] ADD CONSTRAINT [{fkName}]
    FOREIGN KEY ({string.Join(", ", fromCols)})
    REFERENCES [{toTable}] ({string.Join(", ", toCols)});
    """);
                    }

                    // Indexes from model
                    foreach (IIndex? idx in entity.GetIndexes())
                    {
                        IEnumerable<string> idxCols = idx.Properties.Select(p => $"[{p.GetColumnName()}]");
                        // The fallback index name joins the bracketed column names with
                        // underscores, so columns A and B on table T give IX_T_[A]_[B].
                        string idxName = idx.GetDatabaseName() ?? $"IX_{diff.TableName}_{string.Join("_", idxCols)}";
                        string unique = idx.IsUnique ? "UNIQUE " : string.Empty;
                        // Indexes of a new table are emitted right after its CREATE TABLE, before
                        // the deferred foreign keys.
                        breakingSql.Add($"CREATE {unique}NONCLUSTERED INDEX [{idxName}] ON [{diff.TableName}] ({string.Join(", ", idxCols)});");
                    }

                    break;

                case "MissingColumn":
                    IEntityType? entityType = model.GetEntityTypes()
                        .FirstOrDefault(e => e.GetTableName() == diff.TableName);

                    if (entityType is null)
                    {
                        safeSql.Add($"-- WARNING: EntityType not found for table '{diff.TableName}'");
                        break;
                    }

                    // The property is found again by the column name stored in the difference,
                    // compared case-insensitively.
                    IProperty? columnProp = entityType.GetProperties()
                        .FirstOrDefault(p => string.Equals(p.GetColumnName(), diff.ColumnName, StringComparison.OrdinalIgnoreCase));

                    if (columnProp is null)
                    {
                        safeSql.Add($"-- WARNING: Property '{diff.ColumnName}' not found in EF model for table '{diff.TableName}'");
                        break;
                    }

                    string colName = columnProp.GetColumnName();
                    string sqlColType = columnProp.GetColumnType() ?? "NVARCHAR(MAX)";
                    string nullAndIdentity = columnProp.IsColumnNullable() ? "NULL" : "NOT NULL";

                    bool isIdentity = columnProp.GetAnnotations()
                        .Any(a => a.Name == "SqlServer:ValueGenerationStrategy" && a.Value?.ToString() == "IdentityColumn");

                    string identityClause = isIdentity ? " IDENTITY(1,1)" : string.Empty;

                    safeSql.Add($"-- SAFE: Adding missing column");

                    // Handle NOT NULL on existing table via two-step add
                    if (nullAndIdentity == "NOT NULL" && !isIdentity)
                    {
                        // A NOT NULL column without identity is added in three steps: first as
                        // nullable, then existing rows get the default literal for its type from
                        // SchemaColumnSql, then the column is altered to NOT NULL. This avoids
                        // adding a NOT NULL column with no default to a table that already has
                        // rows.
                        safeSql.Add($"ALTER TABLE [{diff.TableName}] ADD [{colName}] {sqlColType} NULL;");
                        safeSql.Add($"UPDATE [{diff.TableName}] SET [{colName}] = {SchemaColumnSql.DefaultLiteralForType(sqlColType)} WHERE [{colName}] IS NULL;");
                        safeSql.Add($"ALTER TABLE [{diff.TableName}] ALTER COLUMN [{colName}] {sqlColType} NOT NULL;");
                    }
                    else
                    {
                        // Nullable columns and identity columns are added in a single statement.
                        safeSql.Add($"ALTER TABLE [{diff.TableName}] ADD [{colName}] {sqlColType}{identityClause} {nullAndIdentity};");
                    }

                    break;

                case "TypeMismatch":
                    // NullabilityClause and NullScrubStatement come from SchemaColumnSql. The
                    // scrub statement, when not null, is written just before the ALTER COLUMN in
                    // the same list.
                    string nullabilitySql = SchemaColumnSql.NullabilityClause(diff.ModelIsNullable, diff.DatabaseIsNullable);
                    string? preAlterScrub = SchemaColumnSql.NullScrubStatement(
                        diff.TableName!, diff.ColumnName!, diff.DatabaseType, diff.ModelIsNullable, diff.DatabaseIsNullable);

                    // Only widening of varchar, nvarchar or decimal counts as safe.
                    // Every other change goes to the breaking script.
                    bool isSafeTypeChange = IsSafeTypeChange(diff.ModelType, diff.DatabaseType);
                    var targetBucket = isSafeTypeChange ? safeSql : breakingSql;

                    targetBucket.Add($"-- {(isSafeTypeChange ? "SAFE: Type widening" : "BREAKING: Type narrowing or incompatible change")}");
                    if (preAlterScrub != null)
                    {
                        targetBucket.Add(preAlterScrub);
                    }

                    // The ALTER COLUMN uses the model type exactly as written in the model, not
                    // the normalized form, so sizes such as nvarchar(200) carry through.
                    targetBucket.Add($"ALTER TABLE [{diff.TableName}] ALTER COLUMN [{diff.ColumnName}] {diff.ModelType} {nullabilitySql};");
                    break;

                // Then handle NullabilityMismatch where type isn't changing

                case "NullabilityMismatch":
                    // SQL Server requires the data type in ALTER COLUMN, so without a model type
                    // only a comment line is written.
                    if (!string.IsNullOrEmpty(diff.ModelType))
                    {
                        string nullability = SchemaColumnSql.NullabilityClause(diff.ModelIsNullable, diff.DatabaseIsNullable);
                        breakingSql.Add($"-- FIX: Changing nullability of column [{diff.TableName}].[{diff.ColumnName}] to {nullability}");

                        string? scrub = SchemaColumnSql.NullScrubStatement(
                            diff.TableName!, diff.ColumnName!, diff.ModelType, diff.ModelIsNullable, diff.DatabaseIsNullable);
                        if (scrub is not null)
                        {
                            breakingSql.Add(scrub);
                        }

                        // Every statement in this case goes to breakingSql, even when the change
                        // only allows NULL.
                        breakingSql.Add($"ALTER TABLE [{diff.TableName}] ALTER COLUMN [{diff.ColumnName}] {diff.ModelType} {nullability};");
                    }
                    else
                    {
                        breakingSql.Add($"-- REVIEW: Unable to change nullability for [{diff.TableName}].[{diff.ColumnName}] due to missing model type info");
                    }
                    break;

                case "DefaultMismatch":
                    // Adds a constraint named DF_ followed by the table and column when the model
                    // supplies a default expression. An existing default constraint on the column
                    // is left in place by this output.
                    if (!string.IsNullOrEmpty(diff.ModelDefault))
                    {
                        string constraintName = $"DF_{diff.TableName}_{diff.ColumnName}";
                        breakingSql.Add($"-- FIX: Updating DEFAULT constraint for [{diff.TableName}].[{diff.ColumnName}]");
                        breakingSql.Add("-- NOTE: You may need to manually drop the existing DEFAULT constraint if one exists");
                        breakingSql.Add($@"    ALTER TABLE [{diff.TableName}] ADD CONSTRAINT [{constraintName}]
    DEFAULT {diff.ModelDefault} FOR [{diff.ColumnName}];");
                    }
                    else
                    {
                        breakingSql.Add($"-- REVIEW: Model default is NULL but DB default is [{diff.DatabaseDefault ?? "NULL"}] on [{diff.TableName}].[{diff.ColumnName}]");
                    }
                    break;

                case "MissingPrimaryKey":
                    // Both the entity and its primary key must be found; otherwise a WARNING
                    // comment is written instead of a constraint.
                    IEntityType? pkEntity = model.GetEntityTypes()
                        .FirstOrDefault(e => e.GetTableName() == diff.TableName);

                    IKey? key = pkEntity?.FindPrimaryKey();

                    if (pkEntity is not null && key is not null)
                    {
                        IEnumerable<string> keyCols = key.Properties.Select(p => $"[{p.GetColumnName()}]");
                        string constraintName = $"PK_{diff.TableName}";

                        breakingSql.Add($"-- FIX: Adding PRIMARY KEY on [{diff.TableName}]");
                        // For table Orders with key columns Id and LineNo this writes ALTER TABLE
                        // [Orders] ADD CONSTRAINT [PK_Orders] PRIMARY KEY ([Id], [LineNo]).
                        breakingSql.Add($"ALTER TABLE [{diff.TableName}] ADD CONSTRAINT [{constraintName}] PRIMARY KEY ({string.Join(", ", keyCols)});");
                    }
                    else
                    {
                        breakingSql.Add($"-- WARNING: Could not determine PRIMARY KEY columns for [{diff.TableName}] from EF model.");
                    }
                    break;

                case "MissingForeignKey":
                    IEntityType? fkEntity = model.GetEntityTypes()
                        .FirstOrDefault(e => e.GetTableName() == diff.TableName);

                    if (fkEntity is null)
                    {
                        breakingSql.Add($"-- WARNING: Could not find EF model for table '{diff.TableName}'");
                        break;
                    }

                    // The key is chosen by testing whether the difference's Detail contains each
                    // model constraint name. The first key whose name appears is written and the
                    // loop stops; if none appears, this difference adds no statement.
                    foreach (IForeignKey fk in fkEntity.GetForeignKeys())
                    {
                        string? constraint = fk.GetConstraintName();
                        if (constraint is not null && diff.Detail.Contains(constraint))
                        {
                            IEnumerable<string> fromCols = fk.Properties.Select(p => $"[{p.GetColumnName()}]");
                            string toTable = fk.PrincipalEntityType.GetTableName()!;
                            IEnumerable<string> toCols = fk.PrincipalKey.Properties.Select(p => $"[{p.GetColumnName()}]");

                            breakingSql.Add($"-- FIX: Adding missing FOREIGN KEY [{constraint}] on table [{diff.TableName}]");
                            breakingSql.Add($"""
    ALTER TABLE [{diff.TableName}] ADD CONSTRAINT [{constraint}] 
    FOREIGN KEY ({string.Join(", ", fromCols)}) 
    REFERENCES [{toTable}] ({string.Join(", ", toCols)});
    """);
                            break; // Assume only 1 FK from diff
                        }
                    }
                    break;

                case "MissingIndex":
                    IEntityType? idxEntity = model.GetEntityTypes()
                        .FirstOrDefault(e => e.GetTableName() == diff.TableName);

                    if (idxEntity is null)
                    {
                        breakingSql.Add($"-- WARNING: Could not find EF model for table '{diff.TableName}'");
                        break;
                    }

                    foreach (IIndex index in idxEntity.GetIndexes())
                    {
                        string? idxName = index.GetDatabaseName();
                        // This follows the same pattern as foreign keys: the first model index
                        // whose database name occurs in Detail is created, and an index without a
                        // database name never matches.
                        if (idxName is not null && diff.Detail.Contains(idxName))
                        {
                            IEnumerable<string> cols = index.Properties.Select(p => $"[{p.GetColumnName()}]");
                            string unique = index.IsUnique ? "UNIQUE " : string.Empty;

                            breakingSql.Add($"-- FIX: Creating missing index [{idxName}] on [{diff.TableName}]");
                            breakingSql.Add($"CREATE {unique}NONCLUSTERED INDEX [{idxName}] ON [{diff.TableName}] ({string.Join(", ", cols)});");
                            break; // Usually only one index involved in the diff
                        }
                    }
                    break;

                default:
                    // Issue types not handled above, such as IdentityMismatch and
                    // PrimaryKeyMismatch, become a SQL comment holding their Detail text.
                    breakingSql.Add($"-- REVIEW: {diff.Detail}");
                    break;
            }
        }

        // Append post-create SQL (like FKs) at the end:
        breakingSql.AddRange(postCreateSafeSql);

        return (safeSql, breakingSql);
    }

    /// <summary>
    /// Decides which list a TypeMismatch goes to. Normalized types pick the type family, while size
    /// and precision are read from the original strings, because normalization removes the
    /// parentheses the extractors look for. For example, nvarchar(100) over nvarchar(50) gives 100
    /// &gt;= 50 and returns true. Any pair from different families returns false.
    /// </summary>
    private static bool IsSafeTypeChange(string modelType, string dbType)
    {
        if (string.IsNullOrEmpty(modelType) || string.IsNullOrEmpty(dbType))
        {
            return false;
        }

        string modelTypeWithSize = modelType;
        string dbTypeWithSize = dbType;

        // Normalize types to compare apples to apples
        modelType = NormalizeTypeName(modelType);
        dbType = NormalizeTypeName(dbType);

        // Basic comparison example:
        if (modelType.StartsWith("nvarchar") && dbType.StartsWith("nvarchar"))
        {
            int modelSize = ExtractSize(modelTypeWithSize);
            int dbSize = ExtractSize(dbTypeWithSize);

            // Equal sizes also return true. A (max) model type counts as int.MaxValue, so
            // nvarchar(max) over nvarchar(4000) returns true.
            return modelSize >= dbSize;
        }

        // nvarchar is tested first, and since nvarchar does not start with varchar the two checks
        // never overlap.
        if (modelType.StartsWith("varchar") && dbType.StartsWith("varchar"))
        {
            int modelSize = ExtractSize(modelTypeWithSize);
            int dbSize = ExtractSize(dbTypeWithSize);

            return modelSize >= dbSize;
        }

        // A decimal change is safe only when neither the scale nor the integer digits shrink.
        if (modelType.StartsWith("decimal") && dbType.StartsWith("decimal"))
        {
            (int Precision, int Scale)? modelDec = ExtractPrecisionScale(modelTypeWithSize);
            (int Precision, int Scale)? dbDec = ExtractPrecisionScale(dbTypeWithSize);

            // For model decimal(20,4) over database decimal(18,2), scale 4 >= 2 and integer digits
            // 16 >= 16, so it returns true. decimal(18,4) over decimal(18,2) leaves 14 integer
            // digits against 16 and returns false. A type without explicit precision and scale
            // returns false.
            return modelDec is not null && dbDec is not null
                && modelDec.Value.Scale >= dbDec.Value.Scale
                && modelDec.Value.Precision - modelDec.Value.Scale >= dbDec.Value.Precision - dbDec.Value.Scale;
        }

        // All other families, such as char and binary, and any change between families return
        // false and go to breakingSql.
        return false;
    }

    // Helper method to get a "length" for comparison
    private static int ExtractSize(string type)
    {
        // (max) maps to int.MaxValue so it compares as larger than any explicit length.
        if (type.Contains("(max)", StringComparison.OrdinalIgnoreCase))
        {
            return int.MaxValue;
        }

        // Only a single number in parentheses matches, so decimal(18,2) and a bare type name both
        // give 0.
        Match match = Regex.Match(type, @"\((\d+)\)");
        if (!match.Success)
        {
            return 0;
        }

        return int.Parse(match.Groups[1].Value);
    }

    // Reads precision and scale from a type such as "decimal(18,2)"; null when not present.
    private static (int Precision, int Scale)? ExtractPrecisionScale(string type)
    {
        // Spaces around the comma are allowed, so decimal(18, 2) and decimal(18,2) both give
        // precision 18 and scale 2.
        Match match = Regex.Match(type, @"\((\d+)\s*,\s*(\d+)\)");
        if (!match.Success)
        {
            return null;
        }

        return (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value));
    }

    /// <summary>
    /// Writes the report and both SQL lists into reportFolder under fixed file names, creating the
    /// folder when needed and overwriting earlier files. An empty report becomes a single line
    /// saying no differences were found. An empty SQL list deletes its file, so no script from an
    /// earlier run remains. I/O failures propagate as exceptions; otherwise the method returns
    /// true.
    /// </summary>
    public static async Task<bool> WriteLogFilesAsync(string reportFolder, SchemeComparisonResult result)
    {
        if (!Directory.Exists(reportFolder))
        {
            Directory.CreateDirectory(reportFolder);
        }

        string reportPath = Path.Combine(reportFolder, "SchemaDifferences.txt");
        string safeFixPath = Path.Combine(reportFolder, "SchemaFixes_SAFE.sql");
        string breakingFixPath = Path.Combine(reportFolder, "SchemaFixes_BREAKING.sql");

        if (result.PrettyReport.Count > 0)
        {
            await File.WriteAllLinesAsync(reportPath, result.PrettyReport);
        }
        else
        {
            await File.WriteAllTextAsync(reportPath, "No schema differences detected.");
        }

        if (result.SafeSql.Count > 0)
        {
            await File.WriteAllLinesAsync(safeFixPath, result.SafeSql);
        }
        else
        {
            // File.Delete does not throw when the file is absent, so this also works when no
            // earlier file exists.
            File.Delete(safeFixPath);
        }

        if (result.BreakingSql.Count > 0)
        {
            await File.WriteAllLinesAsync(breakingFixPath, result.BreakingSql);
        }
        else
        {
            File.Delete(breakingFixPath);
        }

        return true;
    }

    #endregion

    /// <summary>
    /// Rebuilds a type string in the shape the model uses from the separate INFORMATION_SCHEMA
    /// fields. Length -1 gives (max), a known length gives (n), decimal and numeric get
    /// (precision,scale), and other types keep the bare lowercase name. For example, varchar with
    /// 200 gives varchar(200), and int with precision 10 gives int. An empty data type returns an
    /// empty string.
    /// </summary>
    private static string BuildFullDbType(string dataType, int? characterMaximumLength, byte? numericPrecision, int? numericScale)
    {
        if (string.IsNullOrEmpty(dataType))
        {
            return string.Empty;
        }

        dataType = dataType.ToLower();

        if (dataType is "nvarchar" or "varchar" or "nchar" or "char" or "varbinary" or "binary")
        {
            if (characterMaximumLength == -1)
            {
                return $"{dataType}(max)";
            }

            // A string or binary type with no length falls through the later checks and returns
            // its bare name.
            if (characterMaximumLength.HasValue)
            {
                return $"{dataType}({characterMaximumLength.Value})";
            }
        }

        if (dataType is "decimal" or "numeric")
        {
            if (numericPrecision.HasValue && numericScale.HasValue)
            {
                // numeric keeps its own name here, and NormalizeTypeName later maps it to decimal.
                return $"{dataType}({numericPrecision.Value},{numericScale.Value})";
            }

            // Default to decimal(18,2) if not found
            return $"{dataType}(18,2)";
        }

        // For other types just return base type
        return dataType;
    }


}
