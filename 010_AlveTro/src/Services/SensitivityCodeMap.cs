namespace AlveTro.Services;

/// <summary>
/// Vendor → score map for SKU price/pricing codes. Higher = more sensitive.
/// SYBEFEN uses single-letter pricing strategies and DRAVEZA single-letter price codes.
/// </summary>
public static class SensitivityCodeMap
{
    /// <summary>SYBEFEN Pricing Strategy codes.</summary>
    public static readonly IReadOnlyDictionary<string, decimal> Sybefen = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
    {
        ["S"] = 100m,
        ["C"] = 75m,
        ["N"] = 50m,
        ["B"] = 25m
    };

    /// <summary>SYBEFEN masking: B = Not Sensitive. Everything outside S/C/N/B (blank/X) is unassigned.</summary>
    public static readonly IReadOnlySet<string> SybefenBlind = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "B" };
    /// <summary>
    /// Codes between the blind and sensitive sets, such as C and N, count toward the score and
    /// coverage but toward neither share.
    /// </summary>
    public static readonly IReadOnlySet<string> SybefenSensitive = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "S" };

    /// <summary>DRAVEZA PriceCode: A (Secret)–E (Not Printed on Tag).</summary>
    public static readonly IReadOnlyDictionary<string, decimal> Draveza = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase)
    {
        ["A"] = 100m,
        ["B"] = 75m,
        ["C"] = 50m,
        ["D"] = 25m,
        ["E"] = 25m
    };

    /// <summary>DRAVEZA masking: D = Phone Book, E = Not Printed on Tag. A = Secret.</summary>
    public static readonly IReadOnlySet<string> DravezaBlind = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "D", "E" };
    /// <summary>
    /// The blind and sensitive sets must be subsets of the score map's keys. Their units are
    /// counted out of AssignedUnits, so a code outside the map could push a share above 100%.
    /// </summary>
    public static readonly IReadOnlySet<string> DravezaSensitive = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "A" };
}

/// <summary>
/// Units-weighted aggregate of the vendor sensitivity scores. Every grain
/// (store/dept/class, dept/class, …) is the same weighted mean, so parent values
/// equal the mean of their children by construction.
/// </summary>
public class SensitivityAggregate
{
    public int SkuCount { get; set; }
    public decimal TotalUnits { get; set; }
    public decimal AssignedUnits { get; set; }
    public decimal WeightedScoreUnits { get; set; }
    public decimal BlindUnits { get; set; }
    public decimal SensitiveUnits { get; set; }

    public void Add(SensitivityAggregate other)
    {
        // Every field is a plain sum. That is what lets any grain be built by adding leaves in any
        // order.
        SkuCount += other.SkuCount;
        TotalUnits += other.TotalUnits;
        AssignedUnits += other.AssignedUnits;
        WeightedScoreUnits += other.WeightedScoreUnits;
        BlindUnits += other.BlindUnits;
        SensitiveUnits += other.SensitiveUnits;
    }
}

public static class SensitivityMath
{
    /// <summary>Units-weighted sensitivity score; null when no units are assigned.</summary>
    public static decimal? Score(SensitivityAggregate agg) =>
        agg.AssignedUnits <= 0 ? null : Math.Round(agg.WeightedScoreUnits / agg.AssignedUnits, 1, MidpointRounding.AwayFromZero);

    /// <summary>Share of assigned units that are masking/blind — the risk lives here.</summary>
    public static decimal? BlindShare(SensitivityAggregate agg) =>
        agg.AssignedUnits <= 0 ? null : agg.BlindUnits / agg.AssignedUnits;

    /// <summary>Share of assigned units already marked sensitive.</summary>
    public static decimal? SensitiveShare(SensitivityAggregate agg) =>
        agg.AssignedUnits <= 0 ? null : agg.SensitiveUnits / agg.AssignedUnits;

    /// <summary>Share of units that carry an assigned vendor code at all.</summary>
    public static decimal? Coverage(SensitivityAggregate agg) =>
        agg.TotalUnits <= 0 ? null : agg.AssignedUnits / agg.TotalUnits;
}
