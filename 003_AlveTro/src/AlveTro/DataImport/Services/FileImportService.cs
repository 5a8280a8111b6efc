/*
 * Imports one file into a SQL Server staging table described by a FileImportDefinition.
 * ImportFileAsync gets a reader from the factory and reads the headers. It renames them through
 * ResolveHeaders and checks them with ValidateHeaders, rejecting the file before any database work
 * if too few match. Otherwise it recreates the table from the cleaned names, loads every row into
 * memory as a DataTable, and hands it to BulkImportAsync for batched SqlBulkCopy writes.
 * Exceptions from any step are caught and returned in the FileImportResult rather than thrown, and
 * result.Stop() is called on every return path.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using AlveTro.Common;
using AlveTro.Common.Helper;
using AlveTro.Common.Services;
using AlveTro.DataImport.Abstractions;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Models.FileImport;

namespace AlveTro.DataImport.Services;

/// <summary>
/// Generic file import engine driven by <see cref="FileImportDefinition"/>.
/// 
/// Flow:
///   1. Read the header row with the reader for the definition's reader type.
///   2. Resolve each header against the definition's alias map (also mapping "H0"/"H1"...
///      history columns) and apply <see cref="FileImportDefinition.CleaningRules"/> for the
///      final table column names.
///   3. Validate the match against the definition's expected columns.
///   4. Drop/recreate the target import table with all columns as NVARCHAR(MAX).
///   5. Read the file into a <see cref="DataTable"/> with progress, then bulk insert it with
///      retry using <see cref="FileImportDefinition.BulkCopyBatchSize"/> and
///      <see cref="FileImportDefinition.MaxRetries"/>.
/// </summary>
public class FileImportService : IFileImportService
{
    private readonly IConnectionStringProvider _connectionStringProvider;
    private readonly IFileReaderFactory _fileReaderFactory;
    private readonly ILogger<FileImportService> _logger;

    public FileImportService(
        IConnectionStringProvider connectionStringProvider,
        IFileReaderFactory fileReaderFactory,
        ILogger<FileImportService> logger)
    {
        _connectionStringProvider = connectionStringProvider;
        _fileReaderFactory = fileReaderFactory;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<FileImportResult> ImportFileAsync(
        FileImportDefinition definition,
        string fileName,
        Action<string>? onStatus = null,
        Action<SetSplashScreenProgressEventArgs>? onProgress = null,
        CancellationToken cancellationToken = default)
    {
        // The result is created before the try, so a failure in GetReader or in the header read is
        // still reported with the file and table name filled in.
        var result = new FileImportResult { FileName = fileName, ImportTableName = definition.ImportTableName };

        try
        {
            var reader = _fileReaderFactory.GetReader(definition.ReaderType);

            onStatus?.Invoke($"Inspecting file {Path.GetFileName(fileName)}...");
            var rawHeaders = await reader.ReadHeadersAsync(fileName);

            // --- Header resolution + validation -------------------------------
            var resolvedHeaders = ResolveHeaders(definition, rawHeaders);
            // Validation compares resolved names, before cleaning rules are applied, so SourceName
            // values and alias targets are matched in their uncleaned form while the table later
            // gets the cleaned form.
            var match = ValidateHeaders(definition, resolvedHeaders);
            result.HeaderMatch = match;

            // The report is written before the validity check, so a rejected file also leaves its
            // column report behind.
            if (definition.WriteColumnMatchReport)
            {
                WriteColumnReport(definition, match);
            }

            // Rejection returns before any connection is opened, so an import table left by an
            // earlier run is not touched.
            if (!match.IsValid)
            {
                _logger.LogWarning(
                    "File {FileName} rejected for {DefinitionName}: matched {MatchCount} of {RequiredCount} required columns (header validation failed)",
                    Path.GetFileName(fileName), definition.Name, match.MatchCount, definition.MinimumHeaderMatchCount);

                result.Exception = new InvalidOperationException(
                    $"File does not match {definition.Name} format. " +
                    $"Matched {match.MatchCount} of {definition.MinimumHeaderMatchCount} required columns.");
                result.Stop();
                return result;
            }

            _logger.LogInformation(
                "File {FileName} validated as {DefinitionName}: {MatchCount}/{ExpectedCount} columns matched",
                Path.GetFileName(fileName), definition.Name, match.MatchCount, match.ExpectedCount);

            // --- Create import table ------------------------------------------
            onStatus?.Invoke($"Creating import table [{definition.ImportTableName}]...");

            var cleanedHeaders = resolvedHeaders
                .Select(h => definition.CleaningRules.Clean(h))
                .ToList();

            var createSql = GenerateCreateTableSql(definition.ImportTableName, cleanedHeaders);

            // This connection only drops and recreates the table and is disposed before the file
            // is read; the bulk upload opens its own connection.
            await using (var conn = new SqlConnection(_connectionStringProvider.ActiveConnectionString))
            {
                await conn.OpenAsync(cancellationToken);
                await ExecuteAsync(conn, MeltaNex.DropTableIfExistsSQL(definition.ImportTableName));
                await ExecuteAsync(conn, createSql);
                _logger.LogInformation("Created TABLE {TableName} with {ColumnCount} columns",
                    definition.ImportTableName, cleanedHeaders.Count);
            }

            // --- Read file data -----------------------------------------------
            onStatus?.Invoke($"Loading {Path.GetFileName(fileName)}...");

            // Progress<T> captures the SynchronizationContext current at construction, so on a UI
            // thread these callbacks are posted back to it and may run after ReadDataAsync has
            // returned. The reader reports a percentage, hence the fixed total of 100.
            var loadProgress = new Progress<int>(p =>
            {
                onProgress?.Invoke(new SetSplashScreenProgressEventArgs(p, 100));
                onStatus?.Invoke($"Loading file [{p}%]...");
            });

            // The reader receives the same cleanedHeaders list used for CREATE TABLE; SqlBulkCopy
            // below sets no ColumnMappings and so maps columns by position, which means the
            // DataTable's column order must match the table's.
            var dataTable = await reader.ReadDataAsync(fileName, cleanedHeaders, loadProgress);
            result.RowsInFile = dataTable.Rows.Count;

            // --- Bulk upload ---------------------------------------------------
            onStatus?.Invoke("Uploading data to database...");
            var recordsImported = await BulkImportAsync(definition, dataTable, onStatus, onProgress, cancellationToken);
            result.RecordsImported = recordsImported;

            _logger.LogInformation("Imported {RecordCount:N0} records into [{TableName}] from {FileName}",
                recordsImported, definition.ImportTableName, Path.GetFileName(fileName));
        }
        catch (Exception ex)
        {
            // Any exception, including an OperationCanceledException from the token, ends here and
            // is returned in the result, never rethrown to the caller.
            result.Exception = ex;
            _logger.LogError(ex, "Error importing {FileName} using {DefinitionName}", fileName, definition.Name);
        }

        result.Stop();
        return result;
    }

    /// <summary>
    /// Resolve raw file headers into the column names the <see cref="DataTable"/> will use:
    /// history columns become H0..H{MaxHistoryColumns-1}, known aliases map to their definition
    /// name, everything else keeps the original header (and flows through the cleaning rules).
    /// </summary>
    public static List<string> ResolveHeaders(FileImportDefinition definition, List<string> rawHeaders)
    {
        var resolved = new List<string>(rawHeaders.Count);
        var historyIndex = 0;
        var culture = new System.Globalization.CultureInfo("en-US");
        var aliasMap = BuildAliasMap(definition);
        // Collects every target name that an alias present in this file maps to, so the loop never
        // gives a dated column an H index that an aliased column already claims. Non-history
        // targets land here too, but only H-names are ever looked up.
        var reservedHistory = rawHeaders
            .Select(h => aliasMap.TryGetValue(h.Trim(), out var m) ? m : null)
            .Where(m => m is not null)
            .Select(m => m!)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var header in rawHeaders)
        {
            // Example: an alias maps "Last Month" to H0 and the file has Item, Last Month and two
            // date headers; the reserved set is {H0}, so the first date header skips to H1 and the
            // second gets H2.
            while (reservedHistory.Contains($"H{historyIndex}"))
            {
                historyIndex++;
            }
            // The date test comes before the alias lookup, so a header that parses as a date
            // becomes history even if it is also an alias. Once historyIndex reaches
            // MaxHistoryColumns, later date headers fall through to the alias lookup or stay
            // unchanged. The date test uses the untrimmed header while the alias lookup trims it.
            if (definition.HistoryDateFormats is { Length: > 0 }
                && historyIndex < definition.MaxHistoryColumns
                && DateTime.TryParseExact(header, definition.HistoryDateFormats, culture,
                    System.Globalization.DateTimeStyles.None, out _))
            {
                // History indexes follow file order, not the dates themselves, so the first dated
                // column takes the lowest index not claimed by an alias in the file.
                resolved.Add($"H{historyIndex}");
                historyIndex++;
                continue;
            }

            if (aliasMap.TryGetValue(header.Trim(), out var mapped))
            {
                resolved.Add(mapped);
                continue;
            }

            // No match - keep the original header; cleaning rules are applied when building
            // the table.
            resolved.Add(header);
        }

        return resolved;
    }

    /// <summary>
    /// Maps each trimmed, non-blank alias case-insensitively to its column's SourceName, or to
    /// H{HistoryIndex} for history columns. When two columns share an alias, the later column in
    /// Columns wins.
    /// </summary>
    private static Dictionary<string, string> BuildAliasMap(FileImportDefinition definition)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var column in definition.Columns)
        {
            var resolvedName = column.IsHistoryColumn ? $"H{column.HistoryIndex}" : column.SourceName;

            foreach (var alias in column.Aliases)
            {
                if (!string.IsNullOrWhiteSpace(alias))
                {
                    map[alias.Trim()] = resolvedName;
                }
            }
        }

        return map;
    }

    /// <summary>
    /// Compare resolved file headers against the definition's expected columns and produce a
    /// detailed match report. A file is valid when at least
    /// <see cref="FileImportDefinition.MinimumHeaderMatchCount"/> definition columns were found.
    /// </summary>
    public static HeaderMatchResult ValidateHeaders(FileImportDefinition definition, List<string> resolvedHeaders)
    {
        var expectedNames = definition.Columns
            .Where(c => !c.IsHistoryColumn)
            .Select(c => c.SourceName)
            .ToList();

        var expectedHistory = definition.Columns
            .Where(c => c.IsHistoryColumn)
            .Select(c => $"H{c.HistoryIndex}")
            .ToList();

        // Non-history names come first, then H-names; this order sets both the report's line order
        // and the order in which file headers are consumed.
        var expected = expectedNames.Concat(expectedHistory).ToList();

        // A working copy: each match is removed from it, so one file header satisfies at most one
        // expected name, and whatever remains becomes ExtraFileColumns.
        var fileHeaders = new List<string>(resolvedHeaders);
        var unmatchedDefinition = new List<string>();
        var matchCount = 0;

        var report = new System.Text.StringBuilder();
        report.AppendLine($"{"STANDARD",-30}\t{"IMPORT",-30}");

        foreach (var expectedName in expected)
        {
            // Case-insensitive compare against the resolved file headers.
            var matched = fileHeaders.FirstOrDefault(x =>
                x.Equals(expectedName, StringComparison.OrdinalIgnoreCase));

            if (matched is null)
            {
                report.AppendLine($"{expectedName,-30}\t{"UNMATCHED",-30}");
                unmatchedDefinition.Add(expectedName);
            }
            else
            {
                report.AppendLine($"{expectedName,-30}\t{matched,-30}");
                fileHeaders.Remove(matched);
                matchCount++;
            }
        }

        // Extra file columns that the definition does not know about (informational only)
        var extraFileColumns = fileHeaders.ToList();
        if (extraFileColumns.Count > 0)
        {
            report.AppendLine("\nColumns in IMPORT not in STANDARD:");
            report.AppendLine($"{"STANDARD",-30}\t{"IMPORT",-30}");
            foreach (var extra in extraFileColumns)
            {
                report.AppendLine($"{"UNMATCHED",-30}\t{extra,-30}");
            }
        }

        return new HeaderMatchResult
        {
            IsValid = matchCount >= definition.MinimumHeaderMatchCount,
            MatchCount = matchCount,
            ExpectedCount = expected.Count,
            ResolvedHeaders = resolvedHeaders,
            UnmatchedDefinitionColumns = unmatchedDefinition,
            ExtraFileColumns = extraFileColumns,
            ReportText = report.ToString()
        };
    }

    /// <summary>
    /// Every column is NVARCHAR(MAX) NULL so no type conversion happens on insert. A closing
    /// bracket in a name is doubled to stay inside the bracket quoting, and a null name becomes an
    /// empty one.
    /// </summary>
    private static string GenerateCreateTableSql(string tableName, List<string> cleanedColumnNames)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"CREATE TABLE [{tableName}] (");
        for (var i = 0; i < cleanedColumnNames.Count; i++)
        {
            var columnName = (cleanedColumnNames[i] ?? string.Empty).Replace("]", "]]");
            sb.Append($"    [{columnName}] NVARCHAR(MAX) NULL");
            if (i < cleanedColumnNames.Count - 1)
            {
                sb.Append(',');
            }
            sb.AppendLine();
        }
        sb.AppendLine(");");
        return sb.ToString();
    }

    /// <summary>
    /// Bulk insert <paramref name="dataTable"/> into the definition's import table using
    /// <see cref="SqlBulkCopy"/>. Splits into batches of
    /// <see cref="FileImportDefinition.BulkCopyBatchSize"/> with retry on failure.
    /// </summary>
    private async Task<int> BulkImportAsync(
        FileImportDefinition definition,
        DataTable dataTable,
        Action<string>? onStatus,
        Action<SetSplashScreenProgressEventArgs>? onProgress,
        CancellationToken cancellationToken)
    {
        // One connection serves all batches and every retry.
        await using var conn = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
        await conn.OpenAsync(cancellationToken);

        var totalRows = dataTable.Rows.Count;
        var processedRows = 0;

        while (processedRows < totalRows)
        {
            // Each batch is a fresh DataTable copy of the next BulkCopyBatchSize rows. Example:
            // 25,000 rows with batch size 10,000 give batches of 10,000, 10,000 and 5,000, with
            // progress reported as 10000/25000, 20000/25000 and 25000/25000.
            var batchDataTable = dataTable.AsEnumerable()
                .Skip(processedRows)
                .Take(definition.BulkCopyBatchSize)
                .CopyToDataTable();

            var batchUploaded = false;
            var retries = 0;

            // With MaxRetries 3 a batch gets three attempts; the third failure throws,
            // ImportFileAsync catches it, and rows from batches already written stay in the table
            // because no transaction spans the batches.
            while (!batchUploaded && retries < definition.MaxRetries)
            {
                try
                {
                    using var bulkCopy = new SqlBulkCopy(conn)
                    {
                        DestinationTableName = definition.ImportTableName
                    };

                    await bulkCopy.WriteToServerAsync(batchDataTable, cancellationToken);
                    batchUploaded = true;
                }
                catch (Exception ex)
                {
                    retries++;
                    _logger.LogWarning(ex, "Batch upload retry {Retry}/{Max}", retries, definition.MaxRetries);

                    if (retries >= definition.MaxRetries)
                    {
                        throw new InvalidOperationException(
                            $"Max retries ({definition.MaxRetries}) reached. Aborting upload.", ex);
                    }
                }
            }

            // Advances by the rows actually copied, so the last, shorter batch ends the loop
            // exactly at totalRows.
            processedRows += batchDataTable.Rows.Count;

            onStatus?.Invoke("Uploading data to database...");
            onProgress?.Invoke(new SetSplashScreenProgressEventArgs(processedRows, totalRows));
        }

        return processedRows;
    }

    /// <summary>
    /// Writes the match report to ImportColumns.txt in a folder named after the definition with
    /// spaces removed, overwriting any earlier report; a failure is only logged so the import
    /// carries on.
    /// </summary>
    private void WriteColumnReport(FileImportDefinition definition, HeaderMatchResult match)
    {
        try
        {
            var dir = Path.Combine(
                PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(),
                definition.Name.Replace(" ", ""));
            Directory.CreateDirectory(dir);

            var path = Path.Combine(dir, $"ImportColumns.txt");
            File.WriteAllText(path, match.ReportText ?? "No report generated.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write column match report for {DefinitionName}", definition.Name);
        }
    }

    private static async Task ExecuteAsync(SqlConnection conn, string sql)
    {
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 120 };
        await cmd.ExecuteNonQueryAsync();
    }
}
