/*
 * Reads a POS load text file into a header, a list of detail lines and a trailer, choosing each
 * record by the first three characters of its line. LoadDocumentAsync is the only shown path that
 * fills the private path and the lists. It streams the file, reports progress through an optional
 * callback, records failed lines in ImportErrors and unknown ones in SkippedLines, and wraps the
 * document or an outer exception in a Result. After loading, the record counts decide LoadSuccess,
 * and the header's member number and date build ProperFileName, which HasProperName compares with
 * the real path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace AlveTro.Common.Models.DRAVEZA.POSLoad
{
    public class DRAVEZA_POSLoad_010
    {
        /// <summary>
        /// The path passed to LoadDocumentAsync; FileDate's fallback, ProperFileName and
        /// HasProperName all use it.
        /// </summary>
        private string initialFileName;
        private string SubDirectoryName = "POSLoad";

        /// <summary>
        /// Counts the details plus one each for header and trailer, e.g. 10 details with both gives
        /// 12; if Details is null the whole sum is null and yields 0.
        /// </summary>
        public int RecordsLoaded => (Details?.Count
            + (Header != null ? 1 : 0)
            + (Trailer != null ? 1 : 0)) ?? 0;

        public int ExpectedRecords => Trailer?.TotalRecords ?? 0;
        /// <summary>
        /// With no trailer both counts can be 0, so a file with none of the known line types still
        /// compares equal.
        /// </summary>
        public bool LoadSuccess => this.RecordsLoaded == this.ExpectedRecords;

        /// <summary>
        /// Zeros are trimmed before whitespace, so "00123" gives "123" but " 0012" keeps its zeros
        /// and gives "0012".
        /// </summary>
        public string? MemberNumber => Header?.MemberNumber?.TrimStart('0').Trim();
        /// <summary>
        /// Without detail lines this returns the full initial path, not just its name; the built
        /// name has no extension.
        /// </summary>
        public string ProperFileName => (Details != null && Details.Count > 0) ? $"POSLoad_{this.MemberNumber}_{FileDate:yyyyMMdd-HHmmss}" : initialFileName;
        public DateTime FileDate
        {
            get
            {
                if (Header?.Date != null && Header?.Time != null)
                    return Header.Date + Header.Time;

                // Use file creation date when H01 date/time is missing
                if (!string.IsNullOrEmpty(initialFileName) && File.Exists(initialFileName))
                    return new FileInfo(initialFileName).CreationTime;

                // This fixed fallback date also ends up in ProperFileName.
                return new DateTime(2000, 1, 1);
            }
        }

        /// <summary>
        /// True only for a parent directory ending in "POSLoad" in any case, together with a file
        /// name that equals ProperFileName case-sensitively; an empty directory from a bare file
        /// name fails like null.
        /// </summary>
        public bool HasProperName
        {
            get
            {
                // Check directory is named "POSLoad"
                var directory = Path.GetDirectoryName(this.initialFileName);
                if (directory == null || !directory.EndsWith(this.SubDirectoryName, StringComparison.OrdinalIgnoreCase))
                    return false;

                // Then check filename matches expected proper name
                var fileName = Path.GetFileName(this.initialFileName);
                return fileName.Equals(this.ProperFileName, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// A lineLimit of 0 reads to the end; a positive value stops after that many lines and also
        /// becomes the progress denominator.
        /// </summary>
        public static async Task<Result<DRAVEZA_POSLoad_010>> LoadDocumentAsync(string filePath, Action<string?>? setSplashScreenState, int lineLimit = 0)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    setSplashScreenState?.Invoke("File Not Found");
                    await Task.Delay(1000);
                    return Result<DRAVEZA_POSLoad_010>.Failure(new FileNotFoundException("File Not Found", filePath));
                }

                var doc = new DRAVEZA_POSLoad_010
                {
                    initialFileName = filePath,
                    Details = []
                };

                using (var reader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous)))
                {
                    // An empty file with no limit gives 0 here, but the loop ends on the first
                    // null line before any division.
                    long totalLength = lineLimit > 0 ? lineLimit : reader.BaseStream.Length;
                    double lastReportedProgress = -1;
                    var fileName = Path.GetFileName(filePath);

                    // Process lines as they flow through instead of loading all into memory
                    int linesRead = 0;
                    while (lineLimit == 0 || linesRead < lineLimit)
                    {
                        var line = await reader.ReadLineAsync();
                        if (line == null)
                            break;

                        linesRead++;

                        // Calculate progress based on lines processed if lineLimit is set, otherwise byte position
                        double currentProgress;
                        // With lineLimit 200, ten lines give 5%; byte progress uses the stream
                        // position, which moves in buffer-sized steps rather than per line.
                        if (lineLimit > 0)
                            currentProgress = ((double)linesRead / lineLimit) * 100;
                        else
                            currentProgress = ((double)reader.BaseStream.Position / totalLength) * 100;

                        // Report progress every 5% increment without building up task queue
                        if (currentProgress - lastReportedProgress >= 5 || currentProgress == 100)
                        {
                            await Task.Run(() => setSplashScreenState?.Invoke($"Processing {fileName} {currentProgress:0}%"));
                            lastReportedProgress = currentProgress;
                            // Yield to allow progress updates to be processed
                            await Task.Delay(1);
                        }

                        // Process immediately after reading
                        try
                        {
                            // A line shorter than three characters, including an empty one, throws
                            // here and is recorded by the catch below instead of stopping the
                            // load.
                            var lineType = line[..3];

                            switch (lineType)
                            {
                                case "FM1":// Fuel Message
                                    var fm1Detail = new DRAVEZA_POSLoad_010_Detail(line);
                                    doc.Details.Add(fm1Detail);
                                    break;

                                // A later H01 or T01 line replaces an earlier one rather than
                                // adding to it.
                                case "H01":// Header
                                    doc.Header = new DRAVEZA_POSLoad_010_Header(line);
                                    break;

                                case "T01":// Trailer
                                    doc.Trailer = new DRAVEZA_POSLoad_010_Trailer(line);
                                    break;

                                default:
                                    // Created only on the first unknown line, so SkippedLines
                                    // stays null when nothing is skipped.
                                    doc.SkippedLines ??= [];
                                    doc.SkippedLines.Add(line);
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            setSplashScreenState?.Invoke("Failed to process line: " + line + ". Error: " + ex.Message);
                            // The loop continues after a failed line; each failure also waits two
                            // seconds.
                            doc.ImportErrors.Add("Failed to process line: " + line + ". Error: " + ex.Message);
                            await Task.Delay(2000);
                        }
                    }
                }

                // Success is returned even when lines failed, so callers check ImportErrors and
                // LoadSuccess.
                return Result<DRAVEZA_POSLoad_010>.Success(doc);
            }
            catch (Exception ex)
            {
                // Reached for errors outside per-line parsing, such as opening or reading the
                // file.
                setSplashScreenState?.Invoke("Error Processing File. Error: " + ex.Message);
                await Task.Delay(2000);
                return Result<DRAVEZA_POSLoad_010>.Failure(ex);
            }
        }

        /// <summary>
        /// Null until an H01 line is parsed; likewise, Trailer needs a T01 line.
        /// </summary>
        public DRAVEZA_POSLoad_010_Header Header { get; set; }
        public List<DRAVEZA_POSLoad_010_Detail> Details { get; set; }
        public List<string> ImportErrors { get; set; } = [];
        public List<string>? SkippedLines { get; set; }
        public int SkippedLineCount => this.SkippedLines?.Count ?? 0;

        public DRAVEZA_POSLoad_010_Trailer Trailer { get; set; }
    }
}
