/*
 * Converts MarginCostBasis values to upper-case text tokens and parses those tokens back into
 * values.
 */
namespace AlveTro.Common.Enums;

public static class MarginCostBasisExtensions
{
    /// <summary>
    /// Any value without an arm, such as Default, yields an empty string.
    /// </summary>
    public static string ToToken(this MarginCostBasis basis) => basis switch
    {
        MarginCostBasis.Cost => "COST",
        MarginCostBasis.Cost2 => "COST2",
        MarginCostBasis.ReplacementCost => "REPLACEMENTCOST",
        MarginCostBasis.AverageCost => "AVERAGECOST",
        MarginCostBasis.MfgCost => "MFGCOST",
        _ => string.Empty
    };

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " cost2 " gives Cost2; null, blank or
    /// unknown text gives Default.
    /// </summary>
    public static MarginCostBasis FromToken(string? token) => (token ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "COST" => MarginCostBasis.Cost,
        "COST2" => MarginCostBasis.Cost2,
        "REPLACEMENTCOST" => MarginCostBasis.ReplacementCost,
        "AVERAGECOST" => MarginCostBasis.AverageCost,
        "MFGCOST" => MarginCostBasis.MfgCost,
        _ => MarginCostBasis.Default
    };
}
