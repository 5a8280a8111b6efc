using AlveTro.Common.Services.ObriTo;

namespace AlveTro.Services.ObriTo;

/// <summary>
/// Every derived input cell the computation needs, keyed by <see cref="CyrevoCellKey"/>,
/// together with the pack-size suspects, the data findings, the keying that was applied,
/// the number of tables read and a fingerprint of the inputs.
/// </summary>
public sealed record CyrevoGathered(
    IReadOnlyDictionary<CyrevoCellKey, CyrevoCell> Cells,
    IReadOnlyList<CyrevoPackSizeSuspect> PackSizeSuspects,
    CyrevoDataFindings Findings,
    CyrevoKeying Keying,
    int TablesRead,
    string InputsFingerprint)
{
    /// <summary>
    /// The assessment profile the gathered data is meant for. Defaults to
    /// <see cref="StoreAssessmentProfile.ObriTo"/> so a hand-built instance
    /// (<c>new CyrevoGathered(...)</c>) keeps that profile without naming it.
    /// </summary>
    public StoreAssessmentProfile Profile { get; init; } = StoreAssessmentProfile.ObriTo;

    /// <summary>
    /// Taxonomy names resolved for the gathered categories. A category that could not be
    /// resolved is simply absent from this map. Empty by default.
    /// </summary>
    public IReadOnlyDictionary<(int, string), string> TaxonomyNames { get; init; }
        = new Dictionary<(int, string), string>();

    /// <summary>
    /// The rounding schemes discovered for the gathered data. Empty by default.
    /// </summary>
    public IReadOnlyList<string> RoundingSchemes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The default rounding scheme, or <c>null</c> when none was resolved.
    /// </summary>
    public string? DefaultRoundingScheme { get; init; }
}
