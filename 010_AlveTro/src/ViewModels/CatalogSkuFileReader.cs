using System.IO;
using DevExpress.Spreadsheet;

namespace AlveTro.ViewModels;

/// <summary>
/// Parses SKU lists from Excel, Text, or CSV catalog files.
/// Delimiters: commas, tabs, newlines, semicolons.
/// </summary>
internal static class CatalogSkuFileReader
{
    /// <summary>
    /// Newlines are split on both '\r' and '\n' so CRLF files yield no stray carriage returns;
    /// RemoveEmptyEntries drops the empty piece between them.
    /// </summary>
    internal static readonly char[] SkuSeparators = [',', '\t', '\n', '\r', ';'];

    /// <summary>
    /// Reads SKU values from an Excel file using DevExpress Spreadsheet.
    /// Looks for a SKU column by name, or prompts the user if none is found.
    /// </summary>
    internal static async Task<List<ImportedSkuEntry>> ReadSkusFromExcelAsync(
        string filePath,
        Func<List<string>, Task<int?>>? columnPickerAsync = null)
    {
        using var workbook = new DevExpress.Spreadsheet.Workbook();
        using var fs = File.OpenRead(filePath);
        await workbook.LoadDocumentAsync(fs);
        var sheet = workbook.Worksheets.First();
        var usedRange = sheet.GetUsedRange();

        // An empty first worksheet gives an empty list rather than an error.
        if (usedRange.ColumnCount == 0 || usedRange.RowCount == 0)
        {
            return [];
        }

        // With a single column that column is always the SKU column and row one of the used range
        // is treated as the header, so that row is never read as data.
        var skuColumnIndex = 0;
        var headerRowIndex = usedRange.TopRowIndex;

        if (usedRange.ColumnCount > 1)
        {
            // Find the header row (skip title rows that are all same/mergedcells)
            headerRowIndex = FindHeaderRowIndex(sheet, usedRange);

            // Find SKU column by header name
            var columnNames = new List<string>();
            for (var col = 0; col < usedRange.ColumnCount; col++)
            {
                // Column indexes here are relative to the used range; LeftColumnIndex is added to
                // reach the sheet's absolute column.
                var headerVal = sheet[headerRowIndex, usedRange.LeftColumnIndex + col].Value;
                // Blank or non-text headers fall back to a one-based label, e.g. the third column
                // becomes "Column 3", so the picker never shows an empty entry.
                var name = headerVal.TextValue?.Trim() ?? $"Column {col + 1}";
                if (string.IsNullOrWhiteSpace(name))
                {
                    name = $"Column {col + 1}";
                }

                columnNames.Add(name);
            }

            // The first header containing "SKU" wins, so "Vendor SKU" placed before "SKU" is
            // chosen over it.
            var skuIndex = columnNames.FindIndex(h => h.Contains("SKU", StringComparison.OrdinalIgnoreCase));
            if (skuIndex >= 0)
            {
                skuColumnIndex = skuIndex;
            }
            else if (columnPickerAsync != null)
            {
                // The picker gets the header labels and must return a zero-based index into that
                // same list; null means the user cancelled and nothing is imported.
                var selected = await columnPickerAsync(columnNames);
                if (!selected.HasValue)
                {
                    return [];
                }

                // With no match and no picker, the first column of the used range is used.
                skuColumnIndex = selected.Value;
            }
        }

        // Detect optional store code column (Store, store, Store Code, etc.)
        var storeCodeColumnIndex = FindStoreColumnIndex(sheet, usedRange, headerRowIndex, skuColumnIndex);

        // Read SKUs (and optional store codes) from data rows
        var entries = new List<ImportedSkuEntry>();
        // Data starts on the row after the detected header, so any title rows above it are skipped
        // too.
        var dataStartRow = headerRowIndex + 1;
        var skuAbsoluteColumn = usedRange.LeftColumnIndex + skuColumnIndex;
        var storeAbsoluteColumn = storeCodeColumnIndex.HasValue ? usedRange.LeftColumnIndex + storeCodeColumnIndex.Value : -1;

        for (var row = dataStartRow; row <= usedRange.BottomRowIndex; row++)
        {
            var skuValue = sheet[row, skuAbsoluteColumn].Value;
            // Numeric cells have no TextValue, so the cell's string form is used instead, which
            // keeps numeric SKUs.
            var valueStr = skuValue.TextValue?.Trim()
                ?? skuValue.ToString()?.Trim()
                ?? "";

            if (string.IsNullOrWhiteSpace(valueStr))
            {
                continue;
            }

            string? storeCode = null;
            if (storeAbsoluteColumn >= 0)
            {
                var storeValue = sheet[row, storeAbsoluteColumn].Value;
                storeCode = storeValue.TextValue?.Trim() ?? storeValue.ToString()?.Trim();
                // Blank store cells become null so each entry either has a real code or none.
                if (string.IsNullOrWhiteSpace(storeCode))
                {
                    storeCode = null;
                }
            }

            entries.Add(new ImportedSkuEntry(valueStr, storeCode));
        }

        return entries;
    }

    /// <summary>
    /// Reads SKU values from a plain text file or CSV, split by commas, tabs, newlines, or semicolons.
    /// </summary>
    internal static List<string> ReadSkusFromTextFile(string filePath)
    {
        var text = File.ReadAllText(filePath);
        return ParseSkuText(text);
    }

    /// <summary>
    /// Splits text into SKU values using commas, tabs, newlines, and semicolons.
    /// </summary>
    internal static List<string> ParseSkuText(string text)
    {
        // Duplicates are removed ignoring case and the first spelling is kept, so "ab1" and "AB1"
        // yield one entry. Unlike the Excel reader, this returns no store codes.
        return text
            .Split(SkuSeparators, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Finds the row most likely to be a header (contains text, not numbers).
    /// </summary>
    private static int FindHeaderRowIndex(DevExpress.Spreadsheet.Worksheet sheet, DevExpress.Spreadsheet.CellRange usedRange)
    {
        const int maxScanRows = 5;
        // Only the first five rows are scanned, fewer if the range is shorter.
        var rowsToCheck = Math.Min(maxScanRows, usedRange.RowCount);

        for (var i = 0; i < rowsToCheck; i++)
        {
            var row = usedRange.TopRowIndex + i;
            var nonEmptyCount = 0;
            var textCount = 0;

            for (var col = 0; col < usedRange.ColumnCount; col++)
            {
                var cellVal = sheet[row, usedRange.LeftColumnIndex + col].Value;
                var val = cellVal.TextValue?.Trim();
                if (!string.IsNullOrWhiteSpace(val))
                {
                    nonEmptyCount++;
                    // Header rows are typically text, not pure numbers
                    if (!double.TryParse(val, out _))
                    {
                        textCount++;
                    }
                }
            }

            // Header row has multiple column names (mostly text, not a single merged title)
            if (nonEmptyCount >= 2 && textCount >= nonEmptyCount * 0.6)
            {
                return row;
            }
        }

        // If no row qualifies, the top row of the used range is used as the header.
        return usedRange.TopRowIndex;
    }

    /// <summary>
    /// Auto-detects a store code column by header name, or by data pattern
    /// (short alphanumeric codes like "11", "12", "11w", "12w").
    /// </summary>
    private static int? FindStoreColumnIndex(
        DevExpress.Spreadsheet.Worksheet sheet,
        DevExpress.Spreadsheet.CellRange usedRange,
        int headerRowIndex,
        int skuColumnIndex)
    {
        var dataStartRow = headerRowIndex + 1;
        // A sheet with a header but no data rows has no store column to detect.
        if (dataStartRow > usedRange.BottomRowIndex)
        {
            return null;
        }

        // Check headers for a "store" keyword
        for (var col = 0; col < usedRange.ColumnCount; col++)
        {
            // The SKU column is skipped so a header like "Store SKU" is not taken as the store
            // column.
            if (col == skuColumnIndex)
            {
                continue;
            }

            var headerVal = sheet[headerRowIndex, usedRange.LeftColumnIndex + col].Value;
            var headerName = headerVal.TextValue?.Trim();
            if (headerName != null && headerName.Contains("store", StringComparison.OrdinalIgnoreCase))
            {
                return col;
            }
        }

        // Data-pattern detection: short values that repeat in every data row
        // Scan the columns left of the SKU column for data that looks like store codes
        for (var col = 0; col < skuColumnIndex; col++)
        {
            string? lastValue = null;
            var isStoreLike = true;
            var storeCount = 0;

            for (var row = dataStartRow; row <= usedRange.BottomRowIndex; row++)
            {
                var cellVal = sheet[row, usedRange.LeftColumnIndex + col].Value;
                var val = cellVal.TextValue?.Trim();
                if (string.IsNullOrWhiteSpace(val))
                {
                    continue;
                }

                if (val.Length > 10)
                {
                    isStoreLike = false;
                    break;
                }

                if (lastValue == null)
                {
                    lastValue = val;
                }
                else if (!val.Equals(lastValue, StringComparison.OrdinalIgnoreCase))
                {
                    isStoreLike = false;
                    break;
                }

                storeCount++;
            }

            if (isStoreLike && storeCount >= 1 && lastValue != null)
            {
                return col;
            }
        }

        return null;
    }
}
