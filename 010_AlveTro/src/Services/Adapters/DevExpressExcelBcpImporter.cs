using DevExpress.Spreadsheet;
using AlveTro.DataImport.Abstractions;
using Microsoft.Extensions.Logging;
using System.Data;

namespace AlveTro.Services.Adapters;

/// <summary>
/// Implementation of IExcelBcpImporter using DevExpress Spreadsheet.
/// </summary>
public class DevExpressExcelBcpImporter(ILogger<DevExpressExcelBcpImporter> logger) : IExcelBcpImporter
{
    /// <summary>
    /// The workbook load and cell walk are synchronous, so they run on a thread-pool thread to keep
    /// the caller's thread free; exceptions from loading surface when the task is awaited.
    /// </summary>
    public async Task<DataTable> LoadExcelToDataTableAsync(string excelFilePath)
    {
        return await Task.Run(() => LoadExcelToDataTable(excelFilePath));
    }

    private DataTable LoadExcelToDataTable(string excelFilePath)
    {
        var fileName = Path.GetFileName(excelFilePath);
        logger.LogInformation("Loading Excel file: {File}", fileName);

        using var wb = new Workbook();
        wb.LoadDocument(excelFilePath);
        var ws = wb.Worksheets.First();

        var usedRange = ws.GetUsedRange();
        // The first used row is taken as the header. A sheet with only a header gives 0 data rows,
        // and the loop below then adds none.
        var rowCount = usedRange.RowCount - 1; // Exclude header row
        var colCount = usedRange.ColumnCount;

        logger.LogInformation("Excel file loaded: {Rows:N0} rows, {Cols} columns", rowCount, colCount);

        var dataTable = new DataTable();

        // Add columns from header row
        for (int c = 0; c < colCount; c++)
        {
            // Header cells without text, such as blanks or numbers, fall back to "Column" plus the
            // zero-based index, e.g. the third column becomes "Column2". A header name already
            // taken by an earlier column gets a numeric suffix, e.g. "Name_1".
            var colName = ws.Cells[usedRange.TopRowIndex, usedRange.LeftColumnIndex + c].Value.TextValue?.Trim()
                ?? $"Column{c}";
            var baseName = colName;
            int suffix = 1;
            while (dataTable.Columns.Cast<DataColumn>().Any(dc => dc.ColumnName == colName))
            {
                colName = $"{baseName}_{suffix++}";
            }
            // Every column is typed as string so the table can be bulk loaded without inferring
            // types per cell.
            dataTable.Columns.Add(colName, typeof(string));
        }

        int startRow = usedRange.TopRowIndex + 1; // Skip header
        // Inclusive last row: a used range starting at row 0 with 101 rows reads rows 1 to 100.
        int endRow = usedRange.TopRowIndex + usedRange.RowCount - 1;
        int startCol = usedRange.LeftColumnIndex;

        for (int r = startRow; r <= endRow; r++)
        {
            var dataRow = dataTable.NewRow();
            for (int c = 0; c < colCount; c++)
            {
                var cellValue = ws.Cells[r, startCol + c].Value;
                // Empty cells become DBNull so they load as NULL rather than as empty strings;
                // non-text values fall back to their ToString form.
                dataRow[c] = cellValue.IsEmpty ? DBNull.Value : cellValue.TextValue ?? cellValue.ToString();
            }
            dataTable.Rows.Add(dataRow);

            // Logs once every 50,000 data rows, e.g. after rows 50,000 and 100,000, to keep log
            // volume low on large sheets.
            if ((r - startRow + 1) % 50000 == 0)
            {
                logger.LogInformation("Excel read progress: {Count:N0} of {Total:N0} rows", r - startRow + 1, rowCount);
            }
        }

        logger.LogInformation("Excel read complete: {Count:N0} rows loaded into DataTable", dataTable.Rows.Count);
        return dataTable;
    }
}
