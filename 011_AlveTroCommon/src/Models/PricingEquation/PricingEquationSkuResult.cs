/*
 * Holds the per-SKU, per-store outcome of applying an equation: cost, the current, anchor,
 * equation and adjusted prices, the sensitivity multiplier used, current and equation margins,
 * Last12 and AnnualImpact, and flags for vendor items, fallback use and extrapolation.
 */
namespace AlveTro.Common.Models.PricingEquation
{
    public class PricingEquationSkuResult
    {
        public string SKU { get; set; } = string.Empty;
        public string StoreNumber { get; set; } = string.Empty;
        public string SegmentValue { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string SensitivityCode { get; set; } = string.Empty;

        public decimal Cost { get; set; }
        public decimal CurrentPrice { get; set; }
        public decimal AnchorPrice { get; set; }
        public decimal EquationPrice { get; set; }
        public decimal AdjustedPrice { get; set; }

        /// <summary>
        /// Typed double to match the values of PricingEquationModel.SensitivityMultipliers.
        /// </summary>
        public double SensitivityMultiplier { get; set; }

        public decimal CurrentMargin { get; set; }
        public decimal EquationMargin { get; set; }

        public decimal Last12 { get; set; }
        public decimal AnnualImpact { get; set; }

        public bool IsVendorItem { get; set; }
        public bool UsedFallback { get; set; }
        public bool IsExtrapolated { get; set; }
    }

}
