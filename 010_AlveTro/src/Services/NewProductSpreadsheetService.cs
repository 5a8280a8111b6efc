using System.IO;
using DevExpress.Spreadsheet;
using AlveTro.Helper;

namespace AlveTro.Services;

/// <summary>
/// Encapsulates all spreadsheet-parsing and file-bookkeeping logic for the New Product manager.
/// Keeps file-system I/O (IO.File.Move, IO.Path) out of the WPF view-model.
/// </summary>
public class NewProductSpreadsheetService : INewProductSpreadsheetService
{
    private DatabaseService databaseService;

    public NewProductSpreadsheetService(DatabaseService databaseService)
    {
        this.databaseService = databaseService;
    }

    /// <summary>
    /// Maximum length of the import label; longer labels are clamped.
    /// </summary>
    public const int ImportLabelMaxLength = 50;

    /// <summary>
    /// Builds the human-readable label stamped on every row an import commits.
    /// </summary>
    /// <example>`205-BF41TG-GW-2026-06-05_17-21-54.xlsx` -> `1033-205-BF41TG-GW-2026-06-05_...`.</example>
    /// <remarks>
    /// With an empty yard the label is just the file name.
    /// </remarks>
    public static string BuildImportLabel(string? yard, string fileName)
    {
        // A null yard is treated as empty. An empty or whitespace store number leaves the label as
        // just the file's base name.
        string storeNumber = StoreNumberHelper.SafeTrimLeadingZero((yard ?? string.Empty).Trim());
        string baseName = Path.GetFileNameWithoutExtension(fileName ?? string.Empty).Trim();

        string label = storeNumber.Length > 0 ? $"{storeNumber}-{baseName}" : baseName;

        // Truncation keeps the store-number prefix and cuts the end of the file name.
        return label.Length <= ImportLabelMaxLength ? label : label.Substring(0, ImportLabelMaxLength);
    }

    /// <summary>
    /// Reads all inventory SKUs from the DRAVEZA-format spreadsheet. Returns three values:
    /// (1) SKUs list, (2) yard number (or null), (3) destination site (or null).
    /// </summary>
    public async Task<(List<string> Skus, string? Yard, string? Site)> ReadSkusFromSpreadsheetAsync(
        string filePath)
    {
        List<string> skus = new();

        using Workbook workbook = new();
        // FileShare.ReadWrite lets the file be read while another program, such as Excel, still
        // has it open.
        using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            await workbook.LoadDocumentAsync(fs);
        }

        Worksheet ws = workbook.Worksheets.First();
        CellRange? used = ws.GetUsedRange();

        // Fewer than four rows cannot hold the title row, the second title row, the column-names
        // row and at least one data row.
        if (used.ColumnCount < 2 || used.RowCount < 4)
            return (skus, null, null);

        int titleRow    = used.TopRowIndex;
        // Layout: titleRow is the title, titleRow+1 holds the yard and site values, titleRow+2
        // holds the column names, and data starts at titleRow+3.
        int columnNamesRow = titleRow + 2;


        // Locate DRAVEZA SKU and the store# column in the column-names row.
        int startColumn  = used.LeftColumnIndex;
        // If no header contains "DRAVEZA SKU", the second used column is assumed. Should several
        // headers match, the last one wins.
        int dravezaColumn    = startColumn + 1; // fallback: standard DRAVEZA layout
        // Only the first header that looks like a store-number column is taken.
        int storeNumCol  = -1;
        for (int col = used.LeftColumnIndex; col <= used.RightColumnIndex; col++)
        {
            string val = ws[columnNamesRow, col].Value.TextValue?.Trim() ?? "";
            if (val.Contains("DRAVEZA SKU", StringComparison.OrdinalIgnoreCase))
                dravezaColumn = col;
            else if (storeNumCol < 0 &&
                     (val.Contains("Yard", StringComparison.OrdinalIgnoreCase) ||
                      (val.Contains("Store", StringComparison.OrdinalIgnoreCase) &&
                       (val.Contains('#') || val.Contains("Num", StringComparison.OrdinalIgnoreCase) ||
                        val.Contains("No",  StringComparison.OrdinalIgnoreCase)))))
                storeNumCol = col;
        }

        // Determine the yard number. Explicit store# column takes priority;
        // otherwise read it from the title row when the DRAVEZA SKU sits in the third column.
        string? yard = null;
        string? website = null;
        // The store column is ignored when it is the same column as the SKU one. Rows are scanned
        // down from titleRow+3 until a non-blank value turns up.
        if (storeNumCol >= 0 && storeNumCol != dravezaColumn)
        {
            yard = GetCellYard(ws, titleRow + 1, storeNumCol);
            for (int row = titleRow + 3; row <= used.BottomRowIndex && yard == null; row++)
                yard = GetCellYard(ws, row, storeNumCol);
        }
        // The yard is read from the title row only when nothing was found in a store column and
        // the SKU sits in the third column.
        if (yard == null && dravezaColumn == startColumn + 2)
        {
            yard = GetCellYard(ws, titleRow + 1, startColumn + 1);
        }

        // The standard DRAVEZA layout keeps the destination site at column C of the title row.
        if (dravezaColumn == startColumn + 2)
        {
            website = GetCellYard(ws, titleRow + 1, startColumn + 2);
        }

        // Read SKUs from the data rows
        for (int row = titleRow + 3; row <= used.BottomRowIndex; row++)
        {
            string? val = ws[row, dravezaColumn].Value.TextValue?.Trim();
            // Falls back to the value's string form when it has no text, so numeric SKUs are still
            // read.
            val ??= ws[row, dravezaColumn].Value.ToString()?.Trim() ?? "";

            if (!string.IsNullOrWhiteSpace(val))
                skus.Add(val);
        }

        // The tuple's second and third items are the yard and the site. SKUs are deduplicated
        // case-insensitively, and the first occurrence keeps its place.
        return (skus.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), yard, website);
    }

    /// <summary>
    /// Returns the set of yard numbers that have a MySQL main-table.
    /// </summary>
    public List<string> GetYardNumbersWithMainTables()
    {
        List<string> tables = databaseService.MainTableNameList(false);
        // The global "mainTable" is not a store table; never offer it as an import destination.
        if (tables.Count > 1 && tables.Contains(MainTableSelectionPolicy.GlobalMainTableName, StringComparer.OrdinalIgnoreCase))
        {
            tables.Remove(MainTableSelectionPolicy.GlobalMainTableName);
        }

        List<string> yards = new();
        foreach (string tbl in tables)
        {
            string yard = databaseService.GetStoreOrGroupNameFromTableName(tbl);
            if (!string.IsNullOrWhiteSpace(yard))
            {
                string storeNum = StoreNumberHelper.SafeTrimLeadingZero(yard);
                // Yards are compared after leading zeros are trimmed, so "012" and "12" count as
                // one yard.
                if (!yards.Contains(storeNum, StringComparer.OrdinalIgnoreCase))
                    yards.Add(storeNum);
            }
        }

        return yards;
    }

    /// <summary>
    /// Moves the file to the Imported sub-folder, appending a timestamp to the name.
    /// Returns the new full path.
    /// </summary>
    public string MoveToImported(string filePath, string importedPath, string timestamp)
    {
        // For example, "a.xlsx" with timestamp "T" becomes "a_T.xlsx" inside importedPath.
        // File.Move throws if a file with that name already exists there.
        string baseName = Path.GetFileNameWithoutExtension(filePath);
        string ext = Path.GetExtension(filePath);
        string newName = $"{baseName}_{timestamp}{ext}";
        string destPath = Path.Combine(importedPath, newName);
        File.Move(filePath, destPath);
        return destPath;
    }

    // -------------------------------------------------------------------------
    // Excel helpers
    // -------------------------------------------------------------------------
    internal static string? GetCellYard(Worksheet ws, int r, int c)
    {
        // Returns null for blank cells, so callers can keep scanning until they find a value.
        string? val = ws[r, c].Value.TextValue?.Trim();
        val ??= ws[r, c].Value.ToString()?.Trim();
        if (!string.IsNullOrWhiteSpace(val))
            return val;
        return null;
    }
}
