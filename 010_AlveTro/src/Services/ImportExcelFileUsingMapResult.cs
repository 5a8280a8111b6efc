using System.Text;
using AlveTro.Helper;
using ExcelImporter.Models;

namespace AlveTro.Services;

/// <summary>
/// What importing one spreadsheet (with or without an import map) did: the map used, the
/// spreadsheet read, the scripts run before and after, the table creation and the bulk upload.
/// Success means nothing failed along the way; Errors gathers what did.
/// </summary>
public class ImportExcelFileUsingMapResult
{
    public ImportExcelFileUsingMapResult(string excelFileName)
    {
        ExcelFileName = excelFileName;
    }

    public string ExcelFileName { get; }

    public bool HasMapFiles { get; set; }

    public string? MapFileName { get; set; }

    public SpreadsheetStatistics? SpreadsheetStatistics { get; set; }

    public ScriptProcessingResults? BeforeImportScriptProcessingResults { get; set; }

    public ScriptProcessingResult? CreateTableResult { get; set; }

    public DataTableImportResult? DataTableImportResult { get; set; }

    public ScriptProcessingResults? AfterImportScriptProcessingResults { get; set; }

    public Exception? Exception { get; set; }

    public bool Success =>
        Exception is null
        && DataTableImportResult is { Success: true }
        && CreateTableResult?.Success != false
        && BeforeImportScriptProcessingResults?.Success != false
        && AfterImportScriptProcessingResults?.Success != false;

    /// <summary>Every failure message, in the order the steps ran; empty on success.</summary>
    public string Errors
    {
        get
        {
            var errors = new StringBuilder();
            if (Exception is not null)
                errors.AppendLine(Exception.Message);
            if (BeforeImportScriptProcessingResults is { Success: false } before)
                errors.Append(before.ScriptErrors);
            if (CreateTableResult is { Success: false } create)
                errors.Append(create.ErrorMessage);
            if (DataTableImportResult is { Success: false } upload)
                errors.AppendLine(upload.ErrorMessage);
            if (DataTableImportResult is null && Exception is null)
                errors.AppendLine($"No data was imported from {Path.GetFileName(ExcelFileName)}.");
            if (AfterImportScriptProcessingResults is { Success: false } after)
                errors.Append(after.ScriptErrors);
            return errors.ToString();
        }
    }
}
