using AlveTro.Common.Extensions;

namespace AlveTro.Helper;

/// <summary>
/// <para>Helper helps with BCP processing</para>
/// <para>E.g. creating split files</para>
/// </summary>
public static class BCPImportFileHelper
{
    const char CR = '\r';
    const char LF = '\n';
    const char NULL = (char)0;

    /// <summary>
    /// Determine the number of lines in a file efficiently.
    /// </summary>
    /// <param name="fileName">The full path of the file.</param>
    /// <returns>The number of lines in the file.</returns>
    public static long CountFileLines(string fileName)
    {
        // A missing file counts as zero lines rather than throwing.
        long count = 0;
        if (!File.Exists(fileName))
            return count;

        // Reads the file in 1 MiB blocks so a large file is never held in memory whole.
        byte[] buffer = new byte[1048576];
        // Char count newline
        char cc = NULL;
        // Char read newline
        char rc = NULL;

        try
        {
            using FileStream fs = File.OpenRead(fileName);
            int len;
            while ((len = fs.Read(buffer, 0, buffer.Length)) > 0)
            {
                int i = 0;
                // Steps four bytes at a time once the newline byte is known. Until then, i -= 3
                // makes each pass advance by one byte, so the first CR or LF is found exactly.
                for (; i <= len - 4; i += 4)
                {
                    rc = (char)buffer[i];
                    // Only the first line-break byte seen is counted after that, so a CRLF file
                    // counts its CRs and is not doubled. For "a\r\nb\r\n" the byte is '\r' and the
                    // count is 2.
                    if (cc != NULL)
                    {
                        if (rc == cc)
                            count++;
                        rc = (char)buffer[i + 1];
                        if (rc == cc)
                            count++;
                        rc = (char)buffer[i + 2];
                        if (rc == cc)
                            count++;
                        rc = (char)buffer[i + 3];
                        if (rc == cc)
                            count++;
                    }
                    else
                    {
                        if (rc == LF || rc == CR)
                        {
                            // Found the newline char
                            cc = rc;
                            count++;
                        }
                        i -= 3;
                    }
                }

                // Handles the 0 to 3 bytes left over when the block length is not a multiple of
                // four.
                for (; i < len; i++)
                {
                    rc = (char)buffer[i];
                    if (cc != NULL)
                    {
                        if (rc == cc)
                            count++;
                    }
                    else if (rc == LF || rc == CR)
                    {
                        // Found the newline char
                        cc = rc;
                        count++;
                    }
                }
            }

            // rc holds the last byte read. If it is not a line break, the final line has no
            // terminator and is still counted, so "a\nb" gives 2.
            if (rc != LF && rc != CR && rc != NULL)
            {
                // Plus non-empty last line
                count++;
            }
        }
        catch (Exception) { }

        // Any read error is swallowed, and the count reached so far is returned.
        return count;
    }

    /// <summary>
    /// Asynchronously calculate the number of lines in a file.
    /// </summary>
    /// <param name="fileName">The full path of the file.</param>
    /// <returns>The number of lines in the file.</returns>
    public static async Task<long> CountFileLinesAsync(string fileName)
    {
        // Runs the blocking count on the thread pool.
        return await Task.Run(() => CountFileLines(fileName));
    }

    /// <summary>
    /// Create a test file from the first two tab-separated columns of each line of the input file
    /// </summary>
    public static void CreateTestFile(
        string inFileName,
        string outFileName,
        bool newFile
    )
    {
        // Every line needs at least two tab-separated columns, or indexing [1] throws.
        List<string> skus = File.ReadLines(inFileName).Select(x => x.Split('\t')[0] + "\t" + x.Split('\t')[1]).ToList();

        // True overwrites the output file, and false appends to it.
        if (newFile)
            File.WriteAllLines(outFileName, skus);
        else
            File.AppendAllLines(outFileName, skus);
    }
}

/// <summary>
/// <para>Importer of file, splits and imports as required</para>
/// </summary>
public class BCPImportFileSplitter
{
    /// <summary>
    /// List of Files Created by Splitter
    /// </summary>
    public List<string> FilesCreated { get; private set; } = [];

    /// <summary>
    /// <para>Collection of raw file lines</para>
    /// </summary>
    IEnumerable<string> AllLinesToWrite { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Callback for percentage complete while processing
    /// </summary>
    readonly Action<double> PercentComplete;

    /// <summary>
    /// Callback for updating status panel
    /// </summary>
    readonly Action<string> StatusUpdate;

    /// <summary>
    /// <para>Construct Splitter with Defaults</para>
    /// </summary>
    public BCPImportFileSplitter(
        string fileName,
        bool hasHeaderLine,
        Action<string> statusUpdate,
        Action<double> percentComplete,
        long maxLinesPerOutFile = 100000)
    {
        StatusUpdate = statusUpdate;
        PercentComplete = percentComplete;
        FileToSplit = fileName;
        HasHeaderLine = hasHeaderLine;
        MaximumLinesPerFile = maxLinesPerOutFile;
    }

    /// <summary>
    /// FilesCreated Temp File Path
    /// </summary>
    public static string TempFilePath => Path.GetTempPath();

    /// <summary>
    /// System.Exception if Class has one
    /// </summary>
    public Exception Exceptionx { get; private set; } = null;

    /// <summary>
    /// <para>File to Split</para>
    /// </summary>
    public string FileToSplit { get; private set; }

    /// <summary>
    /// <para>Import has a Header line</para>
    /// </summary>
    public bool HasHeaderLine { get; private set; }

    /// <summary>
    /// Total line count within file
    /// </summary>
    public decimal ImportFileLineCount { get; set; } = 0;

    /// <summary>
    /// LinesPerFile calculated from ImportFileLineCount and NumFilesToCreate
    /// </summary>
    public int LinesPerFile
    {
        get
        {
            try
            {
                // Example: 250,000 lines with a maximum of 100,000 gives 3 files and 83,333.33
                // lines each, rounded to 83,334. Adding 1 after flooring makes sure the remainder
                // still fits.
                decimal file = ImportFileLineCount / (decimal)NumFilesToCreate;
                if (file <= MaximumLinesPerFile)
                    return Convert.ToInt32(Math.Floor(file) + 1);
            }
            catch (Exception) { }
            // Falls back to the maximum when the even share exceeds it or the calculation throws.
            return Convert.ToInt32(MaximumLinesPerFile);
        }
    }

    /// <summary>
    /// <para>Maximum Lines Per Import File</para>
    /// </summary>
    public decimal MaximumLinesPerFile { get; private set; }

    /// <summary>
    /// <para>Calculated Number of files to create</para>
    /// </summary>
    public int NumFilesToCreate
    {
        get
        {
            try
            {
                // Example: 250,000 / 100,000 floors to 2, and adding 1 gives 3. An exact multiple
                // still adds one more file.
                return Convert.ToInt32(Math.Floor(System.Convert.ToDecimal(ImportFileLineCount) / System.Convert.ToDecimal(MaximumLinesPerFile))) + 1;
            }
            catch (Exception)
            {
                // Used when the division throws, for example when the maximum is zero, so at least
                // one file is planned.
                return 1;
            }
        }
    }

    /// <summary>
    /// Determine if validation is completed and we are ready to process file/s
    /// </summary>
    public bool ReadyToProcess
    {
        get
        {
            // Reading this property has side effects. It deletes earlier MMIMPORT temp files and
            // sets ImportFileLineCount.
            if (CleanupTempFilePath())
            {
                if (File.Exists(FileToSplit))
                {
                    ImportFileLineCount = BCPImportFileHelper.CountFileLines(FileToSplit);
                    if (ImportFileLineCount > 0)
                    {
                        if (NumFilesToCreate > 0)
                        {
                            return true;
                        }
                    }
                    else Exceptionx = new Exception($"No Lines found in File '{FileToSplit}'");
                }
                else Exceptionx = new Exception($"File Not Found '{FileToSplit}'");

            }
            else Exceptionx ??= new Exception($"Cleanup of TempPath '{TempFilePath}' Failed.");
            return false;
        }
    }

    /// <summary>
    /// <para>Remove any Previous Temp Files</para>
    /// <para>Uses Common FileExtension</para>
    /// </summary>
    public static bool CleanupTempFilePath()
    {
        // Removes only top-level files matching MMIMPORT*.* in the temp folder and leaves folders
        // in place.
        return FileExtension.TryDelete(
            TempFilePath,
            "MMIMPORT*.*",
            SearchOption.TopDirectoryOnly,
            false  // Delete files only, not folders
            );
    }

    /// <summary>
    /// <para>Save File Section by Section</para>
    /// </summary>
    public void SplitSourceFileToMultiples()
    {
        // Reset so the list names only the files made by this run.
        FilesCreated = [];

        AllLinesToWrite = ReadFile(FileToSplit);

        if (!AllLinesToWrite.Any())
            return;

        // The first line is kept as the header, but it is written out only when HasHeaderLine is
        // true.
        string header = AllLinesToWrite.First();

        var totalFileList = Enumerable.Range(1, NumFilesToCreate).ToList();

        foreach (int fileNumber in totalFileList)
        {
            int File = totalFileList.IndexOf(fileNumber) + 1;
            StatusUpdate($"Creating Temporary Split File {File} of {totalFileList.Max()}");

            double percentageComplete = System.Convert.ToDouble(System.Math.Floor(System.Convert.ToDecimal(File / totalFileList.Max()))) * 100;
            PercentComplete(percentageComplete);
            WriteItemsToNewFile(header: header, fileNumber: fileNumber);
        }
    }

    /// <summary>
    /// <para>Read all Lines into List or fallback to ReadAllLines</para>
    /// </summary>
    IEnumerable<string> ReadFile(string filePath)
    {
        try
        {
            // The whole file is loaded into a list so each output file can Skip and Take from it
            // without re-reading the source.
            return File.ReadLines(filePath).ToList();
        }
        catch (OutOfMemoryException)
        {
            return File.ReadAllLines(filePath);
        }
    }

    /// <summary>
    /// <para>Write Part Of File To Import</para>
    /// </summary>
    void WriteItemsToNewFile(string header, int fileNumber)
    {
        FileInfo fileInfo = new FileInfo(FileToSplit);

        string file = Path.Combine(TempFilePath, $"MMIMPORT-{fileNumber}{Path.GetExtension(fileInfo.Name)}");

        int newFileHdr = HasHeaderLine ? 1 : 0;

        // The offset skips the source header once. With a header and 83,334 lines per file, file 2
        // starts at index 83,335.
        int start = (fileNumber - 1) * LinesPerFile + newFileHdr;

        var fileLines = AllLinesToWrite.Skip(start).Take(LinesPerFile).ToList();

        // An empty slice writes no file and is not added to FilesCreated.
        if (fileLines.Count == 0)
            return;

        if (HasHeaderLine)
            fileLines.Insert(0, header);

        // remove last empty line as already end of line
        fileLines[fileLines.Count - 1] = fileLines.Last().Replace(Environment.NewLine, string.Empty);
        // Each output file holds at most LinesPerFile data lines, plus the header when there is
        // one.
        File.WriteAllLines(file, fileLines);
        // Files are listed in ascending file-number order.
        FilesCreated.Add(file);
    }
}
