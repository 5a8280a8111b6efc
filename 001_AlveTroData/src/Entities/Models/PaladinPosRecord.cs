/*
 * Holds one point-of-sale row as settable properties: SKU and store text, classification, price
 * and stock, vendors, thirteen history figures, cost, competitor prices and a Last52 figure.
 */
namespace AlveTro.Data.Entities.Models;

public class PaladinPosRecord
{
    public string Sku { get; set; }

    public string AltSku { get; set; }

    /// <summary>
    /// Named Store here rather than StoreNumber, so mapping code must name it explicitly.
    /// </summary>
    public string Store { get; set; }

    public string Dept { get; set; }

    public string Class { get; set; }

    public string Description { get; set; }

    public string Desc2 { get; set; }

    public string Location { get; set; }

    public decimal? CurrentPrice { get; set; }

    public decimal? OnHand { get; set; }

    public string PrimeVendor { get; set; }

    public string AVendor { get; set; }

    public string PG { get; set; }

    public string OM { get; set; }

    /// <summary>
    /// RU is text here, while the vendor catalog model has an int? Ru, so converting between them
    /// must handle non-numeric text.
    /// </summary>
    public string RU { get; set; }

    public decimal? H0 { get; set; }

    public decimal? H1 { get; set; }

    public decimal? H2 { get; set; }

    public decimal? H3 { get; set; }

    public decimal? H4 { get; set; }

    public decimal? H5 { get; set; }

    public decimal? H6 { get; set; }

    public decimal? H7 { get; set; }

    public decimal? H8 { get; set; }

    public decimal? H9 { get; set; }

    public decimal? H10 { get; set; }

    public decimal? H11 { get; set; }

    public decimal? H12 { get; set; }

    public decimal? Cost { get; set; }

    public decimal? Comp1 { get; set; }

    public decimal? Comp2 { get; set; }

    public decimal? Comp3 { get; set; }

    public decimal? Comp4 { get; set; }

    public decimal? Comp5 { get; set; }

    public decimal? CompA { get; set; }

    public string CompMemo { get; set; }

    public string Velocity { get; set; }

    /// <summary>
    /// Last52 is a separate nullable figure; nothing here makes it the sum of H0 to H12.
    /// </summary>
    public decimal? Last52 { get; set; }
}
