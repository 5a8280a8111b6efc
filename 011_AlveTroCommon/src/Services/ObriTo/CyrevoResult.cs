namespace AlveTro.Common.Services.ObriTo
{
    /// <summary>
    /// The whole assessment: the live position, the honest level option, the
    /// spending options, the questions asked, the pack-size readings and the
    /// frontier.
    /// </summary>
    public sealed record CyrevoResult
    {
        /// <summary>Which rule set produced this, carried into the saved assessment so it is reproducible.</summary>
        public int RulesVersion { get; init; } = ObriToAssessmentRules.RulesVersion;

        /// <summary>
        /// The options the assessment ran with, kept alongside the output so it can be read back
        /// against its inputs.
        /// </summary>
        public required CyrevoOptions Options { get; init; }

        public required CyrevoOverview Overview { get; init; }
        /// <summary>
        /// One overview per store, in the same shape as the whole-basket Overview.
        /// </summary>
        public required IReadOnlyList<CyrevoOverview> ByStore { get; init; }

        public required IReadOnlyList<CyrevoLevelFit> LevelFit { get; init; }

        /// <summary>Where the structure itself draws a line.</summary>
        public required CyrevoCandidate BestFit { get; init; }
        /// <summary>
        /// The reason BestFit was chosen, kept as text so it can be shown next to that candidate.
        /// </summary>
        public required string BestFitReason { get; init; }
        /// <summary>
        /// The reference level that the candidates and plans are set against.
        /// </summary>
        public required CyrevoCandidate BaseLevel { get; init; }

        public required IReadOnlyList<CyrevoDepartment> Departments { get; init; }

        public required IReadOnlyList<CyrevoAwarenessRank> Awareness { get; init; }

        /// <summary>
        /// The outcome of leaving prices where they are, so each plan can be compared with doing
        /// nothing.
        /// </summary>
        public required CyrevoOutcome Current { get; init; }

        /// <summary>The ranked plans, best first - a single choice is never presented as the only answer.</summary>
        public required IReadOnlyList<CyrevoPlan> RankedPlans { get; init; }

        /// <summary>Plans at the honest level.</summary>
        public IReadOnlyList<CyrevoPlan> LevelOptions { get; init; } = Array.Empty<CyrevoPlan>();

        /// <summary>The first ranked plan - a default, labelled, never a verdict.</summary>
        public CyrevoPlan? Recommended => RankedPlans.Count > 0 ? RankedPlans[0] : null;

        /// <summary>
        /// Questions with Blocking set and Answered unset stop CanCreateStrategy, whatever the
        /// plans or opportunities say.
        /// </summary>
        public required IReadOnlyList<CyrevoQuestion> Questions { get; init; }

        /// <summary>The retail schemes three-tier pricing needs, named the way the interface names them.</summary>
        public IReadOnlyList<string> RoundingSchemes { get; init; } = Array.Empty<string>();

        /// <summary>How the given level prices the basket under each retail scheme. Never blended into one number.</summary>
        public IReadOnlyList<CyrevoRoundingOutcome> RoundingComparison { get; init; } = Array.Empty<CyrevoRoundingOutcome>();

        /// <summary>The opportunities the assessment found.</summary>
        public IReadOnlyList<CyrevoOpportunity> Opportunities { get; init; } = Array.Empty<CyrevoOpportunity>();

        /// <summary>The opportunity flagged as closest to the goals.</summary>
        public CyrevoOpportunity? ClosestToGoals => Opportunities.FirstOrDefault(o => o.ClosestToGoals);

        /// <summary>Spend and decisions at every consecutive step, both directions.</summary>
        public IReadOnlyList<CyrevoFrontierPoint> Frontier { get; init; } = Array.Empty<CyrevoFrontierPoint>();

        /// <summary>Names keyed by <see cref="TaxonomyKey"/>.</summary>
        public IReadOnlyDictionary<string, string> TaxonomyNames { get; init; } = new Dictionary<string, string>();

        /// <summary>
        /// Putting the depth first keeps the same code at different depths apart. For example,
        /// "2:10" and "3:10" are two separate entries in TaxonomyNames.
        /// </summary>
        public static string TaxonomyKey(int depth, string code) => $"{depth}:{code}";

        /// <summary>Items whose retail at the current level is not a sellable price for their pack size.</summary>
        public IReadOnlyList<CyrevoPackSizeSuspect> PackSizeSuspects { get; init; } = Array.Empty<CyrevoPackSizeSuspect>();

        /// <summary>Plain-English warnings the portal renders verbatim.</summary>
        public required IReadOnlyList<string> Warnings { get; init; }

        /// <summary>What fed the assessment, so the saved assessment is reproducible and auditable.</summary>
        public string ProfileKey { get; init; } = "ObriTo";

        /// <summary>The item numbers read from the input, or null where none were detected.</summary>
        public string? ItemNumbersRead { get; init; }

        // ---------- editing gate ----------

        /// <summary>
        /// Whether the current source can become a strategy: there must be an
        /// opportunity or a plan, and no blocking question may be unanswered.
        /// </summary>
        public bool CanCreateStrategy =>
            (ClosestToGoals != null || Recommended != null) && !Questions.Any(q => q.Blocking && !q.Answered);
    }
}
