/*
 * Holds one wide item row, keyed by an int Id and carrying StoreNumber and Sku. It gathers
 * classification, vendor, cost, price level, margin, history, competitor, tax, user, zone and
 * catalog-derived fields. The string properties are declared non-nullable but have no
 * initializers, so a new instance holds null in each until it is set. Numeric and date fields are
 * nullable, so a missing value stays null rather than zero. Cost fields mix types: StoreCost,
 * Cost, Cost2 and ReplacementCost are doubles, while AverageCost, MfgCost and the catalog costs
 * are decimals.
 */
namespace AlveTro.Data.Entities.Models;

public class MainTable
{
    public int Id { get; set; }

    // Dimension / key fields
    public string StoreNumber { get; set; }
    public string Sku { get; set; }
    /// <summary>
    /// Dept, Class and ProductGroup each have a second copy, and the type does not say how each
    /// pair differs.
    /// </summary>
    public string Dept { get; set; }
    public string Dept2 { get; set; }
    public string Class { get; set; }
    public string Class2 { get; set; }
    public string ProductGroup { get; set; }
    public string ProductGroup2 { get; set; }
    public string Vendor { get; set; }

    // Margin fields
    public decimal? MemberMargin { get; set; }

    // SKU / alt SKU
    public string PersonalSku { get; set; }

    // Retail & level pricing
    public decimal? MemberRetail { get; set; }
    /// <summary>
    /// AltSku is free text, with the same name and type as in EpicorPosRecord.
    /// </summary>
    public string AltSku { get; set; }

    // Description fields
    public string Description { get; set; }
    public string Description2 { get; set; }

    public string Location { get; set; }

    // Retail & level pricing
    public decimal? Retail { get; set; }
    /// <summary>
    /// Level1 to Level5 are nullable decimals. Together with Retail they form six price points,
    /// mirrored by the six zone fields further down.
    /// </summary>
    public decimal? Level1 { get; set; }
    public decimal? Level2 { get; set; }
    public decimal? Level3 { get; set; }
    public decimal? Level4 { get; set; }
    public decimal? Level5 { get; set; }

    // Date fields
    public DateTime? CreateDate { get; set; }
    /// <summary>
    /// The dates have no defaults, so they stay null until assigned.
    /// </summary>
    public DateTime? LastUpdate { get; set; }
    public DateTime? LastPriceChange { get; set; }

    // Flags
    public bool? Discontinued { get; set; }
    /// <summary>
    /// DiscontinuedDate is separate from the nullable Discontinued flag, and nothing in this type
    /// ties the two together.
    /// </summary>
    public DateTime? DiscontinuedDate { get; set; }

    // Cost fields
    public double? StoreCost { get; set; }

    /// <summary>
    /// Cost and Cost2 are doubles while CurrentPrice and FuturePrice are decimals, so any margin
    /// math across them needs an explicit conversion.
    /// </summary>
    public double? Cost { get; set; }
    public double? Cost2 { get; set; }

    // Pricing / Margin
    public decimal? CurrentPrice { get; set; }
    /// <summary>
    /// Cmargin and Fmargin sit beside the prices they relate to. This type only stores them and
    /// computes nothing.
    /// </summary>
    public decimal? Cmargin { get; set; }
    public decimal? FuturePrice { get; set; }
    public decimal? Fmargin { get; set; }
    public decimal? Last12 { get; set; }
    public decimal? Impact { get; set; }
    public decimal? OnHand { get; set; }

    /// <summary>
    /// InvChg, SVelocity, VelocityCode and PricingStrategy are strings, so velocity codes compare
    /// as text.
    /// </summary>
    public string InvChg { get; set; }
    public string SVelocity { get; set; }
    public string VelocityCode { get; set; }
    public string PricingStrategy { get; set; }

    // Discovery flags
    public string DiscoveryC { get; set; }
    public string DiscoveryN { get; set; }
    public string DiscoveryS { get; set; }
    public string DiscoveryU { get; set; }

    // Vendor / mfg
    public string PrimeVendor { get; set; }
    /// <summary>
    /// VendorNumber and VendorName are stored beside Vendor and PrimeVendor, and the type leaves
    /// their relation unstated.
    /// </summary>
    public string VendorNumber { get; set; }
    public string VendorName { get; set; }
    public string MfgNumber { get; set; }

    // Flags
    public string Hdlchg { get; set; }
    public string PrivateLabel { get; set; }

    // Comparison prices
    public decimal? Comp1 { get; set; }
    /// <summary>
    /// Comp1 to Comp5 are decimals and CompA is text, the same split as in EpicorPosRecord.
    /// </summary>
    public decimal? Comp2 { get; set; }
    public decimal? Comp3 { get; set; }
    public decimal? Comp4 { get; set; }
    public decimal? Comp5 { get; set; }
    public string CompA { get; set; }

    /// <summary>
    /// Dom and Rdom are doubles, unlike the decimal price fields around them.
    /// </summary>
    public double? Dom { get; set; }
    public double? Rdom { get; set; }

    // PL
    public string Pl { get; set; }
    /// <summary>
    /// Plv is a nullable decimal while EpicorPosRecord keeps PLV as text, so moving a value between
    /// them needs parsing.
    /// </summary>
    public decimal? Plv { get; set; }

    // Tax rates
    public decimal? TaxRate { get; set; }
    /// <summary>
    /// Three tax rates are kept. TaxRate matches EpicorPosRecord by name and type, and CexTaxRate
    /// and FexTaxRate have no counterpart there.
    /// </summary>
    public decimal? CexTaxRate { get; set; }
    public decimal? FexTaxRate { get; set; }

    // History buckets
    public decimal? History0 { get; set; }
    /// <summary>
    /// History0 to History12 give thirteen buckets. Falcon's H0 to H12 are strings, so filling
    /// these from Falcon rows needs parsing.
    /// </summary>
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

    // CompMemo fields
    public string CompMemo { get; set; }
    /// <summary>
    /// LastVchange and LastSchange are strings, not dates.
    /// </summary>
    public string LastVchange { get; set; }
    public string LastSchange { get; set; }

    // Avendor
    public string Avendor { get; set; }

    /// <summary>
    /// OrderMultiple stays text, as in EpicorPosRecord.
    /// </summary>
    public string OrderMultiple { get; set; }
    public string OrderMultipleSku { get; set; }
    public string Psrule { get; set; }
    public string PsruleHistory { get; set; }

    /// <summary>
    /// Eighteen variance fields follow, all nullable decimals. The type stores them and does not
    /// derive them from the prices.
    /// </summary>
    public decimal? CpaceRetailVar { get; set; }
    public decimal? FpaceRetailVar { get; set; }
    public decimal? Cpfpvar { get; set; }
    public decimal? Cpfpdif { get; set; }
    public decimal? Cpl1var { get; set; }
    public decimal? Fpl1var { get; set; }
    public decimal? Cpl2var { get; set; }
    public decimal? Fpl2var { get; set; }
    public decimal? C1cpvar { get; set; }
    public decimal? C1fpvar { get; set; }
    public decimal? C2cpvar { get; set; }
    public decimal? C2fpvar { get; set; }
    public decimal? C3cpvar { get; set; }
    public decimal? C3fpvar { get; set; }
    public decimal? C4cpvar { get; set; }
    public decimal? C4fpvar { get; set; }
    public decimal? C5cpvar { get; set; }
    public decimal? C5fpvar { get; set; }

    // User flags
    public string User1 { get; set; }
    /// <summary>
    /// The user fields share names and string type with EpicorPosRecord's User1 to UserP and UserE1
    /// to UserE5.
    /// </summary>
    public string User2 { get; set; }
    public string User3 { get; set; }
    public string User4 { get; set; }
    public string User5 { get; set; }
    public string UserM { get; set; }
    public string UserS { get; set; }
    public string UserO { get; set; }
    public string UserP { get; set; }

    /// <summary>
    /// ReplacementCost is a double here but a decimal in EpicorPosRecord, while AverageCost is a
    /// decimal in both.
    /// </summary>
    public double? ReplacementCost { get; set; }
    public decimal? AverageCost { get; set; }
    public decimal? AverageCostInventoryValue { get; set; }
    public decimal? AverageCostGmroi { get; set; }
    /// <summary>
    /// ItemWeight keeps its unit in the separate WeightUnit text, so the number alone carries no
    /// unit.
    /// </summary>
    public decimal? ItemWeight { get; set; }
    public string WeightUnit { get; set; }

    // Extended user fields
    public string UserE1 { get; set; }
    public string UserE2 { get; set; }
    public string UserE3 { get; set; }
    public string UserE4 { get; set; }
    public string UserE5 { get; set; }

    /// <summary>
    /// The Sybefen group holds one change date, three retail decimals, two nullable bool flags and
    /// four text codes.
    /// </summary>
    public DateTime? SybefenMsuchangeDate { get; set; }
    public decimal? SybefenMsuretail { get; set; }
    public decimal? SybefenMsuretailPrior { get; set; }
    public decimal? SybefenSybefenRetailNew { get; set; }
    public bool? SybefenKvisku { get; set; }
    public bool? SybefenKvcsku { get; set; }
    public string SybefenConv { get; set; }
    public string SybefenNbr { get; set; }
    public string SybefenSup { get; set; }
    public string SybefenUlt { get; set; }

    // DRAVEZA fields
    public decimal? DravezaVision1Cost { get; set; }
    /// <summary>
    /// Only three of the catalog's nine tier costs have columns here: Vision1, Classic3 and PAR1.
    /// </summary>
    public decimal? DravezaClassic3Cost { get; set; }
    public decimal? DravezaPar1cost { get; set; }
    public decimal? DravezaSuggestedRetail { get; set; }
    public decimal? ListPrice { get; set; }
    public decimal? MfgCost { get; set; }
    /// <summary>
    /// The three suggested margins match the catalog's SuggClassicMargin, SuggVisionMargin and
    /// SuggPARMargin by name and decimal type.
    /// </summary>
    public decimal? DravezaSuggClassicMargin { get; set; }
    public decimal? DravezaSuggVisionMargin { get; set; }
    public decimal? DravezaSuggParmargin { get; set; }

    public string DravezaSubstituteItem { get; set; }
    public string DravezaSubstituteItem2 { get; set; }
    public string DravezaStatusCode { get; set; }
    /// <summary>
    /// The four taxonomy levels here line up with the Lvl1 to Lvl4 code and description pairs of
    /// SybefenTaxonomyRecord.
    /// </summary>
    public string DravezaTaxonomy1 { get; set; }
    public string DravezaTaxonomy2 { get; set; }
    public string DravezaTaxonomy3 { get; set; }
    public string DravezaTaxonomy4 { get; set; }
    /// <summary>
    /// Each Desc field pairs with the taxonomy code of the same level number.
    /// </summary>
    public string DravezaTaxonomy1Desc { get; set; }
    public string DravezaTaxonomy2Desc { get; set; }
    public string DravezaTaxonomy3Desc { get; set; }
    public string DravezaTaxonomy4Desc { get; set; }

    /// <summary>
    /// LineitemkeyPh, ExceptionIcon and Filekey are nullable ints, while Tablememberpurchases is
    /// text.
    /// </summary>
    public int? LineitemkeyPh { get; set; }
    public int? ExceptionIcon { get; set; }
    public int? Filekey { get; set; }
    public string Tablememberpurchases { get; set; }

    // Cost-code / pricing
    public string CostCode { get; set; }
    /// <summary>
    /// The six zone prices mirror Retail and Level1 to Level5 and share names and types with
    /// EpicorPosRecord's zone fields.
    /// </summary>
    public decimal? RetailZone { get; set; }
    public decimal? Level1Zone { get; set; }
    public decimal? Level2Zone { get; set; }
    public decimal? Level3Zone { get; set; }
    public decimal? Level4Zone { get; set; }
    public decimal? Level5Zone { get; set; }
    public string VendorOwned { get; set; }
    public string Lock { get; set; }
    /// <summary>
    /// HasZonePricing is a string rather than a bool, so its values compare as text.
    /// </summary>
    public string HasZonePricing { get; set; }
    public string StoreGroup { get; set; }
    public string Upc { get; set; }
    public string ProductCode { get; set; }
}
