/*
 * Holds a SKU, a store number and a minimum margin kept as text, not a number.
 */
namespace AlveTro.Data.Entities.Models;

public class MinimumMargin
{
    public string Sku { get; set; }

    public string StoreNumber { get; set; }

    public string SkuMinMargin { get; set; }
}
