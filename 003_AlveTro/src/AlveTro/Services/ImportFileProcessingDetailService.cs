/*
 * Keeps the state of one file's import and routes log text to the injected logger. The state
 * covers the file name, start and end times, match type, record count, bulk-import error details
 * and an exception. Initialize stamps the start time and must run before Finished, which stamps
 * the end time and logs the runtime. ImportProcessingResultService creates one instance per file
 * through a factory and sets the other properties on it.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.DataImport.Enums;
using Microsoft.Extensions.Logging;
using LogLevel = Microsoft.Extensions.Logging.LogLevel;

namespace AlveTro.Services
{
    public class ImportFileProcessingDetailService(ILogger<ImportFileProcessingDetailService> logger)
    {
        public bool BCPDataAlreadyImported { get; set; }

        public string BulkImportProcessingErrorMessage { get; set; }
        public string BulkImportProcessingErrorsFileName { get; set; }
        public bool BulkImportProcessingHasErrors { get; set; }
        public Exception? Exception { get; set; }
        public DateTime FileImportEnd { get; set; }
        public ImportMatchTypeEnum FileImportMatchType { get; set; }
        public DateTime FileImportStart { get; set; }

        public string FileName { get; set; }

        public List<ProcessingLog> ProcessingLogs { get; set; } = [];
        public long RecordCount { get; set; }
        public List<StoreImportResult> StoreImportResults { get; set; } = [];


        /// <summary>
        /// With an exception, the text is logged as an error that carries the exception; without
        /// one, it is logged as information.
        /// </summary>
        public void AddLog(string logText, Exception? ex = null)
        {
            if (ex != null)
            {
                logger.LogError(ex, logText);
            }
            else
            {
                logger.LogInformation(logText);
            }
        }

        /// <summary>
        /// Picks the logger method from the level, and the first argument is not read. Info and any
        /// unlisted level log the text alone, so an exception passed with them is not recorded.
        /// </summary>
        public void AddLog(LogFileType import, Level info, string logText, Exception? ex = null)
        {
            switch (info)
            {
                case Level.Error:
                    logger.LogError(ex, logText);
                    break;
                case Level.Warning:
                    logger.LogWarning(ex, logText);
                    break;
                case Level.Info:
                    logger.LogInformation(logText);
                    break;
                case Level.Verbose:
                    logger.LogDebug(ex, logText);
                    break;
                default:
                    logger.LogInformation(logText);
                    break;
            }
        }

        public void Finished()
        {
            FileImportEnd = DateTime.Now;

            var elapsedTime = FileImportEnd.Subtract(FileImportStart);
            // The h and m specifiers take only the hours and minutes components, so days and
            // seconds are dropped: 1 day 2 hours 5 minutes 40 seconds prints "2 hours 5 minutes".
            var elapsed = string.Format("{0:%h} hours {0:%m} minutes", elapsedTime);

            // The four banner lines are written only when Information logging is enabled.
            var isLogging = logger.IsEnabled(LogLevel.Information);
            if (isLogging)
            {
                var minus = new string('#', 60);
                logger.LogInformation(minus);
                logger.LogInformation("Import Processing Finished");
                logger.LogInformation("Total Import Runtime: {Elapsed}", elapsed);
                logger.LogInformation(minus);
            }
        }

        public void Initialize(string fileName, bool bcpDataAlreadyImported = false)
        {
            BCPDataAlreadyImported = bcpDataAlreadyImported;
            FileName = fileName;
            FileImportStart = DateTime.Now;
        }
    }
}
