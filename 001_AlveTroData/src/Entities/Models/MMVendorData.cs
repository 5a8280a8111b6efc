/*
 * Carries one vendor catalog row as settable properties only: identifiers, retail and five price
 * levels, cost, classification codes, two groups of prefixed vendor fields, and status dates and
 * flags. Numeric types are mixed, with decimal prices, double cost and counts held as int, so any
 * arithmetic across them needs explicit conversion. Nothing here validates or links the fields.
 */
using System;

namespace AlveTro.Data.Entities.Models;

/// <summary>
/// Vendor catalog row for one vendor and SKU, merging general price levels with fields prefixed Sybefen
/// and Draveza.
/// </summary>
public class MMVendorData
{
    /// <summary>
    /// Vendor is a non-nullable int, while VendorNumber further down is a string; nothing here
    /// keeps the two in step.
    /// </summary>
    public int Vendor { get; set; }

    public string Rsc { get; set; }

    public string Sku { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// Retail and Level1 to Level5 are nullable decimals, so an unset level reads as null rather
    /// than zero.
    /// </summary>
    public decimal? Retail { get; set; }

    public decimal? Level1 { get; set; }

    public decimal? Level2 { get; set; }

    public decimal? Level3 { get; set; }

    public decimal? Level4 { get; set; }

    public decimal? Level5 { get; set; }

    public string VendorNumber { get; set; }

    public string VendorName { get; set; }

    public string Dept { get; set; }

    public string Class { get; set; }

    public string ProductGroup { get; set; }

    public double? Dom { get; set; }

    public int? Ru { get; set; }

    public double? Rdom { get; set; }

    /// <summary>
    /// Cost is a double here, not a decimal like the prices above, so comparing or subtracting
    /// needs a cast, which can bring binary rounding; for example, 0.1 as a double is not exactly
    /// one tenth.
    /// </summary>
    public double? Cost { get; set; }

    public string PrivateLabel { get; set; }

    public string PricingStrategy { get; set; }

    public string VelocityCode { get; set; }

    public string MfgNumber { get; set; }

    public DateOnly? SybefenMsuchangeDate { get; set; }

    public decimal? SybefenMsuretail { get; set; }

    public decimal? SybefenMsuretailPrior { get; set; }

    public decimal? SybefenSybefenRetailNew { get; set; }

    /// <summary>
    /// Nullable bools give three states: true, false, and null for not set.
    /// </summary>
    public bool? SybefenKvisku { get; set; }

    public bool? SybefenKvcsku { get; set; }

    public string SybefenConv { get; set; }

    public string SybefenNbr { get; set; }

    public string SybefenSup { get; set; }

    public string SybefenUlt { get; set; }

    public decimal? DravezaClassic3Cost { get; set; }

    public decimal? DravezaVision1Cost { get; set; }

    public decimal? DravezaPar1cost { get; set; }

    public decimal? DravezaSuggestedRetail { get; set; }

    public decimal? DravezaSuggClassicMargin { get; set; }

    public decimal? DravezaSuggVisionMargin { get; set; }

    public decimal? DravezaSuggParmargin { get; set; }

    public string DravezaSubstituteItem { get; set; }

    public string DravezaSubstituteItem2 { get; set; }

    public string DravezaStatusCode { get; set; }

    public string DravezaTaxonomy1 { get; set; }

    public string DravezaTaxonomy2 { get; set; }

    public string DravezaTaxonomy3 { get; set; }

    public string DravezaTaxonomy4 { get; set; }

    public string DravezaTaxonomy1Desc { get; set; }

    public string DravezaTaxonomy2Desc { get; set; }

    public string DravezaTaxonomy3Desc { get; set; }

    public string DravezaTaxonomy4Desc { get; set; }

    public bool? Discontinued { get; set; }

    public DateOnly? DiscontinuedDate { get; set; }

    public DateOnly? CreateDate { get; set; }

    public DateOnly? LastUpdate { get; set; }

    public DateOnly? LastPriceChange { get; set; }

    /// <summary>
    /// InUpdate and Active are plain bools, so a new instance starts with both false.
    /// </summary>
    public bool InUpdate { get; set; }

    public bool Active { get; set; }

    /// <summary>
    /// Three multiples kept as nullable ints alongside the Draveza cost and margin fields.
    /// </summary>
    public int? DravezaMult1 { get; set; }

    public int? DravezaMult2 { get; set; }

    public int? DravezaMult3 { get; set; }
}
