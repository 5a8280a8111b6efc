/*
 * Compares the sitting margin of a baseline strategy with one or two candidate strategies, either
 * as flat rows keyed by store, department or a single "All" group, or as a tree of store,
 * department and class nodes. Each side's snapshot rows are split into groups by the same trimmed,
 * case-insensitive key. Each group's rows are mapped to profit rows and run through
 * SittingMarginMath.ComputeSittingMargin, and FillRow turns the resulting margins into the row or
 * node values. A group missing from one side still appears, with that side computed from an empty
 * list.
 */
using AlveTro.Models;

namespace AlveTro.Services;

/// <summary>
/// Side-by-side sitting-margin comparison of 1-2 candidate override strategies against a baseline.
/// Delegates to the shared <see cref="SittingMarginMath"/>; snapshot rows are mapped to
/// <see cref="ProfitAnalyzerSqlResult"/> (SalesCP, SalesFP, TotalCOGS) before computing.
/// </summary>
public static class StrategyComparisonMath
{
    /// <summary>
    /// Single-candidate overload: it wraps the candidate in a one-element array, so the CandidateC
    /// columns stay null.
    /// </summary>
    public static StrategyComparisonResult Build(
        IReadOnlyList<StrategyResultSnapshotDetailRow> baselineRows,
        IReadOnlyList<StrategyResultSnapshotDetailRow> candidateRows,
        StrategyComparisonGrain grain,
        string baselineLabel,
        string candidateLabel)
        => Build(baselineRows, baselineLabel, new[] { (candidateLabel, candidateRows) }, grain);

    /// <summary>One baseline vs 1-2 candidates over the same snapshot detail rows; the
    /// second-candidate columns populate only for two candidates.</summary>
    public static StrategyComparisonResult Build(
        IReadOnlyList<StrategyResultSnapshotDetailRow> baselineRows,
        string baselineLabel,
        IReadOnlyList<(string Label, IReadOnlyList<StrategyResultSnapshotDetailRow> Rows)> candidates,
        StrategyComparisonGrain grain)
    {
        // Checked before candidates[0] is read, so an empty list fails here with a clear message
        // instead of an index error.
        if (candidates.Count is < 1 or > 2)
            throw new ArgumentException("A comparison takes one baseline and one or two candidates.", nameof(candidates));
        var result = new StrategyComparisonResult
        {
            BaselineLabel = baselineLabel,
            CandidateLabel = candidates[0].Label,
            CandidateCLabel = candidates.Count > 1 ? candidates[1].Label : null,
            Grain = grain
        };

        var candidateRows = candidates[0].Rows;
        // Null when there is one candidate; this null is what keeps every CandidateC value null
        // further down.
        var thirdRows = candidates.Count > 1 ? candidates[1].Rows : null;
        var baselineByKey = GroupByGrain(baselineRows, grain);
        var candidateByKey = GroupByGrain(candidateRows, grain);
        var thirdByKey = thirdRows != null ? GroupByGrain(thirdRows, grain) : null;
        // Keys from all sides are merged and sorted ignoring case. For example, baseline groups
        // "12" and candidate groups "12" and "15" give rows "12" and "15", and "15" gets an empty
        // baseline list.
        var keys = baselineByKey.Keys
            .Union(candidateByKey.Keys, StringComparer.OrdinalIgnoreCase)
            .Union(thirdByKey?.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase);

        foreach (var key in keys)
        {
            baselineByKey.TryGetValue(key, out var br);
            candidateByKey.TryGetValue(key, out var cr);
            List<StrategyResultSnapshotDetailRow>? tr = null;
            thirdByKey?.TryGetValue(key, out tr);
            // Missing groups become empty lists so margins still compute. The second-candidate
            // side becomes an empty list only when a second candidate exists; otherwise it stays
            // null.
            result.Rows.Add(BuildRow(key, br ?? new(), cr ?? new(), tr ?? (thirdRows != null ? new() : null)));
        }

        // The total is computed once over every row of each side, not from the per-group results.
        result.GrandTotal = BuildRow("TOTAL", baselineRows, candidateRows, thirdRows);
        return result;
    }

    private static StrategyComparisonRow BuildRow(
        string grainKey,
        IReadOnlyCollection<StrategyResultSnapshotDetailRow> baselineRows,
        IReadOnlyCollection<StrategyResultSnapshotDetailRow> candidateRows,
        IReadOnlyCollection<StrategyResultSnapshotDetailRow>? thirdRows)
    {
        var row = new StrategyComparisonRow();
        FillRow(row, grainKey, baselineRows, candidateRows, thirdRows);
        return row;
    }

    /// <summary>
    /// Used for both flat rows and tree nodes, which are passed in as rows. Every side's projected
    /// change is measured against one shared sitting margin.
    /// </summary>
    private static void FillRow(
        StrategyComparisonRow row,
        string grainKey,
        IReadOnlyCollection<StrategyResultSnapshotDetailRow> baselineRows,
        IReadOnlyCollection<StrategyResultSnapshotDetailRow> candidateRows,
        IReadOnlyCollection<StrategyResultSnapshotDetailRow>? thirdRows)
    {
        SittingMarginResult baselineMargin = SittingMarginMath.ComputeSittingMargin(baselineRows.Select(ToProfitRow));
        SittingMarginResult candidateMargin = SittingMarginMath.ComputeSittingMargin(candidateRows.Select(ToProfitRow));
        SittingMarginResult? anchorMargin = thirdRows != null
            ? SittingMarginMath.ComputeSittingMargin(thirdRows.Select(ToProfitRow))
            : null;
        // The sitting margin comes from the first side that has rows: baseline, then candidate,
        // then second candidate, else 0. For example, if the baseline has no rows in a group and
        // the candidate's Current is 30 and its Future is 32, then SittingMarginPct is 30 and
        // CandidateDeltaPts is 2.
        decimal sittingMargin = baselineRows.Count > 0
            ? baselineMargin.Current
            : candidateRows.Count > 0 ? candidateMargin.Current : anchorMargin?.Current ?? 0m;

        row.GrainKey = grainKey;
        row.SittingMarginPct = sittingMargin;
        row.BaselineProjPct = baselineMargin.Future;
        row.BaselineDeltaPts = baselineMargin.Future - sittingMargin;
        row.BaselineAnnualDollars = baselineMargin.ProfitDelta;
        row.CandidateProjPct = candidateMargin.Future;
        row.CandidateDeltaPts = candidateMargin.Future - sittingMargin;
        row.CandidateAnnualDollars = candidateMargin.ProfitDelta;
        // For example, a candidate ProfitDelta of 1200 against a baseline of 800 gives 400.
        row.CandidateVsBaselineDollars = candidateMargin.ProfitDelta - baselineMargin.ProfitDelta;
        // These four values stay null when no second candidate was given, since anchorMargin is
        // then null.
        row.CandidateCProjPct = anchorMargin?.Future;
        row.CandidateCDeltaPts = anchorMargin != null ? anchorMargin.Future - sittingMargin : null;
        row.CandidateCAnnualDollars = anchorMargin?.ProfitDelta;
        row.CandidateCVsBaselineDollars = anchorMargin != null ? anchorMargin.ProfitDelta - baselineMargin.ProfitDelta : null;
    }

    /// <summary>Hierarchy of store, department and class nodes (or department and class when
    /// stores are combined). Each node is a <see cref="StrategyComparisonTreeNode"/> carrying
    /// the same comparison values as a flat comparison row, computed from the rows under it.</summary>
    public static List<StrategyComparisonTreeNode> BuildTree(
        IReadOnlyList<StrategyResultSnapshotDetailRow> baselineRows,
        IReadOnlyList<(string Label, IReadOnlyList<StrategyResultSnapshotDetailRow> Rows)> candidates,
        int candidateCount, bool combineStores = false)
    {
        var candidateRows = candidates[0].Rows;
        // The caller's candidateCount decides whether candidates[1] is read, not candidates.Count.
        // A count above 1 therefore needs at least two entries, and candidates[0] must always
        // exist.
        var thirdRows = candidateCount > 1 ? candidates[1].Rows : null;
        if (combineStores)
        {
            // Stores combined: department at the top, class beneath.
            return BuildLevel(baselineRows, candidateRows, thirdRows,
                r => string.IsNullOrWhiteSpace(r.Dept) ? "BLANK" : r.Dept.Trim(),
                (b, c, t) => BuildLevel(b, c, t,
                    r => string.IsNullOrWhiteSpace(r.Class) ? "BLANK" : r.Class.Trim(), null));
        }

        // Each child builder receives only the rows under its parent's key. A department node
        // under a store therefore reflects that store alone.
        return BuildLevel(baselineRows, candidateRows, thirdRows,
            r => string.IsNullOrWhiteSpace(r.StoreNumber) ? "BLANK" : r.StoreNumber.Trim(),
            (b, c, t) => BuildLevel(b, c, t,
                r => string.IsNullOrWhiteSpace(r.Dept) ? "BLANK" : r.Dept.Trim(),
                (b2, c2, t2) => BuildLevel(b2, c2, t2,
                    r => string.IsNullOrWhiteSpace(r.Class) ? "BLANK" : r.Class.Trim(),
                    null))); // deepest level: class nodes carry no children
    }

    /// <summary>
    /// Builds one level of the tree and recurses through childBuilder. Passing null stops the
    /// recursion, so the nodes at that level have no Children set.
    /// </summary>
    private static List<StrategyComparisonTreeNode> BuildLevel(
        IReadOnlyCollection<StrategyResultSnapshotDetailRow> baselineRows,
        IReadOnlyCollection<StrategyResultSnapshotDetailRow> candidateRows,
        IReadOnlyCollection<StrategyResultSnapshotDetailRow>? thirdRows,
        Func<StrategyResultSnapshotDetailRow, string> keySelector,
        Func<IReadOnlyCollection<StrategyResultSnapshotDetailRow>, IReadOnlyCollection<StrategyResultSnapshotDetailRow>, IReadOnlyCollection<StrategyResultSnapshotDetailRow>?, List<StrategyComparisonTreeNode>>? childBuilder)
    {
        var baselineByKey = GroupBy(baselineRows, keySelector);
        var candidateByKey = GroupBy(candidateRows, keySelector);
        var thirdByKey = thirdRows != null ? GroupBy(thirdRows, keySelector) : null;
        var keys = baselineByKey.Keys
            .Union(candidateByKey.Keys, StringComparer.OrdinalIgnoreCase)
            .Union(thirdByKey?.Keys ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase);

        var nodes = new List<StrategyComparisonTreeNode>();
        foreach (var key in keys)
        {
            baselineByKey.TryGetValue(key, out var br);
            candidateByKey.TryGetValue(key, out var cr);
            List<StrategyResultSnapshotDetailRow>? tr = null;
            thirdByKey?.TryGetValue(key, out tr);

            var node = new StrategyComparisonTreeNode();
            // These are the same empty-list and null rules as the flat build, so a node missing on
            // one side still computes.
            FillRow(node, key, br ?? new(), cr ?? new(), tr ?? (thirdRows != null ? new() : null));
            node.DisplayName = key;
            if (childBuilder != null)
                node.Children = childBuilder(br ?? new(), cr ?? new(), tr ?? (thirdRows != null ? new() : null));
            nodes.Add(node);
        }
        return nodes;
    }

    private static Dictionary<string, List<StrategyResultSnapshotDetailRow>> GroupBy(
        IEnumerable<StrategyResultSnapshotDetailRow> rows,
        Func<StrategyResultSnapshotDetailRow, string> keySelector)
    {
        // Grouping ignores case, so "a" and "A" fall into one group keyed by whichever spelling
        // came first. Rows keep their input order within each group.
        var result = new Dictionary<string, List<StrategyResultSnapshotDetailRow>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var key = keySelector(row);
            if (!result.TryGetValue(key, out var list))
            {
                list = new List<StrategyResultSnapshotDetailRow>();
                result[key] = list;
            }
            list.Add(row);
        }
        return result;
    }

    private static Dictionary<string, List<StrategyResultSnapshotDetailRow>> GroupByGrain(
        IEnumerable<StrategyResultSnapshotDetailRow> rows,
        StrategyComparisonGrain grain)
    {
        // Works the same as GroupBy, but the key comes from the comparison grain.
        var result = new Dictionary<string, List<StrategyResultSnapshotDetailRow>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows)
        {
            var key = GrainKeyFor(row, grain);
            if (!result.TryGetValue(key, out var list))
            {
                list = new List<StrategyResultSnapshotDetailRow>();
                result[key] = list;
            }
            list.Add(row);
        }
        return result;
    }

    /// <summary>
    /// Null or whitespace values group under "BLANK", and values are trimmed, so " 12" and "12"
    /// merge. Any grain other than ByStore or ByDepartment puts every row in a single "All" group.
    /// </summary>
    private static string GrainKeyFor(StrategyResultSnapshotDetailRow row, StrategyComparisonGrain grain) => grain switch
    {
        StrategyComparisonGrain.ByStore => string.IsNullOrWhiteSpace(row.StoreNumber) ? "BLANK" : row.StoreNumber.Trim(),
        StrategyComparisonGrain.ByDepartment => string.IsNullOrWhiteSpace(row.Dept) ? "BLANK" : row.Dept.Trim(),
        _ => "All"
    };

    /// <summary>
    /// Only these three fields are set; the rest of the profit row keeps its defaults when
    /// SittingMarginMath reads it.
    /// </summary>
    private static ProfitAnalyzerSqlResult ToProfitRow(StrategyResultSnapshotDetailRow row)
        => new()
        {
            LessThan5 = row.SalesCP,
            FutureLessThan5 = row.SalesFP,
            LessThan5COGS = row.TotalCOGS
        };
}
