using System.Data;

using DevExpress.Spreadsheet;

using AlveTro.Common.Helper;

namespace AlveTro.Services;

/// <summary>
/// Reads a competitor price spreadsheet into memory.
/// </summary>
/// <remarks>
/// Nothing touches the database or the screen in here. The reader hands back a plain list of
/// rows and a full account of what it ignored, which keeps it testable on its own and lets the
/// caller decide how to present the result (or save it as a log file).
/// 
/// One spreadsheet holds the prices for any number of SKUs against one or more competitors. The
/// header row decides which competitor each column belongs to:
/// 
///     SKU      - required, names the item
///     Comp1    - competitor 1 price
///     Comp2    - competitor 2 price
///     Comp3    - competitor 3 price
///     Comp4    - competitor 4 price
///     Comp5    - competitor 5 price
/// 
/// Only the Comp columns the file actually contains are read. A supplier file with a single
/// Comp1 column therefore supplies Comp1 only.
/// 
/// Data is matched by name rather than position. Column order does not matter, and a file with no
/// SKU header is refused rather than guessed at - silently treating its first row as data
/// would import the header text as a SKU. Any other columns are reported back to the caller
/// as ignored.
/// 
/// A blank cell, or a non-numeric one, supplies no value for that competitor. Values are rounded
/// to 2 decimal places.
/// </remarks>
internal static class CompetitorPriceFileReader
{
    /// <summary>
    /// The competitor columns the import understands, in competitor order: Comp1 to Comp5.
    /// </summary>
    internal static readonly string[] CompHeaders = Enumerable.Range(1, CompLevels).Select(i => $"Comp{i}").ToArray();

    /// <summary>
    /// Must equal CompHeaders.Length; compIndex, countsPerLevel, MappedColumns and ValueCounts are
    /// all sized from this, and CompHeaders is indexed by level up to CompLevels - 1.
    /// </summary>
    internal const int CompLevels = 5;

    /// <summary>
    /// Field delimiters for .csv and .txt files. Chosen from the header line rather than assumed to
    /// be a comma, so tab delimited exports from POS systems read correctly too.
    /// </summary>
    private static readonly char[] DelimiterCandidates = { ',', '\t', ';', '|' };

    /// <summary>
    /// Compared against NormalizeHeader output, so it must stay upper case with no spaces, dashes
    /// or underscores, or no header would ever match.
    /// </summary>
    internal const string SkuHeader = "SKU";

    /// <summary>
    /// Any extension other than .xlsx, .xls or .xlsm, including none, is read as delimited text.
    /// </summary>
    internal static async Task<CompetitorPriceFileResult> ReadAsync(string filePath)
    {
        // Lower-cased so ".XLSX" and ".xlsx" route the same way.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();

        return extension is ".xlsx" or ".xls" or ".xlsm"
            ? await ReadExcelAsync(filePath)
            : ReadDelimited(filePath);
    }

    //*******************************************************************************************************

    private static async Task<CompetitorPriceFileResult> ReadExcelAsync(string filePath)
    {
        // Only the first worksheet is read; other sheets in the workbook are never looked at.
        using var workbook = new Workbook();

        // Dispose the stream once the workbook is read so the file is released.
        using var stream = File.OpenRead(filePath);
        await workbook.LoadDocumentAsync(stream);

        var worksheet = workbook.Worksheets.First();
        // The used range need not start at A1, so every index below is offset from its top row and
        // left column.
        var usedRange = worksheet.GetUsedRange();

        // Refused before the header loop, which would otherwise read a header from a row that does
        // not exist.
        if (usedRange.ColumnCount == 0 || usedRange.RowCount == 0)
        {
            return CompetitorPriceFileResult.Failure(filePath, "The spreadsheet is empty.");
        }

        var topRow = usedRange.TopRowIndex;
        var leftCol = usedRange.LeftColumnIndex;
        var columnCount = usedRange.ColumnCount;

        // The first row is always the header. Every column in the used range is then read against
        // it, so a row that comes back with more cells than the header is never truncated and the
        // MappedColumns[] indices the rest of the import uses always refer to real spreadsheet
        // columns.
        var headers = new List<string>();
        for (var c = 0; c < columnCount; c++)
        {
            headers.Add(CellText(worksheet[topRow, leftCol + c]));
        }

        var dataRows = new List<(int RowNumber, string[] Cells)>();
        // BottomRowIndex is inclusive, hence <=.
        for (var r = topRow + 1; r <= usedRange.BottomRowIndex; r++)
        {
            var cells = new string[columnCount];
            for (var c = 0; c < columnCount; c++)
            {
                cells[c] = CellText(worksheet[r, leftCol + c]);
            }

            // Stored 1-based, so issue messages match the row numbers the spreadsheet shows; a
            // header in row 1 makes the first data row 2.
            dataRows.Add((r + 1, cells));
        }

        return MapAndParse(filePath, headers, dataRows);
    }

    private static CompetitorPriceFileResult ReadDelimited(string filePath)
    {
        // Blank lines are dropped before numbering, so after a blank line the reported row number
        // is lower than the physical line number in the file.
        var lines = File.ReadAllLines(filePath, System.Text.Encoding.UTF8)
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToArray();

        if (lines.Length == 0)
        {
            return CompetitorPriceFileResult.Failure(filePath, "The file is empty.");
        }

        // The delimiter is chosen from the header line only; data lines are split with the same
        // one even if they use another.
        var delimiter = DetectDelimiter(lines[0]);
        var headers = SplitLine(lines[0], delimiter).ToList();
        var dataRows = new List<(int RowNumber, string[] Cells)>();

        for (var i = 1; i < lines.Length; i++)
        {
            // Rows longer than the header are kept as they are; the extra cells are never read
            // because no header index points at them.
            var cells = SplitLine(lines[i], delimiter);

            // Pad short rows so every header has a cell to read, and every read uses the same
            // column count as the header. A trailing delimiter can leave a short row.
            if (cells.Length < headers.Count)
            {
                Array.Resize(ref cells, headers.Count);
                // Array.Resize fills new slots with null; they are set to "" so later Trim and
                // IsNullOrWhiteSpace calls see text.
                for (var p = 0; p < cells.Length; p++) cells[p] ??= "";
            }

            // Rows are numbered counting from 1 at the header, skipping blank lines.
            dataRows.Add((i + 1, cells));
        }

        return MapAndParse(filePath, headers, dataRows);
    }

    /// <summary>
    /// Finds the SKU column and each known Comp column by header name, then parses the
    /// data rows into <see cref="CompetitorPriceRow"/> values.
    /// </summary>
    private static CompetitorPriceFileResult MapAndParse(
        string filePath,
        List<string> headers,
        List<(int RowNumber, string[] Cells)> dataRows)
    {
        var skuIndex = -1;

        // Competitor level -> file column index, for every competitor column the file supplies. -1
        // is "not supplied", and that column is left out of the import entirely.
        var compIndex = Enumerable.Repeat(-1, CompLevels).ToArray();

        var ignoredHeaders = new List<string>();

        for (var i = 0; i < headers.Count; i++)
        {
            var normalized = NormalizeHeader(headers[i]);

            // Matched after normalizing, so "sku", "S K U" and "s-k-u" all count as the SKU
            // column.
            if (normalized == SkuHeader)
            {
                // A second SKU column fails the whole file rather than letting one of them win
                // silently.
                if (skuIndex >= 0)
                {
                    return CompetitorPriceFileResult.Failure(filePath, "The file has more than one SKU column. Remove the duplicate and try again.");
                }

                skuIndex = i;
                continue;
            }

            // Index into CompHeaders is the competitor level: "Comp 3" normalizes to "COMP3" and
            // gives level 2.
            var level = Array.IndexOf(CompHeaders.Select(NormalizeHeader).ToArray(), normalized);

            if (level >= 0)
            {
                // As with SKU, a repeated Comp column fails the file instead of choosing one.
                if (compIndex[level] >= 0)
                {
                    return CompetitorPriceFileResult.Failure(filePath, $"The file has more than one {CompHeaders[level]} column. Remove the duplicate and try again.");
                }

                compIndex[level] = i;
                continue;
            }

            // Blank headers are not listed as ignored; a header that normalizes to "" but is not
            // whitespace, such as "-", is still listed.
            if (!string.IsNullOrWhiteSpace(headers[i]))
            {
                ignoredHeaders.Add(headers[i].Trim());
            }
        }

        if (skuIndex < 0)
        {
            return CompetitorPriceFileResult.Failure(filePath, $"No {SkuHeader} column was found. The first row must be a header row containing a column named {SkuHeader}.");
        }

        // Checked only after the whole header has been scanned, so SKU and at least one Comp
        // column may appear in any order.
        if (compIndex.All(c => c < 0))
        {
            return CompetitorPriceFileResult.Failure(filePath, "No competitor price column was found. Add at least one column named Comp1, Comp2, Comp3, Comp4 or Comp5.");
        }

        var issues = new List<CompetitorPriceIssue>();
        var countsPerLevel = new int[CompLevels];
        var blankSkuCount = 0;
        var duplicateSkuCount = 0;
        var emptyValueCount = 0;
        var invalidValueCount = 0;

        // Case-insensitive, so "abc1" and "ABC1" count as the same SKU and the later row replaces
        // the earlier one.
        var firstRowForSku = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<CompetitorPriceRow>();

        foreach (var (rowNumber, cells) in dataRows)
        {
            // ValueAt returns "" for an index past the end of a short row, so a missing cell reads
            // as blank rather than throwing.
            var sku = ValueAt(cells, skuIndex).Trim();

            if (string.IsNullOrWhiteSpace(sku))
            {
                // A row that is completely empty is usually just trailing blank lines in the
                // file - only complain about rows that actually have content.
                if (cells.Any(c => !string.IsNullOrWhiteSpace(c)))
                {
                    blankSkuCount++;
                    issues.Add(new CompetitorPriceIssue(rowNumber, SkuHeader, "", "SKU is blank - row ignored"));
                }

                continue;
            }
            var competitorPrice = new decimal?[CompLevels];

            for (var level = 0; level < CompLevels; level++)
            {
                if (compIndex[level] < 0) continue;

                var raw = ValueAt(cells, compIndex[level]).Trim();

                // A blank price is counted but not listed as an issue; only unparseable text gets
                // an issue entry.
                if (raw.Length == 0)
                {
                    emptyValueCount++;
                    continue;
                }

                if (TryParsePrice(raw, out var value))
                {
                    competitorPrice[level] = value;
                    countsPerLevel[level]++;
                    continue;
                }

                invalidValueCount++;
                issues.Add(new CompetitorPriceIssue(rowNumber, CompHeaders[level], raw, "Not a valid price - value ignored"));
            }

            // Prices are parsed before the duplicate check, so a replaced row's empty and invalid
            // values are still counted and its issues stay in the list.
            if (firstRowForSku.TryGetValue(sku, out var existing))
            {
                duplicateSkuCount++;
                issues.Add(new CompetitorPriceIssue(rowNumber, SkuHeader, sku, "Duplicate SKU - this row replaces the earlier one"));

                // Take the earlier row's values back out of the counts, so each SKU is only
                // counted once, for the values of the row that replaces it.
                var earlier = rows[existing].Comp;

                for (var level = 0; level < CompLevels; level++)
                {
                    // Example: the earlier row had Comp1 and Comp2 and the new one only Comp1;
                    // Comp2 drops by one and Comp1 nets to the same count after the increment
                    // above.
                    if (earlier[level].HasValue) countsPerLevel[level]--;
                }

                // Replaced in place, so the SKU keeps its first position in Rows but takes the
                // last row's values entirely, including blanks.
                rows[existing] = new CompetitorPriceRow(sku, competitorPrice);
                continue;
            }

            firstRowForSku[sku] = rows.Count;
            rows.Add(new CompetitorPriceRow(sku, competitorPrice));
        }

        return new CompetitorPriceFileResult
        {
            Success = true,
            FilePath = filePath,
            Rows = rows,
            MappedColumns = compIndex.Select(c => c >= 0).ToArray(),
            ValueCounts = countsPerLevel,
            IgnoredHeaders = ignoredHeaders,
            Issues = issues,
            DataRowCount = dataRows.Count,
            BlankSkuCount = blankSkuCount,
            DuplicateSkuCount = duplicateSkuCount,
            EmptyValueCount = emptyValueCount,
            InvalidValueCount = invalidValueCount,
        };
    }

    /// <summary>
    /// Compares header names case insensitively and ignoring spaces, so "Comp 1", "comp1" and
    /// "COMP-1" are all recognised.
    /// </summary>
    internal static string NormalizeHeader(string? header)
    {
        // Null and whitespace both become "", which matches neither SKU nor any Comp header.
        if (string.IsNullOrWhiteSpace(header)) return "";

        var sb = new System.Text.StringBuilder(header.Length);

        foreach (var ch in header)
        {
            // Only these four separators are removed; other punctuation, such as a dot in
            // "Comp.1", stays and prevents a match.
            if (ch is ' ' or '-' or '_' or '\t') continue;
            sb.Append(char.ToUpperInvariant(ch));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Parses one competitor cell into a price. Accepts a plain number, and tolerates a currency
    /// symbol and thousands separators. Scientific notation is rejected, so a stray "1E5" does not
    /// store a price of 100000 without anyone noticing.
    /// </summary>
    internal static bool TryParsePrice(string raw, out decimal value)
    {
        value = 0;

        if (string.IsNullOrWhiteSpace(raw)) return false;

        // NumberStyles.Currency permits a currency symbol, thousands separators, a decimal point,
        // parentheses and leading or trailing signs but no exponent, so "1E5" fails both attempts.
        const System.Globalization.NumberStyles styles = System.Globalization.NumberStyles.Currency;

        // The current culture is tried first; invariant is the fallback, so under a comma-decimal
        // culture "1,50" reads as 1.50, and under invariant "1,50" would read as 150.
        if (!decimal.TryParse(raw, styles, System.Globalization.CultureInfo.CurrentCulture, out var parsed)
            && !decimal.TryParse(raw, styles, System.Globalization.CultureInfo.InvariantCulture, out parsed))
        {
            return false;
        }

        // AwayFromZero rounds midpoints up in magnitude: 2.345 becomes 2.35 and -2.345 becomes
        // -2.35, where the default banker's rounding would give 2.34.
        value = Math.Round(parsed, 2, MidpointRounding.AwayFromZero);
        return true;
    }

    private static string ValueAt(string[] cells, int index)
    {
        // A negative index means the column was not mapped; both that and a short row read as
        // blank.
        return index < 0 || index >= cells.Length ? "" : cells[index] ?? "";
    }

    /// <summary>
    /// Gets the raw value of a spreadsheet cell as text, ignoring any number formatting.
    /// </summary>
    /// <remarks>
    /// Reading the raw <see cref="CellValue"/> ignores the cell's own number format, and a
    /// number is written as a plain number in the current culture, which TryParsePrice tries
    /// first. That keeps SKUs typed or formatted as text intact (including leading zeros), and
    /// keeps prices as plain numbers regardless of the spreadsheet's own currency display.
    /// </remarks>
    private static string CellText(Cell cell)
    {
        var value = cell.Value;

        if (value.IsNumeric)
        {
            // The "#" places drop trailing zeros and never switch to exponent form, so 12.5
            // becomes "12.5" ("12,5" under a comma-decimal culture) and 100000 stays "100000",
            // which TryParsePrice accepts.
            return value.NumericValue.ToString("0.############", System.Globalization.CultureInfo.CurrentCulture);
        }

        // TextValue is null for non-text cells such as booleans or errors, and the fallback turns
        // those into their display text.
        return value.TextValue?.Trim() ?? value.ToString()?.Trim() ?? "";
    }

    private static char DetectDelimiter(string headerLine)
    {
        // With no candidate found, for example a single-column header, the comma is kept.
        var best = ',';
        var bestCount = 0;

        foreach (var candidate in DelimiterCandidates)
        {
            // Counts every occurrence, including delimiters inside quoted header text.
            var count = headerLine.Count(c => c == candidate);

            // Strictly greater, so on a tie the earlier candidate wins: comma over tab, tab over
            // semicolon, semicolon over pipe.
            if (count > bestCount)
            {
                bestCount = count;
                best = candidate;
            }
        }

        return best;
    }

    /// <summary>
    /// Splits one line on a delimiter, honouring double quotes so a quoted value can itself contain
    /// the delimiter or a doubled "" for a literal quote.
    /// </summary>
    private static string[] SplitLine(string line, char delimiter)
    {
        var fields = new List<string>();
        var current = new System.Text.StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < line.Length; i++)
        {
            var ch = line[i];

            if (inQuotes)
            {
                if (ch == '"')
                {
                    // Doubled quote inside a quoted field is a literal quote.
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        inQuotes = false;
                    }
                }
                else
                {
                    current.Append(ch);
                }

                continue;
            }

            if (ch == '"')
            {
                // A quote opens quoting anywhere in a field, not only at its start, and the quote
                // characters themselves are never kept.
                inQuotes = true;
            }
            else if (ch == delimiter)
            {
                // Fields are trimmed, so spaces just inside quotes are lost as well: " a " becomes
                // "a".
                fields.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(ch);
            }
        }

        // The last field is always added, so a trailing delimiter gives an empty final field and
        // an empty line gives one empty field.
        fields.Add(current.ToString().Trim());
        return fields.ToArray();
    }
}
