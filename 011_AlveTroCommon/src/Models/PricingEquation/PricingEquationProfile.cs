/*
 * Groups fitted PricingEquationModel entries under a profile name, with an optional
 * FallbackEquation and a SensitivityOverrides map. New profiles default to segment field Class2,
 * anchor level Retail and a minimum sample size of 20.
 */
namespace AlveTro.Common.Models.PricingEquation
{
    public class PricingEquationProfile
    {
        public string ProfileName { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string SegmentField { get; set; } = "Class2";
        public string AnchorPriceLevel { get; set; } = "Retail";
        public int MinSampleSize { get; set; } = 20;

        public Dictionary<string, double> SensitivityOverrides { get; set; } = [];

        public List<PricingEquationModel> Equations { get; set; } = [];

        public PricingEquationModel? FallbackEquation { get; set; }

        public DateTime CreateDate { get; set; }
        public DateTime LastUpdate { get; set; }
    }

}
