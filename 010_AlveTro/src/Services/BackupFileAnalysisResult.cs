using AlveTro.Common.Services;

namespace AlveTro.Services
{
    /// <summary>
    /// Result of analyzing a backup file (supports both .json and .zip formats)
    /// </summary>
    public class BackupFileAnalysisResult
    {
        /// <summary>
        /// Indicates if the analysis was successful
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// The path to the JSON metadata file (either the original file or extracted from ZIP)
        /// </summary>
        public string JsonFilePath { get; set; } = string.Empty;

        /// <summary>
        /// The JSON content (for convenience, to avoid reading the file multiple times)
        /// </summary>
        public string JsonContent { get; set; }

        /// <summary>
        /// Indicates if the file was a ZIP that was extracted
        /// </summary>
        public bool WasExtractedFromZip { get; set; }

        /// <summary>
        /// If extracted from ZIP, the path to the temp directory containing extracted files
        /// </summary>
        public string TempDirectory { get; set; }

        /// <summary>
        /// The format version of the backup
        /// </summary>
        public BackupFormatVersion FormatVersion { get; set; }

        /// <summary>
        /// Error message if analysis failed
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Exception if one occurred
        /// </summary>
        public Exception Exception { get; set; }
    }
}
