/*
 * Defines MainTable, the flat shape of one store and SKU row in mainTable, and MainTable_TAB,
 * which reuses every member to read tab-separated text files through FileHelpers. Data reaches
 * these members by two routes. A query maps them by column name through Dapper. A file maps them
 * by position through FileHelpers. Property order therefore matters when reading files but not
 * when reading query results. Every string property is nullable and no numeric property is, so a
 * missing number reads as zero while a missing string reads as null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using FileHelpers;

namespace AlveTro.Common.Models.DapperModels
{
    // Dapper model to be populated from data loaded into mainTable via SP

    [Table("mainTable")]
    public class MainTable
    {
        // Primary Key for MMLite 1.0 data
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        /// <summary>
        /// Only ID is marked as the key. StoreNumber and SKU are plain nullable strings, so the
        /// class does not declare the store and SKU pair unique.
        /// </summary>
        public string? StoreNumber { get; set; }
        public string? SKU { get; set; }
        public string? Dept { get; set; }
        public string? Dept2 { get; set; }
        public string? Class { get; set; }
        public string? Class2 { get; set; }
        public string? ProductGroup { get; set; }
        public string? ProductGroup2 { get; set; }
        public string? Vendor { get; set; }
        public decimal MemberMargin { get; set; }
        public string? PersonalSKU { get; set; }
        public decimal MemberRetail { get; set; }
        public string? AltSKU { get; set; }
        public string? Description { get; set; }
        public string? Description2 { get; set; }
        public string? Location { get; set; }
        /// <summary>
        /// Retail and Level1 to Level5 match the price columns of MMVendorData in both name and
        /// type. RetailZone to Level5Zone further down are a separate set of the same six prices.
        /// </summary>
        public decimal Retail { get; set; }
        public decimal Level1 { get; set; }
        public decimal Level2 { get; set; }
        public decimal Level3 { get; set; }
        public decimal Level4 { get; set; }
        public decimal Level5 { get; set; }
        /// <summary>
        /// Sybefen_MSUChangeDate is nullable here but not in MMVendorData, so the same value can be
        /// missing in one shape and required in the other.
        /// </summary>
        public DateTime? Sybefen_MSUChangeDate { get; set; }
        public decimal Sybefen_MSURetail { get; set; }
        public decimal Sybefen_MSURetailPrior { get; set; }
        public decimal Sybefen_SybefenRetailNew { get; set; }
        public bool Sybefen_KVISku { get; set; }
        public bool Sybefen_KVCSku { get; set; }
        public string? Sybefen_Conv { get; set; }
        public string? Sybefen_Nbr { get; set; }
        public string? Sybefen_Sup { get; set; }
        public string? Sybefen_Ult { get; set; }
        /// <summary>
        /// These two Sybefen amounts have no matching columns in MMVendorData.
        /// </summary>
        public decimal Sybefen_MapPriceAmt { get; set; }
        public decimal Sybefen_ImapPriceAmt { get; set; }
        public decimal DRAVEZA_Vision1Cost { get; set; }
        public decimal DRAVEZA_Classic3Cost { get; set; }
        public decimal DRAVEZA_PAR1Cost { get; set; }
        public decimal DRAVEZA_SuggestedRetail { get; set; }
        public decimal DRAVEZA_SuggClassicMargin { get; set; }
        public decimal DRAVEZA_SuggVisionMargin { get; set; }
        public decimal DRAVEZA_SuggPARMargin { get; set; }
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
        /// CreateDate and LastUpdate are non-nullable and read as DateTime.MinValue when absent.
        /// LastPriceChange is nullable and stays null.
        /// </summary>
        public DateTime CreateDate { get; set; }
        public DateTime LastUpdate { get; set; }
        public DateTime? LastPriceChange { get; set; }
        /// <summary>
        /// StoreCost, Cost, Cost2, DOM, RDOM and ReplacementCost are double while the price fields
        /// are decimal. C# will not mix double and decimal in arithmetic without an explicit cast,
        /// so any calculation combining them needs one.
        /// </summary>
        public double StoreCost { get; set; }
        public double Cost { get; set; }
        public double Cost2 { get; set; }
        public decimal CurrentPrice { get; set; }
        public decimal CMargin { get; set; }
        public decimal FuturePrice { get; set; }
        public decimal FMargin { get; set; }
        public decimal Last12 { get; set; }
        public decimal Impact { get; set; }
        public decimal OnHand { get; set; }
        public string? InvChg { get; set; }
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
        /// <summary>
        /// PrivateLabel is text here but a nullable bool in Mi9PointOfSaleData. A value such as "Y"
        /// has to be converted, not assigned, when it moves between the two.
        /// </summary>
        public string? PrivateLabel { get; set; }
        public decimal Comp1 { get; set; }
        public decimal Comp2 { get; set; }
        public decimal Comp3 { get; set; }
        public decimal Comp4 { get; set; }
        public decimal Comp5 { get; set; }
        /// <summary>
        /// CompA is a string here but a nullable decimal in Mi9PointOfSaleData.
        /// </summary>
        public string? CompA { get; set; }
        public double DOM { get; set; }
        public double RDOM { get; set; }
        public string? PL { get; set; }
        public decimal PLV { get; set; }
        public decimal TaxRate { get; set; }
        public decimal CExTaxRate { get; set; }
        public decimal FExTaxRate { get; set; }
        /// <summary>
        /// History0 to History12 give thirteen values. Mi9PointOfSaleData has History1 to History12
        /// only, so History0 has no counterpart there.
        /// </summary>
        public decimal History0 { get; set; }
        public decimal History1 { get; set; }
        public decimal History2 { get; set; }
        public decimal History3 { get; set; }
        public decimal History4 { get; set; }
        public decimal History5 { get; set; }
        public decimal History6 { get; set; }
        public decimal History7 { get; set; }
        public decimal History8 { get; set; }
        public decimal History9 { get; set; }
        public decimal History10 { get; set; }
        public decimal History11 { get; set; }
        public decimal History12 { get; set; }
        public string? CompMemo { get; set; }
        /// <summary>
        /// LastVChange and LastSChange are strings here but nullable DateTime values in
        /// Mi9PointOfSaleData. Moving them between the two shapes requires parsing or formatting
        /// dates.
        /// </summary>
        public string? LastVChange { get; set; }
        public string? LastSChange { get; set; }
        public string? AVendor { get; set; }
        /// <summary>
        /// OrderMultiple is a nullable decimal in Mi9PointOfSaleData, so a value like "12" must be
        /// parsed to move there and formatted to come back.
        /// </summary>
        public string? OrderMultiple { get; set; }
        public string? OrderMultipleSKU { get; set; }
        public string? PSRule { get; set; }
        public string? PSRuleHistory { get; set; }
        public decimal CPSybefenRetailVar { get; set; }
        public decimal FPSybefenRetailVar { get; set; }
        public decimal CPFPVar { get; set; }
        public decimal CPFPDif { get; set; }
        public decimal CPL1Var { get; set; }
        public decimal FPL1Var { get; set; }
        public decimal CPL2Var { get; set; }
        public decimal FPL2Var { get; set; }
        public decimal C1CPVar { get; set; }
        public decimal C1FPVar { get; set; }
        public decimal C2CPVar { get; set; }
        public decimal C2FPVar { get; set; }
        public decimal C3CPVar { get; set; }
        public decimal C3FPVar { get; set; }
        public decimal C4CPVar { get; set; }
        public decimal C4FPVar { get; set; }
        public decimal C5CPVar { get; set; }
        public decimal C5FPVar { get; set; }
        public string? User1 { get; set; }
        public string? User2 { get; set; }
        public string? User3 { get; set; }
        public string? User4 { get; set; }
        public string? User5 { get; set; }
        public string? UserM { get; set; }
        public string? UserS { get; set; }
        public string? UserO { get; set; }
        public string? UserP { get; set; }
        public string? tablememberpurchases { get; set; }
        /// <summary>
        /// ReplacementCost is double, as it is in Mi9PointOfSaleData, unlike the decimal cost
        /// columns further down.
        /// </summary>
        public double ReplacementCost { get; set; }
        public int lineitemkeyPH { get; set; }
        public int ExceptionIcon { get; set; }
        public int filekey { get; set; }
        public string? costCode { get; set; }
        public string? UserE1 { get; set; }
        public string? UserE2 { get; set; }
        public string? UserE3 { get; set; }
        public string? UserE4 { get; set; }
        public string? UserE5 { get; set; }
        public decimal RetailZone { get; set; }
        public decimal Level1Zone { get; set; }
        public decimal Level2Zone { get; set; }
        public decimal Level3Zone { get; set; }
        public decimal Level4Zone { get; set; }
        public decimal Level5Zone { get; set; }
        /// <summary>
        /// VendorOwned is spelled VendorOwner in Mi9PointOfSaleData, so name-based matching between
        /// the two shapes will not pair them.
        /// </summary>
        public string? VendorOwned { get; set; }
        public string? Lock { get; set; }
        public string? HasZonePricing { get; set; }
        public string? StoreGroup { get; set; }
        /// <summary>
        /// Discontinued reads as false when absent, while DiscontinuedDate stays null. A row can
        /// therefore be discontinued with no date recorded.
        /// </summary>
        public bool Discontinued { get; set; }
        public DateTime? DiscontinuedDate { get; set; }

        //New Columns
        public string? UPC { get; set; }
        public decimal AverageCost { get; set; }
        public decimal AverageCostInventoryValue { get; set; }
        public decimal AverageCostGMROI { get; set; }
        public decimal ItemWeight { get; set; }
        public string? WeightUnit { get; set; }
        public string? ProductCode { get; set; }
    }

    /// <summary>
    /// Makes every inherited property one tab-separated column, in declaration order, with ID
    /// first, so the first field of each line lands in ID. IgnoreFirst(1) skips the first line of
    /// every file.
    /// </summary>
    [DelimitedRecord("\t")]
    [IgnoreFirst(1)]
    public class MainTable_TAB : MainTable
    {
    }
}
