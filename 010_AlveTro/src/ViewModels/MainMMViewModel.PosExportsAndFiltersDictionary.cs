/*
 * Exports price-change records to point-of-sale import files and builds the filter dictionary that
 * drives database queries. The BisTrack and Propello exports write rows passed in by the caller,
 * while the Falcon export queries the database itself, using the filters returned by
 * GetFiltersDictionary. Each export overwrites a fixed NewRetails file in the default export path
 * and keeps a log or copy in a NewRetailsExportHistory subfolder, where files older than 30 days
 * are pruned first. GetFiltersDictionary reads the selection controls on the UI thread through
 * DispatcherService. It then adjusts the store, vendor, SKU and pricing-rule keys from view-model
 * state.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Xpf.Grid;
using DevExpress.XtraPrinting;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.Common.Models.Licensing;
using AlveTro.Common.Services;
using AlveTro.Data;
using AlveTro.DataImport;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Models.Propello;
using AlveTro.ValreTra;
using AlveTro.ValreTra.UserControls;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Views;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Velopack;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Effects;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel
        : DevExpress.Mvvm.ViewModelBase,
          IDisposable,
          IWhatsNewUi
    {
        #region Commands

        /// <summary>
        /// Writes one row per record with a positive price into an xlsx workbook and logs the same
        /// rows to a daily tab-separated history file. Returns true only after both the workbook
        /// save and the log append succeed. Any exception is logged and shown to the user, and the
        /// method then returns false.
        /// </summary>
        public async Task<bool> ExportBisTrackAsync(List<AlveTro.Common.Models.EntitiesOld.mainTable> recordsToPrint, DateTime effectiveDate)
        {
            var Success = false;
            try
            {
                // The guard checks MainTableList, not recordsToPrint. When that list is null or
                // empty, a message is shown and false is returned before the splash screen
                // appears.
                if ((this.MainTableList?.Count ?? 0) == 0) { _ = this.MessageBoxService.Show("Nothing to Export", "BisTrack Export"); return Success; }
                this.ShowSplashScreen();
                this.SetSplashScreenState("Begin BisTrack Export");
                try
                {
                    // The export file has a fixed name, so each run replaces the previous export.
                    // The history folder keeps the per-day logs.
                    var exportFileName = Path.Combine(this.applicationSettingsService.GetDefaultExportPath(), "NewRetails.xlsx");
                    var exportHistoryFolder = Path.Combine(this.applicationSettingsService.GetDefaultExportPath(), "NewRetailsExportHistory");
                    _ = Directory.CreateDirectory(exportHistoryFolder);
                    // Only .xlsx files are matched here, in the history folder and its subfolders,
                    // and only those older than 30 days are deleted.
                    PathHelper.DeleteFilesOlderThan(exportHistoryFolder, "*.xlsx", SearchOption.AllDirectories, TimeSpan.FromDays(30));
                    // There is one log per calendar day. Repeated exports on the same day append
                    // new blocks to the same file.
                    var exportHistoryFileName =
                        Path.Combine(
                            exportHistoryFolder,
                            $"NewRetailsExport_{DateTime.Now:yyyy-MM-dd}.txt");
                    // The old export is removed before the workbook save writes a fresh file.
                    if (File.Exists(exportFileName)) File.Delete(exportFileName);

                    var sbHistory = new StringBuilder();
                    sbHistory.AppendLine($"Exporting BisTrack NewRetails - {DateTime.Now.ToLongDateString()} {DateTime.Now.ToLongTimeString()}");
                    sbHistory.AppendLine(new string('#', 80));
                    // The header line starts with a tab, matching the leading tab of each row
                    // written below, so the log columns line up.
                    sbHistory.AppendLine($"\tBranchCode\tChangeType\tProductCode\tStandardSellingPriceChange\tEffectiveDate");
                    File.AppendAllText(exportHistoryFileName, sbHistory.ToString());
                    // The builder is replaced so that the header block, already written, is not
                    // appended a second time with the rows.
                    sbHistory = new StringBuilder();

                    using (var workbook = new DevExpress.Spreadsheet.Workbook())
                    {
                        var worksheet = workbook.Worksheets[0];
                        var dtBisTrack = new DataTable("NewRetails");
                        // Column    Format    Description
                        // A    8    ChangeType – Numeric value. 1 = Upload the updated full record. 2 = Update the Selling Price only
                        // B    10    Branch Code – This is the store code in the BisTrack system
                        // C    20    Product Code – This is the item number in the BisTrack system
                        // D    8    Standard Selling Price Change
                        // E    Date
                        dtBisTrack.Columns.Add("BranchCode", typeof(string));
                        dtBisTrack.Columns.Add("ChangeType", typeof(int));
                        dtBisTrack.Columns.Add("ProductCode", typeof(string));
                        // Prices are stored in a float column, so the value from the record is
                        // converted when the row is added.
                        dtBisTrack.Columns.Add("StandardSellingPriceChange", typeof(float));
                        dtBisTrack.Columns.Add("EffectiveDate", typeof(DateTime));
                        // BeginUpdate batches the worksheet changes. The finally block makes sure
                        // EndUpdate runs even if the import throws.
                        workbook.BeginUpdate();
                        var rows = 0;
                        try
                        {
                            foreach (var mainTableItem in recordsToPrint)
                            {
                                // A FuturePrice of exactly zero falls back to CurrentPrice. For
                                // example, FuturePrice 0 and CurrentPrice 4.99 give 4.99, while
                                // FuturePrice 5.49 gives 5.49.
                                var price = mainTableItem.FuturePrice == 0 ? mainTableItem.CurrentPrice : mainTableItem.FuturePrice;
                                // Rows whose chosen price is null, zero or negative are left out
                                // and are not counted.
                                if ((price ?? 0) <= 0) continue;
                                // rows counts only the records actually written, and that count is
                                // reported in the success message.
                                rows++;
                                // AltSKU takes precedence over SKU whenever it is non-empty.
                                var sku = String.IsNullOrEmpty(mainTableItem.AltSKU) ? mainTableItem.SKU : mainTableItem.AltSKU;
                                // Store numbers are left-padded with zeros to six characters, so
                                // "42" becomes "000042". Longer values are kept unchanged.
                                var storeNumber = mainTableItem.StoreNumber.PadLeft(6, '0');
                                // ChangeType is fixed at 1 for every row. The effective date has
                                // its time part dropped, so every row carries midnight of the same
                                // day.
                                sbHistory.AppendLine($"\t{storeNumber}\t{1}\t{sku}\t{price}\t{effectiveDate.Date}");
                                dtBisTrack.Rows.Add(storeNumber, 1, sku, price, effectiveDate.Date);
                            }
                            // The DataTable is imported with its column names as a header row,
                            // starting at cell A1.
                            worksheet.Import(dtBisTrack, true, 0, 0);
                        }
                        finally
                        {
                            workbook.EndUpdate();
                        }
                        // The file is saved in OpenXml format, matching the .xlsx name.
                        await workbook.SaveDocumentAsync(exportFileName, DevExpress.Spreadsheet.DocumentFormat.OpenXml);
                        // Log rows are appended only after a successful save, so a failed save
                        // leaves just the header block in the history file.
                        File.AppendAllText(exportHistoryFileName, sbHistory.ToString());
                        // Success is set only once the rows are imported and saved. An exception
                        // thrown before that leaves the method returning false.
                        Success = true;
                        // The splash screen is hidden before the blocking message box is shown.
                        this.HideSplashScreen();
                        _ = this.MessageBoxService.Show($"Successfully exported {rows} records to BisTrack file:\n{exportFileName}");
                    }
                }
                catch (Exception ex)
                {
                    this.HideSplashScreen();
                    // The inner handler covers file, workbook and save failures. The outer handler
                    // below covers anything thrown by the guard or the splash-screen calls.
                    logger.LogError(ex, "Exception", Array.Empty<object>());
                    _ = this.MessageBoxService.Show(ex.Message, "Export Exception", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                this.HideSplashScreen();
                _ = this.MessageBoxService.Show(ex.Message, "Export Exception", MessageBoxButton.OK, MessageBoxImage.Error);
                this.logger.LogError(ex, ex.Message, Array.Empty<object>());
            }
            return Success;
        }

        /// <summary>
        /// Responds to the F12 key. It does nothing while DoButtonsWork is false. Otherwise it
        /// resets every selection control and raises RecordCountText so the bound count refreshes.
        /// Exceptions are only logged.
        /// </summary>
        public void F12Pressed()
        {
            if (!this.DoButtonsWork) return;
            try
            {
                ResetAllSelectionControls();

                this.RaisePropertyChanged("RecordCountText");
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, ex.Message, Array.Empty<object>());
            }
        }

        /// <summary>
        /// Delegates the document writing to PropelloExportService and passes the splash-state and
        /// progress methods as callbacks, so the service reports its own progress. After a
        /// successful export, the file is copied into the history folder under a timestamped name.
        /// A failed result is turned into an exception, which the catch block below shows and logs.
        /// </summary>
        private async Task PropelloExportAsync(List<AlveTro.Common.Models.EntitiesOld.mainTable> recordsToPrint, DevExpress.Spreadsheet.DocumentFormat documentFormat)
        {
            try
            {
                // The extension comes from the document format and is lowercased. It is used for
                // the export name, the history name and the prune pattern, so only files of this
                // format are pruned.
                var extension = documentFormat.ToExtension().ToLower();
                // Unlike the other exports, this guard checks the records that were passed in.
                if (recordsToPrint.Count == 0)
                {
                    _ = this.MessageBoxService.Show("Nothing to Export", this.applicationSettingsService.PointOfSaleSystem.DisplayName + " Export");
                    return;
                }
                this.ShowSplashScreen();
                this.SetSplashScreenState(($"Begin {this.applicationSettingsService.PointOfSaleSystem.DisplayName} {documentFormat.ToFileTypeName()} Export"));
                // Progress runs on a 0–100 scale. The service callbacks update it during the
                // export, and it is set to 95 before the history copy.
                this.SetSplashScreenProgress(0, 100);
                var exportFileName = Path.Combine(this.applicationSettingsService.GetDefaultExportPath(), $"NewRetails.{extension}");
                var exportHistoryFolder = Path.Combine(this.applicationSettingsService.GetDefaultExportPath(), "NewRetailsExportHistory");
                _ = Directory.CreateDirectory(exportHistoryFolder);
                PathHelper.DeleteFilesOlderThan(exportHistoryFolder, $"*.{extension}", SearchOption.AllDirectories, TimeSpan.FromDays(30));
                // The timestamp goes down to seven fractional-second digits, so every export gets
                // its own history copy. File.Copy below does not overwrite, so a name clash would
                // throw.
                var exportHistoryFileName = Path.Combine(exportHistoryFolder, $"NewRetailsExport_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fffffff}.{extension}");
                if (File.Exists(exportFileName)) File.Delete(exportFileName);

                PropelloExportResult exportResult;
                exportResult = await PropelloExportService.ExportPriceChangesToDocumentAsync(
                    recordsToPrint,
                    exportFileName,
                    PropelloExportType.PriceChangeRecordsOnly,
                    documentFormat,
                    SetSplashScreenState,
                    SetSplashScreenProgress);

                if (exportResult.Success)
                {
                    this.SetSplashScreenProgress(95, 100);
                    File.Copy(exportFileName, exportHistoryFileName);
                    this.HideSplashScreen();
                    _ = this.MessageBoxService.Show($"Exported {exportResult.RecordsExported:N0} " + this.applicationSettingsService.PointOfSaleSystem.DisplayName + $" Price Changes records to\n{exportFileName} in {exportResult.Elapsed.ToHumanReadableString()}", "Propello Export", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    // The service's own exception is rethrown when there is one, so the user sees
                    // its message. Otherwise a generic failure message naming the file type is
                    // thrown.
                    if (exportResult.Exception != null) { throw exportResult.Exception; }
                    throw new Exception($"Export to {documentFormat.ToFileTypeName()} File Failed");
                }
            }
            catch (Exception ex)
            {
                this.HideSplashScreen();
                _ = this.MessageBoxService.Show(ex.Message, "Propello " + documentFormat.ToFileTypeName() + " Export", MessageBoxButton.OK, MessageBoxImage.Error);
                this.logger.LogError(ex, ex.Message, Array.Empty<object>());
            }
        }

        /// <summary>
        /// Queries each relevant main table for rows with a positive FuturePrice, using the current
        /// UI filters. It checks the license against the total row count, then writes the rows to
        /// NewRetails.txt and to a daily history log. The records are written with a FileHelpers
        /// engine in the layout the FalconExport type defines. Errors are shown and logged, and
        /// nothing is returned to the caller.
        /// </summary>
        public async Task FalconExportAsync()
        {

            try
            {
                // The guard checks MainTableList. Exports from an empty grid stop here even though
                // the rows come from the database.
                if ((this.MainTableList?.Count ?? 0) == 0) { _ = this.MessageBoxService.Show("Nothing to Export", "Falcon Export"); return; }
                this.SetSplashScreenState("Begin Falcon Export");
                try
                {
                    var exportFileName = Path.Combine(this.applicationSettingsService.GetDefaultExportPath(), "NewRetails.txt");
                    var exportHistoryFolder = Path.Combine(this.applicationSettingsService.GetDefaultExportPath(), "NewRetailsExportHistory");
                    _ = Directory.CreateDirectory(exportHistoryFolder);
                    PathHelper.DeleteFilesOlderThan(exportHistoryFolder, "*.txt", SearchOption.AllDirectories, TimeSpan.FromDays(30));
                    // One history log per day. Blocks from repeated exports are appended to it.
                    var exportHistoryFileName = Path.Combine(exportHistoryFolder, $"NewRetailsExport_{DateTime.Now:yyyy-MM-dd}.txt");


                    // The WHERE clauses below are built from this dictionary, so the export
                    // follows the current selection boxes, store settings and SKU search.
                    var sqlFilters = this.GetFiltersDictionary();
                    var mainTablesToSearch = new List<string>();
                    // With POS main tables, the database service picks the tables that match the
                    // filters. The same dictionary and table list are then passed to
                    // RemoveStoreRoutingFilters before any WHERE clause is built, so the clauses
                    // use whatever that call leaves.
                    if (this.applicationSettingsService.PointOfSaleSystem.UsePOSMainTable(this.applicationSettingsService.StoreNumber))
                    {
                        mainTablesToSearch =
                           await this.databaseService.GetMainTablesToSearchAsync(sqlFilters);
                        this.databaseService.RemoveStoreRoutingFilters(sqlFilters, mainTablesToSearch);
                    }
                    else
                    {
                        // Otherwise only the single table named mainTable is queried.
                        mainTablesToSearch.Add(nameof(mainTable));
                    }
                    var exportLists = new List<List<FalconExport>>();
                    foreach (var mainTableName in mainTablesToSearch)
                    {
                        var strWhere = this.selectionService.WhereMainTableSQL(sqlFilters); ;
                        // A positive FuturePrice condition is added unless the clause already
                        // contains it as text. For example, "([mainTable].[StoreNumber] IN ('1'))"
                        // becomes that clause plus " AND ([mainTable].[FuturePrice] > 0) ". An
                        // empty clause becomes the condition alone.
                        if (!strWhere.Contains($"[{mainTableName}].[FuturePrice] > 0"))
                        {
                            if (!string.IsNullOrEmpty(strWhere))
                            {
                                strWhere = strWhere + $" AND ([{mainTableName}].[FuturePrice] > 0) ";
                            }
                            else
                            {
                                strWhere = $" ([{mainTableName}].[FuturePrice] > 0) ";
                            }
                        }
                        var sb = new StringBuilder();
                        // Columns are aliased to the FalconExport field names. BK is the constant
                        // '1', and PRICE and BASE both take FuturePrice.
                        sb.AppendLine(" SELECT StoreNumber as WHS, SKU as SKU, Location as UM, '1' as BK, FuturePrice as PRICE, FuturePrice as BASE ");
                        sb.AppendLine($" FROM [{mainTableName}] ");
                        sb.AppendLine($" WHERE {strWhere}");
                        // A null query result is replaced by an empty list, so the count and the
                        // append loop below need no null checks.
                        exportLists.Add((await databaseService.QueryAsync<FalconExport>(sb.ToString(), null, 600, false)) ?? []);

                    }

                    // The license check uses the total across all tables. It runs before any file
                    // is touched, so a refusal returns here and leaves the previous export file in
                    // place.
                    int totalExported = exportLists.Sum(x => x.Count);
                    if (!await EnsureLicenseActiveForActionAsync(LicenseActivationTrigger.RecordsActionPerformed, totalExported)) { return; }

                    // The old export file is deleted only after the license check passes.
                    if (File.Exists(exportFileName)) File.Delete(exportFileName);

                    var engine = new FileHelpers.FileHelperEngine<FalconExport>();
                    engine.HeaderText = engine.GetFileHeader();
                    // Each history block starts with a blank line, a title with the long date and
                    // time, a rule of 80 '#' characters and the header. The header is the one the
                    // engine builds from FalconExport.
                    File.AppendAllLines(exportHistoryFileName, [
                        String.Empty,
                                $"Exporting Falcon NewRetail - {DateTime.Now:D} {DateTime.Now:T}",
                                new String ('#', 80),
                                engine.HeaderText
                    ]);

                    // The header is written once at the top of the export file. The records for
                    // each table are then appended after it in table order.
                    File.AppendAllLines(exportFileName, [engine.HeaderText]);
                    foreach (var exportList in exportLists)
                    {
                        engine.AppendToFile(exportFileName, exportList);
                        engine.AppendToFile(exportHistoryFileName, exportList);
                    }

                    _ = this.MessageBoxService.Show($"Exported {totalExported:N0} records to:\n{exportFileName}", "Falcon Export", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    _ = this.MessageBoxService.Show(ex.Message, "Falcon Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.logger.LogError(ex, ex.Message, Array.Empty<object>());
                }
            }
            catch (Exception ex)
            {
                _ = this.MessageBoxService.Show(ex.Message, "Falcon Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                this.logger.LogError(ex, ex.Message, Array.Empty<object>());
            }
        }
        /// <summary>
        /// Builds a map from field name to filter values, with case-insensitive keys, by reading
        /// the selection controls on each tab through the UI dispatcher. It then sets the store
        /// routing key, vendor ownership, quick-find SKU and pricing-rule keys from view-model
        /// state. When a key is written more than once, the later value replaces the earlier one.
        /// It returns an empty dictionary when MainTabs is null or when anything throws.
        /// </summary>
        public Dictionary<string, List<string>> GetFiltersDictionary()
        {
            var filtesrDictionary = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (this.MainTabs == null) { return filtesrDictionary; }
            try
            {
                var storeNumberListFromBox = new List<string>();
                // Invoke runs the block synchronously on the UI thread, so the dictionary is
                // complete when it is returned below.
                this.DispatcherService.Invoke(() =>
                {
                    foreach (var child in this.MainTabs.OfType<DevExpress.Xpf.Core.DXTabItem>())
                    {
                        // Only tabs whose content is a Panel are scanned, and only that panel's
                        // direct children. Controls nested deeper are not read.
                        if (child.Content is not Panel panel) { continue; }
                        foreach (var uiElement in panel.Children)
                        {
                            switch (uiElement)
                            {
                                case UC_MMSelectionBox mmselectionBox:
                                    {
                                        var listBoxDetail = mmselectionBox.ListBoxDetail;
                                        if (mmselectionBox.Name.Equals(nameof(mainTable.StoreNumber), StringComparison.OrdinalIgnoreCase))
                                        {
                                            // The full store list is captured from this box,
                                            // whether or not anything is selected. ItemValue is
                                            // used, or ItemText when ItemValue is empty. The first
                                            // list item is skipped. This list feeds the fallback
                                            // for the StoreNumber key further down.
                                            storeNumberListFromBox = listBoxDetail.SelectionListItems.Select(x => string.IsNullOrEmpty(x.ItemValue) ? x.ItemText : x.ItemValue).Skip(1).ToList();
                                        }
                                        var currentValues = listBoxDetail.ValuesCurrentlySelected;
                                        // A NotIn list is keyed with a leading "-". For example,
                                        // field " Department " in NotIn mode gives the key
                                        // "-Department".
                                        var fieldName = listBoxDetail.MMSelectionListType == MMListSelectionType.NotIn ? "-" + (listBoxDetail.ListBoxFieldName).Trim() : listBoxDetail.ListBoxFieldName.Trim();
                                        // A "Like:" value is produced only when SpecificValue is
                                        // set and some wildcard item has a checked state that is
                                        // not false. An indeterminate (null) check state also
                                        // counts.
                                        var likeValue = string.IsNullOrEmpty(listBoxDetail.SpecificValue) || !listBoxDetail.SelectionListItems.Any(c => c.SpecialItemType == SpecialItemType.WildCard && c.ItemChecked != false) ? Array.Empty<string>().ToList() : ["Like:" + listBoxDetail.SpecificValue.Trim()];
                                        // add the @like value
                                        if (likeValue.Count > 0 && !(currentValues?.Count > 0))
                                        {
                                            filtesrDictionary[fieldName] = likeValue;
                                            break;
                                        }
                                        // With no selected values and no Like value, this box adds
                                        // no key.
                                        if (!(currentValues?.Count > 0)) { break; }
                                        for (int i = 0; i < currentValues.Count; i++)
                                        {
                                            // "BLANK" is replaced by an empty string in place,
                                            // inside the list the control returned.
                                            if (currentValues[i] == "BLANK") { currentValues[i] = string.Empty; }
                                        }
                                        // The selected values without the wildcard marker come
                                        // first, followed by the Like entry if there is one.
                                        filtesrDictionary[fieldName] = [
                                            .. currentValues.Where(v => v != WildcardSentinel).ToList(),
                                                .. likeValue
                                        ];

                                        break;
                                    }

                                // This price box adds up to two values, one from each of its two
                                // selections passed through GetPriceAction, under FieldName1.
                                // Empty results are skipped, and if both are empty no key is
                                // added.
                                case UC_MMFPriceSelectionBox mmfpricebox_1:
                                    var fpricevalues_1 = new List<string>();
                                    var fpriceAction_1 = strategyFormulaService.GetPriceAction(mmfpricebox_1.Selection1);
                                    var fpriceAction_2 = strategyFormulaService.GetPriceAction(mmfpricebox_1.Selection2);
                                    if (!string.IsNullOrEmpty(fpriceAction_1))
                                    {
                                        fpricevalues_1.Add(fpriceAction_1);
                                    }
                                    if (!string.IsNullOrEmpty(fpriceAction_2))
                                    {
                                        fpricevalues_1.Add(fpriceAction_2);
                                    }
                                    if (fpricevalues_1.Count > 0)
                                    {
                                        filtesrDictionary[mmfpricebox_1.FieldName1] = fpricevalues_1;
                                    }
                                    break;
                                // Same pattern as the box above: up to two non-empty actions are
                                // stored under FieldName1.
                                case UC_MMCPriceSelectionBox mcpriceBox_3:
                                    var mcpricevalues_1 = new List<string>();
                                    var cpriceAction_1 = strategyFormulaService.GetPriceAction(mcpriceBox_3.Selection1);
                                    var cpriceAction_2 = strategyFormulaService.GetPriceAction(mcpriceBox_3.Selection2);
                                    if (!string.IsNullOrEmpty(cpriceAction_1))
                                    {
                                        mcpricevalues_1.Add(cpriceAction_1);
                                    }
                                    if (!string.IsNullOrEmpty(cpriceAction_2))
                                    {
                                        mcpricevalues_1.Add(cpriceAction_2);
                                    }
                                    if (mcpricevalues_1.Count > 0)
                                    {
                                        filtesrDictionary[mcpriceBox_3.FieldName1] = mcpricevalues_1;
                                    }
                                    break;
                                // Same two-selection pattern as the price boxes above.
                                case UC_MMCostSelectionBox costBox:
                                    var mccostvalues_1 = new List<string>();
                                    var cprice_1 = strategyFormulaService.GetPriceAction(costBox.Selection1);
                                    var cost_2 = strategyFormulaService.GetPriceAction(costBox.Selection2);
                                    if (!string.IsNullOrEmpty(cprice_1))
                                    {
                                        mccostvalues_1.Add(cprice_1);
                                    }
                                    if (!string.IsNullOrEmpty(cost_2))
                                    {
                                        mccostvalues_1.Add(cost_2);
                                    }
                                    if (mccostvalues_1.Count > 0)
                                    {
                                        filtesrDictionary[costBox.FieldName1] = mccostvalues_1;
                                    }
                                    break;
                                // Same two-selection pattern as the price boxes above.
                                case UC_MMIntSelectionBox intBox:
                                    var icostvalues_1 = new List<string>();
                                    var iprice_1 = strategyFormulaService.GetPriceAction(intBox.Selection1);
                                    var icost_2 = strategyFormulaService.GetPriceAction(intBox.Selection2);
                                    if (!string.IsNullOrEmpty(iprice_1))
                                    {
                                        icostvalues_1.Add(iprice_1);
                                    }
                                    if (!string.IsNullOrEmpty(icost_2))
                                    {
                                        icostvalues_1.Add(icost_2);
                                    }
                                    if (icostvalues_1.Count > 0)
                                    {
                                        filtesrDictionary[intBox.FieldName1] = icostvalues_1;
                                    }
                                    break;
                                // The first selection's action is split on "~". Its second and
                                // third parts are replaced with the box's From and To texts, so
                                // "X~a~b" becomes "X~<FromText>~<ToText>". The second selection's
                                // action is stored unchanged.
                                case UC_MMDateSelectionBox dateBox:
                                    var datecostvalues_1 = new List<string>();
                                    var date_1 = strategyFormulaService.GetPriceAction(dateBox.Selection1);
                                    var date_2 = strategyFormulaService.GetPriceAction(dateBox.Selection2);
                                    if (!string.IsNullOrEmpty(date_1))
                                    {
                                        var saValues = date_1.Split("~");
                                        if (saValues.Length > 1) { saValues[1] = dateBox.Selection1.FromText; }
                                        if (saValues.Length > 2) { saValues[2] = dateBox.Selection1.ToText; }
                                        datecostvalues_1.Add(string.Join("~", saValues));
                                    }
                                    if (!string.IsNullOrEmpty(date_2))
                                    {
                                        datecostvalues_1.Add(date_2);
                                    }
                                    if (datecostvalues_1.Count > 0)
                                    {
                                        filtesrDictionary[dateBox.FieldName1] = datecostvalues_1;
                                    }
                                    break;
                            }
                        }

                    }
                    // With store grouping on, the StoreNumber key is dropped unless the system is
                    // Edge, where it can sit alongside StoreGroup. With grouping off, StoreGroup
                    // is always dropped.
                    if (this.UseStoreGrouping)
                    {
                        if (this.applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.Edge)
                        {
                            filtesrDictionary.Remove(nameof(mainTable.StoreNumber));
                        }
                        // else Edge Only - leave the StoreNumber in the filter dictionary
                    }
                    else
                    {
                        filtesrDictionary.Remove("StoreGroup");
                    }
                    // Reached only when neither routing key is present. With grouping on, the full
                    // group list is added unless it is empty. With grouping off, the StoreNumber
                    // key is omitted if no store box was found or a single main table is used.
                    // Otherwise it gets every store listed in the box, minus the wildcard marker.
                    if (!filtesrDictionary.ContainsKey(nameof(mainTable.StoreNumber)) && !filtesrDictionary.ContainsKey("StoreGroup"))
                    {
                        if (this.UseStoreGrouping)
                        {
                            var storeGroups = this.GetStoreGroupNameList();
                            if (MainTableSelectionPolicy.RoutingListIsEmpty(storeGroups))
                            {
                                // No store group is defined: omit the StoreGroup filter so every POS main table is searched.
                                logger.LogInformation("GetFiltersDictionary: Use Store Grouping is on but no store group is defined — omitting StoreGroup filter so all POS main tables are discovered.");
                            }
                            else
                            {
                                filtesrDictionary["StoreGroup"] = storeGroups;
                            }
                        }
                        else if (storeNumberListFromBox.Count == 0)
                        {
                            // No StoreNumber selection box in the current view: omit the filter so every POS main table is searched.
                            logger.LogInformation("GetFiltersDictionary: No StoreNumber selection box in current view — omitting StoreNumber filter so all POS main tables are discovered.");
                        }
                        else if (this.databaseService.UseSingleMainTable)
                        {
                            // Single main table: omit StoreNumber so the router derives the per-store grain.
                            logger.LogInformation("GetFiltersDictionary: every store selected in single-main-table mode — omitting StoreNumber so the router pins the per-store grain.");
                        }
                        else
                        {
                            // Emit only real stores; the wildcard marker is not a literal StoreNumber.
                            filtesrDictionary[nameof(mainTable.StoreNumber)] = [.. storeNumberListFromBox.Where(v => v != WildcardSentinel)];
                        }
                    }
                    // Index 0 adds VEND and index 1 adds NON. Index 2 adds nothing. TryAdd keeps
                    // any VendorOwned entry already set by a selection box.
                    switch (this.VendorSkuTypeSelectedIndex)
                    {
                        case 0: filtesrDictionary.TryAdd("VendorOwned", ["VEND"]); break;
                        case 1: filtesrDictionary.TryAdd("VendorOwned", ["NON"]); break;
                        case 2: break;
                    }
                    // A SKU search switches the list type to QuickFind as a side effect and
                    // replaces any Sku filter. It also removes VendorOwned, so ownership does not
                    // narrow the search.
                    if (!string.IsNullOrEmpty(SearchSku))
                    {
                        this.MainTableListType = MainTableListTypeEnum.QuickFind;
                        filtesrDictionary["Sku"] = [SearchSku];
                        _ = filtesrDictionary.Remove("VendorOwned");
                    }
                    // A single empty string is stored for PSRuleHistory. This key is skipped while
                    // a strategy is executing.
                    if (NoPricingRuleFilterActive && !this.executingStrategy)
                    {
                        filtesrDictionary["PSRuleHistory"] = [string.Empty];
                    }

                });
                return filtesrDictionary;
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, ex.Message, Array.Empty<object>());
                // A fresh empty dictionary is returned, not the partly built one.
                return new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Opens the mailbox manager view, but only when ShowManageMailboxData is true. Otherwise
        /// it completes without doing anything.
        /// </summary>
        public async Task ManageMailboxData()
        {
            if (this.ShowManageMailboxData)
            {
                await this.DRAVEZAMailboxManagerView();
            }
        }

        #endregion

    }
}
