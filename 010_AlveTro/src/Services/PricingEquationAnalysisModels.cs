namespace AlveTro.Common.Models.PricingEquation;

/// <summary>
/// One SKU row read for a pricing-equation analysis (see the analysis SQL's column aliases):
/// its segment, cost, current and anchor prices, last-12-month units, sensitivity code
/// (PricingStrategy) and whether the vendor prices it.
/// </summary>
public class PricingEquationDataRow
{
    public string SKU { get; set; } = string.Empty;
    public string StoreNumber { get; set; } = string.Empty;
    public string SegmentValue { get; set; } = string.Empty;
    public decimal Cost { get; set; }
    public decimal CurrentPrice { get; set; }
    public decimal AnchorPrice { get; set; }
    public decimal Last12 { get; set; }
    public string PricingStrategy { get; set; } = string.Empty;
    public bool IsVendorItem { get; set; }
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// How one segment looks today and what applying its fitted (or the fallback) equation would do.
/// Percentages and margins are fractions (0.40 = 40%).
/// </summary>
public class SegmentAnalysisResult
{
    public string SegmentField { get; set; } = string.Empty;
    public string SegmentValue { get; set; } = string.Empty;
    public string SegmentDescription { get; set; } = string.Empty;

    public int TotalSkus { get; set; }
    public int VendorPricedSkus { get; set; }
    public int NonVendorSkus { get; set; }
    public int ZeroSalesSkus { get; set; }
    public int ZeroCostSkus { get; set; }
    public bool HasSufficientData { get; set; }

    public decimal TotalAnnualCostSold { get; set; }
    public decimal TotalAnnualSales { get; set; }
    public decimal CurrentWeightedMargin { get; set; }

    public decimal PctBlind { get; set; }
    public decimal PctNonComp { get; set; }
    public decimal PctCompetitive { get; set; }
    public decimal PctSensitive { get; set; }
    public decimal PctOther { get; set; }

    public PricingEquationModel? FittedEquation { get; set; }
    public bool UsedFallback { get; set; }

    public int SkusUnchanged { get; set; }
    public int SkusWithIncrease { get; set; }
    public int SkusWithDecrease { get; set; }
    public decimal TotalAnnualImpact { get; set; }
    public decimal ProjectedAnnualSales { get; set; }
    public decimal ProjectedMarginChange { get; set; }
}

/// <summary>The whole analysis in figures: counts, average changes, impact and the sitting margins.</summary>
public class PricingEquationEvaluationSummary
{
    public int TotalSkusAnalyzed { get; set; }
    public int SkusWithIncrease { get; set; }
    public int SkusWithDecrease { get; set; }
    public int SkusUnchanged { get; set; }
    public int VendorSkusAligned { get; set; }
    public int NonVendorSkusPriced { get; set; }

    public decimal AverageIncreaseAmount { get; set; }
    public decimal AverageDecreaseAmount { get; set; }
    public decimal TotalAnnualImpact { get; set; }

    public decimal CurrentSittingMargin { get; set; }
    public decimal ProjectedSittingMargin { get; set; }
    public decimal MarginBasisPointChange { get; set; }

    /// <summary>Annual impact per sensitivity code.</summary>
    public Dictionary<string, decimal> ImpactBySensitivity { get; set; } = new();

    public List<SegmentEvaluationSummary> SegmentSummaries { get; set; } = new();
}

/// <summary>One segment's line of the evaluation summary.</summary>
public class SegmentEvaluationSummary
{
    public string SegmentValue { get; set; } = string.Empty;
    public string SegmentDescription { get; set; } = string.Empty;
    public int TotalSkus { get; set; }
    public int SkusWithIncrease { get; set; }
    public int SkusWithDecrease { get; set; }
    public decimal TotalAnnualImpact { get; set; }
    public decimal CurrentWeightedMargin { get; set; }
    public decimal ProjectedWeightedMargin { get; set; }
    public double RSquared { get; set; }
}
