/*
 * Holds one point-of-sale row as plain settable properties, with no logic of its own: text
 * identifiers and codes, nullable price, stock and cost figures, and a run of history values.
 */
namespace AlveTro.Data.Entities.Models;

/// <summary>
/// One IxvaTec point-of-sale record per SKU and store number.
/// </summary>
public class IxvaTecPosRecord
{
    /// <summary>
    /// Capital SKU here, not Sku, so mapping code must use this spelling.
    /// </summary>
    public string SKU { get; set; }

    public string StoreNumber { get; set; }

    public string Dept { get; set; }

    public string Class { get; set; }

    public string Description { get; set; }

    public string Location { get; set; }

    public decimal? CurrentPrice { get; set; }

    public decimal? OnHand { get; set; }

    public decimal? Cost { get; set; }

    public string ProductGroup { get; set; }

    public string Velocity { get; set; }

    public string AltSku { get; set; }

    /// <summary>
    /// History0 to History12 give thirteen slots, and each may be null, which stays distinct from
    /// zero when values are summed or compared.
    /// </summary>
    public decimal? History0 { get; set; }

    public decimal? History1 { get; set; }

    public decimal? History2 { get; set; }

    public decimal? History3 { get; set; }

    public decimal? History4 { get; set; }

    public decimal? History5 { get; set; }

    public decimal? History6 { get; set; }

    public decimal? History7 { get; set; }

    public decimal? History8 { get; set; }

    public decimal? History9 { get; set; }

    public decimal? History10 { get; set; }

    public decimal? History11 { get; set; }

    public decimal? History12 { get; set; }
}
