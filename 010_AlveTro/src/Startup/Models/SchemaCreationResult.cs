namespace AlveTro.Startup.Models;

/// <summary>
/// Represents the result of a schema creation operation
/// </summary>
public class SchemaCreationResult
{
    /// <summary>
    /// Indicates whether the schema creation was successful
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if the operation failed
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// The exception that occurred during schema creation, if any
    /// </summary>
    public Exception? Exception { get; set; }

    /// <summary>
    /// List of tables that were created during the operation
    /// </summary>
    public List<string> TablesCreated { get; set; } = new();

    /// <summary>
    /// List of migrations that were applied during schema creation
    /// </summary>
    public List<string> MigrationsApplied { get; set; } = new();

    /// <summary>
    /// Duration of the schema creation operation
    /// </summary>
    public TimeSpan Duration { get; set; }
}
