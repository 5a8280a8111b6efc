/*
 * Holds one fitted power-law price equation for a segment. PredictPrice turns a cost into a price:
 * it multiplies exp(Intercept) by cost raised to Slope, applies an optional per-code multiplier,
 * then clamps and rounds the result.
 */
namespace AlveTro.Common.Models.PricingEquation
{
    public class PricingEquationModel
    {
        public string SegmentField { get; set; } = string.Empty;
        public string SegmentValue { get; set; } = string.Empty;
        public string SegmentDescription { get; set; } = string.Empty;
        public string AnchorPriceLevel { get; set; } = "Retail";

        public double Intercept { get; set; }
        public double Slope { get; set; }
        public double RSquared { get; set; }
        public int SampleSize { get; set; }
        public decimal MinCost { get; set; }
        public decimal MaxCost { get; set; }

        public decimal ImpliedMarginAtMinCost { get; set; }
        public decimal ImpliedMarginAtMaxCost { get; set; }

        public DateTime FittedDate { get; set; }

        public Dictionary<string, double> SensitivityMultipliers { get; set; } = [];

        public decimal PredictPrice(decimal cost, string? sensitivityCode = null)
        {
            // Zero or negative cost returns 0 before any math, so Math.Pow never gets a
            // non-positive base.
            if (cost <= 0)
                return 0;

            // Example: Intercept 0.5, Slope 0.9 and cost 10 give about 1.6487 × 7.943 ≈ 13.10.
            double basePrice = Math.Exp(Intercept) * Math.Pow((double)cost, Slope);

            // A null code, or one missing from SensitivityMultipliers, keeps the multiplier at
            // 1.0.
            double multiplier = 1.0;
            if (sensitivityCode != null
                && SensitivityMultipliers.TryGetValue(sensitivityCode, out var m))
            {
                multiplier = m;
            }

            decimal result = (decimal)(basePrice * multiplier);

            if (result < cost)
                result = cost;

            // The price is held between cost and cost / 0.20, which is five times cost. Cost 10
            // allows 10 to 50, so 13.10 passes unchanged.
            decimal maxAllowed = cost / 0.20m;
            if (result > maxAllowed)
                result = maxAllowed;

            return Math.Round(result, 2);
        }
    }

}
