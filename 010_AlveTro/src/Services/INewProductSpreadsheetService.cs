using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services;

/// <summary>
/// Reads SKUs from spreadsheets and moves the processed files out of the way.
/// </summary>
public interface INewProductSpreadsheetService
{
    /// <summary>
    /// Reads SKUs from the DRAVEZA SKU column of the first worksheet of an Excel spreadsheet.
    /// Returns the SKU list, the yard number (or null) and the destination site (or null).
    /// Header rows that don't match a simple SKU pattern (purely alpha ≤ 4 chars with
    /// no digits) are skipped.
    /// </summary>
    Task<(List<string> Skus, string? Yard, string? Site)> ReadSkusFromSpreadsheetAsync(string filePath);

    /// <summary>
    /// Returns yard numbers (as strings) that currently have a DRAVEZA V2 main table in the DB.
    /// </summary>
    List<string> GetYardNumbersWithMainTables();

    /// <summary>
    /// Moves the spreadsheet from source folder to /imported/, prepending <paramref name="timestamp"/>
    /// to the filename. Returns the new full path.
    /// </summary>
    string MoveToImported(string filePath, string importedPath, string timestamp);
}
