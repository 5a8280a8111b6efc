/*
 * Holds one result row keyed by store, department, class, velocity code and vendor-owned value. It
 * stores sales in five bands at current and at future price, plus the cost of goods for each band.
 * The computed properties derive totals, gross profit and margins from these, so only the band
 * fields need filling.
 */
namespace AlveTro.Models;

public class ProfitAnalyzerSqlResult
{

    public string StoreNumber { get; set; } = string.Empty;
    public string Dept { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public string VelocityCode { get; set; } = string.Empty;
    public string VendorOwned { get; set; } = string.Empty;
    public decimal LessThan5 { get; set; }
    public decimal FiveToTen { get; set; }
    public decimal TenToFifteen { get; set; }
    public decimal FifteenToTwenty { get; set; }
    public decimal GreaterThanTwenty { get; set; }
    public decimal FutureLessThan5 { get; set; }
    public decimal FutureFiveToTen { get; set; }
    public decimal FutureTenToFifteen { get; set; }
    public decimal FutureFifteenToTwenty { get; set; }
    public decimal FutureGreaterThanTwenty { get; set; }
    public decimal LessThan5COGS { get; set; }
    public decimal FiveToTenCOGS { get; set; }
    public decimal TenToFifteenCOGS { get; set; }
    public decimal FifteenToTwentyCOGS { get; set; }
    public decimal GreaterThanTwentyCOGS { get; set; }
    /// <summary>
    /// Both gross profit figures subtract the same TotalCOGS; only the sales side switches between
    /// the current and future bands.
    /// </summary>
    public decimal GrossProfitCP { get => TotalSalesCP - TotalCOGS; }
    public decimal GrossProfitFP { get => TotalSalesFP - TotalCOGS; }
    /// <summary>
    /// A band's margin is (sales − COGS) / sales, so sales of 200 and COGS of 150 give 0.25. Zero
    /// or negative sales yield 0 instead of dividing.
    /// </summary>
    public decimal LessThan5Margin { get => (LessThan5 > 0 ? (LessThan5 - LessThan5COGS) / LessThan5 : 0); }
    public decimal FiveToTenMargin { get => (FiveToTen > 0 ? (FiveToTen - FiveToTenCOGS) / FiveToTen : 0); }
    public decimal TenToFifteenMargin { get => (TenToFifteen > 0 ? (TenToFifteen - TenToFifteenCOGS) / TenToFifteen : 0); }
    public decimal FifteenToTwentyMargin { get => (FifteenToTwenty > 0 ? (FifteenToTwenty - FifteenToTwentyCOGS) / FifteenToTwenty : 0); }
    public decimal GreaterThanTwentyMargin { get => (GreaterThanTwenty > 0 ? (GreaterThanTwenty - GreaterThanTwentyCOGS) / GreaterThanTwenty : 0); }
    /// <summary>
    /// The overall margin uses current-price sales only: GrossProfitCP / TotalSalesCP, or 0 when
    /// total sales are not positive.
    /// </summary>
    public decimal Margin { get => (TotalSalesCP > 0 ? GrossProfitCP / TotalSalesCP : 0); }
    public decimal TotalCOGS { get => LessThan5COGS + FiveToTenCOGS + TenToFifteenCOGS + FifteenToTwentyCOGS + GreaterThanTwentyCOGS; }
    public decimal TotalSalesCP { get => LessThan5 + FiveToTen + TenToFifteen + FifteenToTwenty + GreaterThanTwenty; }
    public decimal TotalSalesFP { get => FutureLessThan5 + FutureFiveToTen + FutureTenToFifteen + FutureFifteenToTwenty + FutureGreaterThanTwenty; }

}
