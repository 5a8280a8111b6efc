/*
 * Data shapes for comparing pricing strategies: snapshot headers, per-grain detail rows,
 * comparison rows, a hierarchical tree, and the overall result. The comparison values are computed
 * elsewhere.
 */
using System.Collections.Generic;

namespace AlveTro.Models;

public class StrategyResultSnapshotHeader
{
	public int SnapshotId { get; set; }
	public string? StrategyName { get; set; }
	public string? Label { get; set; } = string.Empty;
	public DateTime CapturedUtc { get; set; }
	public string? StoreScope { get; set; }
	public string? DataVersion { get; set; }
}

public class StrategyResultSnapshotDetailRow
{
	public string? StoreNumber { get; set; }
	public string? Dept { get; set; }
	public string? Class { get; set; }
	public string? VelocityCode { get; set; }
	public string? VendorOwned { get; set; }
	public decimal SalesCP { get; set; }
	public decimal SalesFP { get; set; }
	public decimal TotalCOGS { get; set; }
}

/// <summary>
/// One comparison line keyed by GrainKey. It shows the current (sitting) margin and, for the
/// baseline and the candidate, the projected percentage, the change in points and the annual dollar
/// effect.
/// </summary>
public class StrategyComparisonRow
{
	public string GrainKey { get; set; } = string.Empty;
	public decimal SittingMarginPct { get; set; }
	public decimal BaselineProjPct { get; set; }
	public decimal BaselineDeltaPts { get; set; }
	public decimal BaselineAnnualDollars { get; set; }
	public decimal CandidateProjPct { get; set; }
	public decimal CandidateDeltaPts { get; set; }
	public decimal CandidateAnnualDollars { get; set; }
	public decimal CandidateVsBaselineDollars { get; set; }
	/// <summary>
	/// The nullable C-prefixed fields belong to an optional third strategy and stay null when none
	/// is compared.
	/// </summary>
	public decimal? CandidateCProjPct { get; set; }
	public decimal? CandidateCDeltaPts { get; set; }
	public decimal? CandidateCAnnualDollars { get; set; }
	public decimal? CandidateCVsBaselineDollars { get; set; }
}

/// <summary>
/// Adds display and sensitivity data to a comparison row. Children nest further nodes, which lets
/// the grid show a hierarchy.
/// </summary>
public class StrategyComparisonTreeNode : StrategyComparisonRow
{
	public string DisplayName { get; set; } = string.Empty;
	public decimal? SensitivityScore { get; set; }
	public decimal? RelativeSensitivity { get; set; }
	public string? SensitivityColor { get; set; }
	public string SensitivityTooltip { get; set; } = string.Empty;
	public decimal? BlindSharePct { get; set; }
	public decimal? SensitivityCoveragePct { get; set; }
	public List<StrategyComparisonTreeNode> Children { get; set; } = new();
}

public class StrategyComparisonResult
{
	public string BaselineLabel { get; set; } = string.Empty;
	public string CandidateLabel { get; set; } = string.Empty;
	/// <summary>
	/// Null when no third strategy takes part in the comparison.
	/// </summary>
	public string? CandidateCLabel { get; set; }
	public StrategyComparisonGrain Grain { get; set; }
	public List<StrategyComparisonRow> Rows { get; set; } = new();
	/// <summary>
	/// The grand total is pre-created with GrainKey "TOTAL", so it is never null even before any
	/// totals are filled in.
	/// </summary>
	public StrategyComparisonRow GrandTotal { get; set; } = new StrategyComparisonRow { GrainKey = "TOTAL" };
	public List<StrategyComparisonTreeNode> Tree { get; set; } = new();
}
