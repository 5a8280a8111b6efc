/*
 * Exports new retail records for store groups to a text file and a dated history file, and imports
 * a store-to-group mapping file into the database. SyrelinExportTextAsync loads all store groups
 * and their details, narrows them by any StoreGroup filter, and passes them to
 * GetStoreGroupExportSummaryAsync, which finds each group's stores, extra WHERE clause and record
 * count. The export checks the license against the total count and then pages through each group's
 * query from GetSyrelinRecordsToPrintSql, appending every page to both files. SyrelinGroups writes
 * a sample mapping file on first use; on later runs it upserts groups and details, updates each
 * store's main table and rebuilds the StoreGroup selection list. Both methods drive the shared
 * splash screen for progress.
 */
using System.Diagnostics;
using System.IO;

using DevExpress.Mvvm;

using AlveTro.Common;
using AlveTro.Common.Helper;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.Licensing;
using AlveTro.Common.Services;
using FileHelpers;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using AlveTro.Common.Models.FileHelpersModels;

using Microsoft.Extensions.Logging;


namespace AlveTro.ViewModels;

public partial class MainMMViewModel : ViewModelBase, IDisposable, IWhatsNewUi
{
    /// <summary>
    /// Not read or set anywhere in this file.
    /// </summary>
    public virtual bool UpdatesAreAvailable { get; set; }

    /// <summary>
    /// Sets success only after every selected group has been processed, and shows the completion
    /// notification only then. Errors from the inner try are logged without a message box, so the
    /// user gets no notification and no dialog. Errors from the outer try (showing the splash
    /// screen) are both shown and logged.
    /// </summary>
    public async Task SyrelinExportTextAsync()
    {
        bool success = false;
        string filename = "NewRetails.txt";
        // The export file has a fixed name and is deleted before each approved run, so it holds
        // only the current run. The history file is only appended to.
        string exportFileName = Path.Combine(applicationSettingsService.GetDefaultExportPath(), filename);
        int grandTotal = 0;

        try
        {
            ShowSplashScreen();
            SetSplashScreenState("Begin Syrelin Export");

            try
            {
                var scs = (MainTableList ?? new()).Select(x => x.StoreGroup).Distinct().ToList();
                var exportHistoryPath = Path.Combine(applicationSettingsService.GetDefaultExportPath(), "NewRetailsExportHistory");
                Directory.CreateDirectory(exportHistoryPath);
                // Removes .txt history files older than 30 days from the history folder and all of
                // its subfolders. This runs on every export, before any new rows are written.
                PathHelper.DeleteFilesOlderThan(exportHistoryPath, "*.txt", SearchOption.AllDirectories, TimeSpan.FromDays(30));
                // The file name carries only the date, so all exports on one day append to the
                // same history file. The trailer written after the group loop separates the runs.
                string exportHistoryFileName = Path.Combine(exportHistoryPath, $"NewRetailsExport_{DateTime.Now:yyyy-MM-dd}.txt");
                // Uses one engine per target file, and each page of rows is appended through both.
                var newRetailsEngine = new FileHelperEngine<SyrelinExport>();

                var exportHistoryEngine = new FileHelperEngine<SyrelinExport>();


                // Loads every store group and detail row. A null query result becomes an empty
                // list, so the later steps see empty input and not null.
                var sgs = await databaseService.QueryAsync<StoreGroup>("SELECT * FROM StoreGroups;", null, 600, false);
                List<StoreGroup> storeGroupList = sgs?.ToList() ?? [];
                List<StoreGroupDetail> storeGroupDetailList = (await databaseService.QueryAsync<StoreGroupDetail>("SELECT * FROM StoreGroupDetail;", null, 600, false))?.ToList() ?? [];
                var filtersDict = GetFiltersDictionary();
                // Applies the filter only when the StoreGroup filter holds at least one value.
                // With no filter, every group in the table is exported.
                if (filtersDict.TryGetValue("StoreGroup", out List<string>? value) && value?.Count > 0)
                {
                    // Maps each filter value to the group with that exact name, or else to the
                    // first group whose name contains it, so a partial match such as "GROUP1"
                    // also matches "GROUP10" when no group is named "GROUP1". Duplicates that
                    // resolve to the same group name are collapsed to one entry, and filter values
                    // with no match are dropped.
                    storeGroupList = value.Select(group => FindSelectedStoreGroup(storeGroupList, group)).Where(foundGroup => foundGroup is not null).Select(foundGroup => foundGroup).GroupBy(foundGroup => foundGroup.GroupName).Select(group => group.First()).ToList()!;
                }
                // The record query in GetSyrelinRecordsToPrintSql names this same table directly,
                // so renaming it here alone would not change which table the rows come from.
                string masterDataTableName = "SyrelinJDAImportData";
                var storeGroupExportSummary = await GetStoreGroupExportSummaryAsync(storeGroupList, storeGroupDetailList, masterDataTableName);

                StoreGroupExportSummary groupExportDetails = storeGroupExportSummary;
                // Hides the splash screen before the license check, which receives the total
                // record count. When the check returns false, nothing is deleted or written and no
                // notification appears.
                HideSplashScreenImmediate();
                bool proceed = await EnsureLicenseActiveForActionAsync(LicenseActivationTrigger.SyrelinExport, groupExportDetails.TotalRecordsToExportCount);
                if (proceed)
                {
                    ShowSplashScreen();
                    // Deletes the previous export only once the license check has passed.
                    if (File.Exists(exportFileName))
                        File.Delete(exportFileName);
                }

                // Runs the confirmation only when more than 50,000 records would be exported. The
                // dialog is shown through the dispatcher because it is UI work, and the lambda
                // clears the captured proceed flag when the answer is not Yes.
                if (proceed && groupExportDetails.TotalRecordsToExportCount > 50000)
                {
                    DispatcherService.Invoke(() =>
                    {
                        string message = $"There are a large number of records to export. [{groupExportDetails.TotalRecordsToExportCount:N0}]\n\nDo you want to continue?";
                        if (MessageBoxService.ShowMessage(message, @"Large Number of NewRetails", MessageButton.YesNo, MessageIcon.Question) != MessageResult.Yes)
                        {
                            proceed = false;
                        }
                    });
                }
                if (proceed)
                {
                    // The bar starts against the grand total. Inside the loop it is reset to each
                    // group's own current and total counts.
                    SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(0, groupExportDetails.TotalRecordsToExportCount));
                    SetSplashScreenState($"Initializing Export for {groupExportDetails.TotalRecordsToExportCount:N0} records in {groupExportDetails.StoreGroups.Count} Store Group{(groupExportDetails.StoreGroups.Count == 1 ? string.Empty : "s")}");

                    // Handles each group separately. An exception inside a group is logged and the
                    // loop moves on to the next group, and rows that group already appended stay
                    // in both files.
                    foreach (var storeGroupExportDetail in groupExportDetails.StoreGroupExportDetails)
                    {
                        try
                        {
                            string sql = GetSyrelinRecordsToPrintSql(storeGroupExportDetail);

                            const int chunkSize = 50_000;
                            int total = storeGroupExportDetail.GroupTotalExportRecordCount;
                            // Example: 120,000 rows give ceiling(2.4) = 3 batches at offsets 0,
                            // 50,000 and 100,000. A group counted at 0 runs no batches and adds
                            // nothing.
                            int totalBatches = (int)Math.Ceiling(total / (double)chunkSize);
                            var stopwatch = Stopwatch.StartNew();

                            for (int offset = 0; offset < total; offset += chunkSize)
                            {
                                var groupParams = new
                                {
                                    storeGroupId = storeGroupExportDetail.StoreGroup.ID,
                                    Offset = offset,
                                    Limit = chunkSize
                                };

                                int batchNumber = (offset / chunkSize) + 1;
                                int rowStart = offset + 1;
                                // Caps the last batch's displayed end row at the total. For
                                // 120,000 rows, batch 3 shows rows 100,001-120,000.
                                int rowEnd = Math.Min(offset + chunkSize, total);
                                // Computes the percentage from rows exported before this batch,
                                // and Math.Max avoids dividing by zero. Example: 50,000 of 120,000
                                // gives 42%.
                                int preliminaryPercent = (int)Math.Round((storeGroupExportDetail.GroupRecordsExported * 100.0) / Math.Max(total, 1));

                                SetSplashScreenState($"[{storeGroupExportDetail.GroupName}] Loading SKUs — batch {batchNumber}/{totalBatches} · rows {rowStart:N0}-{rowEnd:N0} of {total:N0} ({preliminaryPercent}%)");

                                // Fetches one page using the @Offset and @Limit placeholders in
                                // the query. A null result is treated as an empty page.
                                var newRetailExports = (await databaseService.QueryAsync<SyrelinExport>(sql, groupParams, 300)) ?? [];

                                // The offset always advances by chunkSize, based on the precounted
                                // total and not on the rows returned. If the data shrank after
                                // counting, the later pages simply come back empty and nothing is
                                // appended for them.
                                if (newRetailExports.Count > 0)
                                {
                                    newRetailsEngine.AppendToFile(exportFileName, newRetailExports);
                                    exportHistoryEngine.AppendToFile(exportHistoryFileName, newRetailExports);

                                    storeGroupExportDetail.GroupRecordsExported += newRetailExports.Count;

                                    int current = storeGroupExportDetail.GroupRecordsExported;
                                    var elapsed = stopwatch.Elapsed;
                                    // Dividing by at least one second keeps the rate finite during
                                    // the first second. Example: 50,000 rows after 20 s is 2,500
                                    // rows/s, so the 70,000 remaining rows give an ETA of 28 s.
                                    double rate = current / Math.Max(1.0, elapsed.TotalSeconds);
                                    TimeSpan eta = rate > 0 ? TimeSpan.FromSeconds((total - current) / rate) : TimeSpan.Zero;

                                    double progressPercent = current * 100.0 / Math.Max(total, 1);

                                    SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(current, total));
                                    // The mm\:ss format shows only the minutes and seconds parts
                                    // of the ETA, so the hours part of a longer ETA is not
                                    // displayed.
                                    SetSplashScreenState(
                                        $"Exported {current:N0}/{total:N0} {storeGroupExportDetail.GroupName} records " +
                                        $"({progressPercent:0}%). ETA {eta:mm\\:ss}");
                                }
                            }

                        }
                        catch (Exception groupExc)
                        {
                            // Logs only the exception message, not the stack trace, and the
                            // remaining groups are still exported.
                            logger.LogWarning("Error Building Group Table " + storeGroupExportDetail.GroupName + ": " + groupExc.Message);
                        }
                    }

                    // Appends a trailer after this run's rows: a blank line, a timestamp line and
                    // 80 '#' characters. If no rows were written, this call alone creates the
                    // history file.
                    File.AppendAllLines(exportHistoryFileName, [string.Empty, $"Exporting Syrelin NewRetail - {DateTime.Now:D} {DateTime.Now:T}", new string('#', 80)]);
                    // Reads the grand total from the summary after every group has been processed.
                    grandTotal = groupExportDetails.TotalGroupRecordsExported;
                    success = true;
                }
            }
            catch (Exception exc)
            {
                // Inner failures end up here and are logged only. success stays false, so the
                // splash screen is hidden below and no notification is shown.
                logger.LogError(exc, exc.Message, []);
            }
        }
        catch (Exception exc)
        {
            // Hides the splash screen before showing the error dialog. The unconditional hide
            // below runs again afterwards.
            HideSplashScreen();
            MessageBoxService.Show(exc.Message);
            logger.LogError(exc, exc.Message, []);
        }

        // Reached on every path, so the splash screen is always closed before the notification.
        HideSplashScreen();
        if (success)
        {
            ShowNotification("Export Completed", $"Exported {grandTotal} Skus", "Export File Name: " + exportFileName);

        }
    }

    /// <summary>
    /// Joins the master rows to the group's own table by SKU, limited to the group's stores, and
    /// adds the group's WHERE clause when it has one. The table name, store list and WHERE text are
    /// inserted as raw SQL. The future price falls back to the current group price when it is null
    /// or 0. Impact is the H1–H12 total times the price change, and CPFPVar is the percent change,
    /// which becomes 0 when the current price is 0. Example: group price 10, future 0, store price
    /// 8, H total 30 give FuturePrice 10, Impact 60 and CPFPVar 25.00. ORDER BY Store, Sku fixes
    /// the row order so that OFFSET/FETCH pages do not overlap.
    /// </summary>
    private static string GetSyrelinRecordsToPrintSql(StoreGroupExportDetail storeGroupExportDetail) => $"SELECT \r\n\tw.Store AS StoreNumber, \r\n\tw.SKU as SKU, \r\n    COALESCE(NULLIF(g.FuturePrice, 0), g.CurrentPrice) AS FuturePrice,\r\n\tw.CurrentPrice as CurrentPrice, \r\n    CAST((w.H1 + w.H2 + w.H3 + w.H4 + w.H5 + w.H6 + w.H7 + w.H8 + w.H9 + w.H10 + w.H11 + w.H12) * (COALESCE(NULLIF(g.FuturePrice, 0), g.CurrentPrice) - w.CurrentPrice) as money) As Impact, \r\n\tCAST(COALESCE(( COALESCE(NULLIF(g.FuturePrice, 0), g.CurrentPrice) - w.CurrentPrice) / NULLIF( w.CurrentPrice,0) * 100, 0) as Decimal(10,2)) as CPFPVar, \r\n\tw.Dept AS Department, \r\n\tw.Class, \r\n\tw.Description, \r\n\tg.Retail AS SybefenRetail, \r\n\tg.Level1 AS Level1, \r\n\tg.Level2 AS Level2, \r\n\tw.COST, \r\n\t(w.H1 + w.H2 + w.H3 + w.H4 + w.H5 + w.H6 + w.H7 + w.H8 + w.H9 + w.H10 + w.H11 + w.H12) As Last12, \r\n\tw.OnHand, \r\n\tg.PricingStrategy, \r\n    ISNULL(g.PSRule, 'na') as PSRule, \r\n    g.User1 AS RedLabel \r\nFROM \r\n    [SyrelinJDAImportData] w\r\nINNER JOIN \r\n    [{storeGroupExportDetail.GroupTableName}] g \r\nON \r\n    g.SKU = w.Sku AND w.Store IN ({storeGroupExportDetail.StoreFilterSql})\r\n{(string.IsNullOrEmpty(storeGroupExportDetail.WhereSql) ? string.Empty : "\nWHERE " + storeGroupExportDetail.WhereSql + " ")}" +
"\r\nORDER BY w.Store, w.Sku\r\nOFFSET @Offset ROWS FETCH NEXT @Limit ROWS ONLY;";

    /// <summary>
    /// The store group a StoreGroup filter value selects: the group with exactly that name, or
    /// else the first group whose name contains it; null when none does.
    /// </summary>
    private static StoreGroup? FindSelectedStoreGroup(List<StoreGroup> storeGroups, string name) =>
        storeGroups.FirstOrDefault(x => x.GroupName == name) ?? storeGroups.FirstOrDefault(x => x.GroupName.Contains(name));

    /// <summary>
    /// Builds one export detail per group. For each group it sets WhereSql from WhereSqlAsync and
    /// the record count from the detail's CountSql. A group whose WHERE clause or count fails is
    /// logged and stays in the summary without a count from the database.
    /// </summary>
    async Task<StoreGroupExportSummary> GetStoreGroupExportSummaryAsync(List<StoreGroup> storeGroupList, List<StoreGroupDetail> storeGroupDetailList, string masterDataTableName)
    {
        // The summary keeps the group list, whose Count the export shows in its status text.
        StoreGroupExportSummary result = new(storeGroupList);

        // When StoreManager is enabled, group membership comes from StoreManagerInfo
        // (one query for all groups); otherwise it comes from StoreGroupDetail.
        bool useSm = databaseService.UseStoreManagerInfo;
        var smMembersByGroupId = new Dictionary<int, List<string>>();
        if (useSm)
        {
            // Reads all group memberships in a single query. It skips excluded rows, deleted rows,
            // and rows with a blank store number or group name, and trims the store numbers in
            // SQL.
            var smRows = await databaseService.QueryAsync<(int StoreGroupId, string BranchCode)>(
                @"SELECT g.StoreGroupId, g.BranchCode FROM (SELECT LTRIM(RTRIM(m.PosStoreNumber)) AS BranchCode, sg.GroupName, sg.ID AS StoreGroupId,
        m.IgnoreRetailForGroupPrice
 FROM StoreManagerInfo m
 INNER JOIN StoreGroups sg ON sg.ID = m.StoreGroupID
 WHERE m.Excluded = 0 AND m.DeleteDate IS NULL
   AND LEN(LTRIM(RTRIM(ISNULL(m.PosStoreNumber, '')))) > 0
   AND LEN(LTRIM(RTRIM(ISNULL(sg.GroupName, '')))) > 0) g", null, 600, false);

            // Groups the rows by group ID and removes duplicate store numbers while ignoring case.
            // Example: rows (5,"A1") and (5,"a1") leave one entry for group 5.
            smMembersByGroupId = (smRows ?? [])
                .GroupBy(r => r.StoreGroupId)
                .ToDictionary(g => g.Key, g => g.Select(r => r.BranchCode.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        }

        foreach (var storeGroup in storeGroupList)
        {
            // A group with no StoreManagerInfo rows gets an empty store list rather than being
            // skipped.
            StoreGroupExportDetail storeGroupImportDetail = useSm
                ? new StoreGroupExportDetail(storeGroup, smMembersByGroupId.TryGetValue(storeGroup.ID, out var smStores) ? smStores : new List<string>(), masterDataTableName, useStoreManager: true)
                : new StoreGroupExportDetail(storeGroup, storeGroupDetailList, masterDataTableName);
            // Adds the detail before the try, so a group whose count query fails is still part of
            // the export loop.
            result.StoreGroupExportDetails.Add(storeGroupImportDetail);
            try
            {
                storeGroupImportDetail.WhereSql = await WhereSqlAsync(storeGroupImportDetail.GroupTableName);
                // Uses the group count plus one as the total, so this stage never fills the bar.
                // Example: 3 groups show 1/4, 2/4 and 3/4.
                SetSplashScreenProgress(new SetSplashScreenProgressEventArgs(storeGroupList.IndexOf(storeGroup) + 1, storeGroupList.Count + 1));
                SetSplashScreenState($"Getting Export Record Count for {storeGroup.GroupName} with {storeGroupImportDetail.GroupStoreNumbers.Count} Stores");
                // Runs the count as a scalar query with the group ID passed as @storeGroupId. Its
                // result is the total that the export later pages through.
                storeGroupImportDetail.GroupTotalExportRecordCount = await databaseService.ExecuteScalarAsync<int>(storeGroupImportDetail.CountSql, new { storeGroupId = storeGroupImportDetail.StoreGroup.ID });
            }
            catch (Exception groupExc)
            {
                logger.LogWarning("Error Building Group Table " + storeGroup.GroupName + ": " + groupExc.Message);
            }
        }
        return result;
    }

    /// <summary>
    /// async void: any exception is logged and shown by the catch below, and the caller cannot await the
    /// result. On first use, this method only writes a sample mapping file and returns without
    /// updating the database.
    /// </summary>
    public async void SyrelinGroups()
    {
        try
        {
            // The mapping file lives in a Syrelin folder under the default export path, which is
            // created if it is missing.
            string exportFilesDir = Path.Combine(applicationSettingsService.GetDefaultExportPath(), "Syrelin");
            if (!Directory.Exists(exportFilesDir))
            {
                Directory.CreateDirectory(exportFilesDir);
            }
            string updateFileName = Path.Combine(exportFilesDir, "StoreGroupList.txt");

            // On first use the method writes the sample file, tells the user where it is and
            // returns. The database is only changed on a later run that finds the file.
            if (!File.Exists(updateFileName))
            {
                ShowSplashScreen();
                SetSplashScreenState("Creating Sample StoreGroup File");
                // Lines containing ** are skipped by the parser below. Each remaining line is one
                // StoreNumber,GroupName pair.
                List<string> lines =
                [
                    "**  This file is a comma delimited file with a list of Store Numbers and their Associated Group Name",
                    "**  Group Names should not include any spaces or special characters.",
                    "**  ",
                    "**  File Format should be StoreNumber,GroupName",
                    "**  StoreNumber,GroupName",
                    "**  NOTE: Lines with ** are comment lines and will be ignored.",
                    "**  Actual Data should not have ** and not have any leading spaces",
                    $"**  File AutoCreated on {DateTime.Now:d} at {DateTime.Now:t}",
                    "1,GROUP1",
                    "2,GROUP1",
                    "3,GROUP2",
                    "4,GROUP2",
                    "5,GROUP1",
                    "6,GROUP1",
                    "7,GROUP2",
                    "8,GROUP2",
                    "9,GROUP2",
                    "10,GROUP1",
                    "11,GROUP1",
                    "12,GROUP1",
                    "13,GROUP1",
                    "14,GROUP1",
                    "15,GROUP1",
                    "16,GROUP1",
                    "17,GROUP1",
                    "20,GROUP1",
                    "22,GROUP1",
                    "23,GROUP1",
                    "24,GROUP1",
                    "26,GROUP1",
                    "27,GROUP1",
                    "28,GROUP1",
                    "30,GROUP1",
                    "31,GROUP1",
                    "32,GROUP1",
                    "33,GROUP1",
                    "34,GROUP1",
                    "35,GROUP1",
                    "37,GROUP1",
                    "38,GROUP1",
                    "40,GROUP1",
                    "41,GROUP1",
                    "42,GROUP1",
                    "43,GROUP1",
                    "44,GROUP2",
                    "45,GROUP1",
                    "49,GROUP1",
                    "50,GROUP1",
                    "52,GROUP1",
                    "53,GROUP1",
                    "55,GROUP1",
                    "56,GROUP1",
                    "59,GROUP1",
                    "60,GROUP1",
                    "61,GROUP1",
                    "63,GROUP1",
                    "64,GROUP2",
                    "65,GROUP1",
                    "66,GROUP1",
                    "68,GROUP1",
                    "69,GROUP2",
                    "70,GROUP1",
                    "71,GROUP1",
                    "72,GROUP1",
                    "73,GROUP1",
                    "74,GROUP2",
                    "75,GROUP1",
                    "76,GROUP2",
                    "77,GROUP2",
                    "78,GROUP1",
                    "79,GROUP1",
                    "80,GROUP1",
                    "81,GROUP1",
                    "82,GROUP1",
                    "83,GROUP1",
                    "84,GROUP1",
                    "85,GROUP1",
                    "88,GROUP1",
                    "89,GROUP1",
                    "90,GROUP1",
                    "91,GROUP1",
                    "92,GROUP1",
                    "93,GROUP1",
                    "94,GROUP1",
                    "96,GROUP1",
                    "97,GROUP1",
                    "98,GROUP1",
                    "100,GROUP1",
                    "101,GROUP2",
                    "102,GROUP2",
                    "103,GROUP2",
                    "104,GROUP2",
                    "105,GROUP2",
                    "106,GROUP1",
                    "107,GROUP1",
                    "108,GROUP1",
                    "109,GROUP1",
                    "110,GROUP1",
                    "111,GROUP1",
                    "112,GROUP1",
                    "113,GROUP1",
                    "114,GROUP1",
                    "115,GROUP1",
                    "116,GROUP1",
                    "117,GROUP1",
                    "118,GROUP2",
                    "119,GROUP2",
                    "120,GROUP2",
                    "121,GROUP2",
                    "122,GROUP2",
                    "123,GROUP3",
                    "124,GROUP1",
                    "125,GROUP2",
                    "126,GROUP2",
                    "127,GROUP2",
                    "128,GROUP2",
                    "129,GROUP2",
                    "130,GROUP2",
                    "131,GROUP2",
                    "132,GROUP3",
                    "138,GROUP2",
                    "139,GROUP2",
                    "140,GROUP1",
                    "502,GROUP3",
                    "503,GROUP3",
                    "504,GROUP1",
                    "506,GROUP1",
                    "720,GROUP2"
                ];
                File.WriteAllLines(updateFileName, lines);
                HideSplashScreen();
                MessageBoxService.Show("A sample StoreGroup.csv import file has been created at " + updateFileName, "Sample File Created");
                return;
            }
            // Reads the whole mapping file into memory before any database change.
            var lines2 = File.ReadAllLines(updateFileName).ToList();
            Dictionary<string, string> storeGroups = [];
            // Removes every StoreGroup selection-list row up front. Rows are added back only by
            // the loop at the end of the method, after all entries have been processed.
            await databaseService.ExecuteAsync("DELETE FROM SelectionLists WHERE SelectionListName = 'StoreGroup'");

            foreach (string line in lines2)
            {

                // Skips any line that contains ** anywhere, any line without a comma, and any line
                // containing NotSet.
                if (!line.Contains("**"))
                {
                    if (line.Contains(',') && !line.Contains("NotSet"))
                    {
                        // Takes the first field as the store and the second as the group, ignores
                        // extra fields, and trims nothing, so " 12,GROUP1" keeps its leading
                        // space.
                        var parts = line.Split(',');
                        var store = parts[0];
                        var group = parts[1];
                        // The first mapping for a store wins, compared case-sensitively. Example:
                        // "5,GROUP1" followed by "5,GROUP2" keeps GROUP1.
                        storeGroups.TryAdd(store, group);
                    }
                }

            }
            // Loads the existing main tables, groups and details once. Groups and details created
            // in the loop are added to these lists, so later entries in the same run find them.
            var mainTables = databaseService.MainTableNameList(false);
            var storeGroupList = databaseService.Query<StoreGroup>("SELECT * FROM StoreGroups") ?? [];
            var storeGroupDetailList = databaseService.Query<StoreGroupDetail>("SELECT * FROM StoreGroupDetail") ?? [];
            var counter = 0;
            ShowSplashScreen();
            foreach (var entry in storeGroups)
            {
                try
                {
                    counter++;

                    SetSplashScreenState("Setting Store " + entry.Key + " to Group " + entry.Value);
                    SetSplashScreenProgress(counter, storeGroups.Count);
                    // Matches group names while ignoring case. An unknown name is inserted as a
                    // new group and added to the in-memory list.
                    var grp = storeGroupList.Where(x => x.GroupName.Equals(entry.Value, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (grp is null)
                    {
                        grp = new StoreGroup
                        {
                            CreateDate = DateTime.Now,
                            GroupName = entry.Value,
                            ID = 0
                        };
                        await databaseService.InsertAsync(grp);
                        storeGroupList.Add(grp);
                    }
                    // Looks up the detail only within this group, so a store that already has a
                    // detail row under another group gets a new row here and its older row is left
                    // unchanged.
                    var detail = storeGroupDetailList.Where(x => x.StoreGroups_ID == grp.ID && x.StoreNumber.Equals(entry.Key, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                    if (detail is null)
                    {
                        detail = new StoreGroupDetail
                        {
                            StoreGroups_ID = grp.ID,
                            StoreNumber = entry.Key
                        };
                        await databaseService.InsertAsync(detail);
                        storeGroupDetailList.Add(detail);
                    }
                    else
                    {
                        // An existing match differs from the file at most in letter case, so this
                        // update only rewrites the store number as the file spells it.
                        detail.StoreNumber = entry.Key;
                        await databaseService.UpdateAsync(detail);
                    }
                    // Each store has its own main table, for example Syrelin_12_mainTable for
                    // store 12. The table is updated only when it exists, and only rows whose
                    // StoreGroup is null or different are changed.
                    string mainTable = $"Syrelin_" + entry.Key + "_mainTable";
                    if (mainTables.Contains(mainTable))
                    {
                        await databaseService.ExecuteAsync($"UPDATE [{mainTable}] SET StoreGroup = @groupName WHERE StoreGroup IS NULL OR StoreGroup <> @groupName", new { groupName = entry.Value });
                    }


                }
                catch (Exception exc)
                {
                    // A failure on one entry is logged and the remaining entries are still
                    // processed.
                    logger.LogError(exc, exc.Message, []);
                }
            }
            // Adds one selection-list row for every group in the list. That list holds the groups
            // loaded from the database, including any not named in the file, plus the groups
            // created above.
            foreach (var stg in storeGroupList)
            {
                var str = @"INSERT INTO[dbo].[SelectionLists] ([SelectionListName], [ItemText], [ItemValue], [StoreItem], [VendorItem]) VALUES ('StoreGroup', @groupName, @groupName, 1, 1)";
                await databaseService.ExecuteAsync(str, new { groupName = stg.GroupName });
            }
        }
        catch (Exception exc)
        {
            // Hides the splash screen, shows the message and logs the error. The finally block
            // then hides the splash screen again.
            HideSplashScreen();
            MessageBoxService.Show(exc.Message);
            logger.LogError(exc, exc.Message, []);
            return;
        }
        finally
        {
            HideSplashScreen();
        }
    }

    /// <summary>
    /// Has an empty body, so calling it has no effect.
    /// </summary>
    public void WindowClosing()
    {
    }
}
