/*
 * Produces the Mi9 price export workbooks, plus a workbook of block-flag differences, and turns
 * the current filter into readable lines for a "Selections" sheet. Mi9ExportAsync routes to the
 * text or the Excel path. The Excel path then calls ExportMi9BlockChangesAsync, which reads its
 * rows from the StoreGroup main tables. ShowSkuDetail opens the SKU detail dialog and, once it
 * closes, writes the edited prices and lock codes back into the in-memory MainTableList rows and,
 * for manual price entries, into the database. UploadDataToCloudAsync runs a table backup and
 * upload, forwarding the service's splash-screen events to this view model only while the call is
 * in progress.
 */
using Azure.Storage.Blobs;
using Dapper;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Spreadsheet;
using DevExpress.XtraReports.Parameters;
using AlveTro.Common;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Services.ImportData;
using AlveTro.Services.ImportData.Mi9;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using Application = System.Windows.Application;
using Control = System.Windows.Controls.Control;
using Cursors = System.Windows.Input.Cursors;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;
using Binding = System.Windows.Data.Binding;

using AlveTro.ViewModels;
using AlveTro.Helper;
using AlveTro.Ftp;
using DevExpress.XtraPrinting;
using DevExpress.Data.Extensions;
using SkuViewModel = AlveTro.ViewModels.SkuViewModel;
using AlveTro.Services.ImportData.Mi9;

namespace AlveTro.ViewModels
{
    public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
    {

    #region Dialog Services Setup

        /// <summary>
        /// Gets the current window service.
        /// </summary>
        protected ICurrentWindowService CurrentWindowService => this.GetService<ICurrentWindowService>();

        /// <summary>
        /// Gets the default notification service.
        /// </summary>
        [ServiceProperty(Key = "ServiceWithDefaultNotifications")]
        protected virtual INotificationService? DefaultNotificationService => null;

        /// <summary>
        /// Each property resolves its dialog service by key on every access, so the key must match
        /// the service key registered for the view.
        /// </summary>
        protected IDialogService DialogService_Authorization => this.GetService<IDialogService>("AuthorizationView");
        protected IDialogService DialogService_BackupRestoreOptions => this.GetService<IDialogService>("BackupRestoreOptionsView");
        protected IDialogService DialogService_RestoreStrategyFromCloud => this.GetService<IDialogService>("RestoreStrategyFromCloudView");
        protected IDialogService DialogService_RestoreStrategyPicker => this.GetService<IDialogService>("RestoreStrategyPickerView");
        protected IDialogService DialogService_BackupDatabaseOptionsView => this.GetService<IDialogService>("BackupDatabaseOptionsView");

    #endregion

    #region Mi9

        /// <summary>
        /// Exports selected records to Excel files formatted for Mi9 import.
        /// </summary>
        private async Task Mi9ExportExcelAsync(List<MainTableViewModel> recordsToPrint)
        {
            // Any exception is only logged, so the user sees no message. Files saved by earlier
            // passes stay on disk.
            try
            {
                List<MainTableViewModel> skus = recordsToPrint;

                List<string> fileNames = new List<string>();
                int exportCounter = 0;

                // Three passes build three workbooks with the same data rows. Only the file name
                // prefix, the sheet name and the number in header cell E1 differ between them.
                for (int i = 1; i <= 3; i++)
                {
                    using (var workbook = new Workbook())
                    {
                        Worksheet worksheet = workbook.Worksheets[0];

                        worksheet.Cells[0, 0].SetValue("Product");
                        worksheet.Cells[0, 1].SetValue("StyleColor");
                        worksheet.Cells[0, 2].SetValue("SKU");
                        worksheet.Cells[0, 3].SetValue("Sales Units");
                        // The timestamp is to the second, so each run writes new file names rather
                        // than overwriting earlier exports.
                        string fileName = i switch
                        {
                            1 => $"Mi9Main_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.xlsx",
                            2 => $"Mi9Level2_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.xlsx",
                            _ => $"Mi9SinglePrice_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.xlsx"
                        };

                        if (i == 1)
                        {
                            // Column E's header holds a number, not text, and its format pads it
                            // with leading zeros, so 0 displays as "00" here and as "000" in the
                            // third pass.
                            worksheet.Cells[0, 4].SetValue(0);
                            worksheet.Cells[0, 4].NumberFormat = "00";

                            var name = $"Main {DateTime.Now:MM-dd-yyyy hh.mm.ss tt}";
                            // Sheet names are cut to 31 characters. For the third pass,
                            // "SingleRetail " (13 characters) plus the 22-character timestamp
                            // comes to 35, so the last seconds digit and the AM/PM designator are
                            // cut off. The "Main" and "Level2" names, at 27 and 29 characters, fit
                            // unchanged.
                            worksheet.Name = name.Length <= 31 ? name : name.Substring(0, 31);
                        }
                        else if (i == 2)
                        {
                            // In this pass the column E header number is 104, shown with three
                            // digits.
                            worksheet.Cells[0, 4].SetValue(104);
                            worksheet.Cells[0, 4].NumberFormat = "000";

                            var name = $"Level2 {DateTime.Now:MM-dd-yyyy hh.mm.ss tt}";
                            worksheet.Name = name.Length <= 31 ? name : name.Substring(0, 31);
                        }
                        else
                        {
                            worksheet.Cells[0, 4].SetValue(0);
                            worksheet.Cells[0, 4].NumberFormat = "000";

                            var name = $"SingleRetail {DateTime.Now:MM-dd-yyyy hh.mm.ss tt}";
                            worksheet.Name = name.Length <= 31 ? name : name.Substring(0, 31);
                        }

                        int rowIndex = 1;
                        foreach (var sku in skus)
                        {
                            // A row is skipped when UserE5 is "Y" in any case, or when UserM is
                            // exactly "1"; the UserM test is case-sensitive ordinal.
                            if (!string.Equals(sku.UserE5, "Y", StringComparison.OrdinalIgnoreCase) && !string.Equals(sku.UserM, "1"))
                            {
                                decimal valueToSet = 0;
                                // A null FuturePrice becomes 0, so the check below drops both null
                                // and zero prices.
                                valueToSet = sku.FuturePrice.GetValueOrDefault();

                                if (valueToSet != 0)
                                {
                                    // Counting only in the first pass reports each SKU once, even
                                    // though the same rows are written into all three files.
                                    if (i == 1)
                                    {
                                        exportCounter++;
                                    }

                                    // Only columns A, D and E are filled for each row; the
                                    // StyleColor and SKU columns keep just their headers.
                                    worksheet.Cells[rowIndex, 0].SetValue(sku.AltSKU);

                                    worksheet.Cells[rowIndex, 3].SetValue(sku.WeightUnit);
                                    worksheet.Cells[rowIndex, 4].SetValue(valueToSet);

                                    rowIndex++;
                                }
                            }
                        }

                        string baseDirectory = Path.Combine(this.applicationSettingsService.GetDefaultExportPath(), "Mi9Exports");
                        Directory.CreateDirectory(baseDirectory);

                        string fullName = Path.Combine(baseDirectory, fileName);

                        // Keeps prompting for as long as the target file is locked. Cancel returns
                        // from the whole export, which skips the remaining passes, the
                        // block-change file and the success message.
                        while (FileHelper.IsFileLocked(fullName))
                        {
                            if (this.MessageBoxService.ShowMessage(
                                $"The file {fileName} is currently open.\n\nPlease close the file and click 'OK' to continue.\n\nClick 'Cancel' to stop the export.",
                                "File Locked",
                                MessageButton.OKCancel,
                                MessageIcon.Warning) == MessageResult.Cancel)
                            {
                                return;
                            }
                        }

                        // The same current filter is re-read and written into every workbook, so
                        // each file records the selections it was built from.
                        var keyAndValues = GetFiltersDictionary();
                        var filterText = selectionService.WhereMainTableSQL(keyAndValues, "");
                        var sqlLines = SQLParseToLines(filterText);

                        var filtersSheet = workbook.Worksheets.Add();
                        filtersSheet.Name = "Selections";
                        filtersSheet.Cells[0, 0].SetValue("Selections");

                        rowIndex = 0;
                        foreach (var line in sqlLines)
                        {
                            rowIndex++;
                            filtersSheet.Cells[rowIndex, 0].SetValue(line);
                        }

                        // Makes the data sheet, rather than the added Selections sheet, the active
                        // sheet when the workbook is saved.
                        workbook.Worksheets.ActiveWorksheet = worksheet;

                        // The name is added before the save completes. If the save throws, the
                        // catch above logs the error and no summary is shown.
                        fileNames.Add(Path.GetFileName(fullName));
                        await workbook.SaveDocumentAsync(fullName);
                    }
                }

                // Runs only after all three workbooks are saved. A null or empty result means
                // there were no differences, the user cancelled, or an error that the callee has
                // already reported.
                var blockChangedPath = await this.ExportMi9BlockChangesAsync();
                if (!string.IsNullOrEmpty(blockChangedPath))
                {
                    fileNames.Add(Path.GetFileName(blockChangedPath));
                }

                var msg = string.Join("\n  ", fileNames);
                this.MessageBoxService.ShowMessage($"Exported {exportCounter} Mi9 Skus to Files:\n  {msg}", "Export Success",
                    MessageButton.OK, MessageIcon.Information);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, ex.Message);
            }
        }

        /// <summary>
        /// Splits a SQL WHERE text on AND, ignoring case. The first part is prefixed "WHERE " and
        /// every later part "AND ". In each part, "=" becomes "is" and single quotes are removed.
        /// Example: "(Dept = '10' OR Dept = '20') AND Store = '5'" gives "WHERE Dept is 10 OR Dept
        /// is 20" and "AND Store is 5". An empty string gives the single line "WHERE ".
        /// </summary>
        public static List<string> SQLParseToLines(string whereClause)
        {
            List<string> filterList = new();

            string[] andConditions = Regex.Split(whereClause, @"\s+AND\s+", RegexOptions.IgnoreCase);

            for (int i = 0; i < andConditions.Length; i++)
            {
                string condition = andConditions[i].Trim();

                // Removes one pair of outer parentheses, only when the trimmed condition both
                // starts with "(" and ends with ")".
                if (condition.StartsWith('(') && condition.EndsWith(')'))
                {
                    condition = condition[1..^1];
                }

                string prefix = (i == 0) ? "WHERE " : "AND ";

                // This Contains test is case-sensitive while the split is not, so a lowercase " or
                // " falls through to the single-condition branch and stays in the text as is.
                if (condition.Contains(" OR "))
                {
                    string[] orParts = Regex.Split(condition, @"\s+OR\s+", RegexOptions.IgnoreCase);
                    List<string> processedParts = [];

                    foreach (string part in orParts)
                    {
                        string processedPart = Regex.Replace(part, "=", "is").Replace("'", string.Empty).Trim();
                        processedParts.Add(processedPart);
                    }

                    filterList.Add(prefix + string.Join(" OR ", processedParts));
                }
                else
                {
                    string processedCondition = Regex.Replace(condition, "=", "is").Replace("'", string.Empty).Trim();
                    filterList.Add(prefix + processedCondition);
                }
            }

            return filterList;
        }

        /// <summary>
        /// Finds every table whose name matches the LIKE pattern, where % stands for any run of
        /// characters. It then runs one query over all of them, joined with UNION ALL. DISTINCT
        /// keeps a SKU once per distinct pair of flag values, however many tables hold it. When no
        /// table matches, the subquery is empty and the command fails; ExportMi9BlockChangesAsync
        /// catches and reports that failure. The connection is disposed when the method ends.
        /// </summary>
        private async Task<List<Mi9BlockChangeResult>> GetMi9BlockedSkusAsync()
        {
            using var connection = new SqlConnection(databaseService.ActiveConnectionString);
            await connection.OpenAsync();

            var tableNames = await connection.QueryAsync<string>(
                @"SELECT name FROM sys.tables WHERE name LIKE 'StoreGroup%mainTable'"
            );

            var queryParts = new List<string>();

            foreach (var tableName in tableNames)
            {
                // A row is returned only when the Mi9 block flag and the AlveTro flag differ,
                // with NULL treated as an empty string.
                string queryPart = $@"
            SELECT AltSKU, User5 AS Mi9Blocked, UserE5 AS AlveTroBlocked
            FROM [{tableName}]
            WHERE ISNULL(UserE5, '') <> ISNULL(User5, '')";

                queryParts.Add(queryPart);
            }

            // The column aliases Mi9Sku, Mi9Blocked and AlveTroBlocked must match the property
            // names of Mi9BlockChangeResult for Dapper to map them.
            string finalQuery = $@"
        SELECT DISTINCT AltSKU AS Mi9Sku, Mi9Blocked, AlveTroBlocked
        FROM (
            {string.Join(" UNION ALL ", queryParts)}
        ) AS CombinedResults";

            return (await connection.QueryAsync<Mi9BlockChangeResult>(finalQuery)).ToList();
        }

        /// <summary>
        /// Writes one row per differing SKU and returns the saved path. It returns null when there
        /// are no differences, when the user cancels the lock prompt, or after showing an error
        /// message.
        /// </summary>
        private async Task<string> ExportMi9BlockChangesAsync()
        {
            try
            {
                List<Mi9BlockChangeResult> diffs = await this.GetMi9BlockedSkusAsync();

                if (diffs.Count == 0)
                {
                    return null;
                }

                using (var workbook = new Workbook())
                {
                    Worksheet worksheet = workbook.Worksheets[0];

                    worksheet.Cells[0, 0].SetValue("Mi9SKU");
                    worksheet.Cells[0, 1].SetValue("AddBlock");
                    worksheet.Cells[0, 2].SetValue("RemoveBlock");

                    // The file name has no timestamp, so each run overwrites the previous file.
                    // That makes the lock check below more likely to trigger than it is for the
                    // timestamped price files.
                    string fileName = $"Mi9BlockChanges.xlsx";

                    var name = $"Blocks {DateTime.Now:MM-dd-yyyy hh.mm.ss tt}";
                    worksheet.Name = name.Length <= 31 ? name : name.Substring(0, 31);

                    int rowIndex = 1;
                    foreach (var diff in diffs)
                    {
                        worksheet.Cells[rowIndex, 0].SetValue(diff.Mi9Sku);

                        // Mi9 "Y" with AlveTro "N" marks RemoveBlock, and the reverse marks
                        // AddBlock. Any other difference, such as NULL against "Y", still gets a
                        // row, but with only the SKU filled.
                        if (string.Equals(diff.Mi9Blocked, "Y", StringComparison.OrdinalIgnoreCase) &&
                            string.Equals(diff.AlveTroBlocked, "N", StringComparison.OrdinalIgnoreCase))
                        {
                            worksheet.Cells[rowIndex, 2].SetValue("Y");
                        }
                        else if (string.Equals(diff.Mi9Blocked, "N", StringComparison.OrdinalIgnoreCase) &&
                                 string.Equals(diff.AlveTroBlocked, "Y", StringComparison.OrdinalIgnoreCase))
                        {
                            worksheet.Cells[rowIndex, 1].SetValue("Y");
                        }

                        rowIndex++;
                    }

                    string baseDirectory = Path.Combine(this.applicationSettingsService.GetDefaultExportPath(), "Mi9Exports");
                    Directory.CreateDirectory(baseDirectory);

                    string fullName = Path.Combine(baseDirectory, fileName);

                    while (FileHelper.IsFileLocked(fullName))
                    {
                        if (this.MessageBoxService.ShowMessage(
                                $"The file {fileName} is currently open.\n\nPlease close the file and click 'OK' to continue.\n\nClick 'Cancel' to stop the export.",
                                "File Locked",
                                MessageButton.OKCancel,
                                MessageIcon.Warning) ==
                            MessageResult.Cancel)
                        {
                            return null;
                        }
                    }

                    await workbook.SaveDocumentAsync(fullName);

                    return fullName;
                }
            }
            catch (Exception ex)
            {
                MessageBoxService.ShowMessage($"Error exporting Mi9 Block Changes: {ex.Message}", "Export Error", MessageButton.OK, MessageIcon.Error);
            }

            return null;
        }

        /// <summary>
        /// Only the TextFile destination goes to the text export; every other destination produces
        /// the Excel files.
        /// </summary>
        private async Task Mi9ExportAsync(List<MainTableViewModel> recordsToPrint, PrintViewModel.PrintDestinationEnum printDestination)
        {
            if (printDestination == PrintViewModel.PrintDestinationEnum.TextFile)
            {
                await this.Mi9ExportTextAsync(recordsToPrint);
            }
            else
            {
                await this.Mi9ExportExcelAsync(recordsToPrint);
            }
        }

    #endregion

    #region ShowSkuDetail

        /// <summary>
        /// Throws from initialization or from the database update are not caught here and propagate
        /// to the caller. The finally block still restores the window and the splash screen. The
        /// store argument is only passed to the detail view model's initializer.
        /// </summary>
        private async Task ShowSkuDetail(string sku, string store = "")
        {
            try
            {
                this.ShowSplashScreen();

                this.SetSplashScreenState($"Loading Details for Sku {sku}...");

                var vm = DI.Get<SkuDetailViewModel>();

                await vm.InitializeSkuDetailViewModelAsync(sku, store, MessageBoxService);
                vm.SetParentViewModel(this);

                // The splash screen is hidden before the modal dialog opens, so it does not cover
                // the dialog.
                this.HideSplashScreen();

                this.BringWindowToFront();

                var result = DialogService_SkuDetail.ShowDialog(
                    dialogCommands: Array.Empty<UICommand>(),
                    title: "Sku Detail",
                    documentType: "Dialog",
                    viewModel: vm
                );

                this.BringWindowToFront();

                bool hasLock = false;

                // Write-back runs only when the dialog returns null. Any other result leaves
                // MainTableList unchanged.
                if (result is null)
                {
                    // < ========================================================================== >
                    // EXCEPTIONS
                    if (vm.SkuExceptionsViewModel?.SkuLevelExceptionList is not null &&
                        vm.SkuExceptionsViewModel.SkuLevelExceptionList.Count > 0)
                    {
                        // Any exception row sets hasLock, even if no main-table row matches it,
                        // which stops the lock-clearing step at the end.
                        hasLock = true;

                        foreach (var s in vm.SkuExceptionsViewModel.SkuLevelExceptionList)
                        {
                            var records = this.MainTableList?
                                .Where(st =>
                                    string.Equals(st.SKU.ToString(), s.Sku, StringComparison.OrdinalIgnoreCase))
                                .ToList() ?? [];

                            foreach (var selectedStore in s.SelectedStores)
                            {
                                // Takes only the first main-table row for each selected store of
                                // the exception's SKU.
                                var item = records.Where(r =>
                                        string.Equals(r.StoreNumber.ToString(), selectedStore.ToString(), StringComparison.OrdinalIgnoreCase))
                                    .FirstOrDefault();

                                if (item is not null)
                                {
                                    // The detail row is matched by store number alone, so its
                                    // price and margin go to the main-table row for that store.
                                    var rec = vm.SkuViewModels?
                                        .Where(r => string.Equals(r.StoreNumber.ToString(), selectedStore.ToString(), StringComparison.OrdinalIgnoreCase))
                                        .FirstOrDefault();

                                    if (rec is not null)
                                    {
                                        item.FuturePrice = rec.FuturePrice;
                                        item.FMargin = rec.FutureMargin;

                                        // The lock text is the exception type's name as its
                                        // ToString gives it.
                                        item.Lock = s.ExceptionType.ToString();
                                    }
                                }
                            }
                        }
                    }

                    // < ========================================================================== >
                    // GLOBAL EXCEPTIONS
                    if (vm.CustomGroups is not null && vm.CustomGroups.Count > 0)
                    {
                        // Runs after the per-store exceptions and covers every row of the dialog's
                        // SKU, so "G" replaces any exception lock just set on those rows.
                        hasLock = true;

                        var items = this.MainTableList?
                            .Where(st =>
                                string.Equals(st.SKU.ToString(), sku, StringComparison.OrdinalIgnoreCase))
                            .ToList() ?? [];

                        foreach (var item in items)
                        {
                            item.Lock = "G";
                        }
                    }

                    // < ========================================================================== >
                    // Current Prices Changed From Manual Entry

                    if ((vm.SkuViewModels ?? []).Any(m => m.PackCost == 99 && m.CurrentPrice == 99))
                    {
                        var manualChange = (vm.SkuViewModels ?? []).FirstOrDefault(m => m.PackCost == 999);
                        var storeChange = (vm.SkuViewModels ?? []).FirstOrDefault(m => m.PackCost == 888);

                        var sql = new StringBuilder();

                        if (manualChange is not null)
                        {
                            var items = this.MainTableList?
                                .Where(st =>
                                    string.Equals(st.SKU.ToString(), manualChange.Sku, StringComparison.OrdinalIgnoreCase))
                                .ToList() ?? [];

                            decimal cpfpVar = manualChange.CPFPVar ?? 0;
                            // Example: a FuturePrice of 5.49 and a CurrentPrice of 4.99 give a
                            // CPFPDif of 0.50, stored as is in memory and rounded to 4 places in
                            // the SQL.
                            decimal cpFpDif = manualChange.FuturePrice - manualChange.CurrentPrice;

                            foreach (var item in items)
                            {
                                item.FuturePrice = manualChange.FuturePrice;
                                item.FMargin = manualChange.FutureMargin;
                                item.CPFPVar = Math.Round(cpfpVar, 4);
                                item.CPFPDif = cpFpDif;
                                item.PSRule = "ME";
                            }

                            // An empty filter dictionary is passed here, whereas the per-store
                            // branch passes a StoreNumber filter to narrow the tables it updates.
                            var tables = await this.databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>());

                            // Doubling single quotes keeps a quote inside the SKU from ending the
                            // SQL string literal.
                            var skuLiteral = manualChange.Sku?.Replace("'", "''");

                            // Each UPDATE is guarded by a sysobjects check on a user table ('U'),
                            // so a table missing from the active database does not fail the batch.
                            sql.AppendLine("IF EXISTS (SELECT * FROM sysobjects WHERE name = 'store' and xtype = 'U') ");
                            sql.AppendLine($"   UPDATE Store SET FuturePrice = {manualChange.FuturePrice} WHERE SKU = '{skuLiteral}';");

                            foreach (var t in tables)
                            {
                                sql.AppendLine($"IF EXISTS (SELECT * FROM sysobjects WHERE name = '{t}' and xtype = 'U') ");
                                sql.AppendLine($"   UPDATE [{t}] SET [FuturePrice] = {manualChange.FuturePrice}, [FMargin] = {manualChange.FutureMargin}, [CPFPVar] = {Math.Round(cpfpVar, 4)}, [CPFPDif] = {Math.Round(cpFpDif, 4)}, [PSRule] = 'ME' WHERE [SKU] = '{skuLiteral}';");
                            }
                        }
                        else if (storeChange is not null)
                        {
                            var manualChanges = (vm.SkuViewModels ?? []).Where(m => m.PackCost == 888).ToList();

                            foreach (var change in manualChanges)
                            {
                                var items = this.MainTableList?
                                    .Where(st =>
                                        string.Equals(st.StoreNumber.ToString(), change.StoreNumber, StringComparison.OrdinalIgnoreCase) &&
                                        string.Equals(st.SKU.ToString(), change.Sku, StringComparison.OrdinalIgnoreCase))
                                    .ToList() ?? [];

                                // Each 888 row updates only the main-table rows and database rows
                                // that match both its store and its SKU.
                                decimal cpFpDif = change.CPFPVar ?? 0;
                                decimal cpfpVar = change.FuturePrice - change.CurrentPrice;

                                foreach (var item in items)
                                {
                                    item.FuturePrice = change.FuturePrice;
                                    item.FMargin = change.FutureMargin;
                                    item.CPFPVar = Math.Round(cpFpDif, 4);
                                    item.CPFPDif = cpfpVar;
                                    item.PSRule = "ME";
                                }

                                var filters = new Dictionary<string, List<string>> {
                                    { "StoreNumber", [change.StoreNumber] }
                                };

                                // Fetches the tables once per changed store, filtered to that
                                // store's number.
                                var tables = await this.databaseService.GetMainTablesToSearchAsync(filters);

                                var skuLiteral = change.Sku?.Replace("'", "''");
                                var storeLiteral = change.StoreNumber?.Replace("'", "''");

                                sql.AppendLine("IF EXISTS (SELECT * FROM sysobjects WHERE name = 'store' and xtype = 'U') ");
                                sql.AppendLine($"   UPDATE Store SET FuturePrice = {change.FuturePrice} WHERE StoreNumber = '{storeLiteral}' AND SKU = '{skuLiteral}';");

                                foreach (var t in tables)
                                {
                                    sql.AppendLine($"IF EXISTS (SELECT * FROM sysobjects WHERE name = '{t}' and xtype = 'U') ");
                                    sql.AppendLine($"   UPDATE [{t}] SET [FuturePrice] = {change.FuturePrice}, [FMargin] = {change.FutureMargin}, [CPFPVar] = {Math.Round(cpFpDif, 4)}, [CPFPDif] = {Math.Round(cpfpVar, 4)}, [PSRule] = 'ME' WHERE StoreNumber = '{storeLiteral}' AND [SKU] = '{skuLiteral}';");
                                }
                            }
                        }

                        var sqlDone = sql.ToString();

                        // All generated statements are sent as one batch, after the in-memory rows
                        // have already been updated.
                        await this.databaseService.ExecuteAsync(sqlDone, null, null, 300);
                    }

                    // < ========================================================================== >
                    if (!hasLock)
                    {
                        // Runs when neither exceptions nor custom groups were found, and clears
                        // the lock on every row of this SKU. The manual-entry branch does not set
                        // hasLock, so it does not stop this step.
                        var items = this.MainTableList?
                            .Where(st =>
                                string.Equals(st.SKU.ToString(), sku.ToString(), StringComparison.OrdinalIgnoreCase))
                            .ToList() ?? [];

                        foreach (var item in items)
                        {
                            item.Lock = null!;
                        }
                    }

                    // < ========================================================================== >
                    this.RaisePropertyChanged(nameof(MainTableList));
                }
            }
            finally
            {
                // Runs even when the dialog or the database update throws, so the window is
                // restored and the splash screen is not left open.
                this.BringWindowToFront();
                this.HideSplashScreen();
            }
        }

    #endregion

    #region Upload Backup To Cloud

        /// <summary>
        /// This handler and the two below forward the backup service's splash events to this view
        /// model's splash screen. They are attached only while UploadDataToCloudAsync runs.
        /// </summary>
        private void SqlDataBackupToCloud_OnSetSplashScreenProgress(object? sender, SetSplashScreenProgressEventArgs e)
        {
            this.SetSplashScreenProgress(e);
        }

        private void SqlDataBackupToCloud_OnSetSplashScreenState(object? sender, string e)
        {
            this.SetSplashScreenState(e);
        }

        private void SqlDataBackupToCloud_OnShowSplashScreen(object? sender, bool e)
        {
            // true shows the splash screen and false hides it.
            if (e)
            {
                this.ShowSplashScreen();
            }
            else
            {
                this.HideSplashScreen();
            }
        }

        /// <summary>
        /// Always returns a non-null response. A missing configuration, a failed backup or a null
        /// upload result become an Exception of "Processing Failed", and a thrown exception is
        /// stored in Exception instead.
        /// </summary>
        private async Task<UploadBackupFilesToCloudResponse?> UploadDataToCloudAsync()
        {
            UploadBackupFilesToCloudResponse? response = null;

            var sqlDataBackupToCloud = DI.Get<ISqlDataBackupToCloudService>();

            sqlDataBackupToCloud.OnSetSplashScreenProgress += this.SqlDataBackupToCloud_OnSetSplashScreenProgress;
            sqlDataBackupToCloud.OnSetSplashScreenState += this.SqlDataBackupToCloud_OnSetSplashScreenState;
            sqlDataBackupToCloud.OnShowSplashScreen += this.SqlDataBackupToCloud_OnShowSplashScreen;

            try
            {
                // A false result means no configuration was loaded, so nothing is backed up.
                if (await sqlDataBackupToCloud.GetSqlDataBackupConfigurationsAsync())
                {
                    // Backs up the table named "mainTable01", using the connection string from
                    // connectionStringProvider rather than the one held by databaseService.
                    BackupResponse backupResponse = await sqlDataBackupToCloud.BackupTableDataAsync("mainTable01", this.connectionStringProvider.ActiveConnectionString);

                    if (backupResponse.Success)
                    {
                        response = await sqlDataBackupToCloud.UploadBackupFilesToCloud(backupResponse);
                    }
                }
            }
            catch (Exception ex)
            {
                response = new UploadBackupFilesToCloudResponse()
                {
                    Exception = ex
                };
            }
            finally
            {
                // Unsubscribing in finally keeps the resolved service from holding references to
                // this view model after the call, whether it succeeded or failed.
                sqlDataBackupToCloud.OnSetSplashScreenProgress -= this.SqlDataBackupToCloud_OnSetSplashScreenProgress;
                sqlDataBackupToCloud.OnSetSplashScreenState -= this.SqlDataBackupToCloud_OnSetSplashScreenState;
                sqlDataBackupToCloud.OnShowSplashScreen -= this.SqlDataBackupToCloud_OnShowSplashScreen;
            }

            response ??= new UploadBackupFilesToCloudResponse()
            {
                Exception = new Exception("Processing Failed")
            };

            return response;
        }

    #endregion

    #region Empty Methods

        [SuppressMessage("ReSharper", "UnusedParameter.Local")]
        private void Vm_OnWindowClosing(object? sender, EventArgs e)
        {

        }


    #endregion

    }
}
