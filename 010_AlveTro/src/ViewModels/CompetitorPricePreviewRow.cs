/*
 * Carries one item's SKU with up to five optional competitor prices for a preview row.
 */
namespace AlveTro.ViewModels
{
    public class CompetitorPricePreviewRow
    {
        public decimal? Comp1 { get; set; }
        public decimal? Comp2 { get; set; }
        public decimal? Comp3 { get; set; }
        public decimal? Comp4 { get; set; }
        public decimal? Comp5 { get; set; }
        public string SKU { get; set; } = "";
    }
}
