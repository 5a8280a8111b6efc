/*
 * Fits a per-segment log-linear price curve, ln(price) = intercept + slope × ln(cost), from
 * vendor-priced rows and projects its effect on prices and margins. FitSegmentEquation turns
 * qualifying rows into log-space points with volume weights. It passes them to
 * FitWeightedLinearRegression and derives per-strategy multipliers and boundary margins, returning
 * a model or null when too few rows qualify. AnalyzeSegment applies a model, or a fallback model,
 * to every row of one segment. BuildEvaluationSummary then rolls per-SKU results and segment
 * results into totals, margins and basis-point changes.
 */
using AlveTro.Common.Models.PricingEquation;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Core analysis engine that fits log-linear pricing equations to item segments
/// and applies them to compute adjusted prices.
/// </summary>
public class PricingEquationAnalysisEngine
{
    private readonly ILogger<PricingEquationAnalysisEngine> _logger;

    public PricingEquationAnalysisEngine(ILogger<PricingEquationAnalysisEngine> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Fits a log-linear regression equation to a set of data points.
    /// ln(Price) = Intercept + Slope * ln(Cost)
    /// Uses weighted least-squares (weights = Cost × Last12).
    /// </summary>
    /// <param name="dataRows">Training data for this segment</param>
    /// <param name="segmentField">Field name being segmented</param>
    /// <param name="segmentValue">The segment value for this equation</param>
    /// <param name="anchorPriceLevel">Anchor price level code</param>
    /// <param name="minSampleSize">Minimum vendor-priced SKUs required</param>
    public PricingEquationModel? FitSegmentEquation(
        IReadOnlyList<PricingEquationDataRow> dataRows,
        string segmentField,
        string segmentValue,
        string anchorPriceLevel,
        int minSampleSize = 20)
    {
        // Filter to vendor-priced items only (training data)
        var vendorItems = dataRows
            .Where(r => r.IsVendorItem && r.Cost > 0 && r.AnchorPrice > 0)
            .ToList();

        // Only rows with positive cost and anchor price count toward the threshold, so a segment
        // with many zero-cost or non-vendor rows can still be skipped.
        if (vendorItems.Count < minSampleSize)
        {
            _logger.LogDebug("Segment {SegmentValue} has only {Count} vendor-priced SKUs (min {Min}), skipping",
                segmentValue, vendorItems.Count, minSampleSize);
            return null;
        }

        // n is at least minSampleSize here, so the regression normally gets enough points; a
        // minSampleSize of 0 or 1 can still let fewer than two through.
        var n = vendorItems.Count;

        // Prepare arrays for log-linear regression
        var logCosts = new double[n];
        var logPrices = new double[n];
        var weights = new double[n];

        for (var i = 0; i < n; i++)
        {
            // Logs are safe because the filter above kept only positive Cost and AnchorPrice.
            logCosts[i] = Math.Log((double)vendorItems[i].Cost);
            logPrices[i] = Math.Log((double)vendorItems[i].AnchorPrice);

            // Weight = annual cost sold — ensures high-volume items anchor the curve
            weights[i] = (double)vendorItems[i].Cost * Math.Max((double)vendorItems[i].Last12, 0.1);
        }

        // Weighted least squares regression
        var (intercept, slope, rSquared) = FitWeightedLinearRegression(logCosts, logPrices, weights);

        _logger.LogInformation(
            "Segment {Segment}: Intercept={Intercept:F4}, Slope={Slope:F4}, R²={R2:F4}, N={N}",
            segmentValue, intercept, slope, rSquared, n);

        // Compute sensitivity-level multipliers (ratio of actual price to fitted price, by strategy)
        var sensitivityMultipliers = ComputeSensitivityMultipliers(vendorItems, intercept, slope);

        // Cost bounds come from the training rows only, so they describe the range the curve was
        // fitted on.
        var minCost = vendorItems.Min(r => r.Cost);
        var maxCost = vendorItems.Max(r => r.Cost);

        // Compute implied margins at boundaries
        var fittedPriceMin = (decimal)(Math.Exp(intercept) * Math.Pow((double)minCost, slope));
        // Fitted price is e^intercept × cost^slope; for example intercept 0.5, slope 0.9 and cost
        // 10 gives 1.6487 × 7.943 ≈ 13.10, so the implied margin below is 1 − 10/13.10 ≈ 0.237.
        var fittedPriceMax = (decimal)(Math.Exp(intercept) * Math.Pow((double)maxCost, slope));

        return new PricingEquationModel
        {
            SegmentField = segmentField,
            SegmentValue = segmentValue,
            AnchorPriceLevel = anchorPriceLevel,
            Intercept = intercept,
            Slope = slope,
            RSquared = rSquared,
            SampleSize = n,
            SensitivityMultipliers = sensitivityMultipliers,
            MinCost = minCost,
            MaxCost = maxCost,
            ImpliedMarginAtMinCost = fittedPriceMin > 0 ? 1m - minCost / fittedPriceMin : 0,
            ImpliedMarginAtMaxCost = fittedPriceMax > 0 ? 1m - maxCost / fittedPriceMax : 0,
            FittedDate = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Analyzes how applying the fitted equation to all items in a segment would change prices,
    /// sittings, and annual impact.
    /// </summary>
    public SegmentAnalysisResult AnalyzeSegment(
        IReadOnlyList<PricingEquationDataRow> dataRows,
        PricingEquationModel? equation,
        PricingEquationModel? fallbackEquation)
    {
        // The counts are taken over every row before any filtering, so they describe the whole
        // segment even when no equation is applied.
        var result = new SegmentAnalysisResult
        {
            TotalSkus = dataRows.Count,
            VendorPricedSkus = dataRows.Count(r => r.IsVendorItem && r.AnchorPrice > 0),
            NonVendorSkus = dataRows.Count(r => !r.IsVendorItem),
            ZeroSalesSkus = dataRows.Count(r => r.Last12 == 0),
            ZeroCostSkus = dataRows.Count(r => r.Cost <= 0),
            HasSufficientData = equation != null
        };

        // With no rows the result keeps only zero counts and no SegmentValue, equation or
        // projections.
        if (dataRows.Count == 0) return result;

        // The segment label is read from the first row on the assumption that all rows share it.
        result.SegmentValue = dataRows[0].SegmentValue;

        // Compute current margin from actuals
        var totalCost = 0m;
        var totalSales = 0m;

        // Sensitivity-based cost categorization
        var blindCost = 0m;
        var nonCompCost = 0m;
        var competitiveCost = 0m;
        var sensitiveCost = 0m;
        var otherCost = 0m;

        foreach (var row in dataRows)
        {
            // Mix shares use cost × max(Last12, 0.1), so items with no sales still carry a small
            // share, while the margin totals below use raw Last12 and ignore them.
            var costWeight = row.Cost * Math.Max(row.Last12, 0.1m);
            totalCost += row.Cost * row.Last12;
            totalSales += row.CurrentPrice * row.Last12;

            // Categorize by item sensitivity code (from PricingStrategy)
            switch (row.PricingStrategy.ToUpperInvariant())
            {
                // Codes are matched after upper-casing, so "b" and "B" fall in the same bucket;
                // any code not listed lands in otherCost.
                case "B" or "X" or "Z": // Blind, Exception, No-Stock
                    blindCost += costWeight;
                    break;
                case "N": // Non-Comparable
                    nonCompCost += costWeight;
                    break;
                case "C": // Competitive
                    competitiveCost += costWeight;
                    break;
                case "S": // Sensitive
                    sensitiveCost += costWeight;
                    break;
                default:
                    otherCost += costWeight;
                    break;
            }
        }

        // The five buckets cover every row, so the Pct values below sum to 1 whenever totalWeight
        // is positive.
        var totalWeight = blindCost + nonCompCost + competitiveCost + sensitiveCost + otherCost;

        result.TotalAnnualCostSold = totalCost;
        result.TotalAnnualSales = totalSales;
        // Margin is 1 − cost/sales over annual units; for example cost 600 and sales 1000 give
        // 0.40.
        result.CurrentWeightedMargin = totalSales > 0 ? 1m - (totalCost / totalSales) : 0;

        if (totalWeight > 0)
        {
            result.PctBlind = blindCost / totalWeight;
            result.PctNonComp = nonCompCost / totalWeight;
            result.PctCompetitive = competitiveCost / totalWeight;
            result.PctSensitive = sensitiveCost / totalWeight;
            result.PctOther = otherCost / totalWeight;
        }

        // The segment's own equation wins; the fallback is used only when that is null, and
        // UsedFallback records exactly that case.
        var activeEquation = equation ?? fallbackEquation;
        result.FittedEquation = activeEquation;
        result.UsedFallback = equation == null && fallbackEquation != null;

        if (activeEquation == null) return result;

        // Apply equation to all items
        var projectedTotalSales = 0m;

        foreach (var row in dataRows)
        {
            // Rows without a positive cost or current price are not priced and add nothing to the
            // counts, the impact or the projected sales.
            if (row.Cost <= 0 || row.CurrentPrice <= 0) continue;

            var adjustedPrice = activeEquation.PredictPrice(row.Cost, row.PricingStrategy);
            var priceChange = adjustedPrice - row.CurrentPrice;

            // Changes smaller than one cent in either direction count as unchanged, yet their
            // small change is still added to the annual impact.
            if (Math.Abs(priceChange) < 0.01m)
                result.SkusUnchanged++;
            else if (priceChange > 0)
                result.SkusWithIncrease++;
            else
                result.SkusWithDecrease++;

            result.TotalAnnualImpact += priceChange * row.Last12;
            projectedTotalSales += adjustedPrice * row.Last12;
        }

        result.ProjectedAnnualSales = projectedTotalSales;
        // The change is the projected margin minus the current one, both over the same totalCost;
        // for example cost 600, current sales 1000 and projected 1100 give (1 − 600/1100) − 0.40 ≈
        // 0.0545.
        result.ProjectedMarginChange = projectedTotalSales > 0
            ? 1m - (totalCost / projectedTotalSales) - result.CurrentWeightedMargin
            : 0;

        return result;
    }

    /// <summary>
    /// Builds the overall evaluation summary from individual segment analyses.
    /// </summary>
    public PricingEquationEvaluationSummary BuildEvaluationSummary(
        IReadOnlyList<SegmentAnalysisResult> segmentResults,
        IReadOnlyList<PricingEquationSkuResult> skuResults)
    {
        var summary = new PricingEquationEvaluationSummary
        {
            TotalSkusAnalyzed = skuResults.Count,
            SkusWithIncrease = skuResults.Count(r => r.AdjustedPrice > r.CurrentPrice + 0.01m),
            SkusWithDecrease = skuResults.Count(r => r.AdjustedPrice < r.CurrentPrice - 0.01m),
            VendorSkusAligned = skuResults.Count(r => r.IsVendorItem &&
                Math.Abs(r.AdjustedPrice - r.AnchorPrice) < 0.50m),
            NonVendorSkusPriced = skuResults.Count(r => !r.IsVendorItem && r.AdjustedPrice > 0)
        };
        // Unchanged is the remainder, so it holds every SKU whose adjusted price lies within one
        // cent of the current price, boundaries included.
        summary.SkusUnchanged = summary.TotalSkusAnalyzed - summary.SkusWithIncrease - summary.SkusWithDecrease;

        // Price change averages
        var increases = skuResults.Where(r => r.AdjustedPrice > r.CurrentPrice + 0.01m).ToList();
        var decreases = skuResults.Where(r => r.AdjustedPrice < r.CurrentPrice - 0.01m).ToList();
        // Both averages are positive amounts: the decrease average measures how far prices fall,
        // not a signed change.
        summary.AverageIncreaseAmount = increases.Count > 0 ? increases.Average(r => r.AdjustedPrice - r.CurrentPrice) : 0;
        summary.AverageDecreaseAmount = decreases.Count > 0 ? decreases.Average(r => r.CurrentPrice - r.AdjustedPrice) : 0;

        // Financial aggregations
        summary.TotalAnnualImpact = skuResults.Sum(r => r.AnnualImpact);

        var currentTotalCost = skuResults.Sum(r => r.Cost * r.Last12);
        var currentTotalSales = skuResults.Sum(r => r.CurrentPrice * r.Last12);
        var projectedTotalSales = skuResults.Sum(r => r.AdjustedPrice * r.Last12);

        // Projected margin keeps current cost and only swaps sales for adjusted prices, so it
        // reflects price changes alone.
        summary.CurrentSittingMargin = currentTotalSales > 0 ? 1m - (currentTotalCost / currentTotalSales) : 0;
        summary.ProjectedSittingMargin = projectedTotalSales > 0 ? 1m - (currentTotalCost / projectedTotalSales) : 0;
        // The margin difference is expressed in basis points; for example 0.30 rising to 0.32
        // gives 200.
        summary.MarginBasisPointChange = (summary.ProjectedSittingMargin - summary.CurrentSittingMargin) * 10000;

        // Impact by sensitivity
        foreach (var group in skuResults.GroupBy(r => r.SensitivityCode))
        {
            // Each distinct SensitivityCode gets one entry with the summed annual impact of its
            // SKUs.
            summary.ImpactBySensitivity[group.Key] = group.Sum(r => r.AnnualImpact);
        }

        // Per-segment summaries
        summary.SegmentSummaries = segmentResults.Select(s => new SegmentEvaluationSummary
        {
            SegmentValue = s.SegmentValue,
            SegmentDescription = s.SegmentDescription,
            TotalSkus = s.TotalSkus,
            SkusWithIncrease = s.SkusWithIncrease,
            SkusWithDecrease = s.SkusWithDecrease,
            TotalAnnualImpact = s.TotalAnnualImpact,
            CurrentWeightedMargin = s.CurrentWeightedMargin,
            ProjectedWeightedMargin = s.CurrentWeightedMargin + s.ProjectedMarginChange,
            RSquared = s.FittedEquation?.RSquared ?? 0
        }).ToList();

        return summary;
    }

    // ==================== MATH HELPERS ====================

    /// <summary>
    /// Weighted least squares linear regression.
    /// Returns (intercept, slope, rSquared).
    /// </summary>
    private static (double intercept, double slope, double rSquared) FitWeightedLinearRegression(
        double[] x, double[] y, double[] weights)
    {
        // The closed-form weighted least-squares solution needs only the five weighted sums
        // gathered in the loop below.
        var n = x.Length;
        // With fewer than two points, and also when the denominator below is near zero, it returns
        // intercept 0 and slope 1. In log space that means fitted price e^0 × cost^1, which is
        // just the cost.
        if (n < 2) return (0, 1, 0);

        // Weighted sums
        double sumW = 0, sumWX = 0, sumWY = 0, sumWXX = 0, sumWXY = 0;
        for (var i = 0; i < n; i++)
        {
            var w = weights[i];
            sumW += w;
            sumWX += w * x[i];
            sumWY += w * y[i];
            sumWXX += w * x[i] * x[i];
            sumWXY += w * x[i] * y[i];
        }

        // The denominator is zero when every x value is the same, for example when all training
        // items share one cost, because no slope can be estimated then.
        var denominator = sumW * sumWXX - sumWX * sumWX;
        if (Math.Abs(denominator) < 1e-12)
            return (0, 1, 0);

        var slope = (sumW * sumWXY - sumWX * sumWY) / denominator;
        // Dividing by sumW relies on positive weights, which FitSegmentEquation ensures through
        // positive cost and a Last12 floor of 0.1.
        var intercept = (sumWY - slope * sumWX) / sumW;

        // Weighted R²
        var ssResidual = 0.0;
        var ssTotal = 0.0;
        var yWeightedMean = sumWY / sumW;

        for (var i = 0; i < n; i++)
        {
            var predicted = intercept + slope * x[i];
            ssResidual += weights[i] * (y[i] - predicted) * (y[i] - predicted);
            ssTotal += weights[i] * (y[i] - yWeightedMean) * (y[i] - yWeightedMean);
        }

        // R² is clamped at zero and is 0 when all y values equal their weighted mean, so it always
        // lies in 0–1.
        var rSquared = ssTotal > 0 ? Math.Max(0, 1 - ssResidual / ssTotal) : 0;

        return (intercept, slope, rSquared);
    }

    /// <summary>
    /// Compute sensitivity-level multipliers as the median ratio of
    /// actual price to fitted price for each sensitivity type.
    /// </summary>
    private static Dictionary<string, double> ComputeSensitivityMultipliers(
        IReadOnlyList<PricingEquationDataRow> trainingData,
        double intercept,
        double slope)
    {
        // Keys are upper-cased strategy codes; a blank code is dropped, and a group that yields no
        // ratios gets no entry.
        var multipliers = new Dictionary<string, double>();

        foreach (var group in trainingData
            .GroupBy(r => r.PricingStrategy.ToUpperInvariant())
            .Where(g => !string.IsNullOrEmpty(g.Key)))
        {
            var ratios = new List<double>();

            foreach (var row in group)
            {
                if (row.Cost <= 0 || row.AnchorPrice <= 0) continue;

                // This uses the same curve as the boundary margins, so a ratio of 1.0 means the
                // anchor price sits exactly on the fitted line.
                var fittedPrice = Math.Exp(intercept) * Math.Pow((double)row.Cost, slope);
                if (fittedPrice > 0)
                {
                    ratios.Add((double)row.AnchorPrice / fittedPrice);
                }
            }

            // Groups with at least three ratios use the median; for example ratios 0.9, 1.0 and
            // 1.6 give 1.0 where the mean would be 1.17. Groups with one or two ratios fall back
            // to the mean.
            if (ratios.Count >= 3)
            {
                // Use median for robustness against outliers
                multipliers[group.Key] = Median(ratios);
            }
            else if (ratios.Count > 0)
            {
                multipliers[group.Key] = ratios.Average();
            }
        }

        return multipliers;
    }

    /// <summary>
    /// Sorts a copy, so the caller's list keeps its order; it is called only with at least three
    /// values.
    /// </summary>
    private static double Median(List<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        var count = sorted.Count;
        var mid = count / 2;
        // For odd counts this takes the middle value, so [5, 1, 3] gives 3. For even counts it
        // averages the two middle values, so [3, 1, 2, 4] gives (2 + 3) / 2 = 2.5.
        return count % 2 != 0 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2.0;
    }
}
