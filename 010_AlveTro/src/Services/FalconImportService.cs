/*
 * Reads a Falcon Excel export (through a DevExpress workbook) or CSV export (through
 * DelimitedFileReader) into an in-memory DataTable whose columns are the [Store] columns chosen by
 * FalconColumnMap, then swaps that table into [Store] in one transaction. Both paths clean number
 * columns, format User1-4 values, strip leading zeros from StoreNumber, drop rows without a SKU or
 * repeating a SKU/StoreNumber pair, and end in BulkReplaceStoreAsync. Status text and progress go
 * out through the caller's callbacks, and any exception is logged and returned as a failed Result
 * instead of being thrown.
 */
using DevExpress.Spreadsheet;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.DataImport.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Data;

namespace AlveTro.Services;

/// <summary>
/// Imports a Falcon Excel or CSV export into the [Store] table, replacing its contents.
/// </summary>
public class FalconImportService : IFalconImportService
{
    private readonly ILogger<FalconImportService> _logger;
    private readonly DatabaseService _databaseService;
    private readonly IConnectionStringProvider _connectionStringProvider;
    /// <summary>
    /// Used only to resolve a DelimitedFileReader at the start of each CSV import; its Delimiter is
    /// set on every use.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    // Store columns whose values are sanitized as numbers.
    private static readonly HashSet<string> FalconNumericStoreCols =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "CurrentPrice", "COST", "OnHand",
            "History0", "History1", "History2", "History3", "History4", "History5",
            "History6", "History7", "History8", "History9", "History10", "History11", "History12"
        };

    public FalconImportService(
        ILogger<FalconImportService> logger,
        DatabaseService databaseService,
        IConnectionStringProvider connectionStringProvider,
        IServiceProvider serviceProvider)
    {
        _logger = logger;
        _databaseService = databaseService;
        _connectionStringProvider = connectionStringProvider;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// On success the Result holds the number of rows written to [Store], which excludes rows that
    /// were skipped; onProgress receives (current, maximum).
    /// </summary>
    public async Task<Result<int>> ImportFalconExcelToStoreAsync(
        string excelFilePath, Action<string> onStatus, Action<double, double> onProgress)
    {
        // Every exception, including those from the database step, ends up in the catch below as a
        // failed Result.
        try
        {
            onStatus("Loading Falcon Excel file...");
            onProgress(0, 100);

            using var excel = new Workbook();
            // A file that fails to load returns before [Store] is touched.
            if (!await excel.LoadDocumentAsync(excelFilePath))
            {
                return Result<int>.Failure($"Failed to load Excel file: {Path.GetFileName(excelFilePath)}");
            }

            // Only the first worksheet is read, and the top row of its used range is taken as the
            // header row.
            var sheet = excel.Worksheets.First();
            var usedRange = sheet.GetUsedRange();
            // For example, a used range of 1,001 rows gives 1,000 data rows.
            var totalRows = usedRange.RowCount - 1; // less the header row
            var totalCols = usedRange.ColumnCount;
            var firstDataRow = usedRange.TopRowIndex + 1;
            // Indexes are absolute sheet positions, so leftCol is added to each header index to
            // find the matching sheet column.
            var leftCol = usedRange.LeftColumnIndex;

            _logger.LogInformation(
                "Falcon Excel: {Rows:N0} rows, {Cols} columns from {File}",
                totalRows, totalCols, Path.GetFileName(excelFilePath));

            onStatus($"Reading {totalRows:N0} rows from Excel...");

            var headers = new string[totalCols];
            for (var i = 0; i < totalCols; i++)
            {
                // Headers are trimmed so the case-insensitive map lookup still finds names padded
                // with spaces; an empty header cell becomes "".
                headers[i] = sheet.Cells[usedRange.TopRowIndex, leftCol + i].Value.TextValue?.Trim() ?? "";
            }

            var columnMap = FalconColumnMap.ForExcel();
            // Only logs; the import goes on even when expected headers are missing.
            LogHeaderGaps("Excel", headers, columnMap);

            // Build DataTable with schema matching the [Store] table.
            var dt = new DataTable();
            // Maps each source column index to its Store column. Headers with no mapping are
            // dropped, and if two headers map to the same Store column only the first one is kept.
            var colMap = new Dictionary<int, string>();
            for (var i = 0; i < totalCols; i++)
            {
                if (columnMap.TryGetValue(headers[i], out var storeCol) && !dt.Columns.Contains(storeCol))
                {
                    dt.Columns.Add(storeCol, typeof(string));
                    colMap[i] = storeCol;
                }
            }
            // These are added after the mapped columns; the bulk copy maps columns by name, so
            // their position does not matter.
            dt.Columns.Add("Created", typeof(DateTime));
            dt.Columns.Add("LastUpdate", typeof(DateTime));

            // Rows without a SKU, and repeats of an SKU/StoreNumber pair, are skipped.
            // First-seen wins.
            var lastRow = usedRange.TopRowIndex + usedRange.RowCount - 1;
            // Comparison ignores case, so "ab1|7" and "AB1|7" count as the same pair.
            var dedupeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var duplicates = 0;

            for (var row = firstDataRow; row <= lastRow; row++)
            {
                var dr = dt.NewRow();
                var skuVal = "";
                var storeVal = "";

                // Only mapped columns are read; a Store column whose header is absent stays unset
                // in the row.
                foreach (var (colIdx, storeCol) in colMap)
                {
                    var cell = sheet.Cells[row, leftCol + colIdx];
                    var cellVal = cell.Value;
                    // Empty cells are stored as "" rather than the value's ToString().
                    var val = cellVal.IsEmpty
                        ? ""
                        : cellVal.TextValue ?? cellVal.ToString();

                    // Number columns are checked first, so a Store column in that set is never
                    // formatted as a user column.
                    if (FalconNumericStoreCols.Contains(storeCol))
                    {
                        val = SanitizeFalconNumeric(val);
                    }
                    else if (FalconColumnMap.IsUserColumn(storeCol))
                    {
                        // Date cells become yyyy-MM-dd and numeric cells use the
                        // invariant culture, rather than a locale-dependent ToString().
                        if (cellVal.IsDateTime)
                            val = cellVal.DateTimeValue.ToString("yyyy-MM-dd",
                                System.Globalization.CultureInfo.InvariantCulture);
                        else if (cellVal.IsNumeric)
                            val = cellVal.NumericValue.ToString(
                                System.Globalization.CultureInfo.InvariantCulture);

                        // The raw header is passed so FormatUserValue can spot DATE LAST SALE and
                        // MARGIN %. For example, a MARGIN % cell holding 0.375 becomes "0.375"
                        // above and then "37.5" here.
                        val = FalconColumnMap.FitUserColumn(
                            FalconColumnMap.FormatUserValue(headers[colIdx], val));
                    }
                    dr[storeCol] = val;

                    // These are captured after cleaning, so the dedupe key uses the same text that
                    // is stored.
                    if (storeCol == "SKU") skuVal = val;
                    if (storeCol == "StoreNumber") storeVal = val;
                }

                // Strip leading zeros from StoreNumber.
                if (storeVal.Length > 1) storeVal = storeVal.TrimStart('0');
                // "007" becomes "7", and "0" stays because its length is 1. "00" trims to "", so
                // the cell keeps "00" while the dedupe key below uses "".
                if (!string.IsNullOrEmpty(storeVal)) dr["StoreNumber"] = storeVal;

                // Local time, read again for each row.
                dr["Created"] = DateTime.Now;
                dr["LastUpdate"] = DateTime.Now;

                // Rows without a SKU are added to the same counter as repeated pairs, so the
                // logged count covers both.
                if (string.IsNullOrWhiteSpace(skuVal))
                {
                    duplicates++;
                    continue;
                }
                // For example, SKU "A1" in store "7" gives the key "A1|7".
                var key = skuVal + "|" + storeVal;
                if (!dedupeKeys.Add(key))
                {
                    duplicates++;
                    continue;
                }

                dt.Rows.Add(dr);

                // Progress is reported only when the row at a 10,000-row boundary is kept; a
                // skipped row at that position sends no report.
                var rowNum = row - firstDataRow + 1;
                if (rowNum % 10000 == 0)
                {
                    onStatus($"Reading Excel: {rowNum:N0} of {totalRows:N0} rows...");
                    onProgress(rowNum, (double)totalRows);
                }
            }

            if (duplicates > 0)
            {
                _logger.LogInformation(
                    "Falcon Excel: skipped {Duplicates:N0} duplicate rows", duplicates);
            }

            // Whatever survived dedupe replaces the whole table, even when that is zero rows.
            await BulkReplaceStoreAsync(dt, onStatus, onProgress);
            _logger.LogInformation(
                "Falcon Excel: imported {Count:N0} rows to [Store] table ({Dupes:N0} duplicates skipped)",
                dt.Rows.Count, duplicates);
            onStatus($"Import complete: {dt.Rows.Count:N0} rows");
            return Result<int>.Success(dt.Rows.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falcon Excel import failed");
            return Result<int>.Failure($"Falcon import error: {ex.Message}");
        }
    }

    /// <summary>
    /// CSV is staged with the same column mapping as the Excel export, except that
    /// "Vendor's Stock #", when present, supplies SKU and "Stock #" goes to AltSku.
    /// Rows without a SKU, and repeats of an SKU/StoreNumber pair, are skipped.
    /// </summary>
    public async Task<Result<int>> ImportFalconCsvToStoreAsync(
        string csvFilePath, Action<string> onStatus, Action<double, double> onProgress)
    {
        try
        {
            onStatus("Loading Falcon CSV file...");
            onProgress(0, 100);

            // The delimiter is set before any read so that both header and data parsing split on
            // commas.
            var reader = _serviceProvider.GetRequiredService<DelimitedFileReader>();
            reader.Delimiter = ',';
            var headers = await reader.ReadHeadersAsync(csvFilePath);

            // Decides where SKU comes from; the match trims the header and ignores case, like the
            // map lookup.
            var hasVendorStock = headers.Any(
                h => string.Equals(h?.Trim(), "Vendor's Stock #", StringComparison.OrdinalIgnoreCase));
            var columnMap = FalconColumnMap.ForCsv(hasVendorStock);
            LogHeaderGaps("CSV", headers, columnMap);

            // The source columns are positional, so index i in srcTable lines up with headers[i].
            var srcTable = await reader.ReadDataAsync(csvFilePath, headers, null);
            _logger.LogInformation(
                "Falcon CSV: {Rows:N0} rows, {Cols} columns from {File}",
                srcTable.Rows.Count, headers.Count, Path.GetFileName(csvFilePath));

            var dt = new DataTable();
            var colMap = new Dictionary<int, string>();
            for (var i = 0; i < headers.Count; i++)
            {
                // Trimmed before lookup, as in the Excel path.
                var h = headers[i]?.Trim() ?? "";
                if (columnMap.TryGetValue(h, out var storeCol) && !dt.Columns.Contains(storeCol))
                {
                    dt.Columns.Add(storeCol, typeof(string));
                    colMap[i] = storeCol;
                }
            }
            dt.Columns.Add("Created", typeof(DateTime));
            dt.Columns.Add("LastUpdate", typeof(DateTime));

            var dedupeKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var duplicates = 0;

            foreach (DataRow srcRow in srcTable.Rows)
            {
                var dr = dt.NewRow();
                var skuVal = "";
                var storeVal = "";

                foreach (var (colIdx, storeCol) in colMap)
                {
                    var v = srcRow[colIdx];
                    // A DBNull value becomes "", so the cleaning steps below always get a string.
                    var val = v == DBNull.Value ? "" : v?.ToString() ?? "";

                    if (FalconNumericStoreCols.Contains(storeCol))
                    {
                        val = SanitizeFalconNumeric(val);
                    }
                    else if (FalconColumnMap.IsUserColumn(storeCol))
                    {
                        // CSV values carry no cell type, so dates and margins rely on
                        // FormatUserValue's own parsing, such as an Excel serial number in text
                        // form. FormatUserValue trims the header itself.
                        val = FalconColumnMap.FitUserColumn(
                            FalconColumnMap.FormatUserValue(headers[colIdx], val));
                    }
                    dr[storeCol] = val;

                    if (storeCol == "SKU") skuVal = val;
                    if (storeCol == "StoreNumber") storeVal = val;
                }

                // The same leading-zero rule as the Excel path.
                if (storeVal.Length > 1) storeVal = storeVal.TrimStart('0');
                if (!string.IsNullOrEmpty(storeVal)) dr["StoreNumber"] = storeVal;

                dr["Created"] = DateTime.Now;
                dr["LastUpdate"] = DateTime.Now;

                if (string.IsNullOrWhiteSpace(skuVal))
                {
                    duplicates++;
                    continue;
                }
                var key = skuVal + "|" + storeVal;
                if (!dedupeKeys.Add(key))
                {
                    duplicates++;
                    continue;
                }

                // No progress is reported while CSV rows are staged; progress resumes in the bulk
                // copy.
                dt.Rows.Add(dr);
            }

            if (duplicates > 0)
            {
                _logger.LogInformation(
                    "Falcon CSV: skipped {Duplicates:N0} blank/duplicate rows", duplicates);
            }

            await BulkReplaceStoreAsync(dt, onStatus, onProgress);
            _logger.LogInformation(
                "Falcon CSV: imported {Count:N0} rows to [Store] table ({Dupes:N0} blank/duplicate skipped)",
                dt.Rows.Count, duplicates);
            onStatus($"Import complete: {dt.Rows.Count:N0} rows");
            return Result<int>.Success(dt.Rows.Count);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falcon CSV import failed");
            return Result<int>.Failure($"Falcon import error: {ex.Message}");
        }
    }

    /// <summary>
    /// Unknown headers are logged at information level and missing expected headers as a warning;
    /// neither one stops the import.
    /// </summary>
    private void LogHeaderGaps(string kind, IEnumerable<string> headers, Dictionary<string, string> map)
    {
        var unmatched = FalconColumnMap.Unmatched(headers, map);
        if (unmatched.Count > 0)
            _logger.LogInformation("Falcon {Kind}: ignoring unrecognized headers: {Headers}",
                kind, string.Join(", ", unmatched));

        var missing = FalconColumnMap.MissingExpected(headers);
        if (missing.Count > 0)
            _logger.LogWarning("Falcon {Kind}: expected headers not found in the file: {Headers}",
                kind, string.Join(", ", missing));
    }

    /// <summary>
    /// Removes thousands separators and quotes, so "\"1,234.50\"" becomes "1234.50". Text that
    /// still fails to parse, including an empty string, becomes "0". The parse uses the current
    /// culture, and the cleaned text is returned as it is, not reformatted.
    /// </summary>
    private static string SanitizeFalconNumeric(string val)
    {
        val = (val ?? "").Replace(",", "").Replace("\"", "").Trim();
        if (!decimal.TryParse(val, out _)) return "0";
        return val;
    }

    private async Task BulkReplaceStoreAsync(
        DataTable dt, Action<string> onStatus, Action<double, double> onProgress)
    {
        onStatus($"Importing {dt.Rows.Count:N0} rows to database...");
        // The maximum passed here is the row count, so the progress callbacks that follow report
        // rows rather than percent.
        onProgress(0, dt.Rows.Count);

        // The table is emptied before the copy starts. Both steps share one transaction, so if the
        // copy fails the earlier contents of [Store] are restored.
        using var conn = new SqlConnection(_connectionStringProvider.ActiveConnectionString);
        await conn.OpenAsync();
        using var tx = conn.BeginTransaction();
        // The truncate is bound to the transaction, so its effect is not committed before the copy
        // finishes.
        using (var truncate = new SqlCommand("TRUNCATE TABLE [Store]", conn, tx) { CommandTimeout = 300 })
        {
            await truncate.ExecuteNonQueryAsync();
        }
        // The copy joins the same transaction, sends rows in batches of 10,000 and raises progress
        // every 5,000 rows.
        using var bulkCopy = new SqlBulkCopy(conn, SqlBulkCopyOptions.Default, tx)
        {
            DestinationTableName = "Store",
            BatchSize = 10000,
            BulkCopyTimeout = 600,
            NotifyAfter = 5000,
        };
        // Runs during WriteToServerAsync, each time another 5,000 rows have been sent.
        bulkCopy.SqlRowsCopied += (_, e) =>
        {
            onStatus($"Importing: {e.RowsCopied:N0} of {dt.Rows.Count:N0} rows...");
            onProgress(e.RowsCopied, dt.Rows.Count);
        };
        // Columns are matched by name, so each staged column must have a [Store] column of the
        // same name; [Store] columns not in dt are not written.
        foreach (DataColumn col in dt.Columns)
            bulkCopy.ColumnMappings.Add(col.ColumnName, col.ColumnName);
        await bulkCopy.WriteToServerAsync(dt);
        // If the copy throws, Commit is never reached and disposing the transaction ends it
        // without committing.
        tx.Commit();
    }
}
