using System.Globalization;
using System.Text;

namespace AlveTro.Services;

/// <summary>
/// Produces the sitting-margin bucket SQL for one main table. Sales are priced at
/// <c>CurrentPrice</c> (current) and at <c>ISNULL(NULLIF(FuturePrice, 0), CurrentPrice)</c>
/// (future), cost is <c>Cost</c>, and every amount is banded by <c>CurrentPrice</c>.
/// </summary>
public static class SittingMarginQueryBuilder
{
    // The effective future price: FuturePrice, or CurrentPrice when no future price is set.
    private const string EffFp = $"ISNULL(NULLIF(FuturePrice, 0), CurrentPrice)";

    // Units sold across the twelve history periods.
    private const string Units = $"(History1 + History2 + History3 + History4 + History5 + History6 + History7 + History8 + History9 + History10 + History11 + History12)";

    /// <summary>
    /// Builds the bucket query for one main table: current-price sales, effective future-price
    /// sales and cost, each summed into five current-price bands and grouped by store,
    /// vendor-owned flag, velocity code, department and class. Items whose current or future
    /// margin falls outside the configured limits are left out.
    /// </summary>
    public static string BuildBucketQuery(
        string mainTableName,
        string storeNumberFallback,
        string whereSql,
        decimal excludeMarginsAbove,
        decimal excludeMarginsBelow)
    {
        // Closing brackets are doubled so the name stays inside the [dbo].[...] identifier.
        var tableName = (mainTableName ?? "").Replace("]", "]]");
        // Single quotes are doubled because the fallback is embedded in a quoted SQL literal, both
        // in SELECT and GROUP BY.
        var storeFallback = (storeNumberFallback ?? "").Replace("'", "''");
        // Invariant culture keeps a '.' decimal separator; a comma-decimal locale would otherwise
        // produce invalid SQL.
        var above = excludeMarginsAbove.ToString(CultureInfo.InvariantCulture);
        var below = excludeMarginsBelow.ToString(CultureInfo.InvariantCulture);

        // fallback used when the row has no store number
        var profitAnalyzerSqlBuilder = new StringBuilder();
        // The five CASE expressions below must stay textually identical to those in GROUP BY, or
        // SQL Server rejects the non-aggregated columns.
        profitAnalyzerSqlBuilder.AppendLine("SELECT ");
        profitAnalyzerSqlBuilder.AppendLine(
        $"	CASE WHEN LEN(ISNULL([StoreNumber], '')) = 0 THEN '{storeFallback}' ELSE [StoreNumber] END as StoreNumber, ");
        profitAnalyzerSqlBuilder.AppendLine("	CASE WHEN LEN(ISNULL([VendorOwned], '')) = 0 THEN 'NON' ELSE [VendorOwned] END as VendorOwned, ");
        profitAnalyzerSqlBuilder.AppendLine("	CASE WHEN LEN(ISNULL([VelocityCode], '')) = 0 THEN 'X' ELSE [VelocityCode] END as VelocityCode, ");
        profitAnalyzerSqlBuilder.AppendLine("	CASE WHEN LEN(ISNULL([Dept], '')) = 0 THEN 'BLANK' ELSE [Dept] END as Dept, ");
        profitAnalyzerSqlBuilder.AppendLine("	CASE WHEN LEN(ISNULL([Class], '')) = 0 THEN 'BLANK' ELSE [Class] END as Class, ");

        // Sales at current price, by current-price band.
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice < 5.00 THEN CurrentPrice * {Units} ELSE 0 END) as LessThan5, ");
        // Bands are half-open: a price of exactly 10.00 falls in TenToFifteen, never FiveToTen.
        // Every price lands in exactly one band.
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 5.00 AND CurrentPrice < 10.00 THEN CurrentPrice * {Units} ELSE 0 END) as FiveToTen, ");
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 10.00 AND CurrentPrice < 15.00 THEN CurrentPrice * {Units} ELSE 0 END) as TenToFifteen, ");
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 15.00 AND CurrentPrice < 20.00 THEN CurrentPrice * {Units} ELSE 0 END) as FifteenToTwenty, ");
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 20.00 THEN CurrentPrice * {Units} ELSE 0 END) as GreaterThanTwenty, ");

        // Sales at the effective future price, by current-price band.
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice < 5.00 THEN {EffFp} * {Units} ELSE 0 END) as FutureLessThan5, ");
        // Future sales are banded by CurrentPrice, so an item whose future price moves it across a
        // boundary stays in its current band.
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 5.00 AND CurrentPrice < 10.00 THEN {EffFp} * {Units} ELSE 0 END) as FutureFiveToTen, ");
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 10.00 AND CurrentPrice < 15.00 THEN {EffFp} * {Units} ELSE 0 END) as FutureTenToFifteen, ");
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 15.00 AND CurrentPrice < 20.00 THEN {EffFp} * {Units} ELSE 0 END) as FutureFifteenToTwenty, ");
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 20.00 THEN {EffFp} * {Units} ELSE 0 END) as FutureGreaterThanTwenty, ");

        // Cost of goods sold, by current-price band.
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice < 5.00 THEN Cost * {Units} ELSE 0 END) as LessThan5COGS, ");
        // Cost uses the same bands, so each band's gross profit is its sales column minus its COGS
        // column.
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 5.00 AND CurrentPrice < 10.00 THEN Cost * {Units} ELSE 0 END) as FiveToTenCOGS, ");
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 10.00 AND CurrentPrice < 15.00 THEN Cost * {Units} ELSE 0 END) as TenToFifteenCOGS, ");
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 15.00 AND CurrentPrice < 20.00 THEN Cost * {Units} ELSE 0 END) as FifteenToTwentyCOGS, ");
        profitAnalyzerSqlBuilder.AppendLine(
            $"\tSUM(Case WHEN CurrentPrice >= 20.00 THEN Cost * {Units} ELSE 0 END) as GreaterThanTwentyCOGS ");
        profitAnalyzerSqlBuilder.AppendLine($"FROM [dbo].[{tableName}]  ");

        // Per-item margin clamp: items with no cost or price, or whose current or effective
        // future margin lies above excludeMarginsAbove or below excludeMarginsBelow, are excluded.
        var arithmeticGuard = $"Cost > 0 AND CurrentPrice > 0 " +
            $"AND (CurrentPrice - Cost) / CurrentPrice <= {above} AND (CurrentPrice - Cost) / CurrentPrice >= {below} " +
            $"AND {EffFp} > 0 " +
            $"AND ({EffFp} - Cost) / {EffFp} <= {above} AND ({EffFp} - Cost) / {EffFp} >= {below}";

        // One WHERE: the selection predicate, when present, plus the margin clamp.
        if (whereSql.Length > 0)
        {
            // The parentheses keep an OR inside the selection predicate from escaping the margin
            // clamp. With the default limits, cost 4 at price 10 (margin 0.60) is kept and cost
            // 0.20 at price 10 (0.98) is dropped.
            profitAnalyzerSqlBuilder.AppendLine($"WHERE ({whereSql}) AND ({arithmeticGuard})");
        }
        else
        {
            // An empty selection still applies the margin clamp.
            profitAnalyzerSqlBuilder.AppendLine($"WHERE ({arithmeticGuard})");
        }

        // T-SQL cannot group by a SELECT alias, so the expressions are repeated.
        profitAnalyzerSqlBuilder.AppendLine("   GROUP BY  ");
        profitAnalyzerSqlBuilder.AppendLine(
        $"		CASE WHEN LEN(ISNULL([StoreNumber], '')) = 0 THEN '{storeFallback}' ELSE [StoreNumber] END,  ");
        profitAnalyzerSqlBuilder.AppendLine("	    CASE WHEN LEN(ISNULL([VendorOwned], '')) = 0 THEN 'NON' ELSE [VendorOwned] END, ");
        profitAnalyzerSqlBuilder.AppendLine("	    CASE WHEN LEN(ISNULL([VelocityCode], '')) = 0 THEN 'X' ELSE [VelocityCode] END, ");
        profitAnalyzerSqlBuilder.AppendLine("	    CASE WHEN LEN(ISNULL([Dept], '')) = 0 THEN 'BLANK' ELSE [Dept] END, ");
        profitAnalyzerSqlBuilder.AppendLine("	    CASE WHEN LEN(ISNULL([Class], '')) = 0 THEN 'BLANK' ELSE [Class] END ");

        return profitAnalyzerSqlBuilder.ToString();
    }
}
