/*
 * Describes point-of-sale item data for one store and SKU, keyed by StoreNumber and then SKU.
 * Every property except the two keys is nullable. A NULL or missing column therefore stays null
 * rather than becoming zero, false or DateTime.MinValue as it does in MainTable, and callers must
 * handle null before doing arithmetic or comparisons. Many columns share a meaning with MainTable
 * but differ in name or type, so copying between the two shapes cannot rely on matching names
 * alone.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    public class Mi9PointOfSaleData
    {
        // Columns
        [Key]
        [Column(Order = 1)]
        public string StoreNumber { get; set; } = string.Empty;
        /// <summary>
        /// Column Order 1 and 2 put StoreNumber before SKU in the composite key. Both keys start as
        /// empty strings, so a new object never has a null key part unless null is assigned.
        /// </summary>
        [Key]
        [Column(Order = 2)]
        public string SKU { get; set; } = string.Empty;

        /// <summary>
        /// Department, and RetailLevel1 to RetailLevel5 below, are called Dept and Level1 to Level5
        /// in MainTable, so name-based mapping between the two shapes misses them.
        /// </summary>
        public string? Department { get; set; }
        public string? Class { get; set; }
        public string? ProductGroup { get; set; }
        public string? Vendor { get; set; }
        public decimal? MemberMargin { get; set; }
        public string? PersonalSKU { get; set; }
        public decimal? MemberRetail { get; set; }
        public string? AltSKU { get; set; }
        public string? Description { get; set; }
        public string? Location { get; set; }
        public decimal? Retail { get; set; }
        public decimal? RetailLevel1 { get; set; }
        public decimal? RetailLevel2 { get; set; }
        public decimal? RetailLevel3 { get; set; }
        public decimal? RetailLevel4 { get; set; }
        public decimal? RetailLevel5 { get; set; }
        public decimal? RetailZone { get; set; }
        public decimal? Level1Zone { get; set; }
        public decimal? Level2Zone { get; set; }
        public decimal? Level3Zone { get; set; }
        public decimal? Level4Zone { get; set; }
        public decimal? Level5Zone { get; set; }
        public DateTime? CreateDate { get; set; }
        public DateTime? LastUpdate { get; set; }
        public DateTime? LastPriceChange { get; set; }
        public bool? Discontinued { get; set; }
        public DateTime? DiscontinuedDate { get; set; }
        /// <summary>
        /// StoreCost and ReplacementCost are double, as in MainTable, while AVGCost is decimal and
        /// is named AverageCost there.
        /// </summary>
        public double? StoreCost { get; set; }
        public decimal? CurrentPrice { get; set; }
        public decimal? FuturePrice { get; set; }
        public decimal? OnHand { get; set; }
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
        /// PrivateLabel is a nullable bool here but a string in MainTable and MMVendorData.
        /// </summary>
        public bool? PrivateLabel { get; set; }
        public decimal? Comp1 { get; set; }
        public decimal? Comp2 { get; set; }
        public decimal? Comp3 { get; set; }
        public decimal? Comp4 { get; set; }
        public decimal? Comp5 { get; set; }
        /// <summary>
        /// CompA is a nullable decimal here but a string in MainTable.
        /// </summary>
        public decimal? CompA { get; set; }
        public decimal? TaxRate { get; set; }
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
        /// These two change dates are real DateTime values here, while MainTable stores them as
        /// strings.
        /// </summary>
        public DateTime? LastVChange { get; set; }
        public DateTime? LastSChange { get; set; }
        public string? AVendor { get; set; }
        public decimal? OrderMultiple { get; set; }
        public string? OrderMultipleSKU { get; set; }
        public string? Planogram { get; set; }
        public string? P_Vendor { get; set; }
        public string? Buyer { get; set; }
        public string? ProductStatus { get; set; }
        public string? SybefenDiscovery { get; set; }
        public bool? SybefenStopItem { get; set; }
        public string? UserS { get; set; }
        public string? UserO { get; set; }
        public string? UserP { get; set; }
        public string? UserE1 { get; set; }
        public string? UserE2 { get; set; }
        public string? UserE3 { get; set; }
        public string? UserE4 { get; set; }
        public string? UserE5 { get; set; }
        public double? ReplacementCost { get; set; }
        public decimal? AVGCost { get; set; }
        public decimal? ItemWeight { get; set; }
        public string? SalesUnits { get; set; }
        /// <summary>
        /// VendorOwner differs by one letter from MainTable's VendorOwned.
        /// </summary>
        public string? VendorOwner { get; set; }
        public string? UPC { get; set; }
        public string? SybefenSku { get; set; }
        public string? Mi9Team { get; set; }
        public string? StoreType { get; set; }
        /// <summary>
        /// Each future price has its own date: FuturePriceMain goes with FuturePriceMainDate, and
        /// FuturePriceLevel2 goes with FuturePriceLevel2Date. Either half of a pair can be null
        /// while the other is not.
        /// </summary>
        public decimal? FuturePriceMain { get; set; }
        public DateTime? FuturePriceMainDate { get; set; }
        public decimal? FuturePriceLevel2 { get; set; }
        public DateTime? FuturePriceLevel2Date { get; set; }
        public bool? BlockedAutoChanges { get; set; }
        public string? StoreProductStatus { get; set; }
        public DateTime? LastCostChange { get; set; }
    }
}
