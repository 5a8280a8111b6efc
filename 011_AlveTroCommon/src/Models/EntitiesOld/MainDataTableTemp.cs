/*
 * Holds one staging row, with one auto-property per column and no behaviour of its own. Apart from
 * Id, every column is nullable, so a value that was never loaded reads as null rather than zero or
 * false. Its columns line up with mainTable's, but the names differ by case (Sku and SKU), by
 * dropped underscores, and in a few places by wording, so a copy between the two types has to
 * match names carefully.
 */
namespace AlveTro.Common.Models.EntitiesOld
{
    /// <summary>
    /// Staging row whose columns mirror mainTable under scaffolded Pascal-case names such as Sku,
    /// Cmargin and SybefenMsuretail. It does not have mainTable's map prices, ListPrice, MfgCost,
    /// ProductCode, user dates or Formula columns, so copying rows between the two only moves the
    /// shared columns and leaves the rest at their defaults.
    /// </summary>
    public  class MainDataTableTemp
    {
        /// <summary>
        /// Id is the only non-nullable column; a newly constructed row holds 0 here until something
        /// assigns it.
        /// </summary>
        public int Id { get; set; }

        public string? StoreNumber { get; set; }

        /// <summary>
        /// Sku differs from mainTable.SKU only in case, so a case-insensitive by-name copy matches
        /// it and an exact-case one does not; the same holds for PersonalSku, AltSku,
        /// OrderMultipleSku and Upc.
        /// </summary>
        public string? Sku { get; set; }

        public string? Dept { get; set; }

        public string? Dept2 { get; set; }

        public string? Class { get; set; }

        public string? Class2 { get; set; }

        public string? ProductGroup { get; set; }

        public string? ProductGroup2 { get; set; }

        public string? Vendor { get; set; }

        public decimal? MemberMargin { get; set; }

        public string? PersonalSku { get; set; }

        public decimal? MemberRetail { get; set; }

        public string? AltSku { get; set; }

        public string? Description { get; set; }

        public string? Description2 { get; set; }

        public string? Location { get; set; }

        public decimal? Retail { get; set; }

        /// <summary>
        /// Level1 through Level5 are five parallel price columns; RetailZone and Level1Zone to
        /// Level5Zone further down are separate columns, and nothing in this type derives one set
        /// from the other.
        /// </summary>
        public decimal? Level1 { get; set; }

        public decimal? Level2 { get; set; }

        public decimal? Level3 { get; set; }

        public decimal? Level4 { get; set; }

        public decimal? Level5 { get; set; }

        public DateTime? CreateDate { get; set; }

        public DateTime? LastUpdate { get; set; }

        public DateTime? LastPriceChange { get; set; }

        /// <summary>
        /// Discontinued is a nullable bool, so it has three states, with null when the column was
        /// not set; DiscontinuedDate is independent, and nothing here keeps the two consistent.
        /// </summary>
        public bool? Discontinued { get; set; }

        public DateTime? DiscontinuedDate { get; set; }

        /// <summary>
        /// StoreCost, Cost and Cost2 are double while the price and margin columns are decimal, so
        /// C# arithmetic that mixes them needs an explicit conversion, and the double values carry
        /// binary rounding.
        /// </summary>
        public double? StoreCost { get; set; }

        public double? Cost { get; set; }

        public double? Cost2 { get; set; }

        public decimal? CurrentPrice { get; set; }

        /// <summary>
        /// Cmargin and Fmargin match mainTable's CMargin and FMargin only when case is ignored;
        /// like every column here, they are stored as given and not computed from the prices.
        /// </summary>
        public decimal? Cmargin { get; set; }

        public decimal? FuturePrice { get; set; }

        public decimal? Fmargin { get; set; }

        public decimal? Last12 { get; set; }

        public decimal? Impact { get; set; }

        public decimal? OnHand { get; set; }

        public string? InvChg { get; set; }

        /// <summary>
        /// SVelocity pairs with mainTable.sVelocity, and Hdlchg, Dom, Rdom, Pl and Plv pair with
        /// HDLChg, DOM, RDOM, PL and PLV; all of them differ only in case.
        /// </summary>
        public string? SVelocity { get; set; }

        public string? VelocityCode { get; set; }

        public string? PricingStrategy { get; set; }

        public string? DiscoveryC { get; set; }

        public string? DiscoveryN { get; set; }

        public string? DiscoveryS { get; set; }

        public string? DiscoveryU { get; set; }

        public string? PrimeVendor { get; set; }

        public string? VendorNumber { get; set; }

        public string? VendorName { get; set; }

        public string? MfgNumber { get; set; }

        public string? Hdlchg { get; set; }

        public string? PrivateLabel { get; set; }

        public decimal? Comp1 { get; set; }

        public decimal? Comp2 { get; set; }

        public decimal? Comp3 { get; set; }

        public decimal? Comp4 { get; set; }

        public decimal? Comp5 { get; set; }

        public string? CompA { get; set; }

        public double? Dom { get; set; }

        public double? Rdom { get; set; }

        public string? Pl { get; set; }

        public decimal? Plv { get; set; }

        public decimal? TaxRate { get; set; }

        /// <summary>
        /// CexTaxRate and FexTaxRate match mainTable's CExTaxRate and FExTaxRate when case is
        /// ignored.
        /// </summary>
        public decimal? CexTaxRate { get; set; }

        public decimal? FexTaxRate { get; set; }

        /// <summary>
        /// History0 through History12 are thirteen separate columns rather than a collection, so
        /// code that walks them has to name each property or use reflection.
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

        public string? CompMemo { get; set; }

        /// <summary>
        /// LastVchange, LastSchange, Avendor, Psrule and PsruleHistory also differ from their
        /// mainTable counterparts only in letter case.
        /// </summary>
        public string? LastVchange { get; set; }

        public string? LastSchange { get; set; }

        public string? Avendor { get; set; }

        public string? OrderMultiple { get; set; }

        public string? OrderMultipleSku { get; set; }

        public string? Psrule { get; set; }

        public string? PsruleHistory { get; set; }

        /// <summary>
        /// CpaceRetailVar and FpaceRetailVar have no case-insensitive match in mainTable, whose
        /// nearest columns are CPSybefenRetailVar and FPSybefenRetailVar, so a by-name copy leaves
        /// these columns unset on whichever side is the target.
        /// </summary>
        public decimal? CpaceRetailVar { get; set; }

        public decimal? FpaceRetailVar { get; set; }

        /// <summary>
        /// Cpfpvar through C5fpvar match mainTable's CPFPVar, CPL1Var, C1CPVar and the rest when
        /// case is ignored.
        /// </summary>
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

        public string? User1 { get; set; }

        public string? User2 { get; set; }

        public string? User3 { get; set; }

        public string? User4 { get; set; }

        public string? User5 { get; set; }

        public string? UserM { get; set; }

        public string? UserS { get; set; }

        public string? UserO { get; set; }

        public string? UserP { get; set; }

        /// <summary>
        /// ReplacementCost is double like the other cost columns, while AverageCost,
        /// AverageCostInventoryValue and AverageCostGmroi are decimal.
        /// </summary>
        public double? ReplacementCost { get; set; }

        public decimal? AverageCost { get; set; }

        public decimal? AverageCostInventoryValue { get; set; }

        public decimal? AverageCostGmroi { get; set; }

        public decimal? ItemWeight { get; set; }

        public string? WeightUnit { get; set; }

        public string? UserE1 { get; set; }

        public string? UserE2 { get; set; }

        public string? UserE3 { get; set; }

        public string? UserE4 { get; set; }

        public string? UserE5 { get; set; }

        /// <summary>
        /// The Sybefen-prefixed columns drop the underscore used in mainTable, such as
        /// Sybefen_MSUChangeDate. A by-name mapper reading mainTable columns into this type will not
        /// fill them unless underscore-insensitive matching is turned on.
        /// </summary>
        public DateTime? SybefenMsuchangeDate { get; set; }

        /// <summary>
        /// These columns follow the same underscore rule as SybefenMsuchangeDate;
        /// SybefenSybefenRetailNew repeats the prefix to match mainTable's
        /// Sybefen_SybefenRetailNew.
        /// </summary>
        public decimal? SybefenMsuretail { get; set; }

        public decimal? SybefenMsuretailPrior { get; set; }

        public decimal? SybefenSybefenRetailNew { get; set; }

        /// <summary>
        /// SybefenKvisku and SybefenKvcsku are nullable bools, so null is distinct from false.
        /// </summary>
        public bool? SybefenKvisku { get; set; }

        public bool? SybefenKvcsku { get; set; }

        public string? SybefenConv { get; set; }

        public string? SybefenNbr { get; set; }

        public string? SybefenSup { get; set; }

        public string? SybefenUlt { get; set; }

        /// <summary>
        /// The DRAVEZA columns likewise lack mainTable's DRAVEZA_ underscore and use different casing, for
        /// example DRAVEZAPar1cost against DRAVEZA_PAR1Cost.
        /// </summary>
        public decimal? DRAVEZAVision1Cost { get; set; }

        public decimal? DRAVEZAClassic3Cost { get; set; }

        public decimal? DRAVEZAPar1cost { get; set; }

        public decimal? DRAVEZASuggestedRetail { get; set; }

        public decimal? DRAVEZASuggClassicMargin { get; set; }

        public decimal? DRAVEZASuggVisionMargin { get; set; }

        /// <summary>
        /// DRAVEZASuggParmargin matches DRAVEZA_SuggPARMargin only once the underscore is ignored
        /// and case is folded.
        /// </summary>
        public decimal? DRAVEZASuggParmargin { get; set; }

        public string? DRAVEZASubstituteItem { get; set; }

        public string? DRAVEZASubstituteItem2 { get; set; }

        public string? DRAVEZAStatusCode { get; set; }

        public string? DRAVEZATaxonomy1 { get; set; }

        public string? DRAVEZATaxonomy2 { get; set; }

        public string? DRAVEZATaxonomy3 { get; set; }

        public string? DRAVEZATaxonomy4 { get; set; }

        public string? DRAVEZATaxonomy1Desc { get; set; }

        public string? DRAVEZATaxonomy2Desc { get; set; }

        public string? DRAVEZATaxonomy3Desc { get; set; }

        public string? DRAVEZATaxonomy4Desc { get; set; }

        /// <summary>
        /// LineitemkeyPh, Filekey, Tablememberpurchases and CostCode differ from mainTable's
        /// lineitemkeyPH, filekey, tablememberpurchases and costCode in case; ExceptionIcon matches
        /// exactly.
        /// </summary>
        public int? LineitemkeyPh { get; set; }

        public int? ExceptionIcon { get; set; }

        public int? Filekey { get; set; }

        public string? Tablememberpurchases { get; set; }

        public string? CostCode { get; set; }

        /// <summary>
        /// The zone prices are separate decimal columns next to Retail and the Level prices.
        /// VendorOwned, Lock and HasZonePricing are text rather than bool, so their values are
        /// whatever strings the source holds.
        /// </summary>
        public decimal? RetailZone { get; set; }

        public decimal? Level1Zone { get; set; }

        public decimal? Level2Zone { get; set; }

        public decimal? Level3Zone { get; set; }

        public decimal? Level4Zone { get; set; }

        public decimal? Level5Zone { get; set; }

        public string? VendorOwned { get; set; }

        public string? Lock { get; set; }

        public string? HasZonePricing { get; set; }

        public string? StoreGroup { get; set; }

        public string? Upc { get; set; }
    }
}
