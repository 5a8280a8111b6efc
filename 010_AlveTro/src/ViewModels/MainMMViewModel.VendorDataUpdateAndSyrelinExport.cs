/*
 * Covers several actions of the main view model: refreshing vendor data, uploading log files,
 * reapplying filters when the SKU view changes, capturing snapshot margins, and exporting Syrelin
 * records to Excel or text. A vendor refresh asks whether a repeat sync is wanted, claims the
 * interactive pipeline, runs the sync and the post-populate steps, and then always closes the
 * splash and releases the pipeline. A Syrelin export first runs database index and table
 * maintenance and then goes to the text or Excel path. The Excel path narrows the store groups to
 * the selection, checks the license and, for large exports, asks the user. It then reads each
 * group in pages of 50,000 rows into one shared worksheet, saves after each group and copies the
 * result into a history folder.
 */
using System.Windows;
using System.Windows.Media;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.Licensing;
using AlveTro.Common.Services;
using AlveTro.Common.Services.Background;
using AlveTro.Common.Services.Sync;
using AlveTro.DataImport.Enums;
using AlveTro.DataImport.Helpers;
using AlveTro.DataImport.Services;
using AlveTro.Extensions;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm;
using DevExpress.Spreadsheet;
using DevExpress.Xpf.Core;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    /// <summary>
    /// Replaces the SnapshotMargins rows for the active strategy and the given step with a fresh
    /// capture from every main table the current filters select. It ensures the table exists,
    /// deletes the old rows and builds one WHERE clause from the filters. It then adds a retail
    /// guard and a cost guard and runs one INSERT ... SELECT per table. For example, FuturePrice 0,
    /// CurrentPrice 10 and Cost 7 give OriginalRetail 10 and CalculatedMargin (10 - 7) / 10 = 0.3.
    /// </summary>
    private async Task CreateSnapshotMarginAsync(string stepNameToUse)
    {
        await databaseService.ExecuteAsync(MeltaNex.CreateSnapshotMarginsTable());
        // Deleting first means a rerun of the same strategy and step replaces its rows instead of
        // adding a second copy.
        await databaseService.ExecuteAsync($"DELETE FROM [SnapshotMargins] WHERE [StrategyName] = @StrategyName AND [StepName] = @StepName;", new { StrategyName = globalFileConfigService.ActiveStrategyName, StepName = stepNameToUse });
        var filtersDictionary = GetFiltersDictionary();
        var mainTablesToSearch = await databaseService.GetMainTablesToSearchAsync(filtersDictionary);
        // This runs before the WHERE clause is built, so any change it makes to filtersDictionary
        // is reflected in whereSQL.
        databaseService.RemoveStoreRoutingFilters(filtersDictionary, mainTablesToSearch);
        string whereSQL = selectionService.WhereMainTableSQL(filtersDictionary, "");
        // This is a plain substring test on the generated SQL text, so the guard is added unless
        // that exact text is already present. Retail is FuturePrice when nonzero, else
        // CurrentPrice when nonzero, else 0. A row with FuturePrice NULL and CurrentPrice 0
        // therefore resolves to 0 and is excluded.
        if (!whereSQL.Contains("[CurrentPrice] > 0"))
        {
            if (!string.IsNullOrEmpty(whereSQL))
                whereSQL += " AND (COALESCE(NULLIF([FuturePrice],0), NULLIF([CurrentPrice],0), 0) > 0) ";
            else
                whereSQL = " (COALESCE(NULLIF([FuturePrice],0), NULLIF([CurrentPrice],0), 0) > 0) ";
        }

        // The same substring test applies here, so rows with zero or negative cost never reach the
        // margin division.
        if (!whereSQL.Contains("[Cost] > 0"))
        {
            if (!string.IsNullOrEmpty(whereSQL))
                whereSQL += " AND ([Cost] > 0) ";
            else
                whereSQL = " ([Cost] > 0) ";
        }
        // The table name is placed into the SQL text inside brackets, while the strategy and step
        // names travel as parameters, and every table shares the same WHERE clause.
        foreach (var tableName in mainTablesToSearch)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"INSERT INTO [SnapshotMargins] ([StrategyName],[StepName],[StoreNumber],[SKU],[OriginalCost],[OriginalRetail],[CalculatedMargin],[CreateDate]) ");
            sb.AppendLine("SELECT @StrategyName as StrategyName,  ");
            sb.AppendLine("\t   @StepName as StepName,  ");
            sb.AppendLine("\t    [StoreNumber],  ");
            sb.AppendLine("\t\t[SKU],  ");
            sb.AppendLine("\t\t[Cost] as OriginalCost,  ");
            sb.AppendLine("\t\tCOALESCE(NULLIF([FuturePrice],0), NULLIF([CurrentPrice],0), 0) as OriginalRetail,  ");
            // The CASE repeats the retail > 0 test so that the division can never be by zero, even
            // for rows the WHERE clause would already drop.
            sb.AppendLine("\t\tCASE WHEN COALESCE(NULLIF([FuturePrice],0), NULLIF([CurrentPrice],0), 0) > 0 THEN ");
            sb.AppendLine("\t\t\t(COALESCE(NULLIF([FuturePrice],0), NULLIF([CurrentPrice],0), 0) - [Cost]) / COALESCE(NULLIF([FuturePrice],0), NULLIF([CurrentPrice],0), 0) ");
            sb.AppendLine("\t\tELSE ");
            sb.AppendLine("\t\t\t 0 ");
            sb.AppendLine("\t\tEND as CalculatedMargin, ");
            sb.AppendLine("\t\tGetDate() as CreateDate ");
            sb.AppendLine($"FROM [{tableName}] WHERE {whereSQL};");
            await databaseService.ExecuteAsync(sb.ToString(), new { StrategyName = globalFileConfigService.ActiveStrategyName, StepName = stepNameToUse });
        }
    }

    /// <summary>
    /// Order matters here: the post-populate steps work on the data the sync just loaded. There is
    /// no try block, so an exception from the sync skips the later steps and reaches the caller.
    /// </summary>
    public async Task UpdateVendorData()
    {
        await SyncVendorData();
        await ProcessStepsAfterPopulateMainDataset();
        BringWindowToFront();
    }

    /// <summary>
    /// Returns true without a prompt when headless or when the guard says not to skip. Otherwise it
    /// asks the user, with No as the default, and returns true only on Yes.
    /// </summary>
    private async Task<bool> ConfirmRepeatVendorSyncAsync()
    {
        if (IsHeadless)
            return true;

        var decision = await EvaluateVendorSyncGuardAsync();
        if (!decision.ShouldSkip)
            return true;

        // When no sync date is stored, the value falls back to DateTime.MinValue. A sync today at
        // 14:05 is shown as "today at 2:05 PM", and any other day is shown with a weekday, month
        // and day.
        var lastSyncDate = applicationSettingsService.GetValue<DateTime>(ApplicationSettingKey.LastVendorSyncDate, DateTime.MinValue);
        string vendorName = applicationSettingsService.PrimaryVendorName ?? "Vendor";
        logger.LogInformation("Vendor sync already current ({Reason}); asking before repeating", decision.Reason);
        string whenText = lastSyncDate.Date == DateTime.Today ? $"today at {lastSyncDate:h:mm tt}" : $"on {lastSyncDate:ddd, MMM d} at {lastSyncDate:h:mm tt}";
        string message = vendorName + " data was last updated " + whenText + ", which already includes the most recent catalog published.\n\nUpdating again downloads the catalog and rebuilds your tables, which can take several minutes.\n\nAre you sure you want to update " + vendorName + " data again?";
        return await ShowMessageAsync(message, "Update " + vendorName + " Data Again?", MessageButton.YesNo, MessageIcon.Question, MessageResult.No) == MessageResult.Yes;
    }

    /// <summary>
    /// An empty overrides string is passed through when no setting is stored, leaving the choice of
    /// cutoff to VendorPublicationCutoff.Resolve.
    /// </summary>
    internal TimeSpan ResolveVendorPublicationCutoff(VendorTypeEnum vendor)
    {
        string cutoffOverrides = applicationSettingsService.GetValue<string>(ApplicationSettingKey.VendorPublicationCutoffOverrides, string.Empty);
        return VendorPublicationCutoff.Resolve(vendor, cutoffOverrides);
    }

    /// <summary>
    /// The confirmation comes before the pipeline is claimed, so declining never starts a job. If
    /// the pipeline cannot be claimed, the method returns before the try, so the finally does not
    /// end a pipeline it never began.
    /// </summary>
    public async Task UpdateVendorDataButton()
    {
        if (!await ConfirmRepeatVendorSyncAsync())
            return;

        if (!await TryBeginInteractivePipelineAsync(BackgroundJobType.VendorSync))
            return;

        // ok becomes true only after both the update and the aging view finish. An exception still
        // passes through the finally, which reports "Failed." and then lets the exception
        // propagate.
        bool ok = false;
        try
        {
            await UpdateVendorData();
            await ShowDataAgingViewAsync();
            ok = true;
        }
        finally
        {
            await EnsureSplashClosedAsync("UpdateVendorDataButton");
            await EndInteractivePipelineAsync(BackgroundJobType.VendorSync, ok, ok ? "Completed." : "Failed.");
        }
    }

    /// <summary>
    /// Exceptions from the upload or the cleanup request are logged and swallowed, and the splash
    /// is hidden after the catch on both paths.
    /// </summary>
    public async void UploadLogFilesToCloud()
    {
        if (!DoButtonsWork)
            return;

        try
        {
            ShowSplashScreen();
            SetSplashScreenState("Uploading LogFiles");
            busyDebouncer.AddSourceListener("AzureBlobService");
            var azureBlobService = DI.Get<AzureBlobService>();
            azureBlobService.Initialize(AzureStorageAccountType.Primary);
            string containerName = backupWorkflowService.GetCloudContainerName();
            var uploadResult = await azureBlobService.UploadDirectoryToBlobAsync(PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro), "*.*", SearchOption.TopDirectoryOnly, true, containerName, "logs");
            // Blob cleanup is requested only after a successful upload, and it uses the short
            // vendor name and the store number.
            if (uploadResult.Success)
            {
                await apiClientService.RequestBlobCleanupAsync(applicationSettingsService.PrimaryVendorNameShort, applicationSettingsService.StoreNumber, "logs", 1);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, ex.Message);
        }
        HideSplashScreen();
    }

    /// <summary>
    /// Filters are reapplied only after the initial load, outside strategy execution and when not
    /// suppressed. A null MainTableList makes the Count test false, so nothing runs.
    /// </summary>
    public async Task VendorSkuTypeSelectedIndexChanged()
    {
        if (initialLoadCompleted && !executingStrategy && !SuppressSkuViewIndex)
        {
            if (MainTableList?.Count > 0)
            {
                await ApplyFiltersAsync();
            }
        }
    }
    /// <summary>
    /// Index and table maintenance always run before either export, and report through the splash
    /// callbacks. Because of ConfigureAwait(false), the rest of the method may resume off the
    /// calling context. A TextFile destination goes to the text export, and every other destination
    /// goes to Excel.
    /// </summary>
    public async Task SyrelinExportAsync(PrintViewModel.PrintDestinationEnum printDestination)
    {
        await SyrelinDbMaintenance.EnsurePerformanceIndexesAsync(connectionStringProvider.ActiveConnectionString, SetSplashScreenState, SetSplashScreenProgress).ConfigureAwait(false);
        await SyrelinDbMaintenance.EnsureAllStoreGroupMainTablesOptimizedAsync(connectionStringProvider.ActiveConnectionString, SetSplashScreenState, SetSplashScreenProgress).ConfigureAwait(false);
        if (printDestination == PrintViewModel.PrintDestinationEnum.TextFile)
        {
            await SyrelinExportTextAsync();
        }
        else
        {
            await SyrelinExportExcelAsync();
        }
    }
    /// <summary>
    /// The outer try only wraps the splash calls, because the inner try catches and logs everything
    /// else. The splash is hidden afterward on every path, and the notification appears only when
    /// at least one group saved.
    /// </summary>
    public async Task SyrelinExportExcelAsync()
    {
        bool anySuccess = false;
        // The export keeps a fixed name in the default export folder, so each run overwrites the
        // previous one.
        string exportFileName = Path.Combine(applicationSettingsService.GetDefaultExportPath(), "MMExport.xlsx");
        int grandTotalRecordsProcessed = 0;

        try
        {
            ShowSplashScreen();

            SetSplashScreenState("Begin Syrelin Export");

            try
            {
                // MMExportHistory -------------------------------
                var exportHistoryDirectory = Path.Combine(applicationSettingsService.GetDefaultExportPath(), "NewRetailsExportHistory");
                Directory.CreateDirectory(exportHistoryDirectory);
                // Files older than 30 days are pruned from the history folder and all its
                // subfolders before the new copy is made.
                PathHelper.DeleteFilesOlderThan(exportHistoryDirectory, "*.xlsx", SearchOption.AllDirectories, TimeSpan.FromDays(30));
                // hh is a 12-hour clock and t is the first letter of the AM/PM designator, so
                // 2:05:09 PM becomes "02-05-09 P".
                var exportHistoryFileName = Path.Combine(exportHistoryDirectory, $"NewRetailsExport_{DateTime.Now:yyyy-MM-dd hh-mm-ss t}.xlsx");
                // -----------------------------------------------
                var storeGroupList = ((await databaseService.QueryAsync<StoreGroup>("SELECT * FROM StoreGroups;")) ?? []).ToList();
                var storeGroupDetail = ((await databaseService.QueryAsync<StoreGroupDetail>("SELECT * FROM StoreGroupDetail;")) ?? []).ToList();

                // With no StoreGroup filter, or an empty one, every group from the table is
                // exported.
                if (GetFiltersDictionary().TryGetValue(nameof(StoreGroup), out var selectedGroupNames) && selectedGroupNames?.Count > 0)
                {
                    // Each selected name maps to the group with exactly that name, or else to the
                    // first group whose name contains it. Names that match nothing are dropped.
                    // Duplicates that resolve to the same group are collapsed, keeping the order
                    // of the selection.
                    storeGroupList = selectedGroupNames
                        .Select(group => FindSelectedStoreGroup(storeGroupList, group))
                        .Where(foundGroup => foundGroup != null)
                        .Select(foundGroup => foundGroup!)
                        .GroupBy(foundGroup => foundGroup.GroupName)
                        .Select(group => group.First())
                        .ToList();
                }

                string mainTableName = "SyrelinJDAImportData";

                StoreGroupExportSummary groupExportDetails = await GetStoreGroupExportSummaryAsync(storeGroupList, storeGroupDetail, mainTableName);

                // The splash is hidden so the license prompt can show. The old export file is
                // deleted only once the license check allows the export.
                HideSplashScreenImmediate();
                bool proceed = await EnsureLicenseActiveForActionAsync(LicenseActivationTrigger.ExportCsv, groupExportDetails.TotalRecordsToExportCount);
                if (proceed)
                {
                    ShowSplashScreen();
                    if (File.Exists(exportFileName))
                        File.Delete(exportFileName);
                }

                // The confirmation runs on the dispatcher, and any answer but Yes cancels. Exactly
                // 50,000 records does not prompt.
                if (proceed && groupExportDetails.TotalRecordsToExportCount > 50000)
                {
                    HideSplashScreenImmediate();
                    DispatcherService.Invoke(() =>
                    {
                        string confirmationMessage = $"There are a large number of records to export. [{groupExportDetails.TotalRecordsToExportCount:N0}]\n\nDo you want to continue?";
                        if (MessageBoxService.ShowMessage(confirmationMessage, "Large Number of NewRetails", MessageButton.YesNo, MessageIcon.Question) != MessageResult.Yes)
                        {
                            proceed = false;
                        }
                    });
                    if (proceed)
                        ShowSplashScreen();
                }

                if (proceed)
                {
                    SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(0, groupExportDetails.TotalRecordsToExportCount));
                    SetSplashScreenState($"Initializing Export for {groupExportDetails.TotalRecordsToExportCount:N0} records in {groupExportDetails.StoreGroups.Count} Store Group{(groupExportDetails.StoreGroups.Count == 1 ? String.Empty : "s")}");

                    // One workbook holds every store group. Each group's rows follow the
                    // previous group's rows on the same sheet, and each save to exportFileName
                    // includes all groups exported so far.
                    using var workbook = new Workbook();
                    var worksheet = workbook.Worksheets[0];
                    // Headers come from the first group's reader only, so every later group's rows
                    // are written under those column names in the same positions.
                    bool headersWritten = false;
                    int currentRow = 0;
                    bool anyGroupSaved = false;

                    foreach (var storeGroupExportDetail in groupExportDetails.StoreGroupExportDetails)
                    {
                        try
                        {
                            // The offset restarts at zero for each group, because the paging
                            // applies to one GroupID at a time.
                            int currentOffset = 0;
                            bool hasMoreRecords = true;

                            // Build a Sql statement to get the Records to Print
                            string sql = GetSyrelinRecordsToPrintSql(storeGroupExportDetail);

                            using (var connection = new SqlConnection(connectionStringProvider.ActiveConnectionString))
                            {
                                await connection.OpenAsync();

                                while (hasMoreRecords)
                                {
                                    using (var command = new SqlCommand(sql, connection))
                                    {
                                        // Each page allows up to 300 seconds, takes at most 50,000
                                        // rows, and is filtered to this group's ID.
                                        command.CommandTimeout = 300;
                                        command.Parameters.AddWithValue("@Offset", currentOffset);
                                        command.Parameters.AddWithValue("@Limit", 50000);
                                        command.Parameters.AddWithValue("@GroupID", storeGroupExportDetail.StoreGroup.ID);

                                        using (var reader = await command.ExecuteReaderAsync())
                                        {
                                            // Write headers if not already written
                                            if (!headersWritten)
                                            {
                                                for (int i = 0; i < reader.FieldCount; i++)
                                                {
                                                    var cell = worksheet.Cells[0, i];
                                                    cell.SetValue(reader.GetName(i));
                                                    cell.Font.Bold = true;
                                                    cell.FillColor = System.Drawing.Color.LightGray;
                                                }

                                                // Row 0 holds the headers, so data is written from
                                                // row 1 onward, and currentRow keeps increasing
                                                // across groups.
                                                currentRow = 1; // Data starts at row 1
                                                headersWritten = true;
                                            }

                                            int rowsInBatch = 0;
                                            while (await reader.ReadAsync())
                                            {
                                                for (int i = 0; i < reader.FieldCount; i++)
                                                {
                                                    var cell = worksheet.Cells[currentRow, i];

                                                    // Nulls become empty strings, while int, decimal,
                                                    // double, DateTime and bool values keep their type
                                                    // in the cell. Any other type, such as a long, is
                                                    // written as its ToString text.
                                                    if (reader.IsDBNull(i))
                                                        cell.SetValue(string.Empty);
                                                    else if (reader[i] is int)
                                                        cell.SetValue(reader.GetInt32(i));
                                                    else if (reader[i] is decimal)
                                                        cell.SetValue(reader.GetDecimal(i));
                                                    else if (reader[i] is double)
                                                        cell.SetValue(reader.GetDouble(i));
                                                    else if (reader[i] is DateTime)
                                                        cell.SetValue(reader.GetDateTime(i));
                                                    else if (reader[i] is bool)
                                                        cell.SetValue(reader.GetBoolean(i));
                                                    else
                                                        cell.SetValue(reader[i].ToString());
                                                }
                                                currentRow++;
                                                rowsInBatch++;
                                            }

                                            // A short page ends the group. For example, 120,000
                                            // rows read as 50,000, 50,000 and 20,000 and then
                                            // stop. Exactly 100,000 rows needs a third query that
                                            // returns 0 rows.
                                            hasMoreRecords = rowsInBatch == 50000;
                                            currentOffset += rowsInBatch;
                                            storeGroupExportDetail.GroupRecordsExported += rowsInBatch;
                                            // currentOffset counts only this group's rows, while
                                            // the total is for all groups, so the progress value
                                            // starts again from zero for each group.
                                            SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(currentOffset, groupExportDetails.TotalRecordsToExportCount));
                                            SetSplashScreenState($"Exported {currentOffset:N0} of {groupExportDetails.TotalRecordsToExportCount} Records");
                                        }
                                    }
                                }

                                // The whole workbook is fitted, frozen and saved after each group,
                                // so each save contains every group so far. Rows from a group that
                                // fails partway stay in the sheet and appear in later saves.
                                worksheet.GetUsedRange().AutoFitColumns();
                                worksheet.FreezeRows(1); // Freeze header row if needed
                                await workbook.SaveDocumentAsync(exportFileName);
                                anyGroupSaved = true;
                                // After each group, progress is set to 100 of 100 and the method
                                // pauses for one second.
                                SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(100, 100));
                                SetSplashScreenState($"Exported Completed for {groupExportDetails.TotalRecordsToExportCount} Records");
                                await Task.Delay(1000);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing group is logged as a warning and the loop moves on, so the
                            // remaining groups are still exported.
                            logger.LogWarning("Error Building Group Table " + storeGroupExportDetail.GroupName + ": " + ex.Message);
                        }
                    }

                    // This copy is attempted whether or not any group saved, and the true argument
                    // is passed as the overwrite setting.
                    FileExtension.TryCopy(exportFileName, exportHistoryFileName, true);

                    // The reported count comes from the summary object, whose per-group
                    // GroupRecordsExported counters were increased page by page above.
                    grandTotalRecordsProcessed = groupExportDetails.TotalGroupRecordsExported;
                    anySuccess = anyGroupSaved;
                }
            }
            catch (Exception ex)
            {
                // This catch swallows errors from everything after the splash setup, so the outer
                // catch and its message box only see failures from the splash calls.
                logger.LogError(ex, "Exception");
            }
        }
        catch (Exception ex)
        {
            HideSplashScreenImmediate();
            DispatcherService.Invoke(() =>
            {

                MessageBoxService.Show(ex.Message);
            });

            logger.LogError(ex, ex.Message);
        }
        HideSplashScreen();
        if (anySuccess)
        {
            ShowNotification("Export Completed", $"Exported {grandTotalRecordsProcessed} Skus", "Export File Name: " + exportFileName);
        }
    }

}
