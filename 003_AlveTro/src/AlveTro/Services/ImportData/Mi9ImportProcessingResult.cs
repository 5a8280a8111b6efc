using AlveTro.Common.Extensions;

namespace AlveTro.Services.ImportData
{
    /// <summary>
    /// Result of processing all Mi9 files
    /// </summary>
    public class Mi9ImportProcessingResult
    {
        /// <summary>
        /// Start time is taken when the result object is created, so Elapsed counts from
        /// construction, not from when files are first read.
        /// </summary>
        public Mi9ImportProcessingResult()
        {
            StartTime = DateTime.Now;
        }

        /// <summary>
        /// Record of result per file
        /// </summary>
        public List<Mi9ImportFileProcessingResult> Mi9ImportFileProcessingResults { get; } = [];

        /// <summary>
        /// Start Of Import Process
        /// </summary>
        public DateTime StartTime { get; private set; }

        /// <summary>
        /// End of Import Process
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Files found in import folder/s
        /// </summary>
        public int FilesFound { get; set; }

        /// <summary>
        /// Number of files processed
        /// </summary>
        public int FilesProcessed => Mi9ImportFileProcessingResults.Count;

        /// <summary>
        /// Files that failed to load, along with the reason each one failed
        /// </summary>
        public List<(string FileName, string Reason)> FailedFiles { get; } = [];

        /// <summary>
        /// Total records successfully uploaded / transferred to database
        /// </summary>
        public long RecordImported => Mi9ImportFileProcessingResults.Sum(fr => fr.RecordsImported);

        /// <summary>
        /// Total number of records we read, but could not import
        /// </summary>
        public long RowsLeftOut => Mi9ImportFileProcessingResults.Sum(fr => (long)fr.BadRowData.Count + fr.RejectedRows);

        /// <summary>
        /// File names (not paths) of any files turned away because they were not Mi9 exports
        /// </summary>
        public IEnumerable<string> SkippedFileNames =>
            Mi9ImportFileProcessingResults
                .Where(fr => fr.Skipped)
                .Select(fr => Path.GetFileName(fr.FileName));

        /// <summary>
        /// True when something went wrong that the item data team should know about.
        /// </summary>
        public bool IsIncomplete =>
            FilesFound == 0 ||
            FailedFiles.Count > 0 ||
            RecordImported == 0;

        /// <summary>
        /// The problems found in this import, written so the item data team can
        /// understand them without needing to read C#.
        /// </summary>
        public string ProblemSummary
        {
            get
            {
                // Problems are added in a fixed order: no files, failed files, nothing imported,
                // skipped files, left-out rows, then the totals line.
                List<string> problems = [];

                if (FilesFound == 0)
                {
                    problems.Add("No Mi9 files were found in the import folder.");
                }

                foreach ((string fileName, string reason) in FailedFiles)
                {
                    problems.Add($"{fileName} did not load: {reason}");
                }

                // Only reported when files were found and none failed, so an empty import is not
                // listed again on top of a more specific cause.
                if (FilesFound > 0 && FailedFiles.Count == 0 && RecordImported == 0)
                {
                    problems.Add("No item rows were imported from the files found.");
                }

                // Built once because the count is used again in the totals line below.
                List<string> skipped = SkippedFileNames.ToList();
                if (skipped.Count > 0)
                {
                    problems.Add("Skipped (not an Mi9 export file): " + string.Join(", ", skipped));
                }

                // Counts bad rows plus rejected rows across every file, summed as long so large
                // runs do not overflow int.
                if (RowsLeftOut > 0)
                {
                    problems.Add($"{RowsLeftOut:N0} row(s) could not be read and were left out.");
                }

                // One line that adds the files up, so someone can see at a glance
                // whether anything was found but not loaded.
                problems.Add($"Files found: {FilesFound:N0}. Files loaded: {FilesProcessed - skipped.Count:N0}. Item rows imported: {RecordImported:N0}.");

                // The totals line is always added, so the summary is never empty, even when
                // IsIncomplete is false.
                return string.Join(Environment.NewLine, problems);
            }
        }

        /// <summary>
        /// Class Access unhandled Exceptions
        /// </summary>
        public List<Exception> Exceptions { get; set; }

        /// <summary>
        /// <para>Total elapsed run time, start to finish</para>
        /// </summary>
        public TimeSpan Elapsed => (EndTime ?? DateTime.Now) - StartTime;

        /// <summary>
        /// Null means the table stats were not gathered, and ResultLog then prints "Not Available".
        /// </summary>
        public (int Count, DateTime? LastUpdated)? Mi9PointOfSaleTableStats { get; set; }

        /// <summary>
        /// Log of activity for this run
        /// </summary>
        public string ResultLog =>
            $"""

             Mi9 Import Processing Result:
             Files Found: {FilesFound}
             Files Processed: {FilesProcessed}
             Files Failed: {FailedFiles.Count}{(FailedFiles.Count > 0 ? " (" + string.Join("; ", FailedFiles.Select(f => $"{f.FileName}: {f.Reason}")) + ")" : string.Empty)}
             Records Imported: {RecordImported}
             Rows Left Out: {RowsLeftOut}
             Elapsed Time: {Elapsed}

             Exceptions:
             {(Exceptions != null && Exceptions.Count > 0
                                     ? string.Join(Environment.NewLine, Exceptions.Select((ex, idx) => $"  [{idx + 1}] {ex.Message}"))
                                     : "  None")}

             File Details:
             {string.Join(
                 Environment.NewLine + Environment.NewLine,
                 Mi9ImportFileProcessingResults.Select((fr, idx) =>
                     $"""
                      File [{idx + 1}]: {fr.FileName}
                          Start Time: {fr.StartTime}
                          End Time: {fr.EndTime}
                          Elapsed Time: {fr.Elapsed.ToHumanReadableString()}
                          File Line Count: {fr.FileLineCount:N0}
                          Total Records Processed: {fr.RecordsImported:N0}
                          Skipped (not an Mi9 file): {fr.Skipped}
                          Rows Rejected (unreadable or wrong column count): {fr.RejectedRows:N0}
                          Exceptions: {(fr.Exception != null ? fr.Exception.Message : "None")}
                          Bad Rows: {(fr.BadRowData.Count > 0 ? string.Join(", ", fr.BadRowData) : "None")}
                    """))}

             Mi9 Point Of Sale Table Stats: 
             {(!Mi9PointOfSaleTableStats.HasValue
                             ? "  Not Available"
                             : $"  Row Count = {Mi9PointOfSaleTableStats.Value.Count}, Last Updated = {Mi9PointOfSaleTableStats.Value.LastUpdated}")}

             """;

        /// <summary>
        /// Adds an exception to the Exceptions list.
        /// </summary>
        /// <param name="ex">The exception to be added.</param>
        public void AddException(Exception ex)
        {
            // The list is created on first use, so Exceptions stays null until this is called;
            // ResultLog handles both null and empty.
            Exceptions ??= [];

            // A null exception is ignored, but the list is still created.
            if (ex != null)
            {
                Exceptions.Add(ex);
            }
        }

        /// <summary>
        /// Records a file that could not be loaded, along with the reason, and adds
        /// the exception to the Exceptions list.
        /// </summary>
        /// <param name="fileName">Full path of the file that failed</param>
        /// <param name="ex">The exception that explains the failure</param>
        public void AddFailedFile(string fileName, Exception ex)
        {
            // Only the file name is kept, not the path. ex must not be null, because its Message
            // is read here.
            FailedFiles.Add((Path.GetFileName(fileName), ex.Message));
            AddException(ex);
        }
    }

    /// <summary>
    /// Result of processing for each file in the import folder/s
    /// </summary>
    public class Mi9ImportFileProcessingResult(string fileName = null)
    {
        /// <summary>
        /// Record of bad row data
        /// </summary>
        public List<string> BadRowData { get; set; } = [];

        /// <summary>
        /// Total Number of lines within file
        /// </summary>
        public int FileLineCount { get; set; } = 0;

        /// <summary>
        /// <para>Number of lines imported to SQL Table</para>
        /// </summary>
        public int RecordsImported { get; set; } = 0;

        /// <summary>
        /// Full path of the Mi9 file this result row is about.
        /// </summary>
        public string FileName { get; private set; } = fileName ?? string.Empty;

        /// <summary>
        /// Start of import file process
        /// </summary>
        public DateTime StartTime { get; private set; } = DateTime.Now;

        /// <summary>
        /// End of import file process
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// Exception raised while processing the file
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// <para>Total elapsed run time to process file</para>
        /// </summary>
        public TimeSpan Elapsed => (EndTime ?? DateTime.Now) - StartTime;

        /// <summary>
        /// True when the file was not an Mi9 export and was left out without being read.
        /// </summary>
        public bool Skipped { get; set; }

        /// <summary>
        /// Rows the reader rejected and left out of the import.
        /// </summary>
        public int RejectedRows { get; set; }
    }
}
