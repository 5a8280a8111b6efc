namespace AlveTro.Common.Services.ObriTo;

public sealed record CyrevoOptions
{
    public IReadOnlyList<CyrevoObjective> ObjectiveOrder
    {
        get;
        init;
    } = DefaultOrder;

    /// <summary>
    /// Every options object that keeps the default order shares this one array, so changing an
    /// element here changes the default order everywhere.
    /// </summary>
    public static readonly CyrevoObjective[] DefaultOrder =
        [
            CyrevoObjective.MinimizeChanges,
            CyrevoObjective.ProtectMargin,
            CyrevoObjective.StayCompetitive,
            CyrevoObjective.ImproveMargin
        ];

    public bool NoDecreases
    {
        get;
        init;
    }

    public bool MarginMustNotDrop
    {
        get;
        init;
    }

    public bool LeaveSensitiveAtCurrent
    {
        get;
        init;
    }

    // The rounding scheme to use. StoreDefaultRounding means: take whatever
    // the store is configured to use.
    public const string StoreDefaultRounding = "\u0001store-default";

    public string RoundingScheme
    {
        get;
        init;
    } = StoreDefaultRounding;

    public CyrevoCandidate? ProgramLevel
    {
        get;
        init;
    }

    /// <summary>
    /// Department step names match without regard to case, so "Grocery" and "GROCERY" are the same
    /// entry.
    /// </summary>
    public IReadOnlySet<string> DeclinedDepartmentSteps
    {
        get;
        init;
    } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // The person already said this data is right.
    public IReadOnlySet<string> ConfirmedDepartmentSteps
    {
        get;
        init;
    } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // The person already reviewed the pack-size suspects.
    public bool PackSizeReviewed
    {
        get;
        init;
    }

    // The person accepted a drop in margin.
    public bool AcceptMarginDrop
    {
        get;
        init;
    }

    // Same, for decreases on price-sensitive items.
    public bool AcceptSensitiveDecreases
    {
        get;
        init;
    }
}
