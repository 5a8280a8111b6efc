/*
 * Builds a readable report of one database creation run in an in-memory buffer, mirrors each event
 * to the application logger, and can save the report as a timestamped file. StartCreation opens a
 * run: it resets the buffer and the recorded table names and writes the header. The step, table
 * and verification methods then append indented lines. CompleteCreation writes the footer, which
 * includes the count of recorded tables. WriteLogFileAsync trims older report files before saving,
 * and all state lives in instance fields, so one instance tracks one run at a time.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.Startup.Models;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text;

namespace AlveTro.Startup.Services;

/// <summary>
/// Implementation of IDatabaseCreationLogger that writes detailed logs
/// to both file system and the application log.
/// Logs are always generated for troubleshooting purposes in production releases.
/// </summary>
public class DatabaseCreationLogger : IDatabaseCreationLogger
{
    private readonly ILogger<DatabaseCreationLogger> _logger;
    /// <summary>
    /// Holds the whole report text and is cleared only by StartCreation, so without that call a
    /// later run's lines are appended after the earlier run's.
    /// </summary>
    private readonly StringBuilder _logBuilder = new();
    /// <summary>
    /// Filled by LogTableCreated; its count goes into the footer, and GetTablesCreated hands out
    /// copies of it.
    /// </summary>
    private readonly List<string> _tablesCreated = [];

    private DateTime _startTime;
    private string _databaseName = string.Empty;
    /// <summary>
    /// Records whether a debugger was attached when the run started; it only decides the "Debug" or
    /// "Release" label in the header.
    /// </summary>
    private bool _isDebugMode;

    /// <summary>
    /// Separator frames the header and footer, and SubSeparator frames the verification detail
    /// block.
    /// </summary>
    private const string Separator = "================================================================================";
    private const string SubSeparator = "--------------------------------------------------------------------------------";

    public DatabaseCreationLogger(ILogger<DatabaseCreationLogger> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public void StartCreation(string databaseName, string serverName)
    {
        _databaseName = databaseName;
        // Local time, printed in the header with millisecond precision.
        _startTime = DateTime.Now;
        // The mode label reflects debugger attachment, not the build configuration.
        _isDebugMode = System.Diagnostics.Debugger.IsAttached;

        // Clearing both collections lets the same instance be reused for a new run without
        // carrying over old lines or table names.
        _logBuilder.Clear();
        _tablesCreated.Clear();

        AppendLine(Separator);
        AppendLine("DATABASE CREATION LOG");
        AppendLine(Separator);
        AppendLine($"Database: {databaseName}");
        AppendLine($"Server: {serverName}");
        AppendLine($"Started: {_startTime:yyyy-MM-dd HH:mm:ss.fff}");
        AppendLine($"Mode: {(_isDebugMode ? "Debug" : "Release")}");
        AppendLine($"Machine: {Environment.MachineName}");
        AppendLine($"User: {Environment.UserName}");
        AppendLine(Separator);
        AppendLine();

        _logger.LogInformation("Database creation started: {DatabaseName} on {ServerName}", databaseName, serverName);
    }

    /// <inheritdoc />
    public void LogStepStart(int stepNumber, string stepName)
    {
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        AppendLine($"[{timestamp}] STEP {stepNumber}: {stepName}");

        _logger.LogDebug("Step {StepNumber} started: {StepName}", stepNumber, stepName);
    }

    /// <inheritdoc />
    public void LogStep(string message)
    {
        // The fifteen-space indent equals the width of the "[HH:mm:ss.fff] " prefix written by
        // LogStepStart, so detail lines align under the step name.
        AppendLine($"               {message}");

        _logger.LogDebug("{Message}", message);
    }

    /// <inheritdoc />
    public void LogStepSuccess(int stepNumber, string stepName, TimeSpan duration)
    {
        AppendLine($"               Status: PASSED");
        // F3 prints seconds with three decimals, so a duration of one and a half seconds appears
        // as "1.500s".
        AppendLine($"               Duration: {duration.TotalSeconds:F3}s");
        AppendLine();

        _logger.LogInformation("Step {StepNumber} ({StepName}) completed successfully in {Duration:F3}s",
            stepNumber, stepName, duration.TotalSeconds);
    }

    /// <inheritdoc />
    public void LogStepFailure(int stepNumber, string stepName, string error, Exception? exception = null)
    {
        AppendLine($"               Status: FAILED");
        AppendLine($"               Error: {error}");

        if (exception != null)
        {
            AppendLine($"               Exception Type: {exception.GetType().Name}");
            AppendLine($"               Stack Trace:");
            // Splitting on '\n' and trimming each piece removes trailing '\r' characters and the
            // original indentation. An exception with no stack trace produces an empty array, so
            // no trace lines are written.
            foreach (string line in exception.StackTrace?.Split('\n') ?? [])
            {
                AppendLine($"                 {line.Trim()}");
            }
        }

        AppendLine();

        // The exception is passed through even when it is null, so the logger records the message
        // without exception details in that case.
        _logger.LogError(exception, "Step {StepNumber} ({StepName}) failed: {Error}", stepNumber, stepName, error);
    }

    /// <inheritdoc />
    public void LogTableCreated(string tableName)
    {
        _tablesCreated.Add(tableName);
        // The seventeen-space indent nests each table name two columns deeper than the step detail
        // lines.
        AppendLine($"                 - {tableName}");

        _logger.LogDebug("Table created: {TableName}", tableName);
    }

    /// <inheritdoc />
    public void LogVerificationResult(SchemaVerificationResult result)
    {
        // Counts are printed for six kinds of difference, but the detail block below lists entries
        // only for missing tables, missing columns and type mismatches.
        AppendLine($"               Tables Verified: {result.TablesVerified}");
        AppendLine($"               Missing Tables: {result.MissingTables.Count}");
        AppendLine($"               Missing Columns: {result.MissingColumns.Count}");
        AppendLine($"               Type Mismatches: {result.TypeMismatches.Count}");
        AppendLine($"               Missing Foreign Keys: {result.MissingForeignKeys.Count}");
        AppendLine($"               Missing Indexes: {result.MissingIndexes.Count}");
        AppendLine($"               Missing Primary Keys: {result.MissingPrimaryKeys.Count}");
        AppendLine($"               Status: {(result.IsValid ? "PASSED" : "FAILED")}");

        if (!result.IsValid)
        {
            AppendLine();
            AppendLine(SubSeparator);
            AppendLine("VERIFICATION DETAILS");
            AppendLine(SubSeparator);

            if (result.MissingTables.Count > 0)
            {
                AppendLine("Missing Tables:");
                foreach (string table in result.MissingTables)
                {
                    AppendLine($"  - {table}");
                }
            }

            if (result.MissingColumns.Count > 0)
            {
                AppendLine("Missing Columns:");
                // Each missing column entry is deconstructed into a table and column pair and
                // printed as "table.column".
                foreach ((string table, string column) in result.MissingColumns)
                {
                    AppendLine($"  - {table}.{column}");
                }
            }

            if (result.TypeMismatches.Count > 0)
            {
                AppendLine("Type Mismatches:");
                foreach (SchemaTypeMismatch mismatch in result.TypeMismatches)
                {
                    AppendLine($"  - {mismatch.TableName}.{mismatch.ColumnName}: Expected {mismatch.ExpectedType}, Got {mismatch.ActualType}");
                }
            }

            AppendLine(SubSeparator);
        }

        _logger.LogInformation("Schema verification {Status}: {DifferenceCount} differences found",
            result.IsValid ? "passed" : "failed", result.TotalDifferences);
    }

    /// <inheritdoc />
    public void CompleteCreation(bool success, TimeSpan totalDuration)
    {
        AppendLine();
        AppendLine(Separator);
        AppendLine("CREATION COMPLETE");
        AppendLine(Separator);
        AppendLine($"Total Duration: {totalDuration.TotalSeconds:F3}s");
        // Counts every name passed to LogTableCreated since the last StartCreation, duplicates
        // included.
        AppendLine($"Tables Created: {_tablesCreated.Count}");
        AppendLine($"Result: {(success ? "SUCCESS" : "FAILED")}");
        AppendLine($"Completed: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
        AppendLine(Separator);

        _logger.LogInformation("Database creation {Status} for {DatabaseName} in {Duration:F3}s",
            success ? "succeeded" : "failed", _databaseName, totalDuration.TotalSeconds);
    }

    /// <inheritdoc />
    public async Task<string> WriteLogFileAsync()
    {
        // Get the logs directory using PathHelper
        string logDirectory = Path.Combine(
            PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro),
            "DatabaseCreation");

        // Ensure directory exists
        Directory.CreateDirectory(logDirectory);

        // Clean up old log files (keep last 10)
        CleanupOldLogs(logDirectory, 10);

        // Generate filename with timestamp
        string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The name combines the database name with a seconds-resolution timestamp, so two writes
        // for the same database within one second target the same path and the later one replaces
        // the earlier file.
        string fileName = $"DatabaseCreation_{_databaseName}_{timestamp}.log";
        string filePath = Path.Combine(logDirectory, fileName);

        // Write log content
        await File.WriteAllTextAsync(filePath, _logBuilder.ToString());

        // The buffer is not cleared after writing, so GetLogContent still returns the same text.
        _logger.LogInformation("Database creation log written to: {LogPath}", filePath);

        // The full path is returned so the caller can report or open the saved file.
        return filePath;
    }

    /// <inheritdoc />
    public string GetLogContent()
    {
        return _logBuilder.ToString();
    }

    /// <inheritdoc />
    public List<string> GetTablesCreated()
    {
        // Returns a new list, so changes the caller makes do not affect the recorded names.
        return [.. _tablesCreated];
    }

    /// <summary>
    /// Every report line goes through this helper, so it is the single place where lines reach the
    /// buffer.
    /// </summary>
    private void AppendLine(string text = "")
    {
        _logBuilder.AppendLine(text);
    }

    private static void CleanupOldLogs(string logDirectory, int keepCount)
    {
        // Any failure while listing or sorting is swallowed, so cleanup problems never stop the
        // report from being written.
        try
        {
            var directory = new DirectoryInfo(logDirectory);
            // Only files with the report prefix are considered, and they are sorted newest first
            // by creation time.
            FileInfo[] logFiles = [.. directory.GetFiles("DatabaseCreation_*.log").OrderByDescending(f => f.CreationTime)];

            // Keep only the most recent N log files
            FileInfo[] filesToDelete = [.. logFiles.Skip(keepCount)];

            // Skip(keepCount) leaves the keepCount newest files, and everything after them is
            // deleted. Because cleanup runs before the new file is written, up to eleven reports
            // can exist afterward when keepCount is 10.
            foreach (FileInfo file in filesToDelete)
            {
                try
                {
                    // A file that cannot be deleted is skipped, so the remaining deletions still
                    // run.
                    file.Delete();
                }
                catch
                {
                    // Ignore deletion errors
                }
            }
        }
        catch
        {
            // Ignore cleanup errors
        }
    }
}
