/*
 * Holds one point-of-sale item row as plain settable properties: classification, vendor and
 * description text, retail price levels with zone values, competitor prices, twelve history
 * figures, costs, future prices with their dates, and a set of flags and user text fields. No
 * property is computed from another. Most are nullable, so null marks an unset value.
 */
using System;

namespace AlveTro.Data.Entities.Models;

public class Mi9PointOfSaleData
{
    public string StoreNumber { get; set; }

    public string Sku { get; set; }

    public string Department { get; set; }

    public string Class { get; set; }

    public string ProductGroup { get; set; }

    /// <summary>
    /// Vendor is text here, while the vendor catalog model keeps Vendor as an int, so joining the
    /// two needs a conversion that can fail on non-numeric text.
    /// </summary>
    public string Vendor { get; set; }

    public decimal? MemberMargin { get; set; }

    public string PersonalSku { get; set; }

    public decimal? MemberRetail { get; set; }

    public string AltSku { get; set; }

    public string Description { get; set; }

    public string Location { get; set; }

    /// <summary>
    /// Retail and RetailLevel1 to RetailLevel4 share a prefix, but the fifth is named Level5, and
    /// mapping code must use that name as it stands.
    /// </summary>
    public decimal? Retail { get; set; }

    public decimal? RetailLevel1 { get; set; }

    public decimal? RetailLevel2 { get; set; }

    public decimal? RetailLevel3 { get; set; }

    public decimal? RetailLevel4 { get; set; }

    public decimal? Level5 { get; set; }

    /// <summary>
    /// Each zone value sits beside a price level by name, from RetailZone for Retail through
    /// Level5Zone for Level5; nothing here enforces that pairing.
    /// </summary>
    public decimal? RetailZone { get; set; }

    public decimal? Level1Zone { get; set; }

    public decimal? Level2Zone { get; set; }

    public decimal? Level3Zone { get; set; }

    public decimal? Level4Zone { get; set; }

    public decimal? Level5Zone { get; set; }

    /// <summary>
    /// These are DateTime, so they may carry a time of day, unlike the DateOnly dates in the vendor
    /// catalog model; comparing the two needs the time dropped.
    /// </summary>
    public DateTime? Createdate { get; set; }

    public DateTime? LastUpdate { get; set; }

    public DateTime? LastPriceChange { get; set; }

    public bool? Discontinued { get; set; }

    public DateTime? DiscontinuedDate { get; set; }

    /// <summary>
    /// StoreCost and ReplacementCost are doubles while Avgcost and the prices are decimals, so
    /// margins that mix them need a cast.
    /// </summary>
    public double? StoreCost { get; set; }

    public decimal? CurrentPrice { get; set; }

    public decimal? FuturePrice { get; set; }

    public decimal? OnHand { get; set; }

    public string VelocityCode { get; set; }

    public string PricingStrategy { get; set; }

    public string DiscoveryC { get; set; }

    public string DiscoveryN { get; set; }

    public string DiscoveryS { get; set; }

    public string DiscoveryU { get; set; }

    public string PrimeVendor { get; set; }

    public string VendorNumber { get; set; }

    public string VendorName { get; set; }

    public string MfgNumber { get; set; }

    public string Hdlchg { get; set; }

    /// <summary>
    /// PrivateLabel is a nullable bool here but a string in the vendor catalog model, so copying
    /// between them needs an explicit rule.
    /// </summary>
    public bool? PrivateLabel { get; set; }

    public decimal? Comp1 { get; set; }

    public decimal? Comp2 { get; set; }

    public decimal? Comp3 { get; set; }

    public decimal? Comp4 { get; set; }

    public decimal? Comp5 { get; set; }

    public decimal? CompA { get; set; }

    public decimal? TaxRate { get; set; }

    /// <summary>
    /// Twelve history figures numbered from one; the Paladin and IxvaTec records number theirs
    /// from zero and carry thirteen.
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

    public string CompMemo { get; set; }

    public DateTime? LastVchange { get; set; }

    public DateTime? LastSchange { get; set; }

    public string Avendor { get; set; }

    public decimal? OrderMultiple { get; set; }

    public string OrderMultipleSku { get; set; }

    public string Planogram { get; set; }

    public string PVendor { get; set; }

    public string Buyer { get; set; }

    public string ProductStatus { get; set; }

    public string SybefenDiscovery { get; set; }

    public bool? SybefenStopItem { get; set; }

    public string UserS { get; set; }

    public string UserO { get; set; }

    public string UserP { get; set; }

    public string UserE1 { get; set; }

    public string UserE2 { get; set; }

    public string UserE3 { get; set; }

    public string UserE4 { get; set; }

    public string UserE5 { get; set; }

    public double? ReplacementCost { get; set; }

    public decimal? Avgcost { get; set; }

    public decimal? ItemWeight { get; set; }

    public string WeightUnit { get; set; }

    public string VendorOwner { get; set; }

    public string Upc { get; set; }

    public string SybefenSku { get; set; }

    public string Mi9Team { get; set; }

    public string StoreType { get; set; }

    /// <summary>
    /// Each future price has its own nullable date, and nothing links the two, so a price may be
    /// set with no date, or a date with no price.
    /// </summary>
    public decimal? FuturePriceMain { get; set; }

    public DateTime? FuturePriceMainDate { get; set; }

    public decimal? FuturePriceLevel2 { get; set; }

    public DateTime? FuturePriceLevel2Date { get; set; }

    public bool? BlockedAutoChanges { get; set; }
}
