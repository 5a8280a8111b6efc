/*
 * Builds the Profit Analyzer document. For each main table the caller names, it runs one grouped
 * SQL query that totals current, future and cost sales value in five price bands, and turns each
 * non-empty result into a detail tab. When two or more tabs load, a TOTAL tab that merges all
 * stores is placed first. InitializeAsync must run first: it fills ProfitAnalyzerDetailTabs,
 * selects the first tab and restores the saved filter index. The margin limits and the filter
 * index live in the application settings service, so the query builder, the filter setter and the
 * view rebuild all read the same values. Tab close and Excel buttons route back here.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using DevExpress.Spreadsheet;
using AlveTro.Common;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Services;
using AlveTro.Extensions;
using AlveTro.Helper;
using AlveTro.Models;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// The DevExpress POCO attribute lets the framework generate a subclass whose virtual
    /// properties raise change notifications, which is why the bindable members here are virtual.
    /// </summary>
    [POCOViewModel]
    public class ImplementationPlanViewModel : ViewModelBase, IDocumentContent
    {
        readonly ISelectionService selectionService;
        readonly ApplicationSettingsService applicationSettingsService;
        readonly ILogger<ImplementationPlanViewModel> logger;
        readonly DatabaseService databaseService;
        /// <summary>
        /// Cached selected filter index; the property getter overwrites it from settings on every
        /// read, and the setter compares against it to decide whether views need rebuilding.
        /// </summary>
        int profitAnaylzerFiltersSelectedIndex;
        readonly List<string> profitAnaylzerFilters;
       

        /// <summary>
        /// InitializeAsync replaces this collection with a new one rather than filling it in place.
        /// </summary>
        public virtual ObservableCollection<ProfitAnalyzerDetailTabViewModel> ProfitAnalyzerDetailTabs { get; set; }
            = new ObservableCollection<ProfitAnalyzerDetailTabViewModel>();

        public ImplementationPlanViewModel(ILogger<ImplementationPlanViewModel> logger
            , DatabaseService databaseService
            , ISelectionService selectionService
            , ApplicationSettingsService applicationSettingsService)
        {
             this.applicationSettingsService = applicationSettingsService;
            this.selectionService = selectionService;
            this.logger = logger;
            this.databaseService = databaseService;

            // Built once here, so the second entry keeps the vendor short name as it was when the
            // view model was created.
            profitAnaylzerFilters =
            [
                  "Price Range",
                applicationSettingsService.PrimaryVendorNameShort + " Skus/Non " + applicationSettingsService.PrimaryVendorNameShort + " Skus",
                  "Department",
                  "Class",
                  "Velocity Code"
            ];
       
        }

        public async Task InitializeAsync(
            Action<string> SetSplashScreenState
            , Action<SetSplashScreenProgressEventArgs> SetSplashScreenProgress
            , List<string> mainTableNames
            , Dictionary<string, List<string>> currentSelectionFilters
            , bool slowWalk = false
            )
        {
        
            // Slow walk adds a one-second pause before each table. A failure on one table is
            // logged and drops only that tab, so the result may be shorter than mainTableNames or
            // empty.
            List<ProfitAnalyzerDetailTabViewModel> tabs = await GetTabModelsAsync(SetSplashScreenState, SetSplashScreenProgress, mainTableNames, currentSelectionFilters,slowWalk);
          
            this.ProfitAnalyzerDetailTabs = new ObservableCollection<ProfitAnalyzerDetailTabViewModel>(tabs);

            // If a TOTAL tab was built, it sits at index 0 and is the one selected here.
            if (ProfitAnalyzerDetailTabs.Count > 0)
                SelectedProfitAnalyzerDetailTab = ProfitAnalyzerDetailTabs.First();

            // This goes through the setter. If the saved index differs from the field, which
            // starts at zero, it is stored and every tab is rebuilt; a saved 0 rebuilds nothing. A
            // change notice is raised either way.
            ProfitAnaylzerFiltersSelectedIndex = await applicationSettingsService.GetValueAsync(ApplicationSettingKey.ProfitAnalyzerFilterSelections, 0);

        }

        public IDocumentOwner DocumentOwner { get; set; }
      
        /// <summary>
        /// Upper margin limit as a fraction, default 0.95. It is read from settings on every get,
        /// so each query built in GetTabModelsAsync uses the value current at that moment.
        /// </summary>
        public virtual decimal ExcludeMarginsAbove
        {
            get { return this.applicationSettingsService.GetValue(ApplicationSettingKey.ExcludeMarginsAbove, 0.95m); }
            set
            {
                this.applicationSettingsService.SetValue(ApplicationSettingKey.ExcludeMarginsAbove, value);
                RaisePropertyChanged(nameof(ExcludeMarginsAbove));
            }
        }

        /// <summary>
        /// Lower margin limit, default 0.05. With both defaults, price 10 and cost 6 give margin
        /// 0.4 and the row is kept, while price 10 and cost 0.2 give 0.98 and it is dropped.
        /// </summary>
        public virtual decimal ExcludeMarginsBelow
        {
            get { return this.applicationSettingsService.GetValue(ApplicationSettingKey.ExcludeMarginsBelow, 0.05m); }
            set
            {
                this.applicationSettingsService.SetValue(ApplicationSettingKey.ExcludeMarginsBelow, value);
                RaisePropertyChanged(nameof(ExcludeMarginsBelow));
            }
        }
        public IMessageBoxService MessageBoxService => this.GetService<IMessageBoxService>();
        /// <summary>
        /// A new DTO is built on each read, stamped with the current time and holding one summary
        /// per tab, including the TOTAL tab when it exists.
        /// </summary>
        public ProfitAnalyzerSummaryDTO ProfitAnalyzerSummary
        {
            get =>
                new ProfitAnalyzerSummaryDTO()
                {
                    PrimaryVendorId = applicationSettingsService.PrimaryVendorId,
                    PrimaryStoreNumber = applicationSettingsService.StoreNumber,
                    CreateDate = DateTime.Now,
                    ComputerName = applicationSettingsService.PCName ?? string.Empty,
                    DatabaseName = databaseService.ActiveSqlServerName ?? string.Empty,
                    ProfitAnalyzerSummaries = this.ProfitAnalyzerDetailTabs.Select(x => x.ProfitAnalyzerSummary).ToList()
                };
        }
        /// <summary>
        /// Reading this list also rebuilds every tab's view with the cached index, and each read
        /// returns a new collection.
        /// </summary>
        public virtual ObservableCollection<string> ProfitAnaylzerFilters
        {
            get
            {
                RebuildViews();
                return new ObservableCollection<string>(profitAnaylzerFilters);
            }
        }
        public virtual int ProfitAnaylzerFiltersSelectedIndex
        {
            get
            {
                // Refreshes the cached field from settings, so the setter's comparison uses
                // whatever was last read here.
                profitAnaylzerFiltersSelectedIndex = this.applicationSettingsService.GetValue(ApplicationSettingKey.ProfitAnalyzerFilterSelections, 0);
                return profitAnaylzerFiltersSelectedIndex;
            }
            set
            {
                // Only a real change is stored and triggers a rebuild; the notice below is raised
                // even when the value is unchanged.
                if (value != profitAnaylzerFiltersSelectedIndex)
                {
                    profitAnaylzerFiltersSelectedIndex = value;
                    applicationSettingsService.SetValue(ApplicationSettingKey.ProfitAnalyzerFilterSelections, profitAnaylzerFiltersSelectedIndex);
                    RebuildViews();
                }
                RaisePropertyChanged(nameof(ProfitAnaylzerFiltersSelectedIndex));
            }
        }

        public virtual ProfitAnalyzerDetailTabViewModel? SelectedProfitAnalyzerDetailTab { get; set; }

        public object Title => "Profit Analyzer";

        public void OnClose(CancelEventArgs e) { }
        public void OnDestroy(){}
        /// <summary>
        /// Returns the value used for a blank StoreNumber in the query. A single main table gives
        /// ALL, a name with underscores gives the text after the first one (StoreGroup_7 gives 7,
        /// A_B_C gives B), and any other name is returned whole.
        /// </summary>
        private string GetStoreOrGroupNumberFromTableName(string mainTableName)
        {
            if (SingleMainTablePolicy.IsSingleMainTable(mainTableName))
                return "ALL";
            else if (mainTableName.Contains('_'))
                return mainTableName.Split('_')[1] ?? string.Empty;
            else
            return mainTableName;
        }

      

        /// <summary>
        /// Header text for a tab. StoreGroup_7 becomes Group 7, any other prefix such as X_12
        /// becomes Store 12, a single main table becomes All Stores, and a name without an
        /// underscore is used as is.
        /// </summary>
        private string GetStoreOrGroupTabNameFromTableName(string mainTableName)
        {
            if (SingleMainTablePolicy.IsSingleMainTable(mainTableName))
                return "All Stores";
            else if (mainTableName.Contains('_'))
            {
                var parts = mainTableName.Split('_');
                if (parts[0] == "StoreGroup")
                    return "Group " + parts[1];
                else
                    return "Store " + parts[1];
            }
            else
                return mainTableName;
        }
        #region Populate Main Tables

        /// <summary>
        /// Processes tables one after another, so progress and splash messages stay in order. Each
        /// table yields at most one tab, and a summary tab is attempted only when at least two tabs
        /// were built.
        /// </summary>
        private async Task<List<ProfitAnalyzerDetailTabViewModel>> GetTabModelsAsync(
            Action<string> setSplashScreenState
            , Action<SetSplashScreenProgressEventArgs> setSplashScreenProgress
            , List<string> mainTableNamesToSearch
            , Dictionary<string, List<string>> selectionFiltersDictionary
            , bool slowWalk)
        {
            var tabs = new List<ProfitAnalyzerDetailTabViewModel>();

            if (mainTableNamesToSearch != null)
                foreach (string mainTableName in mainTableNamesToSearch)
                {
                    if (slowWalk)
                        await Task.Delay(1000);
                    try
                    {
                        // Progress is the table's position plus one over the count, e.g. the third
                        // of five tables reports 3 of 5; a name listed twice reports the position
                        // of its first occurrence.
                        setSplashScreenProgress?.Invoke(new SetSplashScreenProgressEventArgs(mainTableNamesToSearch.IndexOf(mainTableName) + 1, mainTableNamesToSearch.Count));

                        string storeorGroup = GetStoreOrGroupTabNameFromTableName(mainTableName);
                        string storeorGroupNumber = GetStoreOrGroupNumberFromTableName(mainTableName);

                        setSplashScreenState?.Invoke("Loading from " + storeorGroup);

                        // Runs for each table unless the point of sale type is OTHER. It runs
                        // before WhereMainTableSQL below, so any change it makes to the filter
                        // dictionary shows up in the where clause.
                        if (applicationSettingsService.PointOfSaleSystemType != PointOfSaleSystemTypeEnum.OTHER)
                        {
                            databaseService.RemoveStoreRoutingFilters(selectionFiltersDictionary, mainTableNamesToSearch);
                        }

                        StringBuilder filterSqlBuilder = new StringBuilder();
                        filterSqlBuilder.AppendLine("SELECT ");
                        // Blank or null key columns are replaced by defaults so they form their
                        // own group: StoreNumber falls back to this table's store or group number,
                        // VendorOwned to NON, VelocityCode to X, and Dept and Class to BLANK.
                        filterSqlBuilder.AppendLine($"\tCASE WHEN LEN(ISNULL([StoreNumber], '')) = 0 THEN '{storeorGroupNumber}' ELSE [StoreNumber] END as StoreNumber, ");
                        filterSqlBuilder.AppendLine($"\tCASE WHEN LEN(ISNULL([VendorOwned], '')) = 0 THEN 'NON' ELSE [VendorOwned] END as VendorOwned, ");
                        filterSqlBuilder.AppendLine($"\tCASE WHEN LEN(ISNULL([VelocityCode], '')) = 0 THEN 'X' ELSE [VelocityCode] END as VelocityCode, ");
                        filterSqlBuilder.AppendLine($"\tCASE WHEN LEN(ISNULL([Dept], '')) = 0 THEN 'BLANK' ELSE [Dept] END as Dept, ");
                        filterSqlBuilder.AppendLine($"\tCASE WHEN LEN(ISNULL([Class], '')) = 0 THEN 'BLANK' ELSE [Class] END as Class, ");

                        // Each band sums CurrentPrice times the twelve history columns for rows
                        // whose current price falls in that band. For example, price 7.50 with
                        // histories totalling 40 adds 300 to FiveToTen. Bands include their lower
                        // bound, so exactly 5.00 counts in FiveToTen.
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice < 5.00 THEN CurrentPrice * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as LessThan5, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 5.00 AND CurrentPrice < 10.00 THEN CurrentPrice * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as FiveToTen, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 10.00 AND CurrentPrice < 15.00 THEN CurrentPrice * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as TenToFifteen, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 15.00 AND CurrentPrice < 20.00 THEN CurrentPrice * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as FifteenToTwenty, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 20.00 THEN CurrentPrice * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as GreaterThanTwenty, ");

                        // Future bands are still chosen by CurrentPrice but valued at FuturePrice,
                        // falling back to CurrentPrice when FuturePrice is null or zero. Price
                        // 7.50 with a future price of 8.00 and 40 units adds 320 to
                        // FutureFiveToTen.
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice < 5.00 THEN ISNULL(NULLIF(FuturePrice,0), CurrentPrice) * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as FutureLessThan5, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 5.00 AND CurrentPrice < 10.00 THEN ISNULL(NULLIF(FuturePrice,0), CurrentPrice) * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as FutureFiveToTen, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 10.00 AND CurrentPrice < 15.00 THEN ISNULL(NULLIF(FuturePrice,0), CurrentPrice) * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as FutureTenToFifteen, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 15.00 AND CurrentPrice < 20.00 THEN ISNULL(NULLIF(FuturePrice,0), CurrentPrice) * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as FutureFifteenToTwenty, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 20.00 THEN ISNULL(NULLIF(FuturePrice,0), CurrentPrice) * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as FutureGreaterThanTwenty, ");

                        // Cost bands multiply Cost by the same unit total and are again banded by
                        // CurrentPrice, so each band's revenue and cost come from the same rows.
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice < 5.00 THEN Cost * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as LessThan5COGS, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 5.00 AND CurrentPrice < 10.00 THEN Cost * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as FiveToTenCOGS, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 10.00 AND CurrentPrice < 15.00 THEN Cost * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as TenToFifteenCOGS, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 15.00 AND CurrentPrice < 20.00 THEN Cost * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as FifteenToTwentyCOGS, ");
                        filterSqlBuilder.AppendLine($"\tSUM(Case WHEN CurrentPrice >= 20.00 THEN Cost * (History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12) ELSE 0 END) as GreaterThanTwentyCOGS ");
                        filterSqlBuilder.AppendLine($"FROM [dbo].[{mainTableName}]  ");

                        // The same where text is later handed to the tab; when it is empty, only
                        // the margin condition filters rows.
                        string whereSQL = selectionService.WhereMainTableSQL(selectionFiltersDictionary);
                        if (whereSQL.Length > 0)
                            filterSqlBuilder.AppendLine($"WHERE ({whereSQL}) AND (CurrentPrice > 0 AND (CurrentPrice - Cost) / CurrentPrice <= {ExcludeMarginsAbove.ToString(CultureInfo.InvariantCulture)} AND (CurrentPrice - Cost) / CurrentPrice >= {ExcludeMarginsBelow.ToString(CultureInfo.InvariantCulture)})");
                        else
                            filterSqlBuilder.AppendLine($"WHERE (CurrentPrice > 0 AND (CurrentPrice - Cost) / CurrentPrice <= {ExcludeMarginsAbove.ToString(CultureInfo.InvariantCulture)} AND (CurrentPrice - Cost) / CurrentPrice >= {ExcludeMarginsBelow.ToString(CultureInfo.InvariantCulture)})");

                        // The GROUP BY repeats the SELECT's CASE expressions exactly, so blank
                        // keys are grouped under the same defaults that are returned.
                        filterSqlBuilder.AppendLine("   GROUP BY  ");
                        filterSqlBuilder.AppendLine($"\t\tCASE WHEN LEN(ISNULL([StoreNumber], '')) = 0 THEN '{storeorGroupNumber}' ELSE [StoreNumber] END,  ");
                        filterSqlBuilder.AppendLine($"\t    CASE WHEN LEN(ISNULL([VendorOwned], '')) = 0 THEN 'NON' ELSE [VendorOwned] END, ");
                        filterSqlBuilder.AppendLine($"\t    CASE WHEN LEN(ISNULL([VelocityCode], '')) = 0 THEN 'X' ELSE [VelocityCode] END, ");
                        filterSqlBuilder.AppendLine($"\t    CASE WHEN LEN(ISNULL([Dept], '')) = 0 THEN 'BLANK' ELSE [Dept] END, ");
                        filterSqlBuilder.AppendLine($"\t    CASE WHEN LEN(ISNULL([Class], '')) = 0 THEN 'BLANK' ELSE [Class] END ");

                        var filterSql = filterSqlBuilder.ToString();
                        try
                        {
                         
                            // Allows 600 seconds for the query; a null or empty result creates no
                            // tab for this table.
                            var data = await databaseService.QueryAsync<ProfitAnalyzerSqlResult>(filterSql, null, commandTimeout: 600);
                            if (data != null && data.Count > 0)
                            {
                                setSplashScreenState?.Invoke("Calculating detail for " + storeorGroup);

                                var tab = DI.Get<ProfitAnalyzerDetailTabViewModel>();
                                // The tab receives its header, table name, grouped rows and where
                                // clause, and its sitting margins are calculated only after it
                                // holds that data. Both of its button events route back to this
                                // view model.
                                await tab.InitializeAsync(storeorGroup, mainTableName, data, whereSQL);
                                tab.CalculateSittingMargins();
                                tab.OnCloseButtonClicked += Tab_OnCloseButtonClicked;
                                tab.OnExcelButtonClicked += Tab_OnExcelButtonClicked;
                                tabs.Add(tab);
                            }

                        }
                        catch (OutOfMemoryException ex)
                        {
                            // Memory and query errors log the full SQL and skip to the next table
                            // without adding a tab.
                            logger.LogError(ex, MethodHelper.FullMethodName(MethodInfo.GetCurrentMethod()) + "\nOut of Memory Error:\n" + filterSql);
                            continue;
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, MethodHelper.FullMethodName(MethodInfo.GetCurrentMethod()) + "\nSQL ERROR:\n" + filterSql);
                            logger.LogError(ex, MethodHelper.FullMethodName(MethodInfo.GetCurrentMethod()));
                            continue;
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any other failure for this table, such as in the callbacks or in
                        // building the query, is logged and the loop moves on.
                        logger.LogError(ex, ex.Message);
                    }

                }

            // A single loaded table gets no TOTAL tab. With two or more, the summary goes first,
            // and its margins are calculated here because MakeSummaryTabAsync only fills its rows.
            if (tabs.Count > 1)
            {
                var tab = await MakeSummaryTabAsync(tabs);
                if (tab is not null)
                {
                    tab.CalculateSittingMargins();
                    tabs.Insert(0, tab);
                }
            }

            return tabs;
        }
        #endregion Main Tables
        /// <summary>
        /// Merges every tab's rows into one list keyed by VendorOwned, VelocityCode, Dept and
        /// Class, compared case-insensitively and ignoring store. The first row for a key is copied
        /// into a new object, so later additions leave the store tab's data unchanged. Two stores
        /// with LessThan5 of 100 and 50 for one key give one TOTAL row of 150. Any exception
        /// returns null and no summary tab is added.
        /// </summary>
        private async Task<ProfitAnalyzerDetailTabViewModel?> MakeSummaryTabAsync(List<ProfitAnalyzerDetailTabViewModel> tabs)
        {
            try
            {
                var summaryTab = DI.Get<ProfitAnalyzerDetailTabViewModel>();

                // Initialized without data and with ALL Skus as its where text; its rows are
                // assigned after the merge below.
                await summaryTab.InitializeAsync("TOTAL", string.Empty, null, "ALL Skus");

                var totalData = new List<ProfitAnalyzerSqlResult>();
                foreach (var tab in tabs)
                {
                    foreach (var data in tab.RawData)
                    {
                        // Searches the merged list in order for each row, so the work grows with
                        // the product of the row counts. Null or empty fields in the incoming row
                        // are compared as empty text.
                        var result = totalData.Where(x => x.VendorOwned.Equals(string.IsNullOrEmpty(data.VendorOwned) ? string.Empty : data.VendorOwned, StringComparison.OrdinalIgnoreCase)
                                             && x.VelocityCode.Equals(string.IsNullOrEmpty(data.VelocityCode) ? string.Empty : data.VelocityCode, StringComparison.OrdinalIgnoreCase)
                                             && x.Dept.Equals(string.IsNullOrEmpty(data.Dept) ? string.Empty : data.Dept, StringComparison.OrdinalIgnoreCase)
                                             && x.Class.Equals(string.IsNullOrEmpty(data.Class) ? string.Empty : data.Class, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

                        if (result == null)
                        {
                            // StoreNumber is set to TOTAL because rows from different stores now
                            // share one entry.
                            totalData.Add(new ProfitAnalyzerSqlResult()
                            {
                                StoreNumber="TOTAL",
                                VendorOwned = data.VendorOwned,
                                VelocityCode = data.VelocityCode,
                                Dept = data.Dept,
                                Class = data.Class,
                                LessThan5 = data.LessThan5,
                                FiveToTen = data.FiveToTen,
                                TenToFifteen = data.TenToFifteen,
                                FifteenToTwenty = data.FifteenToTwenty,
                                GreaterThanTwenty = data.GreaterThanTwenty,

                                LessThan5COGS=data.LessThan5COGS,
                                FiveToTenCOGS=data.FiveToTenCOGS,
                                TenToFifteenCOGS=data.TenToFifteenCOGS,
                                FifteenToTwentyCOGS=data.FifteenToTwentyCOGS,
                                GreaterThanTwentyCOGS=data.GreaterThanTwentyCOGS,

                                FutureLessThan5 = data.FutureLessThan5,
                                FutureFiveToTen = data.FutureFiveToTen,
                                FutureTenToFifteen = data.FutureTenToFifteen,
                                FutureFifteenToTwenty = data.FutureFifteenToTwenty,
                                FutureGreaterThanTwenty = data.FutureGreaterThanTwenty
                            });
                        }
                        else
                        {
                            result.LessThan5 += data.LessThan5;
                            result.FiveToTen += data.FiveToTen;
                            result.TenToFifteen += data.TenToFifteen;
                            result.FifteenToTwenty += data.FifteenToTwenty;
                            result.GreaterThanTwenty += data.GreaterThanTwenty;


                            result.LessThan5COGS += data.LessThan5COGS;
                            result.FiveToTenCOGS += data.FiveToTenCOGS;
                            result.TenToFifteenCOGS += data.TenToFifteenCOGS;
                            result.FifteenToTwentyCOGS += data.FifteenToTwentyCOGS;
                            result.GreaterThanTwentyCOGS += data.GreaterThanTwentyCOGS;

                            result.FutureLessThan5 += data.FutureLessThan5;
                            result.FutureFiveToTen += data.FutureFiveToTen;
                            result.FutureTenToFifteen += data.FutureTenToFifteen;
                            result.FutureFifteenToTwenty += data.FutureFifteenToTwenty;
                            result.FutureGreaterThanTwenty += data.FutureGreaterThanTwenty;
                        }
                    }
                }

                summaryTab.RawData = totalData;
                summaryTab.OnCloseButtonClicked += Tab_OnCloseButtonClicked;
                summaryTab.OnExcelButtonClicked += Tab_OnExcelButtonClicked;
                return summaryTab;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Passes the cached index, not a fresh settings read, to every tab's RebuildView, and does
        /// nothing while there are no tabs.
        /// </summary>
        private void RebuildViews()
        {
            if (ProfitAnalyzerDetailTabs != null)
                foreach (var tabs in ProfitAnalyzerDetailTabs)
                {
                    tabs.RebuildView(profitAnaylzerFiltersSelectedIndex);
                }
        }
        /// <summary>
        /// Any tab's close button closes the whole Profit Analyzer document through its owner, if
        /// one is set.
        /// </summary>
        private void Tab_OnCloseButtonClicked(object? sender, EventArgs e)
        {
          
            DocumentOwner?.Close(this, true);
        }

        private void Tab_OnExcelButtonClicked(object? sender, EventArgs e)
        {
            // Exports the currently selected tab, whichever tab raised the event, and does nothing
            // when no tab is selected.
            if (SelectedProfitAnalyzerDetailTab == null)
                return;
            try
            {
                // The path is the default export folder, an Excel subfolder, and a name built from
                // the tab header and the current time as yyyyMMdd_HHmmsstt. Exports from the same
                // tab within one second therefore share a name.
                string fileToSave = Path.Combine(applicationSettingsService.GetDefaultExportPath(), "Excel", $"ProfitAnalyzer_{SelectedProfitAnalyzerDetailTab.HeaderText}_{DateTime.Now:yyyyMMdd_HHmmsstt}.xlsx");


                var pathName = Path.GetDirectoryName(fileToSave);
                if (!Directory.Exists(pathName))
                    Directory.CreateDirectory(pathName);

                // An existing file with that name is removed before the new workbook is saved.
                fileToSave.TryDelete();

                using var workbook = new Workbook();

                workbook.Worksheets.Add("ProfitAnalyzer");
                Worksheet worksheet = workbook.Worksheets["ProfitAnalyzer"];

                IEnumerable<ProfitAnalyzedViewData> data = SelectedProfitAnalyzerDetailTab.ViewData.AsEnumerable();

                // Labels sit in one column with their values two columns to the right, above the
                // grid rows imported from row index 9.
                worksheet.Cells[1, 1].Value = "Main Table Name:";
                worksheet.Cells[1, 3].Value = SelectedProfitAnalyzerDetailTab.MainTableName;
                worksheet.Cells[2, 1].Value = "Header:";
                worksheet.Cells[2, 3].Value = SelectedProfitAnalyzerDetailTab.HeaderText;
                worksheet.Cells[4, 1].Value = "WhereSql:";
                worksheet.Cells[4, 3].Value = SelectedProfitAnalyzerDetailTab.WhereSql;
                worksheet.Cells[6, 1].Value = "Current Sitting Margin:";
                // Margins are written as text in the current culture's percent format with one
                // decimal.
                worksheet.Cells[6, 3].Value = SelectedProfitAnalyzerDetailTab.CurrentSittingMargin.ToString("P1");
                worksheet.Cells[7, 1].Value = "Future Sitting Margin:";
                worksheet.Cells[7, 3].Value = SelectedProfitAnalyzerDetailTab.FutureSittingMargin.ToString("P1");

                worksheet.Import(data,9,1);
                worksheet.Columns.AutoFit(0, worksheet.Columns.LastUsedIndex);

                workbook.SaveDocument(fileToSave);

                // The ProgID lookup checks whether Excel is registered; only then is the user
                // offered to open the file through the shell, otherwise a plain notice shows the
                // path.
                if (Type.GetTypeFromProgID("Excel.Application") != null)
                {
                    StringBuilder message = new StringBuilder();
                    message.AppendLine("Exported Profit Analyzer Data to Microsoft Excel File");
                    message.AppendLine($"{fileToSave}.");
                    message.AppendLine(string.Empty);
                    message.AppendLine("Would you like to open this file in Excel?");
                    if (MessageBoxService.ShowMessage(message.ToString(), "Exported to Excel", MessageButton.YesNo, MessageIcon.Information) == MessageResult.Yes)
                        Process.Start(new ProcessStartInfo(fileToSave) { UseShellExecute = true });
                }
                else
                    MessageBoxService.ShowMessage("Exported to Excel File\n" + fileToSave, "Exported", MessageButton.OK, MessageIcon.Information);
            }
            catch (Exception) { }
        }

    }
}
