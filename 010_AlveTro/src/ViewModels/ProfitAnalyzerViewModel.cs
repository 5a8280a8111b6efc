/*
 * Builds the profit analyzer document. For each main table name it runs a margin bucket query,
 * wraps each non-empty result in a detail tab and, when more than one tab loads, puts a combined
 * TOTAL tab first that sums their rows. InitializeAsync must run before the tabs exist: it fills
 * ProfitAnalyzerDetailTabs, selects the first tab and then restores the saved filter index, whose
 * setter rebuilds every tab's view. The filter index and the two margin exclusion limits live in
 * the application settings service. Each tab raises close and Excel events: close closes this
 * whole document, and Excel exports the selected tab to an .xlsx file.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Spreadsheet;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// DevExpress POCO view model; the virtual properties below are written for that pattern's
    /// generated change notification.
    /// </summary>
    [POCOViewModel]
    public class ProfitAnalyzerViewModel: ViewModelBase, IDocumentContent
    {
        private readonly ILogger<ProfitAnalyzerViewModel> logger;
        private readonly DatabaseService databaseService;
        private readonly ApplicationSettingsService applicationSettingsService;
        /// <summary>
        /// Cache of the filter index. Each read of ProfitAnaylzerFiltersSelectedIndex refreshes it
        /// from settings, the setter compares against it, and RebuildViews passes it to every tab.
        /// </summary>
        private int profitAnaylzerFiltersSelectedIndex;
        private readonly ISelectionService selectionService;
        /// <summary>
        /// Rebuilt on every read so the vendor short name follows the current setting. Positions
        /// matter because RebuildView receives the index: 0 Price Range, 1 vendor/non-vendor, 2
        /// Department, 3 Class, 4 Velocity Code. With a short name of "X", item 1 reads "X Skus/Non
        /// X Skus".
        /// </summary>
        private List<string> profitAnaylzerFilters => ["Price Range",applicationSettingsService.PrimaryVendorNameShort+
                                                       " Skus/Non "+applicationSettingsService.PrimaryVendorNameShort 
                                                       +" Skus","Department" ,"Class", "Velocity Code" ];

        /// <summary>
        /// Replaced as a whole in InitializeAsync rather than filled in place, so bindings see one
        /// new collection.
        /// </summary>
        public virtual System.Collections.ObjectModel.ObservableCollection<ProfitAnalyzerDetailTabViewModel> ProfitAnalyzerDetailTabs { get; set; } =
            new System.Collections.ObjectModel.ObservableCollection<ProfitAnalyzerDetailTabViewModel>();

        // Konstruktor
        public ProfitAnalyzerViewModel(ILogger<ProfitAnalyzerViewModel> logger,
            DatabaseService databaseService,ISelectionService selectionService, ApplicationSettingsService applicationSettingsService)
        {
            this.applicationSettingsService = applicationSettingsService;
            this.selectionService = selectionService;
            this.logger = logger;
            this.databaseService = databaseService;
        }

        /// <summary>
        /// Splash callbacks may be null because they are invoked with ?.; slowWalk adds a
        /// two-second pause before each table. Cancellation is checked outside the per-table try
        /// blocks, so an OperationCanceledException leaves this method uncaught.
        /// </summary>
        public async Task InitializeAsync(
            Action<string> SetSplashScreenState,
            Action<SetSplashScreenProgressEventArgs> SetSplashScreenProgress,
            List<string> mainTableNames,
            Dictionary<string,List<string>> currentSelectionFilters,
            bool slowWalk = false,
            CancellationToken cancellationToken = default)
        {
            var tabModels = await GetTabModelsAsync(SetSplashScreenState,SetSplashScreenProgress,mainTableNames,
                currentSelectionFilters, slowWalk,cancellationToken);

            // The TOTAL tab, when built, is already at index 0, so it becomes the selected tab.
            ProfitAnalyzerDetailTabs = new ObservableCollection<ProfitAnalyzerDetailTabViewModel>(tabModels);
            if (ProfitAnalyzerDetailTabs.Count > 0)
            {
                SelectedProfitAnalyzerDetailTab = ProfitAnalyzerDetailTabs.First();
            }

            // Runs after the tabs exist so the setter's RebuildViews reaches them. The field
            // starts at 0, so a stored value of 0 skips the rebuild; a stored 2 persists and
            // rebuilds every tab by Department.
            ProfitAnaylzerFiltersSelectedIndex =
                await applicationSettingsService.GetValueAsync<int>(ApplicationSettingKey.ProfitAnaylzerFiltersSelectedIndex);
        }
        public IDocumentOwner? DocumentOwner { get; set; }


        /// <summary>
        /// Upper margin cut-off with a default of 0.95 when unset. It is read again for each
        /// table's bucket query, so a change only affects the next load.
        /// </summary>
        public virtual decimal ExcludeMarginsAbove
        {
            get => applicationSettingsService.GetValue<decimal>(ApplicationSettingKey.ExcludeMarginsAboveLimit, .95m);
            set
            {
                applicationSettingsService.SetValue(ApplicationSettingKey.ExcludeMarginsAboveLimit, value);
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Lower margin cut-off with a default of 0.05. Nothing here checks that it stays below
        /// ExcludeMarginsAbove.
        /// </summary>
        public virtual decimal ExcludeMarginsBelow
        {
            get => applicationSettingsService.GetValue<decimal>(ApplicationSettingKey.ExcludeMarginsBelowLimit, .05m);
            set
            {
                applicationSettingsService.SetValue(ApplicationSettingKey.ExcludeMarginsBelowLimit, value);
                RaisePropertyChanged();
            }
        }
        /// <summary>
        /// Resolved through the DevExpress service lookup on every access.
        /// </summary>
        public IMessageBoxService MessageBoxService => this.GetService<IMessageBoxService>();
        /// <summary>
        /// A new object on every read, stamped with the current time and holding each tab's
        /// summary, TOTAL tab included when present.
        /// </summary>
        public ProfitAnalyzerSummaryDTO ProfitAnalyzerSummary =>
            new()
            {
                PrimaryStoreNumber=applicationSettingsService.StoreNumber,
                PrimaryVendorId=applicationSettingsService.PrimaryVendorId,
                CreateDate = DateTime.Now,
                ComputerName=applicationSettingsService.PCName ?? string.Empty,
                DatabaseName=databaseService.ActiveDatabaseName ?? string.Empty,
                ProfitAnalyzerSummaries = [.. ProfitAnalyzerDetailTabs.Select(x => x.ProfitAnalyzerSummary)]
            };
        /// <summary>
        /// Reading this list has a side effect: it rebuilds every tab's view with the cached filter
        /// index before returning a fresh copy of the names.
        /// </summary>
        public  virtual ObservableCollection<string> ProfitAnaylzerFilters
        {
            get
            {
                RebuildViews();
                return new ObservableCollection<string>(profitAnaylzerFilters);
            }
        }
        // Property with logic and private backing field
        public virtual int ProfitAnaylzerFiltersSelectedIndex
        {
            // Each read overwrites the cache with the stored value, so a later RebuildViews uses
            // whatever index was last read or set.
            get
            {
                profitAnaylzerFiltersSelectedIndex = applicationSettingsService.GetValue<int>(ApplicationSettingKey.ProfitAnaylzerFiltersSelectedIndex);
                return profitAnaylzerFiltersSelectedIndex;
            }
            set
            {
                // Only a real change persists and rebuilds; the change notification is raised
                // either way.
                if (value != profitAnaylzerFiltersSelectedIndex)
                {
                    profitAnaylzerFiltersSelectedIndex = value;
                    applicationSettingsService.SetValue(ApplicationSettingKey.ProfitAnaylzerFiltersSelectedIndex, profitAnaylzerFiltersSelectedIndex);
                    RebuildViews();
                }

                RaisePropertyChanged();
            }
        }
         public virtual ProfitAnalyzerDetailTabViewModel? SelectedProfitAnalyzerDetailTab
        {
            get; set;
        }

        /// <summary>
        /// Fixed caption for the document host.
        /// </summary>
        public object Title => "Profit Analyzer";
        /// <summary>
        /// Empty, so closing the document is never cancelled here.
        /// </summary>
        public void OnClose(CancelEventArgs e) { }

        public void OnDestroy() { }

        /// <summary>
        /// Gives the store or group number used in the bucket query. A single main table yields
        /// "ALL"; "Store_12" yields "12"; "StoreGroup_3_x" yields "3"; a name without an underscore
        /// comes back unchanged.
        /// </summary>
        private string GetStoreOrGroupNumberFromTableName(string mainTableName)
        {
            if (SingleMainTablePolicy.IsSingleMainTable(mainTableName))
            {
                return "ALL";
            }
            if (mainTableName.Contains("_"))
            {
                return mainTableName.Split("_")![1] ??  "";
            }
            else
            {
                return mainTableName;
            }
        }

        /// <summary>
        /// Gives the tab caption. A "StoreGroup" prefix gives "Group 3" for "StoreGroup_3"; any
        /// other prefix, such as "Main_7", gives "Store 7".
        /// </summary>
        private string GetStoreOrGroupTabNameFromTableName(string mainTableName)
        {
            if (SingleMainTablePolicy.IsSingleMainTable(mainTableName))
            {
                return "All Stores";
            }
            if (mainTableName.Contains("_"))
            {
                var parts = mainTableName.Split("_");
                if (parts[0] == "StoreGroup")
                {
                    return $"Group {parts[1]}";
                }
                else
                {
                    return $"Store {parts[1]}";
                }
            }
            else
            {
                return mainTableName;
            }
        }

        /// <summary>
        /// A null table list produces no tabs and no summary. A table whose query fails or returns
        /// no rows adds no tab, and the loop moves on to the next table.
        /// </summary>
        private async Task<List<ProfitAnalyzerDetailTabViewModel>> GetTabModelsAsync(
            Action<string> setSplashScreenState,
            Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress,
            List<string> mainTableNamesToSearch,
            Dictionary<string,List<string>> selectionFiltersDictionary,
            bool slowWalk, CancellationToken cancellationToken = default)
        {
     
            List<ProfitAnalyzerDetailTabViewModel> tabs = [];
            if (mainTableNamesToSearch != null)
            {
                // Price break points handed to Marginalysis, whose SQL is run once before any
                // table is queried, with a 300-second timeout.
                List<decimal> ranges = [1.00m
                         ,2.50m,5.00m,7.50m,10.00m,15.00m,20.00m,35.00m,50.00m,75.00m,100.00m
                         ,150.00m,200.00m,350.00m,500.00m];
                var marginalysis = new Marginalysis(ranges);
                string sql = marginalysis.BuildMarginalysisTableSql(true);
                // Any error from this setup statement is caught and ignored, so the per-table loop
                // still runs.
                try
                {
                    await databaseService.ExecuteAsync(sql, null, null, 300);
                }
                catch (Exception)
                {
                }
                foreach (var mainTableName in mainTableNamesToSearch)
                {
                    
                    // Checked before the optional delay and outside the try blocks, so
                    // cancellation stops the whole load.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (slowWalk)
                    {
                        await Task.Delay(2000, cancellationToken);
                    }
                    try
                    {
                        // Reports a 1-based position, for example (3, 5) for the third of five
                        // tables. IndexOf finds the first match, so a repeated name reports its
                        // first position.
                        setSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(
                                                           mainTableNamesToSearch.IndexOf(mainTableName) + 1, mainTableNamesToSearch.Count()));
                        var storeorGroup = GetStoreOrGroupTabNameFromTableName(mainTableName);
                        var storenumberorGroup = GetStoreOrGroupNumberFromTableName(mainTableName);
                        setSplashScreenState?.Invoke("Loading from " + storeorGroup);
                        // Remove store routing filters from the selection filters when loading from different main table, if in same main table then locations will only search within store. so no need to remove.
                        if (applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.GSales)
                            databaseService.RemoveStoreRoutingFilters(selectionFiltersDictionary, mainTableNamesToSearch);
                        // Rebuilt for every table from the same dictionary after any routing
                        // filters are removed.
                        var whereSQL= selectionService.WhereMainTableSQL(selectionFiltersDictionary);
                        // Uses the current exclusion limits, read from settings at this moment.
                        var bucketSql = SittingMarginQueryBuilder.BuildBucketQuery(
                            mainTableName,
                            storenumberorGroup,
                            whereSQL,
                            ExcludeMarginsAbove,
                            ExcludeMarginsBelow);

                        try
                        {
                            // 300-second timeout. A null or empty result creates no tab, so a
                            // store without matching rows simply does not appear.
                            var queryResult = await databaseService.QueryAsync<ProfitAnalyzerSqlResult>(bucketSql, null, 300, false);
                            if (queryResult != null)
                            {
                                if (queryResult.Count > 0)
                                {
                                    setSplashScreenState?.Invoke("Calculating detail for " + storeorGroup);
                                    // Each tab is a fresh instance from DI. It is initialized with
                                    // its rows before CalculateSittingMargins, and its events are
                                    // wired to the handlers below.
                                    var tab = DI.Get<ProfitAnalyzerDetailTabViewModel>();
                                    await tab.InitializeAsync(storeorGroup,
                                                       mainTableName, queryResult,
                                                       whereSQL);
                                    tab.CalculateSittingMargins();
                                    tab.OnCloseButtonClicked += Tab_OnCloseButtonClicked;
                                    tab.OnExcelButtonClicked += Tab_OnExcelButtonClicked;
                                    tabs.Add(tab);
                                }

                            }
                        }
                        catch (OutOfMemoryException ex)
                        {
                            // Logged and skipped; the loop continues with the next table.
                            logger.LogError(ex,ex.Message);
                        }
                        catch (Exception ex)
                        {
                             logger.LogError(ex,ex.Message);
                        }
                    }               
                    catch (Exception ex)
                    {
                         logger.LogError(ex,ex.Message);
                    }
                }
            }
            // Counts tabs actually loaded: two tables where one returns no rows produce a single
            // tab and no summary.
            if (tabs.Count > 1) // Only create summary tab if there are more than one main table names (stores searched)
            {
                var summaryTab = await MakeSummaryTabAsync(tabs);
                if (summaryTab != null)
                {
                    // Margins are computed only after MakeSummaryTabAsync has set the combined
                    // RawData; inserting at 0 puts TOTAL first.
                    summaryTab.CalculateSittingMargins(); 
                    tabs.Insert(0, summaryTab);
                }
            }
            return tabs;
        }

        /// <summary>
        /// Make summary tab by summing all the data from the individual tabs and creating a new tab with the summed data
        /// </summary>
        /// <param name="tabs"></param>
        /// <returns></returns>
        private async Task<ProfitAnalyzerDetailTabViewModel?> MakeSummaryTabAsync(List<ProfitAnalyzerDetailTabViewModel> tabs)
        {
            try
            {
                // Initialized with no rows and "ALL Skus" as its where text; RawData is replaced
                // once the rows are merged.
                var summaryTab = DI.Get<ProfitAnalyzerDetailTabViewModel>();
                await summaryTab.InitializeAsync("TOTAL", string.Empty, [], "ALL Skus");
                List<ProfitAnalyzerSqlResult> combinedData = [];
                foreach (var tab in tabs)
                {
                    foreach (var data in tab.RawData)
                    {
                        // Rows merge when vendor-owned flag, velocity code, department and class
                        // match ignoring case, with null treated as empty. Stored keys are never
                        // null because new rows get empty strings. The search is linear over
                        // combinedData for every incoming row.
                        var existing = combinedData.Where(x => x.VendorOwned.Equals(string.IsNullOrEmpty(data.VendorOwned) ? string.Empty : data.VendorOwned, StringComparison.OrdinalIgnoreCase) &&
                                                                 x.VelocityCode.Equals(string.IsNullOrEmpty(data.VelocityCode) ? string.Empty : data.VelocityCode, StringComparison.OrdinalIgnoreCase) &&
                                                                 x.Dept.Equals(string.IsNullOrEmpty(data.Dept) ? string.Empty : data.Dept, StringComparison.OrdinalIgnoreCase) &&
                                                                 x.Class.Equals(string.IsNullOrEmpty(data.Class) ? string.Empty : data.Class, StringComparison.OrdinalIgnoreCase))
                                                         .FirstOrDefault();
                        if (existing == null)
                        {
                            // The first row for a key is copied rather than reused, so the
                            // addition below never changes a store tab's data.
                            combinedData.Add(new ProfitAnalyzerSqlResult
                            {
                                StoreNumber = "TOTAL", // Dummy store number for summary tab
                                VendorOwned = data.VendorOwned ?? string.Empty,
                                VelocityCode = data.VelocityCode ?? string.Empty,
                                Dept = data.Dept ?? string.Empty,
                                Class = data.Class ?? string.Empty,
                                LessThan5 = data.LessThan5,
                                FiveToTen = data.FiveToTen,
                                TenToFifteen = data.TenToFifteen,
                                FifteenToTwenty = data.FifteenToTwenty,
                                GreaterThanTwenty = data.GreaterThanTwenty,
                                LessThan5COGS = data.LessThan5COGS,
                                FiveToTenCOGS = data.FiveToTenCOGS,
                                TenToFifteenCOGS = data.TenToFifteenCOGS,
                                FifteenToTwentyCOGS = data.FifteenToTwentyCOGS,
                                GreaterThanTwentyCOGS = data.GreaterThanTwentyCOGS,
                                FutureLessThan5 = data.FutureLessThan5,
                                FutureFiveToTen = data.FutureFiveToTen,
                                FutureTenToFifteen = data.FutureTenToFifteen,
                                FutureFifteenToTwenty = data.FutureFifteenToTwenty,
                                FutureGreaterThanTwenty = data.FutureGreaterThanTwenty
                            });
                        }
                        else
                        {
                            // Sums counts, COGS and future counts bucket by bucket. For example,
                            // if two stores hold 3 and 4 for the same key in LessThan5, TOTAL gets
                            // 7.
                            existing.LessThan5 += data.LessThan5;
                            existing.FiveToTen += data.FiveToTen;
                            existing.TenToFifteen += data.TenToFifteen;
                            existing.FifteenToTwenty += data.FifteenToTwenty;
                            existing.GreaterThanTwenty += data.GreaterThanTwenty;
                            existing.LessThan5COGS += data.LessThan5COGS;
                            existing.FiveToTenCOGS += data.FiveToTenCOGS;
                            existing.TenToFifteenCOGS += data.TenToFifteenCOGS;
                            existing.FifteenToTwentyCOGS += data.FifteenToTwentyCOGS;
                            existing.GreaterThanTwentyCOGS += data.GreaterThanTwentyCOGS;
                            existing.FutureLessThan5 += data.FutureLessThan5;
                            existing.FutureFiveToTen += data.FutureFiveToTen;
                            existing.FutureTenToFifteen += data.FutureTenToFifteen;
                            existing.FutureFifteenToTwenty += data.FutureFifteenToTwenty;
                            existing.FutureGreaterThanTwenty += data.FutureGreaterThanTwenty;
                        }
                    }
                }
                summaryTab.RawData = combinedData;
                summaryTab.OnCloseButtonClicked += Tab_OnCloseButtonClicked;
                summaryTab.OnExcelButtonClicked += Tab_OnExcelButtonClicked;
                return summaryTab;
            }
            catch (Exception)
            {
                // Any failure yields null, and the caller then shows the store tabs without a
                // summary.
                return null;
            }
        }

        #region Additional Props

        /// <summary>
        /// Uses the cached field rather than settings, so its result depends on the last read or
        /// set of the index.
        /// </summary>
        private void RebuildViews()
        {
            if (ProfitAnalyzerDetailTabs != null)
            {
                foreach (var item in ProfitAnalyzerDetailTabs)
                {
                    item.RebuildView(profitAnaylzerFiltersSelectedIndex);
                }
            }

        }
        #endregion


        /// <summary>
        /// Any tab's close button closes this whole document. DocumentOwner must already have been
        /// assigned by the document host.
        /// </summary>
        private void Tab_OnCloseButtonClicked(object? sender,  EventArgs e)
        {
            DocumentOwner!.Close(this);
        }

        /// <summary>
        /// Exports the selected tab, not the sender. With nothing selected it returns silently, and
        /// any error during export is swallowed without a message.
        /// </summary>
        private void Tab_OnExcelButtonClicked(object? sender, EventArgs e)
        {
            if (SelectedProfitAnalyzerDetailTab == null)
                return;
            try
            {
                // File name joins the tab header and a yyyyMMdd_HHmmsstt timestamp under an Excel
                // subfolder of the default export path.
                var filePath = Path.Combine(applicationSettingsService.GetDefaultExportPath(),"Excel",
                    $"ProfitAnalyzer_{SelectedProfitAnalyzerDetailTab.HeaderText}_{DateTime.Now:yyyyMMdd_HHmmsstt}.xlsx");
                var directory = Path.GetDirectoryName(filePath);
                if (directory != null && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // An existing file with the same name is deleted and then written again.
                if (File.Exists(filePath)) { File.Delete(filePath); }
                using var workbook = new Workbook();
                workbook.Worksheets.Add("ProfitAnalyzer");
                var ws = workbook.Worksheets["ProfitAnalyzer"];
                var data = SelectedProfitAnalyzerDetailTab.ViewData.AsEnumerable();
                // DevExpress cell indices are zero-based, so labels land in column B and values in
                // column D on rows 2, 3, 5, 7 and 8.
                ws!.Cells[1, 1].Value = "Main Table Name:";
                ws.Cells[1, 3].Value = SelectedProfitAnalyzerDetailTab.MainTableName;
                ws.Cells[2, 1].Value = "Header:";
                ws.Cells[2, 3].Value = SelectedProfitAnalyzerDetailTab.HeaderText;
                ws.Cells[4, 1].Value = "WhereSql:";
                ws.Cells[4, 3].Value = SelectedProfitAnalyzerDetailTab.WhereSql;
                ws.Cells[6, 1].Value = "Current Sitting Margin:";
                // Written as formatted text, so 0.2345 appears as a culture-formatted 23.5 %
                // rather than a number.
                ws.Cells[6, 3].Value = SelectedProfitAnalyzerDetailTab.CurrentSittingMargin.ToString("P1");
                ws.Cells[7, 1].Value = "Future Sitting Margin:";
                ws.Cells[7, 3].Value = SelectedProfitAnalyzerDetailTab.FutureSittingMargin.ToString("P1");
                // The view rows start at zero-based row 9, below the header block.
                ws.Import(data, 9, 1);
                ws.Columns.AutoFit(0, ws.Columns.LastUsedIndex);
                workbook.SaveDocument(filePath);
                // Only when Excel is registered under its ProgID does the user get a Yes/No offer
                // to open the file; otherwise a plain notice shows the path.
                if(Type.GetTypeFromProgID("Excel.Application") != null)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine("Exported Profit Analyzer Data to Microsoft Excel File");
                    sb.AppendLine($"{filePath}.");
                    sb.AppendLine(string.Empty);
                    sb.AppendLine("Would you like to open this file in Excel?");
                    if (MessageBoxService.ShowMessage(sb.ToString(), "Exported to Excel",
                                                                MessageButton.YesNo, MessageIcon.Information) == MessageResult.Yes)

                    {
                        // Shell execution opens the file with whatever program handles .xlsx.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath) { UseShellExecute = true });
                    }
                }else
                {
                    MessageBoxService.ShowMessage("Exported to Excel File\n" + filePath, "Exported",
                                                                MessageButton.OK, MessageIcon.Information);
                }
            }
            catch (Exception )
            {
                
            }
        }


    }


    /// <summary>
    /// Pairs a rule id with its name; both default to empty strings, never null.
    /// </summary>
    public class PSRuleItem
    {
        public string PSRuleId { get; set; }=string.Empty;
        public string RuleName { get; set; } = string.Empty;
    }
}
