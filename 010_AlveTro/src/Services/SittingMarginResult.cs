namespace AlveTro.Services;

/// <summary>
/// Immutable output of the sitting-margin computation: a weighted current margin, the
/// matching future margin, the underlying totals that produced them, and the derived
/// profit delta. <see cref="Empty"/> is the "nothing matched the filters" value — all
/// values zero rather than null.
/// </summary>
/// <param name="Current">SUM(GrossProfitCP) / SUM(TotalSalesCP), or 0 when SalesCP is zero.</param>
/// <param name="Future">SUM(GrossProfitFP) / SUM(TotalSalesFP), or 0 when SalesFP is zero.</param>
/// <param name="SalesCP">Sum of TotalSalesCP across the buckets.</param>
/// <param name="SalesFP">Sum of TotalSalesFP across the same buckets.</param>
/// <param name="GrossProfitCP">Sum of GrossProfitCP across the same buckets.</param>
/// <param name="GrossProfitFP">Sum of GrossProfitFP across the same buckets.</param>
public sealed record SittingMarginResult(
    decimal Current,
    decimal Future,
    decimal SalesCP,
    decimal SalesFP,
    decimal GrossProfitCP,
    decimal GrossProfitFP)
{
    /// <summary>GrossProfitFP − GrossProfitCP.</summary>
    public decimal ProfitDelta => GrossProfitFP - GrossProfitCP;

    /// <summary>Shared "nothing matched" value.</summary>
    public static readonly SittingMarginResult Empty =
        new(0m, 0m, 0m, 0m, 0m, 0m);
}
