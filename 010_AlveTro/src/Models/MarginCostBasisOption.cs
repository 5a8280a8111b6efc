/*
 * Pairs a MarginCostBasis value with display text; Create builds an instance whose init-only
 * properties then stay fixed.
 */
using AlveTro.Common.Enums;

namespace AlveTro.Models;

public sealed class MarginCostBasisOption
{
    public string DisplayText { get; init; } = string.Empty;
    public MarginCostBasis Basis { get; init; }

    public static MarginCostBasisOption Create(MarginCostBasis basis, string displayText)
        => new() { Basis = basis, DisplayText = displayText };
}
