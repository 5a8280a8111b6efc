/*
 * Shapes a cloud SKU lookup response. A result holds an optional list of SKU details, and each
 * detail carries its own list of pricing rows by zone, with nullable prices and dates.
 */
namespace AlveTro.Models
{
    public class CloudSkuLookupResult
    {
        /// <summary>
        /// This stays null when nothing sets it, unlike PricingDetails, so readers must check it
        /// before iterating.
        /// </summary>
        public List<CloudSkuDetail>? SkuDetails { get; set; }
    }

    public class CloudSkuDetail
    {
        public string Sku { get; set; } = "";
        public string? Description { get; set; }
        public List<CloudSkuPricing> PricingDetails { get; set; } = new();
        public string? Rsc {  get; set; }
        public DateTime? DeleteDate { get; set; }
        public DateTime? LastUpdated { get; set; }
        public DateTime? ChangeDate { get; set; }
    }

    public class CloudSkuPricing
    {
        public string Sku { get; set; } = "";
        public int? Zone { get; set; }
        public decimal? Retail { get; set; }
        public decimal? Level1 { get; set; }
        public decimal? Level2 { get; set; }
        public decimal? MSURetail { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? LastUpdate { get; set; }
        public DateTime? DeleteDate { get; set; }
    }
}
