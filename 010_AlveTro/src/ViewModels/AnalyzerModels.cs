/*
 * Turns a list of profit SQL result rows into grouped sales, cost and gross-profit rows for a
 * detail tab, and computes overall current and future margins from the same rows. A caller first
 * passes the rows and labels through InitializeAsync. RebuildView then fills ViewData for one
 * grouping choice, while the ProfitAnalyzerSummary property reuses the vendor and department
 * groupings to package a summary under the header text. Close and Excel button presses are
 * forwarded to subscribers as events. The two plain classes at the end carry summaries, and
 * ProfitAnalyzerSummaryDTO adds computer, database and store details around a list of them.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Models;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using AlveTro.Common.Services;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Marked as a DevExpress POCO view model, so its virtual auto-properties get change
    /// notification from the generated proxy. RawData is set by InitializeAsync and read by both
    /// CalculateSittingMargins and SummaryData.
    /// </summary>
    [POCOViewModel]
    public class ProfitAnalyzerDetailTabViewModel : ViewModelBase
    {
        readonly ApplicationSettingsService applicationSettingsService;
        public virtual string HeaderText { get; set; } = string.Empty;
        public virtual string MainTableName { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty list, so aggregating before InitializeAsync gives zero sums or empty
        /// groupings rather than failing.
        /// </summary>
        public virtual List<ProfitAnalyzerSqlResult> RawData { get; set; } = [];
        public ProfitAnalyzerSummary ProfitAnalyzerSummary
        {
            // Built fresh on every read, so each access regroups RawData. Department rows come
            // from grouping index 2 and vendor rows from index 1.
            get
            {
                ProfitAnalyzerSummary ProfitAnalyzerSummary = new()
                {
                    DepartmentSummary = SummaryData(2).ToList(),
                    VendorSummary = SummaryData(1).ToList(),
                    StoreGroupName = HeaderText
                };
                return ProfitAnalyzerSummary;
            }
        }
        public virtual ObservableCollection<ProfitAnalyzedViewData> ViewData { get; set; } = [];
        public virtual string WhereSql { get; set; } = string.Empty;
        public ProfitAnalyzerDetailTabViewModel(
            ILogger<ProfitAnalyzedViewData> logger,
            ApplicationSettingsService applicationSettingsService)
        {
            this.applicationSettingsService = applicationSettingsService;
        }
        /// <summary>
        /// Stores the list reference without copying it, so later changes to the caller's rawData
        /// show up in the aggregations. The awaited 10 ms delay is the only asynchronous work here.
        /// </summary>
        public async Task InitializeAsync(
            string headerText,
            string mainTableName,
            List<ProfitAnalyzerSqlResult> rawData,
            string whereSql)
        {
            HeaderText = headerText;
            MainTableName = mainTableName;
            RawData = rawData;
            WhereSql = whereSql;
            await Task.Delay(10);
        }
        #region Events
        public event EventHandler? OnCloseButtonClicked;
        public event EventHandler? OnExcelButtonClicked;
        #endregion
        #region Calculated Properties
        // Current Sitting Margin (CP)
        public virtual decimal CurrentSittingMargin { get; set; }
        // Future Sitting Margin (FP)
        public virtual decimal FutureSittingMargin { get; set; }
        #endregion
        #region Methods
        /// <summary>
        /// Each margin is total gross profit divided by total sales for its period; for example,
        /// gross profit 250 on sales 1000 gives 0.25. A zero sales total or a null RawData sets the
        /// margin to 0 instead of dividing, since decimal division by zero throws.
        /// </summary>
        public void CalculateSittingMargins()
        {
            if (RawData != null)
            {
                decimal currentGP = RawData.Sum(x => x.GrossProfitCP);
                decimal futureGP = RawData.Sum(x => x.GrossProfitFP);
                decimal currentSales = RawData.Sum(x => x.TotalSalesCP);
                decimal futureSales = RawData.Sum(x => x.TotalSalesFP);
                decimal currentCOGS = RawData.Sum(x => x.TotalCOGS);

                if (currentSales != 0)
                    CurrentSittingMargin = currentGP / currentSales;
                else
                    CurrentSittingMargin = 0;

                if (futureSales != 0)
                    FutureSittingMargin = futureGP / futureSales;
                else
                    FutureSittingMargin = 0;
            }
            else
            {
                FutureSittingMargin = 0;
                CurrentSittingMargin = 0;
            }
        }
        /// <summary>
        /// The null-conditional invoke makes both raise methods do nothing when no handler is
        /// attached.
        /// </summary>
        public void CloseButtonClicked() =>
            OnCloseButtonClicked?.Invoke(this, System.EventArgs.Empty);
        public void SendExcelButtonClicked() =>
            OnExcelButtonClicked?.Invoke(this, System.EventArgs.Empty);
        /// <summary>
        /// Assigns a new collection so the POCO property raises its change notification. The index
        /// selects the grouping exactly as in SummaryData.
        /// </summary>
        internal void RebuildView(int profitAnaylzerFiltersSelectedIndex)
        {
            ViewData = [.. SummaryData(profitAnaylzerFiltersSelectedIndex)];
        }
        /// <summary>
        /// Index 0 gives fixed price bands, 1 vendor ownership, 2 department, 3 class and 4
        /// velocity code; any other value returns an empty list. Band rows compute gross as band
        /// sales minus band COGS per source row. Grouped rows instead sum the precomputed
        /// current-period GrossProfitCP alongside TotalSalesCP and TotalCOGS.
        /// </summary>
        private List<ProfitAnalyzedViewData> SummaryData(int profitAnaylzerFiltersSelectedIndex)
        {
            switch (profitAnaylzerFiltersSelectedIndex)
            {
                //by AP
                case 0:
                    // Always returns five rows, even when RawData is empty. Example: two rows with
                    // LessThan5 of 10 and 20 and LessThan5COGS of 6 and 12 give Sales 30, COGS 18
                    // and GrossTotal 12.
                    return [
                        new ProfitAnalyzedViewData
                        {
                            LevelName = "$4.99 and Less",
                            Sales = RawData.Sum(x=>x.LessThan5),
                            COGS = RawData.Sum(x=>x.LessThan5COGS),
                            GrossTotal = RawData.Sum(x=>x.LessThan5 - x.LessThan5COGS)
                        },
                        new ProfitAnalyzedViewData
                        {
                            LevelName = "Between $5.00 and $9.99",
                            Sales = RawData.Sum(x=>x.FiveToTen),
                            COGS = RawData.Sum(x=>x.FiveToTenCOGS),
                            GrossTotal = RawData.Sum(x=>x.FiveToTen - x.FiveToTenCOGS)
                        },
                        new ProfitAnalyzedViewData
                        {
                            LevelName = "Between $10.00 and $14.99",
                            Sales = RawData.Sum(x=>x.TenToFifteen),
                            COGS = RawData.Sum(x=>x.TenToFifteenCOGS),
                            GrossTotal = RawData.Sum(x=>x.TenToFifteen - x.TenToFifteenCOGS)
                        },
                        new ProfitAnalyzedViewData
                        {
                            LevelName = "Between $15.00 and $19.99",
                            Sales = RawData.Sum(x=>x.FifteenToTwenty),
                            COGS = RawData.Sum(x=>x.FifteenToTwentyCOGS),
                            GrossTotal = RawData.Sum(x=>x.FifteenToTwenty - x.FifteenToTwentyCOGS)
                        },
                        new ProfitAnalyzedViewData
                        {
                            LevelName = "$20.00 and above",
                            Sales = RawData.Sum(x=>x.GreaterThanTwenty),
                            COGS = RawData.Sum(x=>x.GreaterThanTwentyCOGS),
                            GrossTotal = RawData.Sum(x=>x.GreaterThanTwenty - x.GreaterThanTwentyCOGS)
                        },
                    ];
                // by Vendor
                case 1:
                    // Only a key equal to "NON", ignoring case, gets the Non- label. Every other
                    // distinct VendorOwned value becomes its own row with the primary vendor
                    // label, so two such keys produce two rows with the same name. The short
                    // vendor name is read from the settings service for each row.
                    return RawData
                        .GroupBy(g => g.VendorOwned)
                        .Select(g => new ProfitAnalyzedViewData
                        {
                            LevelName = g.Key.Equals("NON", System.StringComparison.OrdinalIgnoreCase)
                              ? $"Non-{applicationSettingsService.PrimaryVendorNameShort} Skus"
                              : $"{applicationSettingsService.PrimaryVendorNameShort} Skus",
                            Sales = g.Sum(s => s.TotalSalesCP),
                            COGS = g.Sum(c => c.TotalCOGS),
                            GrossTotal = g.Sum(v => v.GrossProfitCP)
                        }).ToList();
                // by Dept
                case 2:
                    // GroupBy keeps groups in the order their keys first appear in RawData. Each
                    // key is appended to a fixed prefix to form the row label.
                    return RawData
                        .GroupBy(g => g.Dept)
                        .Select(g => new ProfitAnalyzedViewData
                        {
                            LevelName = "Dept " + g.Key,
                            Sales = g.Sum(s => s.TotalSalesCP),
                            COGS = g.Sum(c => c.TotalCOGS),
                            GrossTotal = g.Sum(v => v.GrossProfitCP)
                        }).ToList();
                // by Class
                case 3:
                    // Uses the same per-group sums as the department grouping; only the key and
                    // label prefix differ.
                    return RawData
                        .GroupBy(g => g.Class)
                        .Select(g => new ProfitAnalyzedViewData
                        {
                            LevelName = "Class " + g.Key,
                            Sales = g.Sum(s => s.TotalSalesCP),
                            COGS = g.Sum(c => c.TotalCOGS),
                            GrossTotal = g.Sum(v => v.GrossProfitCP)
                        }).ToList();
                // by velocity
                case 4:
                    // Each distinct velocity code becomes one row, with the same sums as the other
                    // grouped cases.
                    return RawData
                        .GroupBy(g => g.VelocityCode)
                        .Select(g => new ProfitAnalyzedViewData
                        {
                            LevelName = "Velocity " + g.Key,
                            Sales = g.Sum(s => s.TotalSalesCP),
                            COGS = g.Sum(c => c.TotalCOGS),
                            GrossTotal = g.Sum(v => v.GrossProfitCP)
                        }).ToList();
            }
            // Reached for any index outside 0 to 4, giving an empty view.
            return [];
        }
        #endregion
    }


    /// <summary>
    /// Holds the vendor and department groupings for one store group, as assembled by the view
    /// model's ProfitAnalyzerSummary property.
    /// </summary>
    public class ProfitAnalyzerSummary
    {
        public string StoreGroupName { get; set; } = string.Empty;
        public List<ProfitAnalyzedViewData> VendorSummary { get; set; } = [];
        public List<ProfitAnalyzedViewData> DepartmentSummary { get; set; } = [];
    }
    /// <summary>
    /// Wraps a list of summaries together with the computer name, database name, creation date,
    /// primary vendor id and primary store number.
    /// </summary>
    public class ProfitAnalyzerSummaryDTO
    {
        public string ComputerName { get; set; } = string.Empty;
        public DateTime CreateDate { get; set; }
        public string DatabaseName { get; set; } = string.Empty;
        public int PrimaryVendorId { get; set; }
        public string PrimaryStoreNumber { get; set; } = string.Empty;
        public List<ProfitAnalyzerSummary> ProfitAnalyzerSummaries { get; set; } = [];
    }
}
