/*
 * Immutable records: a frontier point pairs a price-change count with the margin and profit after
 * them, and an opportunity bundles a named plan with its decisions and optional flags set through
 * init.
 */
using System.Collections.Generic;

namespace AlveTro.Common.Services.ObriTo;

public sealed record CyrevoFrontierPoint(int PriceChanges, decimal MarginAfter, decimal GrossProfitAfter, decimal GrossProfitPerChange);

public sealed record CyrevoDecision(
    CyrevoAwarenessGroup Group,
    bool? LowPrice,
    int Depth,
    string? Code,
    string? Description,
    string? Parent,
    int SellingItems,
    int VendorItems,
    CyrevoLeverChoice Choice,
    int PriceChanges,
    decimal GrossProfitChange);

public sealed record CyrevoOpportunity(string Name, string Description, CyrevoPlan Plan, IReadOnlyList<CyrevoDecision> Decisions)
{
    /// <summary>
    /// Read straight from Plan rather than stored, so it always matches the plan's outcome.
    /// </summary>
    public CyrevoOutcome Outcome => Plan.Outcome;

    public bool ClosestToGoals { get; init; }

    public string? Why { get; init; }

    internal CyrevoLeverChoice[]? Choice { get; init; }

    internal bool[]? Active { get; init; }

    public int MergedDecisions { get; init; }
}
