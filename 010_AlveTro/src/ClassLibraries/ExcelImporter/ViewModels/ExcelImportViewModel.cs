/*
 * Spreadsheet view model that, when Load is awaited, reads statistics from an Excel file at a
 * fixed local path and exposes the resulting DataTable, alongside bindable document, worksheet,
 * active sheet and selected range properties.
 */
using System.Data;
using System.Threading.Tasks;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Spreadsheet;
using ExcelImporter.Models;

namespace AlveTro.ClassLibraries.ExcelImporter.ViewModels;
[POCOViewModel]
public class ExcelImportViewModel : DevExpress.Mvvm.ViewModelBase
{
    public virtual int ActiveSheetIndex { get; set; }

    public virtual DataTable? DataTable { get; set; }

    public virtual SpreadsheetDocumentSource ExcelDocument { get; set; }

    public virtual string SelectedRange { get; set; } = string.Empty;

    public virtual string TestText { get; set; } = "Taylor";
    public virtual Worksheet Worksheet { get; set; }

    protected ExcelImportViewModel()
    {
        // The constructor runs after the field initializer, so TestText starts as "is cool".
        TestText = "is cool";
    }
    public static ExcelImportViewModel Create()
    {
        return ViewModelSource.Create(() => new ExcelImportViewModel());
    }

    public async Task Load()
    {
        SpreadsheetStatistics? results = await SpreadsheetStatistics.CreateFromExcelFileAsync(@"C:\AlveTro\EVLALIX.xlsx");
        // A null result leaves DataTable null instead of throwing.
        DataTable = results?.DataTable;
    }

    public void SelectionChanged(object sender)
    {
    }
}
