/*
 * Holds one Falcon POS row with every field kept as a nullable string, including numeric-looking
 * ones such as Retail, Cost, OnHand and the thirteen history buckets H0 to H12.
 */
namespace AlveTro.Data.Entities.Models;

public class FalconPosRecord
{
    public string? StockNumber { get; set; }      // repurposed SKU
    public string? VendorStockNumber { get; set; }
    public string? PriceUM { get; set; }
    public string? Store { get; set; }
    public string? Department { get; set; }
    public string? Class { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Retail, Cost and OnHand are text, and this type does no conversion, so they must be parsed
    /// before any arithmetic.
    /// </summary>
    public string? Retail { get; set; }
    public string? Cost { get; set; }
    public string? OnHand { get; set; }
    public string? RU { get; set; }
    public string? H0 { get; set; }
    public string? H1 { get; set; }
    public string? H2 { get; set; }
    public string? H3 { get; set; }
    public string? H4 { get; set; }
    public string? H5 { get; set; }
    public string? H6 { get; set; }
    public string? H7 { get; set; }
    public string? H8 { get; set; }
    public string? H9 { get; set; }
    public string? H10 { get; set; }
    public string? H11 { get; set; }
    public string? H12 { get; set; }
}
