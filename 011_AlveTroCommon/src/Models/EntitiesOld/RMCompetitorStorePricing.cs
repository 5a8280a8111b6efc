/*
 * Records a non-nullable price for a UPC and SKU with a creation time, tied to a store through
 * RmcompetitorStoreId.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class RMCompetitorStorePricing
{
    public int RmcompetitorStorePricingid { get; set; }
    public string Upc { get; set; }
    public decimal Price { get; set; }
    public DateTime CreateDate { get; set; }
    public int RmcompetitorStoreId { get; set; }
    public string Sku { get; set; }
}
