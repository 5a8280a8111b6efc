/*
 * Holds per-SKU catalog import results plus a summary and a log file path for display.
 */
namespace AlveTro.ViewModels;

using System.Collections.ObjectModel;

public class NewProductImportResultsViewModel
{
    public ObservableCollection<CatalogImportSkuResult> Results { get; set; } = [];
    public string Summary { get; set; } = "";
    public string LogFilePath { get; set; } = "";
}
