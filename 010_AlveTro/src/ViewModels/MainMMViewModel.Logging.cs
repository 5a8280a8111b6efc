/*
 * Holds the private helper types that other parts of the main view model use for pricing impact
 * summaries, unpriced counts, batch rule rows, strategy usage and prompt state, plus one
 * support-issue polling routine. The splash progress sink converts each Propello progress report
 * into a status and an optional percent, then hands the screen update to the dispatcher. The
 * polling routine takes a snapshot of the current issue count and statuses, refreshes them, and
 * compares the two to decide whether to stop the timer or raise the activity flag.
 */
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;
using AlveTro.Models;
using AlveTro.Services.Propello;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Threading;

namespace AlveTro.ViewModels;

public partial class MainMMViewModel {
	#region Local Types

	private sealed partial record ZonePricingScope {
	}

	/// <summary>
	/// Summary of a min/max pricing pass: counts of SKUs by direction of change, the summed and
	/// mean adjustment, and sample per-SKU changes.
	/// </summary>
	private class MinMaxImpactAnalysis {
		#region Public Properties

		public int SkusChanged { get; set; }
		public int SkusIncreased { get; set; }
		public int SkusDecreased { get; set; }
		public int SkusUnchanged { get; set; }
		public decimal TotalAdjustment { get; set; }
		public decimal AverageAdjustment { get; set; }
		public List<SkuPriceChange> TopSamples { get; set; } = new();

		#endregion
	}

	private class SkuPriceChange {
		#region Public Properties

		public string SKU { get; set; } = string.Empty;
		public decimal PriceBefore { get; set; }
		public decimal PriceAfter { get; set; }
		public decimal Difference { get; set; }
		public decimal PercentChange { get; set; }

		#endregion
	}

	private sealed class UnpricedCountRow {
		public int Unpriced { get; set; }
		public int NoCost { get; set; }
		public int NoRule { get; set; }
	}

	/// <summary>
	/// One SKU together with the parsed pricing rule and its action type, as used by
	/// the batch pricing pass.
	/// </summary>
	private record SkuExceptionBatchRow(
		string Sku,
		string ActionType,
		decimal NumericValue,
		string RoundingScheme,
		string PlusMinusSql,
		string AddSubtractRaw = "",
		MarginCostBasis MarginCostBasis = default);

	private sealed class UnrunnableRuleRow {
		public string Name { get; set; } = string.Empty;
		public string? RuleText { get; set; }
	}
	/// <summary>
	/// Progress sink that shows Propello progress on the splash screen, marshalled
	/// to the dispatcher.
	/// </summary>
	private sealed class PropelloSplashProgressSink : IProgress<PropelloProgressInfo> {
		private readonly MainMMViewModel _vm;
		public PropelloSplashProgressSink(MainMMViewModel vm) => _vm = vm;
		/// <summary>
		/// Mapping runs on the reporting thread and only the screen calls are marshalled. Progress
		/// is set only when the mapping yields a percent, against a maximum of 100.
		/// </summary>
		public void Report(PropelloProgressInfo p) {
			PropelloSplashProgress.Mapped m = PropelloSplashProgress.Map(p);
			_vm.ExecuteOnDispatcher(() => {
				_vm.SetSplashScreenState(m.Status);
				if (m.Percent is { } pct) _vm.SetSplashScreenProgress(pct, 100);
			}, DispatcherPriority.Normal);
		}
	}

	/// <summary>
	/// Counts reported by the purchase-order intake pass.
	/// </summary>
	internal readonly record struct PurchaseOrderProcessingResult(
		bool Ran,
		int FilesFound,
		int POsApplied,
		int TaggedItems,
		int AddedItems,
		int NotInCatalog,
		IReadOnlyList<PurchaseOrderReadinessItem> SkippedNoBranch,
		string SearchedFolder,
		int FailedTagBatches = 0,
		int ClearedPOs = 0) {
		// Result for a pass that did not run.
		internal static PurchaseOrderProcessingResult None { get; } = new(
			Ran: false,
			FilesFound: 0,
			POsApplied: 0,
			TaggedItems: 0,
			AddedItems: 0,
			NotInCatalog: 0,
			SkippedNoBranch: Array.Empty<PurchaseOrderReadinessItem>(),
			SearchedFolder: string.Empty);
	}

	/// <summary>
	/// The sets keep each price level and cost basis once, however many selections share it.
	/// </summary>
	private sealed class StrategyColumnUsage {
		public HashSet<SetToPriceLevelEnum> Levels { get; } = new();
		public HashSet<MarginCostBasis> CostBases { get; } = new();

		public void Add(SavedSelectionUIModel parsed) {
			if (parsed == null) return;
			Levels.Add(parsed.SetToPriceLevelEnum);
			CostBases.Add(parsed.costBasis);
		}
	}

	private class WhatsNewPromptState {
		public bool DoNotShowAgain { get; set; }
		public string VersionText { get; set; } = "";
	}
	#endregion

	// Refreshes the open support issues; stops polling once none are open and flags
	// new activity when the count or any issue status changed.
	private async void PollOpenSupportIssues() {
		// Any exception ends this tick silently without stopping the timer, so polling continues.
		try {
			int previousCount = OpenSupportIssueCount;
			// Keys join PublicId and Status, so a status change on an existing issue also counts
			// as new: A1:Open before and A1:Closed after gives a key missing from the snapshot.
			HashSet<string> previousStatuses = OpenSupportIssues
				.Select(i => i.PublicId + ":" + i.Status)
				.ToHashSet();
			await RefreshOpenSupportIssuesAsync();
			if (!HasOpenSupportIssues) {
				_issuePollingTimer?.Stop();
				return;
			}
			// The flag is only raised here, never cleared.
			if ((OpenSupportIssueCount != previousCount
			     || OpenSupportIssues.Any(i => !previousStatuses.Contains(i.PublicId + ":" + i.Status)))
			    && !HasNewIssueActivity) {
				HasNewIssueActivity = true;
			}
		} catch {
		}
	}
}
