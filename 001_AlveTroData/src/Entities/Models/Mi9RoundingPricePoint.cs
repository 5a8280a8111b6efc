/*
 * One price point row: an id, a price table number, currency text and a price.
 */
namespace AlveTro.Data.Entities.Models;

public class Mi9RoundingPricePoint
{
    public int PricePointId { get; set; }

    public decimal? Pricetable { get; set; }

    public string Currency { get; set; }

    public decimal? Price { get; set; }
}
