using System.Globalization;

namespace AlveTro.Common.Services.ObriTo;

/// <summary>
/// The pricing lever applied to a whole item set — what the analysis consumes instead of a bare
/// TV level, so a TV+N% choice (live or reloaded from a decision file) shows and saves honestly.
/// </summary>
public readonly record struct CyrevoLeverChoice(CyrevoLever Lever, bool NoDecreases)
{
    /// <summary>
    /// Keep current never changes a price, so "no decreases" is left off its name.
    /// </summary>
    public override string ToString() => CyrevoLevers.DisplayName(Lever)
        + (NoDecreases && Lever != CyrevoLever.KeepCurrent ? ", no decreases" : string.Empty);
}

/// <summary>
/// Pure description of the candidate levers: what each one is called and can act on, decided
/// per awareness group. No I/O — the calculation that runs each candidate is <see cref="ObriToCalculator"/>.
/// </summary>
public static class CyrevoLevers
{
    /// <summary>The +N% uplift a lever adds on top of its level (ADDSUBTRACT PERC).
    /// Levers without an uplift return 0.</summary>
    public static decimal UpliftPercent(CyrevoLever lever) => lever switch
    {
        CyrevoLever.TvLevel2Plus3 => 0.03m,
        CyrevoLever.TvLevel2Plus6 => 0.06m,
        CyrevoLever.TvLevel2Plus10 => 0.10m,
        _ => 0m,
    };

    /// <summary>
    /// Listed in the enum's declared order.
    /// </summary>
    public static readonly CyrevoLever[] All = Enum.GetValues<CyrevoLever>();

    /// <summary>The lever a candidate on this store's ladder is applied as.</summary>
    public static CyrevoLever FromCandidate(CyrevoCandidate c) => c switch
    {
        CyrevoCandidate.TvLevel1 => CyrevoLever.TvLevel1,
        CyrevoCandidate.TvLevel15 => CyrevoLever.TvLevel15,
        CyrevoCandidate.TvLevel2 => CyrevoLever.TvLevel2,
        CyrevoCandidate.DravezaSuggestedRetail => CyrevoLever.SuggestedRetail,
        _ => throw new ArgumentOutOfRangeException(nameof(c)),
    };

    /// <summary>The ladder candidate a lever applies on this store. Any TV+N% lever sits on the
    /// Level 2 candidate; keep current falls back to the store's base.</summary>
    /// <param name="baseLevel">The store's ladder base (DefaultBase) for the keep-current case.</param>
    public static CyrevoCandidate Candidate(CyrevoLever lever, CyrevoCandidate baseLevel) => lever switch
    {
        CyrevoLever.SuggestedRetail => CyrevoCandidate.DravezaSuggestedRetail,
        CyrevoLever.TvLevel1 => CyrevoCandidate.TvLevel1,
        CyrevoLever.TvLevel15 => CyrevoCandidate.TvLevel15,
        CyrevoLever.TvLevel2 or CyrevoLever.TvLevel2Plus3 or CyrevoLever.TvLevel2Plus6 or CyrevoLever.TvLevel2Plus10 => CyrevoCandidate.TvLevel2,
        _ => baseLevel,
    };

    /// <summary>Human-readable name for one candidate, e.g. "Level 2 + 6%".</summary>
    public static string DisplayName(CyrevoLever lever, StoreAssessmentProfile? profile = null)
    {
        // Without a profile the ObriTo vocabulary is used, the same fallback Apply uses.
        profile ??= StoreAssessmentProfile.ObriTo;
        // Uplift levers are named after the profile's top level rather than their own candidate,
        // so they read as "<top level> + N%".
        var pct = UpliftPercent(lever);
        return lever switch
        {
            CyrevoLever.KeepCurrent => "Keep current price",
            _ when pct > 0 => $"{profile.LevelName(profile.TopLevel)} + {pct * 100m:0}%",
            _ => profile.LevelName(Candidate(lever, profile.DefaultBase)),
        };
    }

    /// <summary>Full PriceMethod packs for a rule. Keep current removes the change on its own.
    /// An uplift follows the level with ADDSUBTRACT PERC.</summary>
    public static IReadOnlyList<string> ActionTokens(CyrevoLever lever, StoreAssessmentProfile? profile = null)
    {
        profile ??= StoreAssessmentProfile.ObriTo;
        if (lever == CyrevoLever.KeepCurrent)
            return new[] { "ACTIONLEVEL~REMOVECHANGE" };

        // Keep current resolves to the store's DefaultBase, but it has already returned above, so
        // here the base only matters for levers without an explicit case.
        var levelToken = "ACTIONLEVEL~" + profile.Level(Candidate(lever, profile.DefaultBase)).RuleToken;
        // Example: TvLevel2Plus6 gives "ACTIONADDSUBTRACT~ADDPERC0.06", formatted with the
        // invariant culture so the decimal point does not depend on the machine's locale.
        var pct = UpliftPercent(lever);
        return pct > 0
            ? new[] { levelToken, "ACTIONADDSUBTRACT~ADDPERC" + pct.ToString("0.00", CultureInfo.InvariantCulture) }
            : new[] { levelToken };
    }

    /// <summary>The price a lever puts an item at: keep current → 0 (nothing), a level → that
    /// level's price, an uplift → the level's price × (1 + uplift), rounded to cents.</summary>
    public static decimal Price(CyrevoRow row, CyrevoLever lever)
    {
        // Zero means "no new price", not a free item.
        if (lever is CyrevoLever.KeepCurrent)
            return 0;

        // Every lever other than keep current has an explicit candidate, so the TvLevel15 fallback
        // is never reached from here.
        var basePrice = CyrevoCandidates.Price(row, Candidate(lever, CyrevoCandidate.TvLevel15));
        var pct = UpliftPercent(lever);
        // A zero base price is not uplifted and stays 0. Example: 9.99 at +3% is 10.2897, which
        // rounds to 10.29.
        return basePrice > 0 && pct > 0
            ? Math.Round(basePrice * (1 + pct), 2, MidpointRounding.AwayFromZero)
            : basePrice;
    }

    /// <summary>The four decision rows of the assessment, weakest floor first.</summary>
    public static readonly CyrevoAwarenessGroup[] DecisionGroups =
    {
        CyrevoAwarenessGroup.Sensitive, CyrevoAwarenessGroup.High, CyrevoAwarenessGroup.Moderate, CyrevoAwarenessGroup.Blind,
    };

    /// <summary>Map a shopper-awareness single-letter code onto a row of the four-group decision
    /// ladder, using the profile's classification.</summary>
    public static CyrevoAwarenessGroup Group(char awareness, StoreAssessmentProfile? profile = null)
        => (profile ?? StoreAssessmentProfile.ObriTo).Group(awareness);

    /// <summary>The single-letter codes that map to a group.</summary>
    public static IReadOnlyList<char> Codes(CyrevoAwarenessGroup group, StoreAssessmentProfile? profile = null)
        => (profile ?? StoreAssessmentProfile.ObriTo).Codes(group);

    /// <summary>
    /// Display name for a group, taken from the profile.
    /// </summary>
    public static string GroupName(CyrevoAwarenessGroup group, StoreAssessmentProfile? profile = null)
        => (profile ?? StoreAssessmentProfile.ObriTo).GroupName(group);

    /// <summary>The levers that make sense for a group, ordered for display, strongest last.
    /// Sensitive items can stay (keep current leads) or come down a level; Blind items also get
    /// the +10% uplift when they carry a low price, otherwise up to +3%.</summary>
    /// <param name="baseLevel">The store's ladder base (DefaultBase) from the CVOF.</param>
    /// <param name="profile">The merchandiser's classification — decides the offered levers.</param>
    public static IReadOnlyList<CyrevoLever> Allowed(CyrevoAwarenessGroup group, bool lowPrice, CyrevoCandidate baseLevel,
        StoreAssessmentProfile? profile = null)
    {
        profile ??= StoreAssessmentProfile.ObriTo;
        // The profile's offerable levers without keep current.
        var offered = profile.Levers.Where(l => l != CyrevoLever.KeepCurrent).ToList();
        // IndexOf returns -1 when the base or top lever is not among the profile's offered levers,
        // and the ranges below are computed from these indexes as they stand.
        var baseIdx = offered.IndexOf(FromCandidate(baseLevel));
        var topIdx = offered.IndexOf(FromCandidate(profile.TopLevel));
        var plus3 = offered.IndexOf(CyrevoLever.TvLevel2Plus3);
        var plus10 = offered.IndexOf(CyrevoLever.TvLevel2Plus10);

        // Ranges are inclusive indexes into the offered list. Example: with offered [L1, L1.5, L2,
        // +3, +6, +10] and base L1.5, High gets L1 through L2 and Blind with a low price gets L1.5
        // through +10.
        var (from, to) = group switch
        {
            CyrevoAwarenessGroup.Sensitive => (0, baseIdx),
            CyrevoAwarenessGroup.High => (Math.Max(0, baseIdx - 1), Math.Min(topIdx, baseIdx + 1)),
            CyrevoAwarenessGroup.Moderate => (Math.Max(0, baseIdx - 1), Math.Max(baseIdx, topIdx)),
            CyrevoAwarenessGroup.Blind => (Math.Max(0, baseIdx), Math.Max(baseIdx, lowPrice ? plus10 : plus3)),
            _ => (baseIdx, baseIdx),
        };

        var levers = new List<CyrevoLever>();
        // Only Sensitive is offered keep current, and it is listed ahead of the levels.
        if (group == CyrevoAwarenessGroup.Sensitive)
            levers.Add(CyrevoLever.KeepCurrent);
        // If from is greater than to, the loop adds nothing, so a group can end up with no levers
        // at all, or with only keep current for Sensitive.
        for (var i = from; i <= to; i++)
            levers.Add(offered[i]);
        return levers;
    }
}
