
/*
 * Immutable records carry finished report values: coverage and totals for one run, and how well
 * each candidate level fits.
 */
namespace AlveTro.Common.Services.ObriTo;

/// <summary>Coverage and size of one analysis run.</summary>
public sealed record CyrevoOverview(
    string Scope,
    int Items,
    int InvalidItems,
    int VendorItems,
    int NonVendorItems,
    decimal VendorUnitShare,
    int ConvertedObriToItems,
    int TorlaTecOnlyItems,
    int MatchUnknownItems,
    int NoObriToLevelItems,
    int PackSizeSuspectItems,
    decimal Sales,
    decimal GrossProfit,
    decimal SittingMargin);

/// <summary>How one candidate ObriTo level would fit the category's feed prices.</summary>
public sealed record CyrevoLevelFit(
    CyrevoCandidate Candidate,
    string Name,
    int PriceChanges,
    decimal ChangedShare,
    int Increases,
    int Decreases,
    decimal MarginBefore,
    decimal MarginAfter,
    int ComparableItems,
    decimal AverageGap,
    decimal ExactShare,
    decimal NearShare,
    decimal AboveShare,
    decimal BelowShare,
    bool IsBestFit)
{
    /// <summary>
    /// This is the signed margin difference. For example, a before margin of 0.25 and an after
    /// margin of 0.28 give 0.03, and a negative value means margin falls.
    /// </summary>
    public decimal MarginChange => this.MarginAfter - this.MarginBefore;
}
