/*
 * Holds one SKU row in a custom group: cost, current and future prices, and a selection flag.
 */
namespace AlveTro.Models;

public class CustomGroupSkuModel
{
    public string Sku { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Vendor { get; set; } = string.Empty;
    public decimal Cost { get; set; }
    public decimal CurrentPrice { get; set; }
    public decimal FuturePrice { get; set; }
    public bool IsSelected { get; set; }

    /// <summary>
    /// Copies every field into a new instance. All fields are strings, decimals or a bool, so the
    /// copy shares nothing mutable with the original.
    /// </summary>
    public CustomGroupSkuModel Clone()
    {
        return new CustomGroupSkuModel
        {
            Sku = Sku,
            Description = Description,
            Cost = Cost,
            CurrentPrice = CurrentPrice,
            FuturePrice = FuturePrice,
            IsSelected = IsSelected,
            Category = Category,
            Vendor = Vendor
        };
    }
}
