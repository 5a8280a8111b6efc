using System.Threading.Tasks;
using AlveTro.Startup.Models;

namespace AlveTro.Startup.Services;

/// <summary>
/// Collects one database creation run as numbered steps and writes it to a log file. Call
/// StartCreation first and CompleteCreation last so every step falls inside one run.
/// </summary>
public interface IDatabaseCreationLogger
{
    /// <summary>
    /// Starts the database creation process and initializes logging.
    /// </summary>
    /// <param name="databaseName">Name of the database being created</param>
    /// <param name="serverName">SQL Server instance name</param>
    void StartCreation(string databaseName, string serverName);

    /// <summary>
    /// Logs the start of a creation step.
    /// </summary>
    /// <param name="stepNumber">Current step number</param>
    /// <param name="stepName">Name of the step</param>
    void LogStepStart(int stepNumber, string stepName);

    /// <summary>
    /// Logs a message within the current step.
    /// </summary>
    /// <param name="message">Message to log</param>
    void LogStep(string message);

    /// <summary>
    /// Logs a successful step completion.
    /// </summary>
    /// <param name="stepNumber">Current step number</param>
    /// <param name="stepName">Name of the step</param>
    /// <param name="duration">Time taken for the step</param>
    void LogStepSuccess(int stepNumber, string stepName, System.TimeSpan duration);

    /// <summary>
    /// Logs a failed step with error details.
    /// </summary>
    /// <param name="stepNumber">Current step number</param>
    /// <param name="stepName">Name of the step</param>
    /// <param name="error">Error message</param>
    /// <param name="exception">Optional exception object</param>
    void LogStepFailure(int stepNumber, string stepName, string error, System.Exception exception = null);

    /// <summary>
    /// Logs successful table creation.
    /// </summary>
    /// <param name="tableName">Name of the created table</param>
    void LogTableCreated(string tableName);

    /// <summary>
    /// Logs schema verification results.
    /// </summary>
    /// <param name="result">Verification result</param>
    void LogVerificationResult(SchemaVerificationResult result);

    /// <summary>
    /// Completes the database creation process and writes the log file.
    /// </summary>
    /// <param name="success">Whether the creation was successful</param>
    /// <param name="totalDuration">Total time taken</param>
    void CompleteCreation(bool success, System.TimeSpan totalDuration);

    /// <summary>
    /// Asynchronously writes the log file to disk.
    /// </summary>
    /// <returns>Path to the log file</returns>
    Task<string> WriteLogFileAsync();

    /// <summary>
    /// Gets the current log content as a string.
    /// </summary>
    /// <returns>Complete log content</returns>
    string GetLogContent();

    /// <summary>
    /// Gets list of all tables created during the session.
    /// </summary>
    /// <returns>List of table names</returns>
    System.Collections.Generic.List<string> GetTablesCreated();
}
