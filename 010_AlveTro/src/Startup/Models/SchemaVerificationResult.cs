namespace AlveTro.Startup.Models;

/// <summary>
/// Represents the result of a schema verification operation
/// </summary>
public class SchemaVerificationResult
{
    /// <summary>
    /// Indicates whether the database schema matches the expected schema
    /// </summary>
    public bool IsValid { get; set; }

    /// <summary>
    /// Detailed report of all differences found between expected and actual schema
    /// </summary>
    public string DetailedReport { get; set; } = string.Empty;

    /// <summary>
    /// List of table names that are missing from the database
    /// </summary>
    public List<string> MissingTables { get; set; } = new();

    /// <summary>
    /// List of missing columns (table name is first element of tuple, column name is second element)
    /// </summary>
    public List<(string TableName, string ColumnName)> MissingColumns { get; set; } = new();

    /// <summary>
    /// List of column type mismatches between expected and actual schema
    /// </summary>
    public List<SchemaTypeMismatch> TypeMismatches { get; set; } = new();

    /// <summary>
    /// List of missing foreign key constraints (formatted descriptions like "Table.Column -> ReferencedTable.ReferencedColumn")
    /// </summary>
    public List<string> MissingForeignKeys { get; set; } = new();

    /// <summary>
    /// List of missing database indexes (formatted descriptions like "Table.Column")
    /// </summary>
    public List<string> MissingIndexes { get; set; } = new();

    /// <summary>
    /// List of missing primary key constraints (formatted descriptions like "Table")
    /// </summary>
    public List<string> MissingPrimaryKeys { get; set; } = new();

    /// <summary>
    /// Total number of tables verified during validation
    /// </summary>
    public int TablesVerified { get; set; }

    /// <summary>
    /// Gets the total number of differences found during verification
    /// </summary>
    public int TotalDifferences =>
        MissingTables.Count +
        MissingColumns.Count +
        TypeMismatches.Count +
        MissingForeignKeys.Count +
        MissingIndexes.Count +
        MissingPrimaryKeys.Count;
}

/// <summary>
/// Represents a type mismatch between expected and actual column types
/// </summary>
public class SchemaTypeMismatch
{
    /// <summary>
    /// Name of the table containing the mismatched column
    /// </summary>
    public string TableName { get; set; } = string.Empty;

    /// <summary>
    /// Name of the column with the type mismatch
    /// </summary>
    public string ColumnName { get; set; } = string.Empty;

    /// <summary>
    /// The expected data type from the schema script
    /// </summary>
    public string ExpectedType { get; set; } = string.Empty;

    /// <summary>
    /// The actual data type found in the database
    /// </summary>
    public string ActualType { get; set; } = string.Empty;

    /// <summary>
    /// Additional information about the type mismatch (e.g., length changes, NULL specification)
    /// </summary>
    public string? AdditionalInfo { get; set; }
}
