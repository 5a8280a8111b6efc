/*
 * Builds vendor-specific SQL that sums each main table's SKUs into (store, dept, class) leaves of
 * units-weighted sensitivity totals, then rolls those leaves up to the grains of a strategy
 * comparison tree and writes scores, shares, tooltips and heat colors onto its nodes.
 * GetLeavesAsync runs one query per main table and concatenates the rows. AttachToTreeAsync sums
 * leaves into dictionaries keyed by uppercased grain keys and calls Apply on each matching node.
 * Only after every node is filled does it rank siblings with AssignRelativeSensitivity. A failing
 * table is logged and skipped, and any other failure is logged without rethrowing.
 */
using System.Text;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using AlveTro.Database.Models;
using AlveTro.Models;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;
using LoggerExtensions = Microsoft.Extensions.Logging.LoggerExtensions;

namespace AlveTro.Services;

/// <summary>
/// Per (store, dept, class) leaf produced by the vendor-specific sensitivity query.
/// </summary>
public class SensitivityLeaf
{
    /// <summary>
    /// When the column is blank, the query fills StoreNumber with the number taken from the table
    /// name, and Dept or Class with 'BLANK'.
    /// </summary>
    public string StoreNumber { get; set; } = string.Empty;
    public string Dept { get; set; } = string.Empty;
    public string Class { get; set; } = string.Empty;
    public int SkuCount { get; set; }
    public decimal TotalUnits { get; set; }
    public decimal AssignedUnits { get; set; }
    /// <summary>
    /// Sum of units × code score over rows whose code has a score. For example, 10 units of S (100)
    /// and 30 units of B (25) give 1750 over 40 assigned units, a score of 43.75, shown as 43.8.
    /// </summary>
    public decimal WeightedScoreUnits { get; set; }
    public decimal BlindUnits { get; set; }
    public decimal SensitiveUnits { get; set; }

    /// <summary>
    /// Roll adds this copy into fresh accumulators and never changes it, so one copy can feed every
    /// grain's dictionary.
    /// </summary>
    public SensitivityAggregate ToAggregate() => new()
    {
        SkuCount = SkuCount,
        TotalUnits = TotalUnits,
        AssignedUnits = AssignedUnits,
        WeightedScoreUnits = WeightedScoreUnits,
        BlindUnits = BlindUnits,
        SensitiveUnits = SensitiveUnits
    };
}

public class SensitivityScoreService : ISensitivityScoreService
{
    private readonly ILogger<SensitivityScoreService> logger;
    private readonly DatabaseService databaseService;
    private readonly ApplicationSettingsService applicationSettingsService;

    public SensitivityScoreService(ILogger<SensitivityScoreService> logger, DatabaseService databaseService,
        ApplicationSettingsService applicationSettingsService)
    {
        this.logger = logger;
        this.databaseService = databaseService;
        this.applicationSettingsService = applicationSettingsService;
    }

    /// <summary>
    /// Read from settings on every access, so a settings change is picked up by the next call.
    /// </summary>
    private VendorTypeEnum? VendorType => applicationSettingsService.SkuVendorType();

    /// <summary>
    /// KELLOGG has no query of its own and is served by the SYBEFEN query shape.
    /// </summary>
    public bool IsAvailable => VendorType is VendorTypeEnum.SYBEFEN or VendorTypeEnum.DRAVEZA or VendorTypeEnum.KELLOGG;

    public async Task<List<SensitivityLeaf>> GetLeavesAsync()
    {
        if (!IsAvailable)
        {
            return new List<SensitivityLeaf>();
        }

        // A null result is treated as no tables, which yields an empty leaf list.
        List<string> mainTables = await databaseService.GetMainTablesToSearchAsync(new Dictionary<string, List<string>>())
                                  ?? new List<string>();
        var leaves = new List<SensitivityLeaf>();
        foreach (string mainTableName in mainTables)
        {
            try
            {
                // Used in the SQL when a row's StoreNumber is blank.
                string fallbackStore = SittingMarginQueryService.GetStoreOrGroupNumberFromTableName(mainTableName);
                // Every available vendor that is not DRAVEZA uses the SYBEFEN query shape.
                string sql = VendorType == VendorTypeEnum.DRAVEZA
                    ? BuildDravezaSql(mainTableName, fallbackStore)
                    : BuildSybefenSql(mainTableName, fallbackStore);
                var result = await databaseService.QueryAsync<SensitivityLeaf>(sql, null, 300, false);
                if (result != null)
                {
                    leaves.AddRange(result);
                }
            }
            catch (Exception ex)
            {
                // The loop continues, so leaves from the other tables are still returned.
                LoggerExtensions.LogWarning(logger, ex, "Sensitivity query failed for main table {MainTable}.",
                    mainTableName);
            }
        }

        return leaves;
    }

    public async Task AttachToTreeAsync(List<StrategyComparisonTreeNode> tree, bool combinedStores = false)
    {
        try
        {
            List<SensitivityLeaf> leaves = await GetLeavesAsync();
            // With no leaves the tree is left exactly as it came in.
            if (leaves.Count == 0)
            {
                return;
            }

            // In this mode the top-level nodes are departments, and the same department in
            // different stores merges into one total.
            if (combinedStores)
            {
                var byDept = new Dictionary<string, SensitivityAggregate>(StringComparer.OrdinalIgnoreCase);
                var byDeptClass =
                    new Dictionary<(string Dept, string Class), SensitivityAggregate>();
                foreach (SensitivityLeaf leaf in leaves)
                {
                    SensitivityAggregate agg = leaf.ToAggregate();
                    // byDept compares its string key ignoring case, but the tuple dictionaries use
                    // default equality, so their parts are uppercased here and again at lookup.
                    Roll(byDept, leaf.Dept, agg);
                    Roll(byDeptClass, (leaf.Dept.ToUpperInvariant(), leaf.Class.ToUpperInvariant()), agg);
                }

                foreach (StrategyComparisonTreeNode deptNode in tree)
                {
                    string deptKey = deptNode.GrainKey.ToUpperInvariant();
                    // The raw GrainKey works here only because byDept's comparer ignores case.
                    Apply(deptNode, byDept.GetValueOrDefault(deptNode.GrainKey));
                    foreach (StrategyComparisonTreeNode classNode in deptNode.Children)
                    {
                        Apply(classNode, byDeptClass.GetValueOrDefault((deptKey, classNode.GrainKey.ToUpperInvariant())));
                    }
                }
            }
            else
            {
                // Three levels: store nodes, their department children, and their class children.
                var byStore = new Dictionary<string, SensitivityAggregate>(StringComparer.OrdinalIgnoreCase);
                var byDept = new Dictionary<(string Store, string Dept), SensitivityAggregate>();
                var byDeptClass =
                    new Dictionary<(string Store, string Dept, string Class), SensitivityAggregate>();
                foreach (SensitivityLeaf leaf in leaves)
                {
                    SensitivityAggregate agg = leaf.ToAggregate();
                    Roll(byStore, leaf.StoreNumber, agg);
                    Roll(byDept, (leaf.StoreNumber.ToUpperInvariant(), leaf.Dept.ToUpperInvariant()), agg);
                    Roll(byDeptClass,
                        (leaf.StoreNumber.ToUpperInvariant(), leaf.Dept.ToUpperInvariant(),
                            leaf.Class.ToUpperInvariant()), agg);
                }

                foreach (StrategyComparisonTreeNode storeNode in tree)
                {
                    string storeKey = storeNode.GrainKey.ToUpperInvariant();
                    Apply(storeNode, byStore.GetValueOrDefault(storeNode.GrainKey));
                    foreach (StrategyComparisonTreeNode deptNode in storeNode.Children)
                    {
                        string deptKey = deptNode.GrainKey.ToUpperInvariant();
                        Apply(deptNode, byDept.GetValueOrDefault((storeKey, deptKey)));
                        foreach (StrategyComparisonTreeNode classNode in deptNode.Children)
                        {
                            Apply(classNode,
                                byDeptClass.GetValueOrDefault((storeKey, deptKey,
                                    classNode.GrainKey.ToUpperInvariant())));
                        }
                    }
                }
            }

            // Must follow every Apply, because ranking needs all siblings' scores and prepends to
            // the tooltip Apply wrote.
            AssignRelativeSensitivity(tree);
        }
        catch (Exception ex)
        {
            // Nodes filled before the failure keep their new values.
            LoggerExtensions.LogWarning(logger, ex, "Attaching sensitivity metrics to the comparison tree failed (non-fatal).");
        }
    }

    /// <summary>
    /// Creates an empty accumulator the first time a key is seen, then adds the leaf's totals into
    /// it.
    /// </summary>
    private static void Roll<TKey>(Dictionary<TKey, SensitivityAggregate> dict, TKey key, SensitivityAggregate agg)
        where TKey : notnull
    {
        if (!dict.TryGetValue(key, out SensitivityAggregate? existing))
        {
            existing = new SensitivityAggregate();
            dict[key] = existing;
        }

        existing.Add(agg);
    }

    /// <summary>
    /// A node with no matching aggregate is left unchanged, including its DisplayName.
    /// </summary>
    private static void Apply(StrategyComparisonTreeNode node, SensitivityAggregate? agg)
    {
        if (agg == null)
        {
            return;
        }

        // For example, GrainKey "12" with 1500 SKUs becomes "12  (1,500 skus)".
        node.DisplayName = $"{node.GrainKey}  ({agg.SkuCount:N0} skus)";
        node.SensitivityScore = SensitivityMath.Score(agg);
        node.BlindSharePct = SensitivityMath.BlindShare(agg);
        node.SensitivityCoveragePct = SensitivityMath.Coverage(agg);
        decimal? sensitiveShare = SensitivityMath.SensitiveShare(agg);

        // A null score prints "N/A", while a null share prints as an empty string.
        node.SensitivityTooltip =
            $"Absolute score {node.SensitivityScore?.ToString("N1") ?? "N/A"} (25 = blind/low, 100 = sensitive)\n"
            + $"Blind share: {node.BlindSharePct:P0} of assigned units · Sensitive share: {sensitiveShare:P0}\n"
            + $"Coverage: {node.SensitivityCoveragePct:P0} of units carry an assigned code · {agg.SkuCount:N0} SKUs";
    }

    /// <summary>
    /// Adds the 0–100 position among peers and its heat tint color.
    /// </summary>
    internal static void AssignRelativeSensitivity(List<StrategyComparisonTreeNode> siblings)
    {
        // Nodes without a score are not ranked and get no relative value or color.
        List<StrategyComparisonTreeNode> scored = siblings.Where(n => n.SensitivityScore.HasValue).ToList();
        if (scored.Count > 0)
        {
            decimal min = scored.Min(n => n.SensitivityScore!.Value);
            decimal max = scored.Max(n => n.SensitivityScore!.Value);
            foreach (StrategyComparisonTreeNode node in scored)
            {
                // Min-max scaling among siblings: scores 40, 55 and 100 give 0, 25 and 100. When
                // all scored siblings share one score, each gets 50.
                node.RelativeSensitivity = max <= min
                    ? 50m
                    : Math.Round((node.SensitivityScore!.Value - min) / (max - min) * 100m, 0,
                        MidpointRounding.AwayFromZero);

                // Coverage is a fraction, so a color is given only when at least half the units
                // carry a scored code.
                node.SensitivityColor = node.SensitivityCoveragePct is null or < 0.5m
                    ? null
                    : HeatTint(node.RelativeSensitivity!.Value);

                // The position line goes in front of the tooltip Apply built, so calling this
                // twice would add it twice.
                node.SensitivityTooltip =
                    $"Position among peers: {node.RelativeSensitivity:N0} of 100 (color; green = blind end, red = sensitive end)\n{node.SensitivityTooltip}";
            }
        }

        // Recursing per child list ranks each node only against its own siblings, never across the
        // whole tree.
        foreach (StrategyComparisonTreeNode node in siblings)
        {
            AssignRelativeSensitivity(node.Children);
        }
    }

    /// <summary>
    /// Maps 0–100 to a pale color through two linear segments meeting at amber. For example, 25
    /// gives t = 0.25, a factor of 0.5 on the first segment, and (237, 241, 220), which is #EDF1DC.
    /// 100 gives (247, 219, 215).
    /// </summary>
    internal static string HeatTint(decimal relative)
    {
        // ≤50 green→amber, >50 amber→red.
        double t = (double)relative / 100.0;
        (int R, int G, int B) c;
        if (t <= 0.5)
        {
            c = Lerp((223, 240, 223), (251, 243, 217), t / 0.5);
        }
        else
        {
            c = Lerp((251, 243, 217), (247, 219, 215), (t - 0.5) / 0.5);
        }

        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    /// <summary>
    /// The int cast truncates toward zero, so 241.5 becomes 241.
    /// </summary>
    internal static (int R, int G, int B) Lerp((int R, int G, int B) from, (int R, int G, int B) to, double t) =>
        ((int)(from.R + (to.R - from.R) * t),
            (int)(from.G + (to.G - from.G) * t),
            (int)(from.B + (to.B - from.B) * t));

    /// <summary>
    /// Produces "CASE codes.Code WHEN 'S' THEN 100 … ELSE NULL END". Any code not in the map gets a
    /// NULL score and counts as unassigned.
    /// </summary>
    private static string ScoreCase(IReadOnlyDictionary<string, decimal> map, string codeExpr)
    {
        var expr = new StringBuilder($"CASE {codeExpr}");
        foreach ((string code, decimal score) in map)
        {
            expr.Append($" WHEN '{code}' THEN {score}");
        }

        expr.Append(" ELSE NULL END");
        return expr.ToString();
    }

    /// <summary>
    /// Quotes each code for an IN list, for example "'D', 'E'".
    /// </summary>
    private static string InList(IEnumerable<string> codes) =>
        string.Join(", ", codes.Select(c => "'" + c + "'"));

    /// <summary>
    /// Units are Last12, with NULL or non-positive values counted as 0. The code is the uppercased
    /// first letter of PricingStrategy, and NULL or empty becomes 'X', which has no score. The
    /// table name has ']' doubled inside brackets and the fallback store has quotes doubled.
    /// </summary>
    private static string BuildSybefenSql(string mainTableName, string fallbackStore)
    {
        // SYBEFEN: Last12 units; first letter of PricingStrategy is the code.
        string score = ScoreCase(SensitivityCodeMap.Sybefen, "codes.Code");
        // GROUP BY repeats the SELECT expressions so that blank store, dept and class values fall
        // into the same groups as their fallbacks.
        return $@"
SELECT
    ISNULL(NULLIF(LTRIM(RTRIM(mt.StoreNumber)), ''), '{fallbackStore.Replace("'", "''")}') AS StoreNumber,
    ISNULL(NULLIF(LTRIM(RTRIM(mt.Dept)), ''), 'BLANK') AS Dept,
    ISNULL(NULLIF(LTRIM(RTRIM(mt.Class)), ''), 'BLANK') AS Class,
    COUNT(*) AS SkuCount,
    SUM(x.Units) AS TotalUnits,
    SUM(CASE WHEN x.Score IS NOT NULL THEN x.Units ELSE 0 END) AS AssignedUnits,
    SUM(CASE WHEN x.Score IS NOT NULL THEN x.Units * x.Score ELSE 0 END) AS WeightedScoreUnits,
    SUM(CASE WHEN x.Code IN ({InList(SensitivityCodeMap.SybefenBlind)}) THEN x.Units ELSE 0 END) AS BlindUnits,
    SUM(CASE WHEN x.Code IN ({InList(SensitivityCodeMap.SybefenSensitive)}) THEN x.Units ELSE 0 END) AS SensitiveUnits
FROM [{mainTableName.Replace("]", "]]")}] mt
CROSS APPLY (
    SELECT Units, Code, {score} AS Score
    FROM (SELECT
            CASE WHEN ISNULL(mt.Last12, 0) > 0 THEN mt.Last12 ELSE 0 END AS Units,
            UPPER(CASE WHEN LEN(mt.PricingStrategy) > 1 THEN LEFT(mt.PricingStrategy, 1)
                       WHEN mt.PricingStrategy IS NULL OR mt.PricingStrategy = '' THEN 'X'
                       ELSE mt.PricingStrategy END) AS Code) codes
) x
GROUP BY
    ISNULL(NULLIF(LTRIM(RTRIM(mt.StoreNumber)), ''), '{fallbackStore.Replace("'", "''")}'),
    ISNULL(NULLIF(LTRIM(RTRIM(mt.Dept)), ''), 'BLANK'),
    ISNULL(NULLIF(LTRIM(RTRIM(mt.Class)), ''), 'BLANK');";
    }

    /// <summary>
    /// The code comes from the DRAVEZA catalog row whose trimmed SKUNum matches and has no
    /// DeleteDate. With the LEFT JOIN, a SKU with no match stays in the totals with code 'X',
    /// counting toward TotalUnits but not AssignedUnits.
    /// </summary>
    private static string BuildDravezaSql(string mainTableName, string fallbackStore)
    {
        // DRAVEZA: Last12 units; PriceCode (A/B/C/D/E) from the DRAVEZA catalog via SKU.
        string score = ScoreCase(SensitivityCodeMap.Draveza, "codes.Code");
        return $@"
SELECT
    ISNULL(NULLIF(LTRIM(RTRIM(mt.StoreNumber)), ''), '{fallbackStore.Replace("'", "''")}') AS StoreNumber,
    ISNULL(NULLIF(LTRIM(RTRIM(mt.Dept)), ''), 'BLANK') AS Dept,
    ISNULL(NULLIF(LTRIM(RTRIM(mt.Class)), ''), 'BLANK') AS Class,
    COUNT(*) AS SkuCount,
    SUM(x.Units) AS TotalUnits,
    SUM(CASE WHEN x.Score IS NOT NULL THEN x.Units ELSE 0 END) AS AssignedUnits,
    SUM(CASE WHEN x.Score IS NOT NULL THEN x.Units * x.Score ELSE 0 END) AS WeightedScoreUnits,
    SUM(CASE WHEN x.Code IN ({InList(SensitivityCodeMap.DravezaBlind)}) THEN x.Units ELSE 0 END) AS BlindUnits,
    SUM(CASE WHEN x.Code IN ({InList(SensitivityCodeMap.DravezaSensitive)}) THEN x.Units ELSE 0 END) AS SensitiveUnits
FROM [{mainTableName.Replace("]", "]]")}] mt
LEFT JOIN DRAVEZACatalogRecords dc ON LTRIM(RTRIM(dc.SKUNum)) = mt.SKU AND dc.DeleteDate IS NULL
CROSS APPLY (
    SELECT Units, Code, {score} AS Score
    FROM (SELECT
            CASE WHEN ISNULL(mt.Last12, 0) > 0 THEN mt.Last12 ELSE 0 END AS Units,
            UPPER(ISNULL(NULLIF(LTRIM(RTRIM(dc.PriceCode)), ''), 'X')) AS Code) codes
) x
GROUP BY
    ISNULL(NULLIF(LTRIM(RTRIM(mt.StoreNumber)), ''), '{fallbackStore.Replace("'", "''")}'),
    ISNULL(NULLIF(LTRIM(RTRIM(mt.Dept)), ''), 'BLANK'),
    ISNULL(NULLIF(LTRIM(RTRIM(mt.Class)), ''), 'BLANK');";
    }
}
