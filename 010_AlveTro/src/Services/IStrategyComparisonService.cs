using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Models;

namespace AlveTro.Services;

/// <summary>
/// Headless strategy-result snapshots and their quantified diff. Both are
/// useful on their own and compose: capture two runs, compare the pair, or
/// compare many runs against one another. Portable across data versions —
/// only SKUs present in both the baseline and candidate rows are compared,
/// so new and retired items stay out of every figure (counted, not driven).
/// </summary>
public interface IStrategyComparisonService
{
    /// <summary>
    /// Snapshots the last strategy run's results for every schema store.
    /// Returns -1 if no run has completed.
    /// </summary>
    Task<int> CaptureSnapshotAsync(string label, string strategyName, string dataVersion = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Snapshots the supplied rows for every schema store — the base step
    /// that lets one recorded pass be compared against several candidate
    /// strategies. Returns -1 if there are no rows or no schema stores.
    /// </summary>
    Task<int> CaptureSnapshotAsync(string label, string strategyName, string dataVersion,
        IReadOnlyList<ProfitAnalyzerSqlResult> rows,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Snapshot headers only; row data is loaded when building a comparison.
    /// </summary>
    Task<List<StrategyResultSnapshotHeader>> ListSnapshotsAsync();

    /// <summary>
    /// Removes the snapshot, so later comparisons that use its id will not find it.
    /// </summary>
    Task DeleteSnapshotAsync(int snapshotId);

    /// <summary>
    /// Compares exactly one baseline with one candidate at the chosen grain; only SKUs present in
    /// both runs count.
    /// </summary>
    Task<StrategyComparisonResult> BuildComparisonAsync(
        int baselineSnapshotId,
        int candidateSnapshotId,
        StrategyComparisonGrain grain);

    /// <summary>
    /// Groups two or more snapshots and returns one tier-1 leaf per group.
    /// When <paramref name="combineStores"/> is true runs that
    /// share a strategy name are pooled into one leaf per shared name, unions
    /// taken across the runs. When false (the default, diagnostic mode) every run is its
    /// own leaf — run1..runN only. The "no shared stores between a pair" gate
    /// applies in combine mode only. Throws when fewer than two snapshots —
    /// or, in combine mode, no strategy name shared by two runs — are
    /// supplied.
    /// </summary>
    Task<StrategyComparisonResult> BuildComparisonAsync(
        IReadOnlyList<int> snapshotIds,
        StrategyComparisonGrain grain,
        bool combineStores = false);
}
