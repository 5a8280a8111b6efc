using System.Linq;
using AlveTro.Models;

namespace AlveTro.Services;

/// <summary>
/// Pure computation of the sitting margin from the bucket rows returned by the SQL.
/// </summary>
public static class SittingMarginMath
{
    /// <summary>
    /// Aggregates the bucket rows as a weighted average (SUM(gross profit) / SUM(sales)),
    /// not as a plain average of per-bucket margins. A zero sales total yields a zero margin.
    /// </summary>
    public static SittingMarginResult ComputeSittingMargin(
        IEnumerable<ProfitAnalyzerSqlResult> rows)
    {
        // Each total is summed over the bucket rows separately; margins are formed only after
        // summing.
        var totalGpCp = rows.Sum(x => x.GrossProfitCP);
        var totalGpFp = rows.Sum(x => x.GrossProfitFP);

        var totalSalesCp = rows.Sum(x => x.TotalSalesCP);
        var totalSalesFp = rows.Sum(x => x.TotalSalesFP);

        // Weighted rather than averaged: sales 100 with profit 40 and sales 300 with profit 60
        // give 100 / 400 = 0.25, not the 0.30 mean of 0.40 and 0.20. The zero check keeps decimal
        // division from throwing on an empty or all-zero input.
        var current = totalSalesCp == 0m ? 0m : totalGpCp / totalSalesCp;
        var future = totalSalesFp == 0m ? 0m : totalGpFp / totalSalesFp;

        return new SittingMarginResult(
            Current: current,
            Future: future,
            SalesCP: totalSalesCp,
            SalesFP: totalSalesFp,
            GrossProfitCP: totalGpCp,
            GrossProfitFP: totalGpFp);
    }
}
