namespace AlveTro.Common.Services.ObriTo;

/// <summary>A complete, simulated pricing plan.</summary>
/// <remarks>
/// <para>
/// A plan carries its own envelope (<see cref="BaseLevel"/>), its own constraints
/// (<see cref="DepartmentSteps"/>, <see cref="NoDecreases"/>, <see cref="AwarenessUplift"/>),
/// and its own copy of the steps.
/// </para>
/// <para><see cref="Outcome"/> is what the plan produces.</para>
/// </remarks>
public sealed record CyrevoPlan(
    string Name,
    CyrevoCandidate BaseLevel,
    /// <summary>
    /// Confine every step to a single department: nothing in a department the candidate
    /// doesn't touch.
    /// </summary>
    bool DepartmentSteps,
    /// <summary>No decrease-only steps.</summary>
    bool NoDecreases,
    /// <summary>The awareness uplift of a departed-dollar re-append.</summary>
    bool AwarenessUplift,
    IReadOnlyList<CyrevoStep> Steps,
    CyrevoOutcome Outcome)
{
    /// <summary>Who wrote this plan's steps.</summary>
    public string DecidedBy { get; init; }
}

/// <summary>What a simulated plan produces — the panel's four boxes, computed rather than typed.</summary>
public sealed record CyrevoOutcome(
    decimal SalesBefore,
    decimal SalesAfter,
    decimal GrossProfitBefore,
    decimal GrossProfitAfter,
    decimal MarginBefore,
    decimal MarginAfter,
    /// <summary>Items marked up.</summary>
    int IncreaseItems,
    /// <summary>Dollars per year.</summary>
    decimal IncreaseDollars,
    int DecreaseItems,
    decimal DecreaseDollars,
    /// <summary>Percent of the file changed.</summary>
    decimal ChangedUnitShare,
    /// <summary>Percent of the applied increases that are unit-sensitive.</summary>
    decimal SensitiveIncreaseShare,
    /// <summary>
    /// The file the shares are measured against — the vendor items given to the planner.
    /// Zero before the file is seen.
    /// </summary>
    int VendorItems)
{
    /// <summary>Net annual margin dollars.</summary>
    public decimal AnnualDollars => IncreaseDollars - DecreaseDollars;

    /// <summary>The items actually moved: increases + decreases.</summary>
    public int PriceChanges => IncreaseItems + DecreaseItems;

    /// <summary>Share of the file changed.</summary>
    public decimal ChangedShare => VendorItems <= 0 ? 0m : (decimal)PriceChanges / VendorItems;

    /// <summary>Margin change in points (after − before).</summary>
    public decimal MarginChange => MarginAfter - MarginBefore;
}
