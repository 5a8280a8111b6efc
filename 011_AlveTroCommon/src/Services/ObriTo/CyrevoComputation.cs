/*
 * Declares immutable result records for a pricing computation: per-department eligibility with
 * price-change and margin figures per candidate level, ranked sensitivity shares, named steps with
 * an optional lever and depth, and rounding-scheme outcomes.
 */
namespace AlveTro.Common.Services.ObriTo;

public sealed record CyrevoDepartment(
  string Dept,
  string Description,
  int ComparableItems,
  decimal ComparableUnits,
  bool Eligible,
  CyrevoCandidate BestLevel,
  int VendorItems,
  IReadOnlyDictionary<CyrevoCandidate, int> PriceChanges,
  IReadOnlyDictionary<CyrevoCandidate, decimal> MarginAfter,
  CyrevoCandidate? StepLevel,
  string Reason);

public sealed record CyrevoAwarenessRank(
  int Rank,
  string Dept,
  string Description,
  decimal Units,
  decimal SensitivityScore,
  decimal BlindShare,
  decimal SensitiveShare,
  bool UpliftEligible);

public sealed record CyrevoStep(
  CyrevoStepKind Kind,
  string Name,
  CyrevoCandidate Level,
  IReadOnlyList<string> Departments,
  string RuleText)
{
  public CyrevoLeverChoice? Lever { get; init; }

  public int Depth { get; init; }
}

public sealed record CyrevoRoundingOutcome(
  string? Scheme,
  bool Selected,
  int PriceChanges,
  decimal MarginBefore,
  decimal MarginAfter,
  decimal GrossProfitChange)
{
  /// <summary>
  /// A null Scheme is shown under a fixed label instead of an empty name.
  /// </summary>
  public string Name => Scheme ?? "No rounding";
  /// <summary>
  /// Derived, not stored: a margin of 0.30 before and 0.28 after gives -0.02.
  /// </summary>
  public decimal MarginChange => MarginAfter - MarginBefore;
}
