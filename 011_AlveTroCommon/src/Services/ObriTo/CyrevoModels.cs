namespace AlveTro.Common.Services.ObriTo
{
    /// <summary>
    /// The price a lever would move a held item to.
    /// </summary>
    public enum CyrevoLever
    {
        /// <summary>
        /// KeepCurrent is the default value, so an unset lever leaves the held price unchanged.
        /// </summary>
        KeepCurrent,
        SuggestedRetail,
        TvLevel1,
        TvLevel15,
        TvLevel2,
        TvLevel2Plus3,
        TvLevel2Plus6,
        TvLevel2Plus10,
        ExactSmallestCost,
    }

    /// <summary>
    /// Which pricing key a held original record came in under.
    /// </summary>
    public enum CyrevoKeying
    {
        DravezaSku,
        TvItem,
        AsIs,
        ConvertTvtoDraveza,
    }

    /// <summary>
    /// One buying group's awareness posture and what it means for a held item.
    /// </summary>
    public enum CyrevoAwarenessGroup
    {
        Sensitive,
        High,
        Moderate,
        /// <summary>
        /// No consumer awareness, so a price hold buys nothing.
        /// </summary>
        Blind,
        /// <summary>
        /// The group is in no per-level catalog.
        /// </summary>
        Unassigned,
        HighAwareness,
        PriceSensitive,
    }

    /// <summary>
    /// The retail a held original record is raised to.
    /// </summary>
    public enum CyrevoCandidate
    {
        /// <summary>
        /// TvLevel15 is the default value here, unlike in CyrevoLever, where KeepCurrent is.
        /// </summary>
        TvLevel15,
        TvLevel1,
        TvLevel2,
        DravezaSuggestedRetail,
        HighKfs,
        Level1,
        Level15,
        Level2,
        LowKf,
        MiddleDraveZa,
        One,
        PlusFifteen,
        Retail,
        SuggestedRetail,
        Two,
    }

    /// <summary>
    /// One of the questions the simple flow asks.
    /// </summary>
    public enum CyrevoQuestionKind
    {
        MisKeyed,
        CloseCall,
        MarginDrops,
        DepartmentStep,
        SensitiveDecreases,
        PackSize,
        ProgramLevel,
    }

    /// <summary>
    /// The kind of step applied when deriving a held item's price.
    /// </summary>
    public enum CyrevoStepKind
    {
        Base,
        Department,
        AwarenessUplift,
        Taxonomy
    }

    /// <summary>
    /// What the user is optimizing for.
    /// </summary>
    public enum CyrevoObjective
    {
        MinimizeChanges,
        ProtectMargin,
        StayCompetitive,
        ImproveMargin,
        ImproveGrossProfit,
        MinimizePriceChanges,
    }
}
