
namespace AlveTro.Common.Services.ObriTo;

/// <summary>
/// The per-run configuration the CYREVO pipeline needs that isn't
/// per-row: margin thresholds that gate which SKUs are eligible.
/// </summary>
public sealed record CyrevoContext(
    decimal ExcludeMarginsAbove = 0.95m,
    decimal ExcludeMarginsBelow = 0.05m)
{
    /// <summary>No longer populated; kept (empty) so anything still
    /// reading it fails softly.</summary>
    public IReadOnlyList<CyrevoRoundingScheme> Schemes { get; init; } = Array.Empty<CyrevoRoundingScheme>();

    /// <summary>Assessment profile driving the optimization candidates.
    /// Defaults to the canonical ObriTo profile.</summary>
    public StoreAssessmentProfile Profile { get; init; } = StoreAssessmentProfile.ObriTo;
}
