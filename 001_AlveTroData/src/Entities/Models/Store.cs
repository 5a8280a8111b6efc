/*
 * Entity for one item as carried at one store, holding identification, prices, inventory, several
 * cost figures, sales history and free-form user fields in a single wide row. Only Id, Sku and
 * StoreNumber are non-nullable. Every other property may be null, so readers must handle missing
 * values rather than assume zero or false.
 */
namespace AlveTro.Data.Entities.Models;

public class Store
{
    public int Id { get; set; }
    /// <summary>
    /// null! only silences the compiler's nullable warning, so a Store built in code still holds
    /// null here until Sku is assigned.
    /// </summary>
    public string Sku { get; set; } = null!;
    public string StoreNumber { get; set; } = null!;
    public string? Dept { get; set; }
    public string? Class { get; set; }
    public string? Description { get; set; }
    public string? Upc { get; set; }
    public string? Location { get; set; }
    public decimal? CurrentPrice { get; set; }
    public decimal? FuturePrice { get; set; }
    public decimal? OnHand { get; set; }
    public string? ProductGroup { get; set; }
    public string? OrderMultiple { get; set; }
    public int? RetailUnits { get; set; }
    /// <summary>
    /// Thirteen numbered history slots, History0 through History12, are separate columns rather
    /// than a collection, so code that reads them must name each one.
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
    public string? SVelocity { get; set; }
    /// <summary>
    /// Locked and InUpdate are nullable bools, so null is a third state distinct from false.
    /// </summary>
    public bool? Locked { get; set; }
    public decimal? StartPrice { get; set; }
    /// <summary>
    /// Cost is a double while the other cost and price fields are decimal, so combining them needs
    /// an explicit conversion and may not be exact.
    /// </summary>
    public double? Cost { get; set; }
    public decimal? Comp1 { get; set; }
    public decimal? Comp2 { get; set; }
    public decimal? Comp3 { get; set; }
    public decimal? Comp4 { get; set; }
    public decimal? Comp5 { get; set; }
    public int? YtdpromoU { get; set; }
    public decimal? YtdpromoD { get; set; }
    public int? LypromoU { get; set; }
    public int? Lyunits { get; set; }
    public string? PrimeVendor { get; set; }
    public string? Avendor { get; set; }
    public string? CompA { get; set; }
    public string? Description2 { get; set; }
    public bool? InUpdate { get; set; }
    public string? CompMemo { get; set; }
    public int? Plugged { get; set; }
    public string? Pl { get; set; }
    public decimal? Plv { get; set; }
    public string? Psrule { get; set; }
    public string? PsruleHistory { get; set; }
    public string? AltSku { get; set; }
    /// <summary>
    /// The numbered price fields start at P2; there is no P1 property.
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
    public string? PlugAmount { get; set; }
    public decimal? TaxOver1 { get; set; }
    public DateTime? LastUpdate { get; set; }
    public DateTime? Created { get; set; }
    public string? OrderMultipleSku { get; set; }
    public decimal? TaxRate { get; set; }
    public decimal? ReplacementCost { get; set; }
    public decimal? ManufacturerCost { get; set; }
    public decimal? AverageCost { get; set; }
    /// <summary>
    /// The nine User fields and the five UserE fields are all nullable strings, typed as plain text
    /// only.
    /// </summary>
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
    public decimal? RetailZone { get; set; }
    public decimal? Level1Zone { get; set; }
    public decimal? Level2Zone { get; set; }
    public decimal? Level3Zone { get; set; }
    public decimal? Level4Zone { get; set; }
    public decimal? Level5Zone { get; set; }
}
