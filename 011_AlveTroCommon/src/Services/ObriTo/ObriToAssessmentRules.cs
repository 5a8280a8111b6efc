namespace AlveTro.Common.Services.ObriTo
{
    /// <summary>
    /// Every constant and threshold the ObriTo assessment uses, in one
    /// auditable place - the documented surface a reviewer reads to know
    /// exactly how the outputs were derived.
    /// </summary>
    public static class ObriToAssessmentRules
    {
        /// <summary>Bumps when evaluation changes; changing behaviour bumps this, never changes it silently.</summary>
        public const int RulesVersion = 6;

        /// <summary>Minimum items a swappable node needs to take on the proposed level. Lower-volume categories keep their current level.</summary>
        public const int NodeMinItems = 25;

        /// <summary>Consecutive-option moves the path search takes between the current and proposed level.</summary>
        public const int MaxSteps = 40;

        /// <summary>Items that must actually move to a different proposed level before a plan counts as a decision.</summary>
        public const int MinDecisionChanges = 10;

        /// <summary>Below this many items a category's value-vs-cost position is too thin to act on; it is flagged rather than percentile-judged.</summary>
        public const int DepartmentMinItems = 25;

        /// <summary>Pack-size questions need a reliable category - twice the department item floor.</summary>
        public const int PackSizeQuestionItems = DepartmentMinItems * 2;

        // ---------- prices ----------

        public const decimal NodeMinUnits = 250m;
        /// <summary>
        /// Money floor a plan's gross profit must reach before it counts as a decision, alongside
        /// the item floor MinDecisionChanges.
        /// </summary>
        public const decimal MinDecisionGrossProfit = 500m;

        // ---------- tolerances ----------

        public const decimal ExactTolerance = 0.005m;
        /// <summary>
        /// Half of 0.01, so values that match to two decimal places compare as exact.
        /// </summary>
        public const decimal NearMinimum = 0.20m;
        /// <summary>
        /// Nearness needs both this absolute floor and the percentage below, so small prices are
        /// not judged only by a tiny percentage.
        /// </summary>
        public const decimal NearPercent = 0.02m;
        /// <summary>
        /// With PackSizeHigh this forms a band from half to double, so 0.5x and 2x sit the same
        /// distance either side of 1.
        /// </summary>
        public const decimal PackSizeLow = 0.50m;
        public const decimal PackSizeHigh = 2.00m;

        /// <summary>A zero retail is replaced by this for a pack-size read only - it never reaches a stored price.</summary>
        public const decimal PlaceholderRetail = 0.50m;

        /// <summary>A node's per-item deviation is capped: a handful of extreme cost/retail points must not be able to drag a whole category's assignment.</summary>
        public const decimal DeviationCap = 1.0m;

        /// <summary>Change counts separated by less than this are a genuine tie, not a difference (guards float noise in the comparison).</summary>
        public const decimal ChangeTieBand = 0.005m;

        // ---------- departments ----------

        /// <summary>A department narrative is written only where these volume and weight floors are met: the unit floor, the share of the basket, and the two cost-gap gains.</summary>
        public const decimal DepartmentMinUnits = 250m;
        /// <summary>
        /// 0.005 is half a percent of the basket, so a department of 100 units in a 20,000-unit
        /// basket just meets this floor.
        /// </summary>
        public const decimal DepartmentMinUnitShare = 0.005m;
        /// <summary>
        /// An absolute gain that must hold together with the relative one below. For example, 0.03
        /// on a base of 0.30 is also exactly a 10% relative gain.
        /// </summary>
        public const decimal DepartmentMinGain = 0.03m;
        public const decimal DepartmentMinRelativeGain = 0.10m;
        public const decimal LowPriceCap = 10m;
        /// <summary>
        /// A share expressed as a fraction of 1, so 0.40 means 40 percent.
        /// </summary>
        public const decimal BlindDepartmentShare = 0.40m;

        // ---------- awareness ----------

        /// <summary>The score an awareness code carries, or null where the code is not assigned.</summary>
        public static decimal? AwarenessScore(char code) => code switch
        {
            'A' => 100m,
            'B' => 75m,
            'C' => 50m,
            'D' => 25m,
            'E' => 25m,
            _ => null
        };

        /// <summary>
        /// D and E both score 25 in AwarenessScore, so blind codes also tie on score.
        /// </summary>
        public static bool IsBlind(char code) => code == 'D' || code == 'E';

        /// <summary>
        /// Every sensitive code is also sensitive-or-comparable, since A passes both checks.
        /// </summary>
        public static bool IsSensitive(char code) => code == 'A';

        public static bool IsSensitiveOrComparable(char code) => code == 'A' || code == 'B';

        /// <summary>
        /// Codes outside A to E fall through to "Not assigned", matching the null that
        /// AwarenessScore returns for them.
        /// </summary>
        public static string AwarenessName(char code) => code switch
        {
            'A' => "Price Sensitive",
            'B' => "High Awareness",
            'C' => "Moderate Awareness",
            'D' => "Low Awareness",
            'E' => "Commodity",
            _ => "Not assigned"
        };

        /// <summary>Ties within this share of the basket are one rank, not two.</summary>
        public const decimal RankTieBand = 0.005m;

        /// <summary>The share of a profile's items a proposal must cut value over before it "does not suit" that profile.</summary>
        public const decimal SensitiveDecreaseShare = 0.10m;

        // ---------- pack-size reading ----------

        /// <summary>A pack that reads at least this many times value to cost is not buyable unchanged, so it is kept out of the manual-check list.</summary>
        public const decimal MisKeyedMultiple = 2m;

        /// <summary>Below this share the line is treated as comparable once repriced.</summary>
        public const decimal MisKeyedShare = 0.20m;
    }
}
