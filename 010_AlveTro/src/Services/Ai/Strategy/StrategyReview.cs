namespace AlveTro.Services.Ai.Strategy;

/// <summary>
/// The deterministic, arithmetic-only input to the strategy review. Raw tier counts are
/// carried along so the review can derive its own intermediate ratios rather than being
/// handed opaque floats.
/// </summary>
public sealed record StrategyReviewInput(
    string StrategyName,
    IReadOnlyList<ReviewStep> Steps,
    IReadOnlyDictionary<string, long> UnitsByRule,
    long TotalUnits,
    long TotalItems,
    long CoveredItems,
    IReadOnlyDictionary<string, int> PricePointsByScheme,
    int RawExceptionCount,
    long TotalNonVendorUnits,
    long CoveredNonVendorUnits,
    int VendorDefaultPricePoints)
{
    /// <summary>
    /// The sum of the units across every rule in <see cref="UnitsByRule"/>. Computed rather
    /// than stored so it cannot drift from <see cref="UnitsByRule"/>.
    /// </summary>
    public long CoveredUnits =>
        UnitsByRule.Values.Sum();
}

/// <summary>
/// The strategy score, with every sub-score exposed alongside the composite.
/// </summary>
/// <param name="HygieneModifier">
/// The master hygiene modifier, carried as a value of its own next to <see cref="Composite" />.
/// </param>
public sealed record StrategyReview(
    string StrategyName,
    decimal Composite,
    decimal Coverage,
    decimal Rounding,
    decimal NonVendor,
    decimal Exceptions,
    decimal Variability,
    decimal HygieneModifier,
    decimal CoverageVolRatio,
    decimal CoverageItemRatio,
    decimal RoundingReach,
    decimal RoundingTightness,
    decimal NonVendorRatio,
    decimal ExceptionVolShare,
    decimal VariabilityHnorm,
    bool VolumeBlind,
    IReadOnlyList<string> HygieneFlags
    );
