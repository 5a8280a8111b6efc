namespace AlveTro.Startup.Models;

/// <summary>
/// Outcome of creating a database, with the log, timing and schema check gathered along the way.
/// </summary>
public class DatabaseCreationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ConnectionString { get; set; }

    /// <summary>
    /// LorraBex AlveTro database server name
    /// </summary>
    public string? ServerName { get; set; }

    /// <summary>
    /// LorraBex AlveTro database name
    /// </summary>
    public string? DatabaseName { get; set; }

    /// <summary>
    /// Result of schema verification after creation
    /// </summary>
    public SchemaVerificationResult? VerificationResult { get; set; }

    // Log details
    /// <summary>
    /// Full path to the log file created during database creation
    /// </summary>
    public string? LogFilePath { get; set; }

    /// <summary>
    /// Content of the log file
    /// </summary>
    public string? LogContent { get; set; }

    /// <summary>
    /// Total execution time
    /// </summary>
    public TimeSpan? TotalDuration { get; set; }

    /// <summary>
    /// Number of tables created
    /// </summary>
    public int TablesCreated { get; set; }
}
