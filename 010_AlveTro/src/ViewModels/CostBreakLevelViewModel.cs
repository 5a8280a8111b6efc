/*
 * Holds one cost-break level for display and editing: its amount range, sales and cost totals, and
 * margin settings. Instances come from the Create factories, built either from raw figures or from
 * a saved level definition. UpdateFromCostBreakSqlResult later refreshes the range and totals from
 * a query result. Gross and SittingMargin are not stored; they are worked out on each read from
 * the rounded Sales and COGS.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Models;
using System;
using System.Linq.Expressions;

namespace AlveTro.ViewModels
{
    [POCOViewModel]
    public class CostBreakLevelViewModel : ViewModelBase
    {
        /// <summary>
        /// Used with raw figures. TargetMargin is copied from SittingMargin, so Sales and COGS must
        /// be assigned before it. Example: Sales 200 and COGS 150 give a starting target of 0.25.
        /// </summary>
        protected CostBreakLevelViewModel(int level, int zeroSaleSkus, int activeSkus, decimal fromAmount, decimal toAmount, decimal sales, decimal cogs)
        {
            Level = level;
            FromAmount = fromAmount;
            ToAmount = toAmount;
            Sales = sales;
            COGS = cogs;
            ActiveSkus = activeSkus;
            ZeroSalesSkus = zeroSaleSkus;

            TargetMargin = SittingMargin;
        }

        public CostBreakLevelViewModel(CostBreakFromToModel z)
        {
            Level = z.Level;
            FromAmount = z.FromAmount;
            ToAmount = z.ToAmount;
            // Saved targets may be percentages or fractions, so 25 becomes 0.25 while 0.3 stays
            // 0.3.
            TargetMargin = CostBreakTargetMargin.Normalize(z.TargetMargin);
            UseFixedPrice = z.UseFixedPrice;
            FixedPrice = z.FixedPrice;

            // Preset others to be zero ...
            Sales = decimal.Zero;
            COGS = decimal.Zero;
            ActiveSkus = 0;
            ZeroSalesSkus = 0;
        }

        public static CostBreakLevelViewModel Create(int level, int zeroSaleSkus, int activeSkus, decimal fromAmount, decimal toAmount, decimal sales, decimal cogs)
        {
            // ViewModelSource.Create builds a DevExpress proxy subclass whose virtual properties
            // raise change notifications. Calling a constructor directly skips that proxy.
            return DevExpress.Mvvm.POCO.ViewModelSource.Create(() => new CostBreakLevelViewModel(level, zeroSaleSkus, activeSkus, fromAmount, toAmount, sales, cogs));
        }

        public static CostBreakLevelViewModel Create(CostBreakFromToModel z)
        {
            return DevExpress.Mvvm.POCO.ViewModelSource.Create(() => new CostBreakLevelViewModel(z));
        }

        /// <summary>
        /// Replaces only the range and totals. Level, TargetMargin and the fixed-price settings
        /// keep their current values.
        /// </summary>
        public void UpdateFromCostBreakSqlResult(CostBreakSqlResult costBreakSqlResult)
        {
            FromAmount = costBreakSqlResult.FromAmount;
            ToAmount = costBreakSqlResult.ToAmount;
            Sales = costBreakSqlResult.TotalSales;
            COGS = costBreakSqlResult.COGS;
            ActiveSkus = costBreakSqlResult.SalesSkuCount;
            ZeroSalesSkus = costBreakSqlResult.NoSaleSkuCount;
        }

        public virtual bool CanEditFromAmount { get; set; } = true;
        public virtual bool CanEditToAmount { get; set; } = true;

        public virtual int ActiveSkus { get; set; }
        private decimal cogs = decimal.Zero;
        /// <summary>
        /// The stored value keeps full precision and is rounded to two places only when read.
        /// Setting it also notifies SittingMargin, which depends on it.
        /// </summary>
        public virtual decimal COGS { get { return decimal.Round(cogs, 2); } set { cogs = value; RaisePropertiesChanged(new[] { "COGS", "SittingMargin" }); ; } }
        private decimal fromAmount = decimal.Zero;
        public virtual decimal FromAmount { get { return decimal.Round(fromAmount, 2); } set { fromAmount = value; RaisePropertiesChanged(new[] { "FromAmount" }); } }

        public virtual decimal Gross { get { return decimal.Round(Sales - COGS,2); } }
        public virtual int Level { get; set; }
        private decimal sales;
        public virtual decimal Sales { get { return decimal.Round(sales, 2); } set { sales = value; RaisePropertiesChanged(new[] { "Sales", "SittingMargin" }); ; } }
        /// <summary>
        /// Returns a fraction rounded to four places. Gross 50 over Sales 200 gives 25.00, then
        /// 0.25. Zero sales returns zero instead of dividing.
        /// </summary>
        public virtual decimal SittingMargin { get { if (Sales != decimal.Zero) { return (decimal.Round(Gross / Sales * 100,2) / 100); } else { return decimal.Zero; }; } }
        public virtual bool UseFixedPrice { get; set; }
        public virtual decimal FixedPrice { get; set; }
        public virtual decimal TargetMargin { get; set; }

        private decimal toAmount;
        public virtual decimal ToAmount { get { return decimal.Round(toAmount, 2); } set { toAmount = value; RaisePropertiesChanged(new[] { "ToAmount" }); } }
        public virtual int ZeroSalesSkus { get; set; }
    }
}
