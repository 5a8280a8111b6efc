namespace AlveTro.Services;

/// <summary>
/// One difference between the EF runtime model and the live database schema. IssueType is one of
/// "MissingTable", "MissingColumn", "TypeMismatch", "NullabilityMismatch", "IdentityMismatch",
/// "DefaultMismatch", "MissingPrimaryKey", "PrimaryKeyMismatch", "MissingForeignKey" or "MissingIndex".
/// </summary>
public class SchemaDifference
{
    public string TableName { get; set; } = string.Empty;
    public string? ColumnName { get; set; }
    public string IssueType { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    public string? ModelType { get; set; }
    public string? DatabaseType { get; set; }
    public bool? ModelIsNullable { get; set; }
    public bool? DatabaseIsNullable { get; set; }
    public string? ModelDefault { get; set; }
    public string? DatabaseDefault { get; set; }
}

/// <summary>
/// The outcome of <see cref="ISchemaComparer.CompareSchemasAsync"/>: the differences found, a readable
/// report grouped by table, and the fix scripts split into safe and breaking ones.
/// </summary>
public class SchemeComparisonResult
{
    public List<SchemaDifference> Differences { get; set; } = [];
    public List<string> PrettyReport { get; set; } = [];
    public List<string> SafeSql { get; set; } = [];
    public List<string> BreakingSql { get; set; } = [];
}

/// <summary>
/// The outcome of a schema update: the comparison that drove it.
/// </summary>
public class UpdateSchemaResult
{
    public UpdateSchemaResult(SchemeComparisonResult comparisonResult)
    {
        ComparisonResult = comparisonResult;
    }

    public SchemeComparisonResult ComparisonResult { get; }
}

/// <summary>
/// A non-primary-key index read from sys.indexes; Columns are in key order.
/// </summary>
public record DbIndex(string Name, string Table, string[] Columns, bool IsUnique);

/// <summary>
/// A foreign key read from sys.foreign_keys; FromColumns and ToColumns are aligned pair by pair.
/// </summary>
public record DbForeignKey(
    string Name,
    string FromSchema,
    string FromTable,
    string[] FromColumns,
    string ToSchema,
    string ToTable,
    string[] ToColumns);
