/*
 * Holds one point-of-sale row in a fixed layout: item identity, store, department and class,
 * prices, on-hand stock, thirteen history buckets, five competitor prices, vendor and rule fields,
 * nine extra price levels P2 to P10, costs, fourteen user fields and six zone prices. Every
 * property is nullable. Money and quantities are decimals. Codes, flags and the LastUpdate and
 * Created stamps are strings, so any date logic on them needs parsing first.
 */
namespace AlveTro.Data.Entities.Models;

public class EpicorPosRecord
{
    // Epicor POS raw/fixed file layout (using Epicor naming)
    public string? SKU { get; set; }
    public string? StoreNumber { get; set; }
    public string? Dept { get; set; }
    public string? Class { get; set; }
    public string? Description { get; set; }
    public string? UPC { get; set; }
    public string? Location { get; set; }
    public decimal? CurrentPrice { get; set; }
    public decimal? FuturePrice { get; set; }
    /// <summary>
    /// OnHand is a decimal, so fractional quantities fit.
    /// </summary>
    public decimal? OnHand { get; set; }
    public string? ProductGroup { get; set; }
    /// <summary>
    /// OrderMultiple is text rather than a number, so arithmetic on it needs parsing first.
    /// </summary>
    public string? OrderMultiple { get; set; }
    public string? RetailUnits { get; set; }

    // History (H0 - H12)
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

    public string? Velocity { get; set; }
    public string? Locked { get; set; }
    public decimal? StartPrice { get; set; }
    public decimal? Cost { get; set; }
    /// <summary>
    /// Comp1 to Comp5 are decimals while CompA below is text, and MainTable uses the same split.
    /// </summary>
    public decimal? Comp1 { get; set; }
    public decimal? Comp2 { get; set; }
    public decimal? Comp3 { get; set; }
    public decimal? Comp4 { get; set; }
    public decimal? Comp5 { get; set; }

    public decimal? YTDPromoU { get; set; }
    public decimal? YTDPromoD { get; set; }
    public decimal? LYPromoU { get; set; }
    public decimal? LYUnits { get; set; }

    public string? PrimeVendor { get; set; }
    public string? AVendor { get; set; }
    public string? CompA { get; set; }

    public string? Description2 { get; set; }
    public string? InUpdate { get; set; }
    public string? CompMemo { get; set; }
    public string? Plugged { get; set; }
    /// <summary>
    /// PL and PLV are strings here, while MainTable keeps Plv as a nullable decimal, so moving the
    /// value across needs parsing.
    /// </summary>
    public string? PL { get; set; }
    public string? PLV { get; set; }
    public string? PSRule { get; set; }
    public string? PSRuleHistory { get; set; }
    public string? AltSku { get; set; }

    /// <summary>
    /// The numbered fields start at P2, and this type has no P1.
    /// </summary>
    public decimal? P2 { get; set; }
    public decimal? P3 { get; set; }
    public decimal? P4 { get; set; }
    public decimal? P5 { get; set; }
    public decimal? P6 { get; set; }
    public decimal? P7 { get; set; }
    public decimal? P8 { get; set; }
    public decimal? P9 { get; set; }
    public decimal? P10 { get; set; }

    /// <summary>
    /// PlugAmount is text while TaxOver1 and TaxRate are decimals.
    /// </summary>
    public string? PlugAmount { get; set; }
    public decimal? TaxOver1 { get; set; }
    /// <summary>
    /// LastUpdate and Created are strings, unlike MainTable's nullable DateTime dates.
    /// </summary>
    public string? LastUpdate { get; set; }
    public string? Created { get; set; }
    public string? OrderMultipleSKU { get; set; }
    public decimal? TaxRate { get; set; }
    /// <summary>
    /// ReplacementCost is a decimal here but a double in MainTable, so copying it between the two
    /// needs a conversion.
    /// </summary>
    public decimal? ReplacementCost { get; set; }
    public decimal? ManufacturerCost { get; set; }
    public decimal? AverageCost { get; set; }

    public string? User1 { get; set; }
    public string? User2 { get; set; }
    public string? User3 { get; set; }
    public string? User4 { get; set; }
    public string? User5 { get; set; }
    public string? UserM { get; set; }
    public string? UserS { get; set; }
    public string? UserO { get; set; }
    public string? UserP { get; set; }
    public string? UserE1 { get; set; }
    public string? UserE2 { get; set; }
    public string? UserE3 { get; set; }
    public string? UserE4 { get; set; }
    public string? UserE5 { get; set; }

    /// <summary>
    /// The six zone fields share their names and nullable decimal type with MainTable's RetailZone
    /// and Level1Zone to Level5Zone.
    /// </summary>
    public decimal? RetailZone { get; set; }
    public decimal? Level1Zone { get; set; }
    public decimal? Level2Zone { get; set; }
    public decimal? Level3Zone { get; set; }
    public decimal? Level4Zone { get; set; }
    public decimal? Level5Zone { get; set; }
}
