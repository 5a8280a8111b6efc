/*
 * Supports a critical-pricing check that compares each item's current or future price with its
 * cost, MAP and IMAP. The check can run in memory, where PopulateCriticalPricingReasons writes the
 * matched rules into CompMemo, or in SQL through the generated WHERE text. Both paths round the
 * price to two places, skip any reference value that is not above zero, and use the operator
 * chosen in the options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using AlveTro.Common.Models.EntitiesOld;
using AlveTro.ViewModels;

namespace AlveTro.Helper;

public static class SybefenCriticalPricingHelper
{
    /// <summary>
    /// Uses the singular caption only when exactly one of the three checks is enabled. With zero,
    /// two or three enabled, it uses the plural.
    /// </summary>
    public static string GetSaveStrategyCaption(SybefenCriticalPricingOptionsViewModel options)
    {
        return new[]
            {
                options.IncludeCost,
                options.IncludeMap,
                options.IncludeImap
            }.Count(x => x) == 1
            ? "Save as Strategy"
            : "Save as Strategies";
    }
    public static void PopulateCriticalPricingReasons(List<mainTable> items, SybefenCriticalPricingOptionsViewModel options)
    {
        bool useFuturePrice = options.UseFuturePrice;
        string priceLabel = useFuturePrice ? "FP" : "CP";

        foreach (mainTable item in items)
        {
            // The chosen price (future or current) must have a value on every item, or .Value
            // throws.
            decimal price = Math.Round(useFuturePrice ? item.FuturePrice!.Value : item.CurrentPrice!.Value, 2);
            var reasons = new List<string>();

            // A null or zero Cost fails the "> 0" test first, so the !.Value after it runs only
            // when Cost is set.
            if (options.IncludeCost && item.Cost > 0 && MatchesOperator(price, (decimal)item.Cost!.Value, options.CostComparison.SqlOperator))
            {
                reasons.Add($"{priceLabel} {options.CostComparison.SqlOperator} Cost");
            }

            if (options.IncludeMap && item.Sybefen_MapPriceAmt > 0 && MatchesOperator(price, item.Sybefen_MapPriceAmt!.Value, options.MapComparison.SqlOperator))
            {
                reasons.Add($"{priceLabel} {options.MapComparison.SqlOperator} MAP");
            }

            if (options.IncludeImap && item.Sybefen_ImapPriceAmt > 0 && MatchesOperator(price, item.Sybefen_ImapPriceAmt!.Value, options.ImapComparison.SqlOperator))
            {
                reasons.Add($"{priceLabel} {options.ImapComparison.SqlOperator} IMAP");
            }

            // Example: a current price below cost and different from MAP gives "CP < Cost, CP <>
            // MAP". An item that matches nothing gets an empty string.
            item.CompMemo = string.Join(", ", reasons);
        }
    }

    /// <summary>
    /// Only "&lt;", "&gt;", "&lt;&gt;" and "=" are recognized. Any other operator never matches.
    /// </summary>
    public static bool MatchesOperator(decimal left, decimal right, string op) => op switch
    {
        "<" => left < right,
        ">" => left > right,
        "<>" => left != right,
        "=" => left == right,
        _ => false
    };
    public static string BuildCriticalPricingWhereClause(SybefenCriticalPricingOptionsViewModel options)
    {
        return $"WHERE {BuildCriticalPricingPredicate(options)}";
    }

    /// <summary>
    /// Unlike the in-memory check, this predicate also requires the price to be above zero and
    /// VendorOwned to equal 'VEND'. The enabled checks are joined with OR. Example: with current
    /// price and cost "&lt;" only, it yields "ISNULL(CurrentPrice, 0) &gt; 0 AND VendorOwned =
    /// 'VEND' AND ((ISNULL(Cost, 0) &gt; 0 AND ROUND(CurrentPrice, 2) &lt; Cost))".
    /// </summary>
    public static string BuildCriticalPricingPredicate(SybefenCriticalPricingOptionsViewModel options)
    {
        var priceColumn = options.UseFuturePrice ? "FuturePrice" : "CurrentPrice";
        var comparisonClauses = new List<string>();

        if (options.IncludeCost)
        {
            var comparisonOp = options.CostComparison.SqlOperator;
            comparisonClauses.Add($"(ISNULL(Cost, 0) > 0 AND ROUND({priceColumn}, 2) {comparisonOp} Cost)");
        }

        if (options.IncludeMap)
        {
            var comparisonOp = options.MapComparison.SqlOperator;
            comparisonClauses.Add($"(ISNULL(Sybefen_MapPriceAmt, 0) > 0 AND ROUND({priceColumn}, 2) {comparisonOp} Sybefen_MapPriceAmt)");
        }

        if (options.IncludeImap)
        {
            var comparisonOp = options.ImapComparison.SqlOperator;
            comparisonClauses.Add($"(ISNULL(Sybefen_ImapPriceAmt, 0) > 0 AND ROUND({priceColumn}, 2) {comparisonOp} Sybefen_ImapPriceAmt)");
        }

        var condition = new StringBuilder();
        condition.AppendLine($"ISNULL({priceColumn}, 0) > 0");
        condition.AppendLine("  AND VendorOwned = 'VEND'");
        condition.Append("  AND (");
        condition.Append(string.Join(" OR ", comparisonClauses));
        condition.Append(')');

        return condition.ToString();
    }

}
