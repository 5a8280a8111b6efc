/*
 * Holds one catalog row: identifiers, vendor and department codes, three families of tiered costs,
 * retail and margin figures, unit and status switches, and delete and row-version fields. Every
 * property is nullable, so a row built from a partial source keeps null for anything missing
 * rather than zero or false. Money and margins use decimal, UnitCube and UnitWeight use double,
 * and multiples and quantities use int. Codes and switches stay as strings.
 */
namespace AlveTro.Data.Entities.Models;

public class DRAVEZACatalogRecord
{
    // 0 - 11: Identification & dates
    public string? SKUNum { get; set; }
    public string? RSCNum { get; set; }
    public string? ProductCodeGTIN { get; set; }
    public string? ManufacturerPart { get; set; }
    public DateTime? CreateTimeStamp { get; set; }
    public DateTime? LoadDate {get; set; }

    // 12 - 22: Description & vendor/dept
    public string? Description { get; set; }
    public string? VendorNum { get; set; }
    public string? VendorName { get; set; }
    public string? Department { get; set; }
    public string? FineLineClassCode { get; set; }
    public string? CatalogPage { get; set; }
    /// <summary>
    /// Mult3, Mult2 and Mult1 count down in the same order as the numbered cost tiers below, but
    /// the type does not link them to those tiers.
    /// </summary>
    public int? Mult3 { get; set; }
    public int? Mult2 { get; set; }
    public int? Mult1 { get; set; }
    public int? CaseMultCode { get; set; }
    public string? MbrCostoption { get; set; }

    // 23 - 42: Costs & retail
    public decimal? Classic3Cost { get; set; }
    public decimal? Classic2Cost { get; set; }
    public decimal? Classic1Cost { get; set; }
    public decimal? Vision3Cost { get; set; }
    public decimal? Vision2Cost { get; set; }
    public decimal? Vision1Cost { get; set; }
    public decimal? PAR3Cost { get; set; }
    public decimal? PAR2Cost { get; set; }
    public decimal? PAR1Cost { get; set; }
    public decimal? DropShipCost { get; set; }
    public decimal? RetailMember { get; set; }
    public decimal? SuggestedRetail { get; set; }
    public string? Unit { get; set; }
    public string? IMCSAuxSwithc { get; set; }
    public string? AuxUnit { get; set; }
    public int? AuxQty { get; set; }
    public decimal? SuggAuxRetail { get; set; }
    /// <summary>
    /// GrossMargin and the suggested margins are plain decimals, and the type does not fix whether
    /// they hold fractions or percentages.
    /// </summary>
    public decimal? GrossMargin { get; set; }
    public decimal? SuggAuxMargin { get; set; }
    public string? MCSMarginCode { get; set; }
    public decimal? SuggClassicMargin { get; set; }
    public decimal? SuggVisionMargin { get; set; }
    public decimal? SuggPARMargin { get; set; }

    // 43 - 58: Units & flags
    public double? UnitCube { get; set; }
    public double? UnitWeight { get; set; }
    public string? SubstituteItem { get; set; }
    public string? SubstituteItem2 { get; set; }
    public string? ItemTypeSwitch { get; set; }
    public string? NewItemIndicator { get; set; }
    public string? StatusCode { get; set; }
    public string? PromoStatusCode { get; set; }
    public string? KeyItemCode { get; set; }
    public string? IMCSDBLCCode { get; set; }
    public string? GTINBarCodePkgSwitch { get; set; }
    public string? CountryOfOrigin { get; set; }
    public string? ReturnGoodsCode { get; set; }
    public int? IMCSOrderPoint { get; set; }
    public int? IMCSOrderQty { get; set; }
    public string? MbrSlowMovingItem { get; set; }

    // 59 - 63: Additional ids & central stock
    public string? UPSSwitch { get; set; }
    public string? CentralStockSwitch { get; set; }
    public string? CSPrimaryRSC { get; set; }
    public string? CSSecondaryRSC { get; set; }
    public int? ExceptionQty { get; set; }

    // 64 - 66: Max / limits
    public int? MaximumQty { get; set; }
    public string? MaxQtySwitch { get; set; }
    /// <summary>
    /// LastUpdate and CreateDate have no defaults here, unlike ApplicationSetting, so they stay
    /// null until set.
    /// </summary>
    public DateTime? LastUpdate { get; set; }
    public DateTime? CreateDate { get; set; }

    // Derived / optional flags
    public bool? Active { get; set; }
    public bool? Discontinued { get; set; }
    public DateTime? DiscontinuedDate { get; set; }
    public DateTime? LastPriceChange { get; set; }

    public string? PrivateLabel { get; set; }
    public string? PrivateLabelDesc { get; set; }
    public string? ProductClassificationDept { get; set; }
    public string? ProductGroup { get; set; }
    public string? DRAVEZA404 { get; set; }
    public string? DRAVEZA405 { get; set; }
    public string? PriceCode { get; set; }

    public DateTime? DeleteDate { get; set; }

    public byte[]? RowVersion { get; set; }
}
