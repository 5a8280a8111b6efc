/*
 * Pairs a store number and SKU with a change date and a nullable current price.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class PriceTable
{
    public string StoreNumber { get; set; }
    public string SKU { get; set; }
    public DateTime ChangeDate { get; set; }
    public decimal? CurrentPrice { get; set; }
}
