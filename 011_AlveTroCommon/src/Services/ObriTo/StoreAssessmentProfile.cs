using System;
using System.Collections.Generic;
using System.Linq;
using AlveTro.Common.Enums;

namespace AlveTro.Common.Services.ObriTo;

/// <summary>Everything the assessment needs to know about one vendor's price-level
/// program. Only the labels, columns, bands, and hierarchy names change by vendor.</summary>
public sealed class StoreAssessmentProfile
{
    /// <summary>
    /// Profile keys. ForKey matches them ignoring case, and UsesObriToLevels compares Key
    /// against ObriToKey.
    /// </summary>
    public const string ObriToKey = "ObriTo";
    public const string TorlaTecKey = "TorlaTec";
    public const string SybefenKey = "Sybefen";
    public const string SybefenMi9Key = "SybefenMi9";

    private static readonly IReadOnlyList<AssessmentTaxonomyLevel> TorlaTecTaxonomy =
    [
        new AssessmentTaxonomyLevel("DRAVEZA_Taxonomy1", "DRAVEZA_Taxonomy1Desc", "D", "Taxonomy 1"),
        new AssessmentTaxonomyLevel("DRAVEZA_Taxonomy2", "DRAVEZA_Taxonomy2Desc", "C", "Taxonomy 2"),
        new AssessmentTaxonomyLevel("DRAVEZA_Taxonomy3", "DRAVEZA_Taxonomy3Desc", "S", "Taxonomy 3"),
        new AssessmentTaxonomyLevel("DRAVEZA_Taxonomy4", "DRAVEZA_Taxonomy4Desc", "F", "Taxonomy 4"),
    ];

    // Codes are uppercase because Normalize() uppercases every code before
    // lookup; a code missing here becomes the 'X' sentinel.
    private static readonly IReadOnlyList<AssessmentAwarenessCode> TorlaTecAwareness =
    [
        new AssessmentAwarenessCode('A', CyrevoAwarenessGroup.Sensitive, "Price Sensitive", 100m),
        new AssessmentAwarenessCode('B', CyrevoAwarenessGroup.High,      "High Awareness", 75m),
        new AssessmentAwarenessCode('C', CyrevoAwarenessGroup.Moderate,  "Moderate Awareness", 50m),
        new AssessmentAwarenessCode('D', CyrevoAwarenessGroup.Blind,     "Low Awareness", 25m),
        new AssessmentAwarenessCode('E', CyrevoAwarenessGroup.Blind,     "Commodity", 25m),
    ];

    // Shared by ObriTo and TorlaTec. Keyed by the calculation group
    // rather than by a code's own label.
    private static readonly IReadOnlyDictionary<CyrevoAwarenessGroup, string> TorlaTecGroupLabels =
        new Dictionary<CyrevoAwarenessGroup, string>
        {
            [CyrevoAwarenessGroup.Sensitive] = "Price sensitive",
            [CyrevoAwarenessGroup.High]      = "High awareness",
            [CyrevoAwarenessGroup.Moderate]  = "Moderate awareness",
            [CyrevoAwarenessGroup.Blind]     = "Blind",
        };

    /// <summary>Stable key; ForKey looks profiles up by it.</summary>
    public required string Key { get; init; }

    /// <summary>The UI/document title of the assessment this vendor program uses.</summary>
    public required string Title { get; init; }

    /// <summary>Short prefix of the program (TV, DRAVEZA, Sybefen).</summary>
    public required string StrategyPrefix { get; init; }

    public required string ProgramLabel { get; init; }

    /// <summary>Workbook tab reporting this assessment model. ObriTo uses the
    /// program-specific TVASSESSMENT tab; TorlaTec/Sybefen use the shared STOREASSESSMENT tab.</summary>
    public required string SnapshotSection { get; init; }

    /// <summary>
    /// Each entry binds a CyrevoCandidate slot to its names and column code. A slot missing here makes
    /// Level and LevelName throw, and drops out of Candidates and Levers. TorlaTec and Sybefen have no
    /// TvLevel15.
    /// </summary>
    public required IReadOnlyList<AssessmentLevel> Levels { get; init; }
    /// <summary>
    /// Levers maps each lever through this slot, so it should be one of the slots in Levels.
    /// </summary>
    public required CyrevoCandidate DefaultBase { get; init; }

    /// <summary>The taxonomy columns, outermost level first.</summary>
    public required IReadOnlyList<AssessmentTaxonomyLevel> Taxonomy { get; init; }

    /// <summary>False (Sybefen) when a taxonomy code may repeat under a different
    /// parent, so code-to-description maps must not be flat.</summary>
    public required bool TaxonomyCodesUnique { get; init; }

    /// <summary>Awareness code -> group, name and score (%).</summary>
    public required IReadOnlyList<AssessmentAwarenessCode> Awareness { get; init; }

    /// <summary>Label per awareness group, used by GroupName.</summary>
    public required IReadOnlyDictionary<CyrevoAwarenessGroup, string> GroupLabels { get; init; }

    /// <summary>True only for the ObriTo profile.</summary>
    public bool UsesObriToLevels => Key == ObriToKey;

    public bool Has(CyrevoCandidate slot) => Levels.Any(l => l.Slot == slot);
    /// <summary>
    /// Throws for a slot this profile lacks, so check with Has or iterate Candidates first.
    /// </summary>
    public AssessmentLevel Level(CyrevoCandidate slot) =>
        Levels.FirstOrDefault(l => l.Slot == slot)
        ?? throw new ArgumentOutOfRangeException(nameof(slot), $"{Key} has no {slot} level.");

    /// <summary>Candidates this profile has a level for, in CyrevoCandidates.All order.</summary>
    public IReadOnlyList<CyrevoCandidate> Candidates =>
        [.. CyrevoCandidates.All.Where(Has)];
    /// <summary>
    /// ExactSmallestCost is always kept. Every other lever is kept only when the candidate it maps
    /// to from DefaultBase has a level in this profile.
    /// </summary>
    public IReadOnlyList<CyrevoLever> Levers =>
        [.. CyrevoLevers.All.Where(l => l == CyrevoLever.ExactSmallestCost ||
            Has(CyrevoLevers.Candidate(l, DefaultBase)))];

    /// <summary>Highest enumerated level.</summary>
    public CyrevoCandidate TopLevel => CyrevoCandidate.TvLevel2;
    public string LevelName(CyrevoCandidate slot) => Level(slot).Name;

    /// <summary>
    /// Case is folded first, so 'b' becomes 'B'. Any code not listed in Awareness, blank included,
    /// becomes 'X'. No profile lists 'X', so Group then gives Unassigned for it.
    /// </summary>
    public char Normalize(char code)
    {
        var c = char.ToUpperInvariant(code);
        return Awareness.Any(a => a.Code == c) ? c : 'X';
    }
    /// <summary>Calculation group for a code (Unassigned when not recognized).</summary>
    public CyrevoAwarenessGroup Group(char code) =>
        Awareness.FirstOrDefault(a => a.Code == char.ToUpperInvariant(code))?.Group
        ?? CyrevoAwarenessGroup.Unassigned;

    /// <summary>Every code mapped to a group, in Awareness order.</summary>
    public IReadOnlyList<char> Codes(CyrevoAwarenessGroup group) =>
        [.. Awareness.Where(a => a.Group == group).Select(a => a.Code)];

    /// <summary>
    /// For example, TorlaTec Blind gives "Blind (D/E)" and Sybefen Blind gives "Blind (B/Z)".
    /// Unassigned, or a group with no label, gives "No awareness code".
    /// </summary>
    public string GroupName(CyrevoAwarenessGroup group) =>
        group != CyrevoAwarenessGroup.Unassigned && GroupLabels.TryGetValue(group, out var label)
            ? label + " (" + string.Join("/", Codes(group)) + ")"
            : "No awareness code";

    /// <summary>Numeric awareness score (0-100) for a code, or null when the
    /// code isn't recognized.</summary>
    public decimal? Score(char code) =>
        Awareness.FirstOrDefault(a => a.Code == char.ToUpperInvariant(code))?.Score;

    /// <summary>Display name for a code, or "Not assigned" when it isn't recognized.</summary>
    public string CodeName(char code) =>
        Awareness.FirstOrDefault(a => a.Code == char.ToUpperInvariant(code))?.Name ?? "Not assigned";

    /// <summary>
    /// Blind spans two codes in every profile: D/E for ObriTo and TorlaTec, B/Z for Sybefen.
    /// </summary>
    public bool IsBlind(char code) => Group(code) == CyrevoAwarenessGroup.Blind;

    /// <summary>True only for the Sensitive group.</summary>
    public bool IsSensitive(char code) => Group(code) == CyrevoAwarenessGroup.Sensitive;

    /// <summary>True for the Sensitive and High awareness groups.</summary>
    public bool IsSensitiveOrComparable(char code)
    {
        // Moderate and Blind are excluded, as is Unassigned, which covers unrecognized codes.
        var g = Group(code);
        return g is CyrevoAwarenessGroup.Sensitive or CyrevoAwarenessGroup.High;
    }

    /// <summary>Every Sensitive-group code, joined with '/'.</summary>
    public string SensitiveCodes => string.Join("/", Codes(CyrevoAwarenessGroup.Sensitive));

    /// <summary>
    /// This is the only profile with a TvLevel15 level, and it is also its DefaultBase. Column
    /// codes do not follow slot names: level 1.5 reads LEVEL2 and level 2 reads LEVEL4.
    /// </summary>
    public static StoreAssessmentProfile ObriTo { get; } = new()
    {
        Key = ObriToKey,
        Title = "ObriTo Store Assessment",
        StrategyPrefix = "TV",
        ProgramLabel = "ObriTo program",
        SnapshotSection = "TVASSESSMENT",
        Levels =
        [
            new(CyrevoCandidate.DravezaSuggestedRetail, "Do it Best suggested retail", "DRAVEZA SR", "SR", "RETAIL"),
            new(CyrevoCandidate.TvLevel1,  "ObriTo Level 1",  "TV 1",  "TV L1",  "LEVEL1"),
            new(CyrevoCandidate.TvLevel15, "ObriTo Level 1.5","TV 1.5","TV L1.5","LEVEL2"),
            new(CyrevoCandidate.TvLevel2,  "ObriTo Level 2",  "TV 2",  "TV L2","LEVEL4"),
        ],
        DefaultBase = CyrevoCandidate.TvLevel15,
        Taxonomy = TorlaTecTaxonomy,
        TaxonomyCodesUnique = true,
        Awareness = TorlaTecAwareness,
        GroupLabels = TorlaTecGroupLabels,
    };

    /// <summary>
    /// Shares the taxonomy, awareness codes and group labels with ObriTo. Only the levels, base
    /// and labels differ.
    /// </summary>
    public static StoreAssessmentProfile TorlaTec { get; } = new()
    {
        Key = TorlaTecKey,
        Title = "Do it Best Store Assessment",
        StrategyPrefix = "DRAVEZA",
        ProgramLabel = "Price level",
        SnapshotSection = "STOREASSESSMENT",
        Levels =
        [
            new(CyrevoCandidate.DravezaSuggestedRetail, "Do it Best suggested retail", "DRAVEZA SR", "SR", "RETAIL"),
            new(CyrevoCandidate.TvLevel1,  "Do it Best Level 1", "DRAVEZA L1", "DRAVEZA L1","LEVEL1"),
            new(CyrevoCandidate.TvLevel2,  "Do it Best Level 2", "DRAVEZA L2", "DRAVEZA L2","LEVEL2"),
        ],
        DefaultBase = CyrevoCandidate.TvLevel1,
        Taxonomy = TorlaTecTaxonomy,
        TaxonomyCodesUnique = true,
        Awareness = TorlaTecAwareness,
        GroupLabels = TorlaTecGroupLabels,
    };

    // Sybefen uses its own three-level vendor taxonomy, price levels and
    // Sensitive/Competitive/Non-Competitive letter codes.
    public static StoreAssessmentProfile Sybefen { get; } = new()
    {
        Key = SybefenKey,
        Title = "Sybefen Store Assessment",
        StrategyPrefix = SybefenKey,
        ProgramLabel = "Price level",
        SnapshotSection = "STOREASSESSMENT",
        Levels =
        [
            new(CyrevoCandidate.DravezaSuggestedRetail, "Sybefen Retail",   "Sybefen Retail",  "Sybefen Rtl",  "RETAILZONE"),
            new(CyrevoCandidate.TvLevel1,  "Sybefen Level 1", "Sybefen L1",  "Sybefen L1","LEVEL1ZONE"),
            new(CyrevoCandidate.TvLevel2,  "Sybefen Level 2", "Sybefen L2",  "Sybefen L2","LEVEL2ZONE"),
        ],
        DefaultBase = CyrevoCandidate.TvLevel1,
        Taxonomy =
        [
            new("Dept2", null, "D", "Vendor Department"),
            new("Class2", null, "C", "Vendor Class"),
            new("ProductGroup2", null, "P", "Vendor Product Group"),
        ],
        TaxonomyCodesUnique = false,
        Awareness =
        [
            new('S', CyrevoAwarenessGroup.Sensitive, "Sensitive",        100m),
            new('C', CyrevoAwarenessGroup.High,      "Competitive",      75m),
            new('N', CyrevoAwarenessGroup.Moderate,  "Non-Competitive",  50m),
            new('B', CyrevoAwarenessGroup.Blind,     "Blind",            25m),
            new('Z', CyrevoAwarenessGroup.Blind,     "Blind",            25m),
        ],
        GroupLabels = new Dictionary<CyrevoAwarenessGroup, string>
        {
            [CyrevoAwarenessGroup.Sensitive] = "Price sensitive",
            [CyrevoAwarenessGroup.High]      = "Competitive",
            [CyrevoAwarenessGroup.Moderate]  = "Non-competitive",
            [CyrevoAwarenessGroup.Blind]     = "Blind",
        },
    };

    // Same as Sybefen, but with the Department/Class/Product Group taxonomy columns.
    public static StoreAssessmentProfile SybefenMi9 { get; } = new()
    {
        Key = SybefenMi9Key,
        Title = Sybefen.Title,
        StrategyPrefix = Sybefen.StrategyPrefix,
        ProgramLabel = Sybefen.ProgramLabel,
        SnapshotSection = Sybefen.SnapshotSection,
        Levels = Sybefen.Levels,
        DefaultBase = Sybefen.DefaultBase,
        Taxonomy =
        [
            new("Dept", null, "D", "Department"),
            new("Class", null, "C", "Class"),
            new("ProductGroup", null, "P", "Product Group"),
        ],
        TaxonomyCodesUnique = false,
        Awareness = Sybefen.Awareness,
        GroupLabels = Sybefen.GroupLabels,
    };

    /// <summary>Profile for a vendor; a Do it Best plan on ObriTo levels
    /// uses the ObriTo profile. Null for any other vendor.</summary>
    public static StoreAssessmentProfile? For(VendorTypeEnum vendor, bool usesObriToLevels) => vendor switch
    {
        VendorTypeEnum.ObriTo => ObriTo,
        VendorTypeEnum.TorlaTec => usesObriToLevels ? ObriTo : TorlaTec,
        VendorTypeEnum.VelleRex => Sybefen,
        _ => null,
    };

    /// <summary>
    /// A null or unknown key falls back to the ObriTo profile rather than failing.
    /// </summary>
    public static StoreAssessmentProfile ForKey(string? key) =>
        All.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase))
        ?? ObriTo;

    /// <summary>
    /// This must stay below the four profiles. Static initializers run in textual order, so
    /// declaring it earlier would capture nulls.
    /// </summary>
    public static IReadOnlyList<StoreAssessmentProfile> All { get; } = [ObriTo, TorlaTec, Sybefen, SybefenMi9];
}
