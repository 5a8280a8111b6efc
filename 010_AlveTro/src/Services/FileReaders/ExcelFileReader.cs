using System.Data;
using System.IO;
using System.Threading.Tasks;
using DevExpress.DataAccess.Excel;
using DevExpress.Spreadsheet;
using DevExpress.Spreadsheet.Export;
using AlveTro.DataImport.Abstractions;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.FileReaders;

/// <summary>
/// Provides functionality to read data from Excel files asynchronously, including retrieving headers and content as a
/// data table.
/// </summary>
/// <remarks>
/// ExcelFileReader offers asynchronous methods for working with Excel files, allowing applications to read
/// headers or entire worksheets without blocking the main thread. This class is suitable for scenarios where large
/// Excel files need to be processed efficiently or where UI responsiveness is required during file operations. All
/// methods return results as C# data structures for easy integration with other .NET APIs.
/// </remarks>
public class ExcelFileReader : DataImport.Abstractions.IFileReader
{
    private readonly ILogger<ExcelFileReader> _logger;

    /// <summary>
    /// Initialises a new <see cref="ExcelFileReader"/>.
    /// </summary>
    public ExcelFileReader(ILogger<ExcelFileReader> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Asynchronously retrieves the list of header names from the specified Excel file.
    /// </summary>
    /// <remarks>
    /// The first row of the first worksheet is treated as the header row. Empty strings are omitted from the returned
    /// list. This method does not modify the file.
    /// </remarks>
    /// <param name="fileName">The full path to the Excel file from which to read the headers. Cannot be null or empty.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a list of strings representing the
    /// header names found in the Excel file. If no headers are found, the list will be empty.</returns>
    public async Task<List<string>> ReadHeadersAsync(string fileName)
    {
        // The data source is disposed in the finally block on every path, including when Fill or
        // schema reading throws.
        ExcelDataSource excelDataSource = new()
        {
            FileName = fileName
        };

        try
        {
            // This first Fill runs with default options; the fill that matters comes after the
            // header range is set below.
            excelDataSource.Fill();

            // Construct a worksheet settings object to specify the cell range for reading headers
            // A1:ZZ1 covers columns from A to ZZ
            // 0 indicated first sheet
            ExcelWorksheetSettings worksheetSettings = new(0, "A1:ZZ1");

            // Assign the worksheet settings to the data source's source options
            // SkipEmptyRows is not used since we want to read all headers, even if some cells are empty
            // UseFirstRowAsHeader indicates that the first row contains header names
            excelDataSource.SourceOptions = new ExcelSourceOptions(worksheetSettings)
            {
                SkipEmptyRows = false,
                UseFirstRowAsHeader = true
            };

            await excelDataSource.FillAsync();

            ExcelDataSource source = excelDataSource;
            // The schema is requested in the format indicated by the file's extension.
            IExcelSchemaProvider? schemaService = source.GetService(typeof(IExcelSchemaProvider)) as IExcelSchemaProvider;

            // If the provider service is missing, this throws NullReferenceException.
            FieldInfo[] fields = schemaService!.GetSchema(
                        source.FileName,
                        null,
                        GetDocumentFormat(source.FileName),
                        source.SourceOptions,
                        CancellationToken.None);

            // Columns with empty names are dropped, so a header row with gaps gives a shorter
            // list. Positions in this list can then drift from the real sheet columns.
            return [.. fields
                                .Where(x => !string.IsNullOrEmpty(x.Name))
                                .Select(x => x.Name)];
        }
        finally
        {
            excelDataSource.Dispose();
        }
    }

    private static ExcelDocumentFormat GetDocumentFormat(string fileName)
    {
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".xls" => ExcelDocumentFormat.Xls,
            ".xlsm" => ExcelDocumentFormat.Xlsm,
            ".csv" => ExcelDocumentFormat.Csv,
            _ => ExcelDocumentFormat.Xlsx
        };
    }

    /// <summary>
    /// Asynchronously reads all data from the specified Excel file and returns it as a DataTable, using the provided
    /// column names for the header row.
    /// </summary>
    /// <remarks>
    /// Only as many columns as both the file and <paramref name="columnNames"/> provide are filled. All cell values are
    /// read as strings, and empty or missing cells are represented as database nulls in the resulting DataTable. The
    /// method does not modify the original Excel file.
    /// </remarks>
    /// <param name="fileName">The full path to the Excel file to read.</param>
    /// <param name="columnNames">A list of column names to use as the header row in the resulting DataTable. The number of names should match
    /// the number of columns in the Excel file.</param>
    /// <param name="progress">Optional receiver of the workbook loading progress.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains a DataTable populated with the data
    /// from the Excel file, using the specified column names as headers.</returns>
    public async Task<DataTable> ReadDataAsync(
        string fileName,
        List<string> columnNames,
        IProgress<int>? progress = null)
    {
        using Workbook excel = new();

        using FileStream file = new(fileName, FileMode.Open, FileAccess.Read);
        // Only the first worksheet is read; any others in the workbook are ignored.
        await excel.LoadDocumentAsync(file, progress);

        Worksheet sheet = excel.Worksheets.First();

        // 2. Get Range
        CellRange range = sheet.GetUsedRange();

        // 3. Create Exporter
        DataTable dataTable = sheet.CreateDataTable(range, true);
        // The true argument treats the first used row as the header, so it is not exported as
        // data.
        DataTableExporter exporter = sheet.CreateDataTableExporter(range, dataTable, true);
        exporter.Options.ConvertEmptyCells = true;
        exporter.Options.SkipEmptyRows = true;
        // Error cells are kept rather than skipped, so they reach the table as values.
        exporter.Options.DefaultCellValueToColumnTypeConverter.SkipErrorValues = false;

        exporter.CellValueConversionError += (sender, e) =>
        {
            // Conversion failures are only logged at debug level, and export carries on.
            _logger.LogDebug("Cell conversion error: {Value}", e.CellValue);
        };

        // 4. Export
        exporter.Export();

        // set original column names into datatable
        for (var i = 0; i < dataTable.Columns.Count; i++)
        {
            dataTable.Columns[i].ColumnName = Guid.NewGuid().ToString("N");
        }
        for (var i = 0; i < dataTable.Columns.Count && i < columnNames.Count; i++)
        {
            // Renaming stops at the shorter of the two counts.
            dataTable.Columns[i].ColumnName = columnNames[i];
        }
        // The result is built with one string column per name in columnNames, whatever the sheet
        // width. Extra names stay DBNull in every row; extra sheet columns are discarded.
        DataTable direciveColumnNames = new(dataTable.TableName);
        foreach (string columnName in columnNames)
        {
            direciveColumnNames.Columns.Add(columnName, typeof(string));
        }

        // 5. DataTable is now full of typed data (Boolean, DateTime, Double, or String)
        foreach (DataRow row in dataTable.Rows)
        {
            var newRow = direciveColumnNames.NewRow();
            for (var i = 0; i < columnNames.Count && i < dataTable.Columns.Count; i++)
            {
                var oldValue = row[i];
                // Every typed value becomes its string form, while DBNull stays DBNull. For
                // example, 12.5 becomes "12.5" under the current culture.
                newRow[i] = oldValue is not DBNull ? Convert.ToString(oldValue) ?? string.Empty : DBNull.Value;
            }

            direciveColumnNames.Rows.Add(newRow);
        }

        return direciveColumnNames;
    }
}
