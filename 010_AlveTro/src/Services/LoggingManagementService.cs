/*
 * Deletes the desktop log files and rebuilds the static Serilog logger: it flushes and closes the
 * global logger, deletes matching files one by one, then builds a new logger from the injected
 * factory, or a debug-output logger if that fails.
 */
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using System.Threading.Tasks;
using System.IO;
using Serilog.Events;

namespace AlveTro.Services;

public class LoggingManagementService : ILoggingManagementService
{
    private readonly ILogger<LoggingManagementService> _logger;
    private readonly Func<LoggerConfiguration> _getLoggerConfiguration;

    public LoggingManagementService(ILogger<LoggingManagementService> logger, Func<LoggerConfiguration> getLoggerConfiguration)
    {
        _logger = logger;
        _getLoggerConfiguration = getLoggerConfiguration;
    }

    public async Task ClearLogFileAsync()
    {
        _logger.LogInformation("Attempting to delete log files...");

        // Closing the global logger first releases the log files it writes to, so they can be
        // deleted.
        await Log.CloseAndFlushAsync();

        try
        {
            string logDirectory = PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.Desktop);

            if (Directory.Exists(logDirectory))
            {
                // Only files matching this pattern go; a missing directory skips deletion but
                // still rebuilds the logger.
                string[] logFiles = Directory.GetFiles(logDirectory, "AlveTro-*.log");
                foreach (string file in logFiles)
                {
                    try
                    {
                        File.Delete(file);
                        _logger.LogDebug("Deleted log file: {LogFile}", file);
                    }
                    catch (Exception ex)
                    {
                        // A file that can't be deleted is logged and skipped, so the remaining
                        // files are still tried.
                        _logger.LogWarning(ex, "Could not delete log file: {LogFile}", file);
                    }
                }
            }


            Log.Logger = _getLoggerConfiguration().CreateLogger();

            _logger.LogInformation("Log files deleted and logger re-initialized successfully.");
        }
        catch (Exception ex)
        {
            // Fallback keeps Log.Logger usable after the closed one.
            Log.Logger = new LoggerConfiguration()
                .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            _logger.LogError(ex, "Failed to re-initialize the logger after deleting the files.");
        }
    }
}
