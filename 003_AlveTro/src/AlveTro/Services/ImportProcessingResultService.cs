/*
 * Tracks a whole import run as a list of per-file detail objects, plus an overall start, end and
 * exception. ImportFileName_Begin must come first for each file: it creates the list if needed,
 * gets a fresh detail from the injected factory and initializes it. The other ImportFileName_
 * methods find that detail by file name and set fields on it. They do nothing when the list is
 * still null or no name matches.
 */
using AlveTro.DataImport.Enums;

namespace AlveTro.Services
{
    public class ImportProcessingResultService
    {
        private readonly Func<ImportFileProcessingDetailService> _importFileProcessingDetailFactory;

        public ImportProcessingResultService(Func<ImportFileProcessingDetailService> importFileProcessingDetailFactory)
        {
            _importFileProcessingDetailFactory = importFileProcessingDetailFactory;
            // ImportStart is set here and again by each ImportFileName_Begin, so durations count
            // from the most recent file start.
            ImportStart = DateTime.Now;
        }
        

        public Exception? Exception { get; set; }

        /// <summary>
        /// Runs from ImportStart to ImportEnd once completion or an exception has set it; before
        /// that, it runs to the current time.
        /// </summary>
        public TimeSpan ImportDuration
        {
            get
            {
                if (ImportEnd.HasValue)
                {
                    return ImportEnd.Value.Subtract(ImportStart);
                }

                return DateTime.Now.Subtract(ImportStart);
            }
        }

        public DateTime? ImportEnd { get; private set; } = null;

        public List<ImportFileProcessingDetailService>? ImportFileProcessingDetails { get; set; }

        public DateTime ImportStart { get; set; } = DateTime.Now;


        public void ImportFileName_Begin(string fileName)
        {
            ImportFileProcessingDetails ??= [];

            var detail = _importFileProcessingDetailFactory();
            detail.Initialize(fileName);

            ImportFileProcessingDetails.Add(detail);
            // Because ImportStart is reset here, a run of several files reports only the span
            // since the last file began in ImportDuration.
            ImportStart = DateTime.Now;
        }

        public void ImportFileName_Complete(string fileName)
        {
            if (ImportFileProcessingDetails != null)
            {
                ImportEnd = DateTime.Now;

                // Unlike the other lookups, this one also accepts a stored name that contains the
                // argument: a detail named "in/a.txt" matches "a.txt". The first match wins, and
                // only FileImportEnd is set; the detail's Finished is not called.
                var detail = ImportFileProcessingDetails.Where(x => x.FileName == fileName || x.FileName.Contains(fileName))
                    .FirstOrDefault();
                if (detail != null)
                {
                    detail.FileImportEnd = DateTime.Now;
                }
            }
        }

        public void ImportFileName_Exception(string fileName, Exception ex)
        {
            // The exception is stored on the overall result even when no details exist.
            Exception = ex;

            if (ImportFileProcessingDetails != null)
            {
                ImportEnd = DateTime.Now;

                // Only an exact name matches; with duplicate names, only the first detail is
                // updated.
                var detail = ImportFileProcessingDetails.Where(x => x.FileName == fileName).FirstOrDefault();
                if (detail != null)
                {
                    detail.Exception = ex;
                }
            }
        }

        public void ImportFileName_MatchType(string fileName, ImportMatchTypeEnum matchType)
        {
            if (ImportFileProcessingDetails != null)
            {
                var detail = ImportFileProcessingDetails.Where(x => x.FileName == fileName).FirstOrDefault();
                if (detail != null)
                {
                    detail.FileImportMatchType = matchType;
                }
            }
        }

        public void ImportFileName_RecordCount(string fileName, long recordCount)
        {
            if (ImportFileProcessingDetails != null)
            {
                var detail = ImportFileProcessingDetails.Where(x => x.FileName == fileName).FirstOrDefault();
                if (detail != null)
                {
                    detail.RecordCount = recordCount;
                }
            }
        }

        public ImportFileProcessingDetailService? ImportFileProcessingDetail(string fileName)
        {
            if (ImportFileProcessingDetails != null)
            {
                return ImportFileProcessingDetails.Where(x => x.FileName == fileName).FirstOrDefault();
            }

            return null;
        }
    }
}
