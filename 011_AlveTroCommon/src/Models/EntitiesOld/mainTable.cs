/*
 * Holds every column of the main per-store item table as an auto-property, with no constructors or
 * methods, so all reading and writing goes through the getters and setters. Apart from Id and the
 * three Formula columns, every value type is nullable, so an unloaded column reads as null. The
 * property names keep mixed casing and underscores (SKU, sVelocity, Sybefen_MSURetail,
 * lineitemkeyPH), which is what separates this type from the staging shape in MainDataTableTemp.
 */
namespace AlveTro.Common.Models.EntitiesOld
{
    public class mainTable
    {
        /// <summary>
        /// Id is non-nullable and reads 0 on a new instance until it is assigned.
        /// </summary>
        public int Id { get; set; }
        public string? StoreNumber { get; set; }
        /// <summary>
        /// SKU and StoreNumber are both nullable here, unlike in MinimumMargin and Mi9CheckStateRow
        /// where they are non-nullable, so a row of this type can exist without either key.
        /// </summary>
        public string? SKU { get; set; }
        public string? Dept { get; set; }
        public string? Dept2 { get; set; }
        public string? Class { get; set; }
        public string? Class2 { get; set; }
        public string? ProductGroup { get; set; }
        public string? ProductGroup2 { get; set; }
        public string? Vendor { get; set; }
        /// <summary>
        /// MemberMargin and MemberRetail are stored side by side, and nothing in this type keeps
        /// one in step with the other.
        /// </summary>
        public decimal? MemberMargin { get; set; }
        public string? PersonalSKU { get; set; }
        public decimal? MemberRetail { get; set; }
        public string? AltSKU { get; set; }
        public string? Description { get; set; }
        public string? Description2 { get; set; }
        public string? Location { get; set; }
        /// <summary>
        /// Retail and Level1 to Level5 are decimal prices; the zone variants near the end of the
        /// class are separate columns.
        /// </summary>
        public decimal? Retail { get; set; }
        public decimal? Level1 { get; set; }
        public decimal? Level2 { get; set; }
        public decimal? Level3 { get; set; }
        public decimal? Level4 { get; set; }
        public decimal? Level5 { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? LastUpdate { get; set; }
        public DateTime? LastPriceChange { get; set; }
        /// <summary>
        /// Discontinued is bool?, so it has three states, and DiscontinuedDate is independent of
        /// it.
        /// </summary>
        public bool? Discontinued { get; set; }
        public DateTime? DiscontinuedDate { get; set; }
        /// <summary>
        /// The three cost columns are double while prices are decimal, so C# arithmetic that mixes
        /// them needs an explicit cast and brings binary rounding into decimal results.
        /// </summary>
        public double? StoreCost { get; set; }
        public double? Cost { get; set; }
        public double? Cost2 { get; set; }
        public decimal? CurrentPrice { get; set; }
        /// <summary>
        /// CMargin and FMargin are stored values; this type does not derive them from CurrentPrice,
        /// FuturePrice or any cost.
        /// </summary>
        public decimal? CMargin { get; set; }
        public decimal? FuturePrice { get; set; }
        public decimal? FMargin { get; set; }
        public decimal? Last12 { get; set; }
        public decimal? Impact { get; set; }
        public decimal? OnHand { get; set; }
        public string? InvChg { get; set; }
        /// <summary>
        /// sVelocity starts with a lower-case letter, so an exact-case mapper needs the same
        /// spelling on the other side.
        /// </summary>
        public string? sVelocity { get; set; }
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
        public string? HDLChg { get; set; }
        public string? PrivateLabel { get; set; }
        public decimal? Comp1 { get; set; }
        public decimal? Comp2 { get; set; }
        public decimal? Comp3 { get; set; }
        public decimal? Comp4 { get; set; }
        public decimal? Comp5 { get; set; }
        public string? CompA { get; set; }
        public double? DOM { get; set; }
        public double? RDOM { get; set; }
        public string? PL { get; set; }
        public decimal? PLV { get; set; }
        public decimal? TaxRate { get; set; }
        public decimal? CExTaxRate { get; set; }
        public decimal? FExTaxRate { get; set; }
        /// <summary>
        /// History0 to History12 are thirteen separate columns rather than a collection, so loops
        /// over them need each name or reflection.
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
        public string? LastVChange { get; set; }
        public string? LastSChange { get; set; }
        public string? AVendor { get; set; }
        public string? OrderMultiple { get; set; }
        public string? OrderMultipleSKU { get; set; }
        public string? PSRule { get; set; }
        public string? PSRuleHistory { get; set; }
        /// <summary>
        /// CPSybefenRetailVar and FPSybefenRetailVar have no same-named staging column even when
        /// case is ignored; MainDataTableTemp uses CpaceRetailVar and FpaceRetailVar instead.
        /// </summary>
        public decimal? CPSybefenRetailVar { get; set; }
        public decimal? FPSybefenRetailVar { get; set; }
        /// <summary>
        /// CPFPVar through C5FPVar are independent stored decimals, and nothing here recomputes
        /// them when prices change.
        /// </summary>
        public decimal? CPFPVar { get; set; }
        public decimal? CPFPDif { get; set; }
        public decimal? CPL1Var { get; set; }
        public decimal? FPL1Var { get; set; }
        public decimal? CPL2Var { get; set; }
        public decimal? FPL2Var { get; set; }
        public decimal? C1CPVar { get; set; }
        public decimal? C1FPVar { get; set; }
        public decimal? C2CPVar { get; set; }
        public decimal? C2FPVar { get; set; }
        public decimal? C3CPVar { get; set; }
        public decimal? C3FPVar { get; set; }
        public decimal? C4CPVar { get; set; }
        public decimal? C4FPVar { get; set; }
        public decimal? C5CPVar { get; set; }
        public decimal? C5FPVar { get; set; }
        public string? User1 { get; set; }
        public string? User2 { get; set; }
        public string? User3 { get; set; }
        public string? User4 { get; set; }
        public string? User5 { get; set; }
        public string? UserM { get; set; }
        public string? UserS { get; set; }
        public string? UserO { get; set; }
        public string? UserP { get; set; }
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
        /// The Sybefen_ and DRAVEZA_ names keep their underscores. The matching staging columns in
        /// MainDataTableTemp drop them, so map the two types explicitly when copying.
        /// </summary>
        public DateTime? Sybefen_MSUChangeDate { get; set; }
        /// <summary>
        /// Sybefen_MSURetail and Sybefen_MSURetailPrior are separate columns, so keeping the prior
        /// value is up to whatever writes the row.
        /// </summary>
        public decimal? Sybefen_MSURetail { get; set; }
        public decimal? Sybefen_MSURetailPrior { get; set; }
        public decimal? Sybefen_SybefenRetailNew { get; set; }
        /// <summary>
        /// The two Sku flags are bool?, so null is distinct from false.
        /// </summary>
        public bool? Sybefen_KVISku { get; set; }
        public bool? Sybefen_KVCSku { get; set; }
        public string? Sybefen_Conv { get; set; }
        public string? Sybefen_Nbr { get; set; }
        public string? Sybefen_Sup { get; set; }
        public string? Sybefen_Ult { get; set; }
        public decimal? Sybefen_MapPriceAmt { get; set; }
        public decimal? Sybefen_ImapPriceAmt { get; set; }
        public decimal? DRAVEZA_Vision1Cost { get; set; }
        public decimal? DRAVEZA_Classic3Cost { get; set; }
        public decimal? DRAVEZA_PAR1Cost { get; set; }
        public decimal? DRAVEZA_SuggestedRetail { get; set; }
        /// <summary>
        /// ListPrice and MfgCost sit between DRAVEZA_SuggestedRetail and the DRAVEZA margin columns
        /// but carry no prefix.
        /// </summary>
        public decimal? ListPrice { get; set; }
        public decimal? MfgCost { get; set; }
        public decimal? DRAVEZA_SuggClassicMargin { get; set; }
        public decimal? DRAVEZA_SuggVisionMargin { get; set; }
        /// <summary>
        /// DRAVEZA_SuggPARMargin uses an upper-case PAR, matching DRAVEZA_PAR1Cost above.
        /// </summary>
        public decimal? DRAVEZA_SuggPARMargin { get; set; }
        public string? DRAVEZA_SubstituteItem { get; set; }
        public string? DRAVEZA_SubstituteItem2 { get; set; }
        public string? DRAVEZA_StatusCode { get; set; }
        public string? DRAVEZA_Taxonomy1 { get; set; }
        public string? DRAVEZA_Taxonomy2 { get; set; }
        public string? DRAVEZA_Taxonomy3 { get; set; }
        public string? DRAVEZA_Taxonomy4 { get; set; }
        public string? DRAVEZA_Taxonomy1Desc { get; set; }
        public string? DRAVEZA_Taxonomy2Desc { get; set; }
        public string? DRAVEZA_Taxonomy3Desc { get; set; }
        public string? DRAVEZA_Taxonomy4Desc { get; set; }
        /// <summary>
        /// lineitemkeyPH, filekey, tablememberpurchases and costCode start with a lower-case
        /// letter, unlike the columns around them.
        /// </summary>
        public int? lineitemkeyPH { get; set; }
        public int? ExceptionIcon { get; set; }
        public int? filekey { get; set; }
        public string? tablememberpurchases { get; set; }
        public string? costCode { get; set; }
        public decimal? RetailZone { get; set; }
        public decimal? Level1Zone { get; set; }
        public decimal? Level2Zone { get; set; }
        public decimal? Level3Zone { get; set; }
        public decimal? Level4Zone { get; set; }
        public decimal? Level5Zone { get; set; }
        public string? VendorOwned { get; set; }
        /// <summary>
        /// Lock, VendorOwned and HasZonePricing are strings, not bools, so their values are
        /// whatever text the row holds.
        /// </summary>
        public string? Lock { get; set; }
        public string? HasZonePricing { get; set; }
        public string? StoreGroup { get; set; }
        public string? UPC { get; set; }
        public string? ProductCode { get; set; }
        /// <summary>
        /// UserDatetime1 to UserDatetime3 are nullable dates, separate from the text User and UserE
        /// columns.
        /// </summary>
        public DateTime? UserDatetime1 { get; set; }
        public DateTime? UserDatetime2 { get; set; }
        public DateTime? UserDatetime3 { get; set; }
        /// <summary>
        /// Formula1 to Formula3 are the only non-nullable decimals in the class, so a new row holds
        /// 0 in each, and they cannot express a missing value the way the other decimals can with
        /// null.
        /// </summary>
        public decimal Formula1 { get; set; }
        public decimal Formula2 { get; set; }
        public decimal Formula3 { get; set; }
    }
}
