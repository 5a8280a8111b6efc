using DevExpress.Spreadsheet;
using AlveTro.DataImport.Abstractions;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Adapters;

/// <summary>
/// Implementation of IExcelHeaderReader using DevExpress Spreadsheet.
/// </summary>
public class DevExpressExcelHeaderReader(ILogger<DevExpressExcelHeaderReader> logger) : IExcelHeaderReader
{
    /// <summary>
    /// The first row of the first worksheet's used range, cell texts joined by commas in column
    /// order (empty cells give empty entries). Empty when the file cannot be read or has no data.
    /// </summary>
    public string GetFirstSheetHeaderText(string fileName)
    {
        try
        {
            using var workbook = new Workbook();
            workbook.LoadDocument(fileName);

            Worksheet worksheet = workbook.Worksheets.First();
            CellRange used = worksheet.GetUsedRange();
            var headers = new List<string>();
            for (int column = used.LeftColumnIndex; column <= used.RightColumnIndex; column++)
            {
                headers.Add(worksheet[used.TopRowIndex, column].Value.ToString().Trim());
            }

            return string.Join(",", headers);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not read the header row of {FileName}", fileName);
            return string.Empty;
        }
    }
}
