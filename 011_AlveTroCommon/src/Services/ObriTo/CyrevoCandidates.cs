
namespace AlveTro.Common.Services.ObriTo;

/// <summary>
/// Display and rule-token helpers for an optimizer candidate's level.
/// Candidate and level identity is data-driven (<see cref="CyrevoCandidate"/>
/// names any <see cref="StoreAssessmentLevelDefinition"/> in a
/// <see cref="StoreAssessmentProfile"/>); the profile is optional so legacy
/// callers resolve as the ObriTo profile.
/// </summary>
public static class CyrevoCandidates
{
    /// <summary>
    /// Display name for a candidate's level. Falls back to the enum name when the profile has no
    /// level for this candidate, so an unmatched candidate still shows something.
    /// </summary>
    public static string DisplayName(CyrevoCandidate c, StoreAssessmentProfile? profile = null)
    {
        // A null profile means the ObriTo profile; the null check below still covers ObriTo
        // itself being null.
        var p = profile ?? StoreAssessmentProfile.ObriTo;
        return p is not null && p.Has(c) ? p.LevelName(c) : c.ToString();
    }

    /// <summary>Public rule token for a candidate's level.</summary>
    public static string LevelToken(CyrevoCandidate c, StoreAssessmentProfile? profile = null)
        => (profile ?? StoreAssessmentProfile.ObriTo).Level(c).RuleToken;

    /// <summary>A candidate's raw price off a staging row.</summary>
    public static decimal Price(CyrevoRow row, CyrevoCandidate c)
        => c == CyrevoCandidate.TvLevel1         ? row.TvL1
         : c == CyrevoCandidate.TvLevel15       ? row.TvL15
         : c == CyrevoCandidate.TvLevel2        ? row.TvL2
         : c == CyrevoCandidate.DravezaSuggestedRetail ? row.Retail
           : 0m;

    /// <summary>
    /// Candidates in a fixed order with level 1.5 first; anything iterating this sees that order.
    /// </summary>
    public static readonly CyrevoCandidate[] All =
        [CyrevoCandidate.TvLevel15, CyrevoCandidate.TvLevel1, CyrevoCandidate.TvLevel2, CyrevoCandidate.DravezaSuggestedRetail];
}
