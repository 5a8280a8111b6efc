using System.Text;
using AlveTro.CloudSync.Models;
using Microsoft.Extensions.Logging;

namespace AlveTro.CloudSync.Services;

/// <summary>
/// Provides error logging functionality for cloud sync operations.
/// Creates detailed log files when sync operations fail for later analysis.
/// </summary>
public class SyncErrorLogger
{
    /// <summary>
    /// Only used for the console log; failure details go to the files written under _logDirectory.
    /// </summary>
    private readonly ILogger<SyncErrorLogger> _logger;
    private readonly string _logDirectory;
    
    /// <summary>
    /// Initializes a new instance of the SyncErrorLogger.
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="logDirectory">Optional custom log directory. Defaults to ProgramData/AlveTro/SyncLogs</param>
    public SyncErrorLogger(ILogger<SyncErrorLogger> logger, string? logDirectory = null)
    {
        _logger = logger;
        // A null argument falls back to the machine-wide application data folder, so every user on
        // the machine shares one log directory.
        _logDirectory = logDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "AlveTro",
            "SyncLogs"
        );
        
        // Ensure log directory exists
        Directory.CreateDirectory(_logDirectory);
    }
    
    /// <summary>
    /// Logs detailed error information for a failed sync operation.
    /// Writes each unsuccessful table with its failure time, duration, failure phase,
    /// error message and stack trace.
    /// </summary>
    /// <param name="results">List of table sync results to analyze</param>
    /// <param name="vendorName">Name of the vendor for the log file prefix</param>
    /// <param name="additionalContext">Optional additional context to include in the log</param>
    public async Task LogSyncFailuresAsync(
        List<TableSyncResult> results,
        string vendorName,
        string? additionalContext = null)
    {
        // An empty results list yields no failures and returns without creating a file.
        var failures = results.Where(r => !r.Success).ToList();

        if (!failures.Any())
        {
            _logger.LogDebug("No failures to log for vendor {Vendor}", vendorName);
            return;
        }
        
        // Everything that touches the file system sits in the try block, so a write failure is
        // reported through the logger instead of escaping to the caller.
        try
        {
            var timestamp = DateTime.Now;
            // The file name has one-second resolution, so two failing runs for the same vendor
            // within one second produce the same path and the later write replaces the earlier
            // file. A vendor name containing characters that are invalid in paths makes the write
            // throw, which the catch block then logs.
            var fileName = $"SyncErrors_{vendorName}_{timestamp:yyyyMMdd_HHmmss}.log";
            var filePath = Path.Combine(_logDirectory, fileName);
            
            var content = new StringBuilder();
            content.AppendLine("=".PadRight(80, '='));
            content.AppendLine($"SYNC ERROR LOG - {vendorName}");
            content.AppendLine("=".PadRight(80, '='));
            content.AppendLine($"Timestamp: {timestamp:yyyy-MM-dd HH:mm:ss}");
            // This prints failures over all results, for example "2/5" when two of five tables
            // failed.
            content.AppendLine($"Failed Tables: {failures.Count}/{results.Count}");
            
            if (!string.IsNullOrEmpty(additionalContext))
            {
                content.AppendLine($"Context: {additionalContext}");
            }
            
            content.AppendLine("=".PadRight(80, '='));
            content.AppendLine();

            foreach (var failure in failures)
            {
                content.AppendLine($"TABLE: {failure.TableName}");
                // The failure time is labelled UTC while the header timestamp uses local time, so
                // the two can differ by the machine's offset.
                content.AppendLine($"  Failure Time: {failure.FailureTimestamp:yyyy-MM-dd HH:mm:ss} UTC");
                content.AppendLine($"  Duration Before Failure: {failure.Duration}");
                content.AppendLine($"  Failure Phase: {failure.FailurePhase ?? "Unknown"}");
                content.AppendLine($"  Error Message: {failure.ErrorMessage}");
                
                if (!string.IsNullOrEmpty(failure.StackTrace))
                {
                    content.AppendLine("  Stack Trace:");
                    // Splitting on '\n' and trimming each piece also removes the '\r' left over
                    // from CRLF line endings and any leading indentation before the fixed
                    // four-space prefix is applied.
                    foreach (var line in failure.StackTrace.Split('\n'))
                    {
                        content.AppendLine($"    {line.Trim()}");
                    }
                }
                
                content.AppendLine();
                content.AppendLine("-".PadRight(80, '-'));
                content.AppendLine();
            }
            
            // WriteAllTextAsync creates the file or overwrites an existing one.
            await File.WriteAllTextAsync(filePath, content.ToString());
            
            _logger.LogInformation(
                "Logged {FailureCount} sync failures to {FilePath}",
                failures.Count,
                filePath
            );
        }
        catch (Exception ex)
        {
            // Don't let logging errors break the sync process
            _logger.LogError(ex,
                "Failed to write sync error log for vendor {Vendor}",
                vendorName
            );
        }
    }
    
    /// <summary>
    /// Logs detailed error information for a failed multi-vendor sync operation.
    /// </summary>
    /// <param name="result">Multi-vendor sync result containing all vendor results</param>
    /// <param name="additionalContext">Optional additional context to include in the log</param>
    public async Task LogMultiVendorFailuresAsync(
        MultiVendorSyncResult result,
        string? additionalContext = null)
    {
        // Unlike the single-vendor method, this one always writes a file, even when no vendor has
        // a failure; in that case the file holds only the header.
        var timestamp = DateTime.Now;
        var fileName = $"SyncErrors_MultiVendor_{timestamp:yyyyMMdd_HHmmss}.log";
        var filePath = Path.Combine(_logDirectory, fileName);
        
        try
        {
            var content = new StringBuilder();
            content.AppendLine("=".PadRight(80, '='));
            content.AppendLine("MULTI-VENDOR SYNC ERROR LOG");
            content.AppendLine("=".PadRight(80, '='));
            content.AppendLine($"Timestamp: {timestamp:yyyy-MM-dd HH:mm:ss}");
            content.AppendLine($"Total Duration: {result.TotalDuration}");
            content.AppendLine($"Total Tables: {result.TotalTableCount}");
            content.AppendLine($"Failed Tables: {result.FailedTableCount}");
            content.AppendLine($"Successful Tables: {result.SuccessfulTableCount}");
            
            if (!string.IsNullOrEmpty(additionalContext))
            {
                content.AppendLine($"Context: {additionalContext}");
            }
            
            content.AppendLine("=".PadRight(80, '='));
            content.AppendLine();

            // Vendors with no failing tables are left out of the body, but they are still counted
            // in the totals in the header.
            foreach (var (vendorName, tableResults) in result.VendorResults)
            {
                var failures = tableResults.Where(r => !r.Success).ToList();
                
                if (failures.Any())
                {
                    content.AppendLine($"VENDOR: {vendorName}");
                    content.AppendLine($"  Failed: {failures.Count}/{tableResults.Count} tables");
                    content.AppendLine();

                    foreach (var failure in failures)
                    {
                        content.AppendLine($"  TABLE: {failure.TableName}");
                        content.AppendLine($"    Failure Time: {failure.FailureTimestamp:yyyy-MM-dd HH:mm:ss} UTC");
                        content.AppendLine($"    Duration: {failure.Duration}");
                        content.AppendLine($"    Phase: {failure.FailurePhase ?? "Unknown"}");
                        content.AppendLine($"    Error: {failure.ErrorMessage}");
                        content.AppendLine();
                    }

                    content.AppendLine("-".PadRight(80, '-'));
                    content.AppendLine();
                }
            }
            
            await File.WriteAllTextAsync(filePath, content.ToString());
            
            _logger.LogInformation("Logged multi-vendor sync failures to {FilePath}", filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to write multi-vendor sync error log");
        }
    }
    
    /// <summary>
    /// Gets the path where sync error logs are stored.
    /// </summary>
    public string GetLogDirectory()
    {
        return _logDirectory;
    }
    
    /// <summary>
    /// Cleans up old log files (older than specified days).
    /// </summary>
    /// <param name="olderThanDays">Delete logs older than this many days (default: 30)</param>
    public async Task CleanupOldLogsAsync(int olderThanDays = 30)
    {
        try
        {
            // A negative olderThanDays moves the cutoff into the future, which would make every
            // matching log eligible for deletion.
            var cutoffDate = DateTime.Now.AddDays(-olderThanDays);
            // The pattern only matches files this class writes, so other files in the directory
            // are left alone.
            var logFiles = Directory.GetFiles(_logDirectory, "SyncErrors_*.log");
            var deletedCount = 0;
            
            foreach (var file in logFiles)
            {
                var fileInfo = new FileInfo(file);
                // The check uses the file's creation time, not its last-write time.
                if (fileInfo.CreationTime < cutoffDate)
                {
                    // If a delete throws, the loop ends and the files that were not yet checked
                    // are kept; the count of files already deleted is lost, because the catch only
                    // logs a warning.
                    await Task.Run(() => File.Delete(file));
                    deletedCount++;
                }
            }
            
            if (deletedCount > 0)
            {
                _logger.LogInformation(
                    "Cleaned up {Count} old sync error log files (older than {Days} days)",
                    deletedCount,
                    olderThanDays
                );
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to cleanup old sync error logs");
        }
    }
}
