/*
 * Turns the record gathered during a strategy run into the text, flags and step rows of the
 * completion pop-out. Initialize must run first and fills everything except margin and profit,
 * which SetProfitMetrics supplies separately. The navigation commands only set a request flag or
 * step name and close the window through DocumentOwner, so whoever opened it reads those
 * properties after it closes. CopySummary rebuilds plain text from the displayed properties and
 * briefly swaps the button caption using a timer. The show-after-run preference is read from
 * application settings at construction and written back when it changes.
 */
using DevExpress.Mvvm;
using DevExpress.Mvvm.DataAnnotations;
using AlveTro.Common.Enums;
using AlveTro.Services;
using AlveTro.Services.ConfigurationServices;
using System.Collections.ObjectModel;
using AlveTro.Common.Services;
using DevExpress.Mvvm.POCO;

namespace AlveTro.ViewModels
{
    /// <summary>
    /// Everything the run-completion summary needs, gathered while a strategy runs.
    /// </summary>
    public sealed record StrategyExecutionSummaryData(
        string StrategyName,
        DateTime RunDate,
        TimeSpan Duration,
        bool WasSuccessful,
        string? TerminationReason,
        IReadOnlyList<AlveTro.Common.Models.StrategyProcessingStepResult> Steps,
        AlveTro.Common.Models.UnpricedSkuReport? Unpriced = null,
        int RuleStepCount = -1,
        IReadOnlyList<string>? OtherStrategiesWithRules = null,
        int PricedSkuCount = -1);

    /// <summary>
    /// One row of the step-by-step results grid.
    /// </summary>
    public sealed class StrategyExecutionStepRow
    {
        public string Name { get; init; } = string.Empty;
        public string StepType { get; init; } = string.Empty;
        public int SkusAffected { get; init; }
        /// <summary>
        /// Holds the rounding scheme name, "Yes" when rounding was applied without a named scheme,
        /// or a dash when no rounding was applied.
        /// </summary>
        public string Rounding { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        /// <summary>
        /// Empty when the step had no problem; BuildSummaryText prints an indented detail line only
        /// when this is non-empty.
        /// </summary>
        public string Details { get; init; } = string.Empty;
    }

    /// <summary>
    /// The pop-out shown right after a strategy finishes: how well the run went, what
    /// each step did to prices, what it did to the sitting margin and the profit, and
    /// how many SKUs it left behind.
    /// </summary>
    [POCOViewModel]
    public class StrategyExecutionSummaryViewModel : IDocumentContent
    {
        /// <summary>
        /// May be null, in which case the preference starts as true and changes to it are kept only
        /// in memory.
        /// </summary>
        private readonly ApplicationSettingsService? applicationSettingsService;

        public virtual string StrategyName { get; set; } = string.Empty;
        public virtual string RunDateText { get; set; } = string.Empty;
        public virtual string ProcessingTime { get; set; } = string.Empty;
        public virtual string StatusText { get; set; } = string.Empty;
        public virtual ObservableCollection<StrategyExecutionStepRow> Steps { get; set; } = [];
        /// <summary>
        /// Both texts keep their "Not calculated" default until SetProfitMetrics is called.
        /// </summary>
        public virtual string SittingMarginText { get; set; } = "Not calculated";
        public virtual string ProfitImpactText { get; set; } = "Not calculated";

        /// <summary>
        /// Items the strategy left without a new price. Empty when there are none.
        /// </summary>
        public virtual string UnpricedText { get; set; } = string.Empty;

        /// <summary>
        /// Headline reason shown to the user when
        /// <see cref="TotalSkusAffected"/> == 0 even though the run otherwise
        /// completed cleanly. Empty for runs that actually changed prices.
        /// </summary>
        public virtual string NoPricesChangedText { get; set; } = string.Empty;

        private const string CopyCaption = "Copy Summary";
        public virtual string CopyButtonText { get; set; } = CopyCaption;

        public StrategyExecutionSummaryViewModel(ApplicationSettingsService? applicationSettingsService = null)
        {
            this.applicationSettingsService = applicationSettingsService;
            // Read once here; a missing service or missing setting falls back to showing the
            // summary.
            showSummaryAfterRun = applicationSettingsService?.GetValue(ApplicationSettingKey.StrategiesRun_ShowCompletionSummary, true) ?? true;
        }

        bool showSummaryAfterRun = true;
        public virtual bool ShowSummaryAfterRun
        {
            get => showSummaryAfterRun;
            set
            {
                // Settings are written only on an actual change, so re-binding the same value does
                // not touch storage.
                if (showSummaryAfterRun != value)
                {
                    showSummaryAfterRun = value;
                    applicationSettingsService?.SetValue(ApplicationSettingKey.StrategiesRun_ShowCompletionSummary, value);
                }
            }
        }

        public virtual bool WasSuccessful { get; set; }
        public virtual int TotalSteps { get; set; }
        public virtual int TotalSkusAffected { get; set; }
        public virtual bool AiEnabled { get; set; }

        public virtual bool HasUnpriced { get; set; }
        /// <summary>
        /// The DevExpress POCO proxy calls this when HasUnpriced changes, so both commands gated on
        /// it re-evaluate whether they can run.
        /// </summary>
        protected void OnHasUnpricedChanged()
        {
            this.RaiseCanExecuteChanged(x => x.ShowSkusNotInStrategy());
            this.RaiseCanExecuteChanged(x => x.ExportNotPricedItems());
        }

        public virtual bool HasNoPricesChanged { get; set; }

        /// <summary>
        /// Result flags: set just before the window closes, for the opener to act on afterwards.
        /// </summary>
        public bool ReviewRequested { get; private set; }
        public virtual StrategyExecutionStepRow? SelectedStep { get; set; }
        public string? ShowAffectedForStepName { get; private set; }
        public bool ShowNotInStrategyRequested { get; private set; }

        public void Initialize(StrategyExecutionSummaryData data, bool aiEnabled)
        {
            StrategyName = data.StrategyName;
            // "g" is the culture's short date plus short time.
            RunDateText = data.RunDate.ToString("g");
            ProcessingTime = FormatDuration(data.Duration);
            WasSuccessful = data.WasSuccessful;
            StatusText = data.WasSuccessful
                ? "Completed successfully"
                : "Stopped — " + (data.TerminationReason ?? "did not finish");
            AiEnabled = aiEnabled;

            // Materialised once so the count, the sum and the rows all read the same list.
            var steps = data.Steps.ToList();
            TotalSteps = steps.Count;
            // Plain sum of each step's own count; no de-duplication across steps happens here.
            TotalSkusAffected = steps.Sum(s => s.SkusAffected);

            Steps = new ObservableCollection<StrategyExecutionStepRow>(steps.Select(s => new StrategyExecutionStepRow
            {
                Name = s.Name,
                StepType = s.StepType,
                SkusAffected = s.SkusAffected,
                Rounding = s.RoundingApplied ? (s.RoundingSchemeName ?? "Yes") : "—",
                Status = s.Exception is not null
                    ? "Failed"
                    : s.SkippedNoMatchingData
                        ? "No matching data"
                        : s.SkippedDueToLoadFailure
                            ? "Skipped (load failure)"
                            : "OK",
                Details = DescribeStepProblem(s),
            }));

            UnpricedText = DescribeUnpriced(data.Unpriced, data.StrategyName);
            // Derived from the text so the flag and the text always agree; an empty description
            // hides the unpriced section and disables its commands.
            HasUnpriced = UnpricedText.Length > 0;

            // The notice is built only for successful runs, so a stopped run never shows the
            // no-prices-changed message.
            NoPricesChangedText = data.WasSuccessful
                ? AlveTro.Common.Helper.EmptyStrategyRunNotice.Describe(
                    data.StrategyName,
                    data.RuleStepCount >= 0 ? data.RuleStepCount : TotalSteps,
                    TotalSkusAffected,
                    data.OtherStrategiesWithRules,
                    data.PricedSkuCount)
                : string.Empty;
            HasNoPricesChanged = NoPricesChangedText.Length > 0;
        }

        // The reason a step has no rows to show, named rather than left as a bare "Skipped".
        // For a failed step the engine's own message already says what went wrong.
        static string DescribeStepProblem(AlveTro.Common.Models.StrategyProcessingStepResult step)
        {
            // An exception's message is the whole detail; load errors are not examined for that
            // step.
            if (step.Exception is not null)
            {
                return step.Exception.Message;
            }

            var load = step.SavedSelectionLoadResult;
            // Steps without a saved-selection load have nothing to explain.
            if (load is null)
            {
                return string.Empty;
            }

            var reasons = new List<string>();
            // A null error list is treated as empty; a single error can add two reasons.
            foreach (var err in load.LoadErrors ?? new List<AlveTro.Common.Models.SavedSelectionLoadError>())
            {
                if (!string.IsNullOrEmpty(err.RoundingSchemeNotFound))
                {
                    reasons.Add($"Rounding scheme '{err.RoundingSchemeNotFound}' was not found.");
                }
                if (!string.IsNullOrEmpty(err.SelectionBoxName))
                {
                    reasons.Add($"{err.SelectionBoxName} '{err.SelectionBoxValue}' is not in the current data.");
                }
            }
            // The general failure reason is used only when no specific error produced a reason, so
            // the two are never both shown.
            if (reasons.Count == 0 && !string.IsNullOrWhiteSpace(load.FailureReason))
            {
                reasons.Add(load.FailureReason.Trim());
            }
            // An empty list gives an empty string, which leaves the row's Details blank.
            return string.Join(" ", reasons);
        }

        // The summary line for items a strategy left without a new price, with the reasons.
        internal static string DescribeUnpriced(AlveTro.Common.Models.UnpricedSkuReport? report, string? strategyName)
        {
            // A null report or one with nothing unpriced yields an empty string, which keeps
            // HasUnpriced false.
            if (report is null || !report.HasUnpricedSkus)
            {
                return string.Empty;
            }

            var name = string.IsNullOrWhiteSpace(strategyName) ? "this strategy" : $"'{strategyName}'";
            var text = $"{report.TotalUnpriced:N0} items were left without a new price. This is not an error — " +
                       $"it means the strategy's steps did not select them.";
            // Each count is appended only when above zero; with TotalUnpriced 1500 and NoRuleCount
            // 1200 the text adds " 1,200 were not selected by any step of 'X';".
            if (report.NoRuleCount > 0)
            {
                text += $" {report.NoRuleCount:N0} were not selected by any step of {name};" +
                        $" Strategy > Show Skus NOT included in Strategy lists them.";
            }
            if (report.NoCostCount > 0)
            {
                text += $" {report.NoCostCount:N0} have no cost — a margin price cannot be calculated without one, " +
                        $"so they are excluded from every margin step. Supply a cost in your POS data.";
            }
            return text;
        }

        public void SetProfitMetrics(SittingMarginResult r)
        {
            // P1 gives one decimal of a percentage, e.g. 0.253 and 0.271 become "25.3% -> 27.1%"
            // in en-US.
            SittingMarginText = $"{r.Current:P1} -> {r.Future:P1}";
            decimal d = r.ProfitDelta;
            // Zero counts as a gain ("+$0 gained"); a negative delta is shown by its absolute
            // value with a leading minus, e.g. -1234.4 becomes "-$1,234 lost" in en-US.
            ProfitImpactText = d >= 0 ? $"+{d:C0} gained" : $"-{Math.Abs(d):C0} lost";
        }

        /// <summary>
        /// 3,903 seconds gives "1h 5m 3s"; 25 hours stays "25h 0m 0s" because whole hours come from
        /// TotalHours; 42.37 seconds gives "42.4s".
        /// </summary>
        static string FormatDuration(TimeSpan d) =>
            d.TotalHours >= 1 ? $"{(int)d.TotalHours}h {d.Minutes}m {d.Seconds}s" :
            d.TotalMinutes >= 1 ? $"{d.Minutes}m {d.Seconds}s" :
            $"{d.TotalSeconds:0.0}s";

        [Command]
        public void Analyze()
        {
            // The flag must be set before Close so it is already visible to the owner as the
            // window closes.
            ReviewRequested = true;
            DocumentOwner?.Close(this);
        }

        public bool CanAnalyze() => AiEnabled;

        [Command]
        public void ShowAffectedItems()
        {
            // Checked again here because the method can be called directly, not only through its
            // command.
            if (!CanShowAffectedItems())
            {
                return;
            }
            // The guard above ensures SelectedStep is not null here.
            ShowAffectedForStepName = SelectedStep!.Name;
            DocumentOwner?.Close(this);
        }

        /// <summary>
        /// Steps that changed no SKUs have nothing to list, so the command stays disabled for them.
        /// </summary>
        public bool CanShowAffectedItems() => SelectedStep is not null && SelectedStep.SkusAffected > 0;

        [Command]
        public void ShowSkusNotInStrategy()
        {
            if (!CanShowSkusNotInStrategy())
            {
                return;
            }
            ShowNotInStrategyRequested = true;
            DocumentOwner?.Close(this);
        }

        public bool CanShowSkusNotInStrategy() => HasUnpriced;

        [Command]
        public void ExportNotPricedItems()
        {
            if (!CanExportNotPricedItems())
            {
                return;
            }
            ExportNotPricedRequested = true;
            DocumentOwner?.Close(this);
        }

        public bool CanExportNotPricedItems() => HasUnpriced;

        public bool ExportNotPricedRequested { get; private set; }

        /// <summary>
        /// Called by the POCO proxy on selection change so the affected-items command re-evaluates.
        /// </summary>
        protected void OnSelectedStepChanged()
        {
            this.RaiseCanExecuteChanged(x => x.ShowAffectedItems());
        }

        [Command]
        public void CopySummary()
        {
            try
            {
                // Passing true asks the clipboard to keep the data after the application exits;
                // clipboard calls can throw when another process holds it, which shows "Copy
                // failed" instead.
                System.Windows.Clipboard.SetDataObject(BuildSummaryText(), true);
                ShowCopyFeedback("Copied");
            }
            catch (Exception)
            {
                ShowCopyFeedback("Copy failed");
            }
        }

        /// <summary>
        /// Built from the displayed properties rather than the raw record, so the copy matches what
        /// the window shows; margin and profit lines appear only for successful runs.
        /// </summary>
        internal string BuildSummaryText()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Strategy Execution Summary");
            sb.AppendLine($"Strategy: {StrategyName}   {RunDateText}");
            sb.AppendLine($"Processing time: {ProcessingTime}   Steps: {TotalSteps}   SKUs affected: {TotalSkusAffected:N0}");
            sb.AppendLine($"Status: {StatusText}");
            if (WasSuccessful)
            {
                sb.AppendLine($"Sitting margin (current to future): {SittingMarginText}");
                sb.AppendLine($"Profit impact (last 12-mo volume): {ProfitImpactText}");
            }
            if (HasNoPricesChanged)
            {
                sb.AppendLine($"No prices changed: {NoPricesChangedText}");
            }
            if (HasUnpriced)
            {
                sb.AppendLine($"Items not priced: {UnpricedText}");
            }
            sb.AppendLine();
            // Steps are numbered from 1 in list order.
            int n = 0;
            foreach (var row in Steps)
            {
                n++;
                sb.AppendLine($"Step {n}: {row.Name} | {row.StepType} | SKUs: {row.SkusAffected:N0} | Rounding: {row.Rounding} | {row.Status}");
                if (row.Details.Length > 0)
                {
                    sb.AppendLine($"    {row.Details}");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// A fresh two-second timer replaces any running one; stopping the previous timer keeps it
        /// from resetting the caption early after a quick second copy.
        /// </summary>
        private void ShowCopyFeedback(string message)
        {
            CopyButtonText = message;
            copyFeedbackTimer?.Stop();
            copyFeedbackTimer = new(){ Interval = TimeSpan.FromSeconds(2) };
            copyFeedbackTimer.Tick += CopyFeedbackTimer_Tick;
            copyFeedbackTimer.Start();
        }

        private System.Windows.Threading.DispatcherTimer? copyFeedbackTimer;
        /// <summary>
        /// Stops and detaches the timer so it fires only once, then restores the original caption.
        /// </summary>
        private void CopyFeedbackTimer_Tick(object? sender, EventArgs e)
        {
            if (copyFeedbackTimer is not null)
            {
                copyFeedbackTimer.Stop();
                copyFeedbackTimer.Tick -= CopyFeedbackTimer_Tick;
                copyFeedbackTimer = null;
            }
            CopyButtonText = CopyCaption;
        }

        /// <summary>
        /// Whether the run stopped early, or any step failed, was skipped after a load
        /// failure or matched no data.
        /// </summary>
        public static bool HasStepProblems(StrategyExecutionSummaryData data)
            => !data.WasSuccessful
            || data.Steps.Any(s => s.Exception is not null || s.SkippedDueToLoadFailure || s.SkippedNoMatchingData);

        [Command]
        public void CloseSummary() => DocumentOwner?.Close(this);

        [Command]
        public void ShowExecutionLog()
        {
            try
            {
                // The folder lies under the machine-wide application data directory; it opens
                // through the shell only when it exists, and any failure is ignored so the window
                // stays usable.
                var logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LorraBex", "AlveTro", "Logs", "StrategyExecution");
                if (Directory.Exists(logDir))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(logDir) { UseShellExecute = true });
                }
            }
            catch { }
        }

        public object Title => "Strategy Execution Summary";
        public IDocumentOwner? DocumentOwner { get; set; }
        /// <summary>
        /// Neither handler cancels or cleans up anything; closing always proceeds.
        /// </summary>
        public void OnClose(System.ComponentModel.CancelEventArgs e) { }
        public void OnDestroy() { }

    }
}
