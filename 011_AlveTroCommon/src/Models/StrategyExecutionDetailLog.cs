using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// Detailed log of a strategy step, including rule text execution status and FP change counts
    /// </summary>
    public class StrategyExecutionDetailLog
    {
        public string StrategyName { get; set; }
        public string StepName { get; set; }
        public string StepType { get; set; }
        public int StepNumber { get; set; }
        public int TotalSteps { get; set; }
        /// <summary>
        /// Records the time of creation in local time, separate from when the step itself starts.
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.Now;
        public DateTime StepStartTime { get; set; }
        public DateTime? StepEndTime { get; set; }
        /// <summary>
        /// While StepEndTime is unset this measures up to now, so the value keeps growing on each
        /// read until an end time is recorded.
        /// </summary>
        public TimeSpan Duration => StepEndTime.HasValue
            ? StepEndTime.Value - StepStartTime
            : DateTime.Now - StepStartTime;

        /// <summary>
        /// The rule text being processed (if applicable)
        /// </summary>
        public string RuleText { get; set; }

        /// <summary>
        /// Whether the rule text loaded successfully
        /// </summary>
        public bool LoadedSuccessfully { get; set; }

        /// <summary>
        /// Reason for load failure (timeout, terminated, not found, etc.)
        /// </summary>
        public string LoadFailureReason { get; set; }

        /// <summary>
        /// Whether user chose to continue after load failure
        /// </summary>
        public bool UserChoseToContinue { get; set; }

        /// <summary>
        /// SQL generated for this step
        /// </summary>
        public string SqlGenerated { get; set; }

        /// <summary>
        /// Whether SQL was executed successfully
        /// </summary>
        public bool SqlExecutedSuccessfully { get; set; }

        /// <summary>
        /// Filters applied (for Filter steps)
        /// </summary>
        public List<string> AppliedFilters { get; set; } = new List<string>();

        /// <summary>
        /// Number of SKUs affected by this step
        /// </summary>
        public int SkusAffected { get; set; }

        /// <summary>
        /// Number of records within this step's result set that have FPChange values
        /// For Update steps: Records updated with new prices
        /// For Filter steps: Records matching the filter with FPChange
        /// For Order steps: NOT APPLICABLE - Order steps don't change FPChange
        /// </summary>
        public int RecordsWithFPChange { get; set; }

        /// <summary>
        /// Additional key-value pairs for custom logging
        /// Examples:
        /// - "FutureDate": "2025-12-01"
        /// - "Category": "Alcohol,Beverages"
        /// - "RecordsInTempTable": "12543"
        /// - "VendorFilter": "900042,900001"
        /// </summary>
        public Dictionary<string, string> AdditionalInfo { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// Error information if step failed (for unhandled exceptions)
        /// </summary>
        public bool HasException { get; set; }
        public string ExceptionType { get; set; }
        public string ExceptionMessage { get; set; }
        public string ExceptionStackTrace { get; set; }

        public string RoundingSchemeName { get; set; }
        public bool RoundingApplied { get; set; }
        public bool NoDecreasesEnabled { get; set; }
        public string FuturePriceAction { get; set; }
        public string Status { get; set; }

        /// <summary>
        /// Indicates whether MinMax size fixing was applied during this execution
        /// </summary>
        public bool MinMaxApplied { get; set; }

        /// <summary>
        /// Name of the MinMax sizing strategy that was applied
        /// </summary>
        public string MinMaxStrategyName { get; set; }

        /// <summary>
        /// Type of MinMax logic (e.g., "Package Size Based", "Store Size Based", "Case Size Based")
        /// </summary>
        public string MinMaxType { get; set; }

        /// <summary>
        /// Comparison level used (e.g., "Total", "Individual", "Pack Level")
        /// </summary>
        public string MinMaxComparisonLevel { get; set; }

        /// <summary>
        /// Number of SKUs that were affected by MinMax sizing
        /// </summary>
        public int SkusAffectedByMinMax { get; set; }

        /// <summary>
        /// Average price adjustment made by MinMax (can be positive or negative)
        /// </summary>
        public decimal MinMaxAverageAdjustment { get; set; }

        /// <summary>
        /// Number of SKUs whose prices were increased by MinMax
        /// </summary>
        public int SkusIncreasedByMinMax { get; set; }

        /// <summary>
        /// Number of SKUs whose prices were decreased by MinMax
        /// </summary>
        public int SkusDecreasedByMinMax { get; set; }

        /// <summary>
        /// Number of SKUs whose prices remained unchanged by MinMax
        /// </summary>
        public int SkusUnchangedByMinMax { get; set; }

        /// <summary>
        /// Duration of MinMax processing
        /// </summary>
        public TimeSpan? MinMaxProcessingDuration { get; set; }

        /// <summary>
        /// Top SKUs affected by MinMax (for detailed logging)
        /// </summary>
        public List<MinMaxSkuSample> MinMaxTopSamples { get; set; } = new List<MinMaxSkuSample>();

        /// <summary>
        /// Sample record of a SKU affected by MinMax
        /// </summary>
        public class MinMaxSkuSample
        {
            public string SKU { get; set; }
            public decimal PriceBefore { get; set; }
            public decimal PriceAfter { get; set; }
            public decimal Difference { get; set; }
            public decimal PercentChange { get; set; }
        }

        /// <summary>
        /// Formats the log entry for detailed logging
        /// </summary>
        public string ToDetailedLogString()
        {
            var sb = new StringBuilder();

            // Timestamps use local time and give no zone, so entries written on machines in
            // different zones cannot be compared directly.
            sb.AppendLine($"[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}] ═══════════════════════════════════════════════════════");
            sb.AppendLine($"Strategy: {StrategyName}");
            sb.AppendLine($"Step: [{StepNumber} of {TotalSteps}] {StepName} ({StepType})");
            sb.AppendLine($"Start Time: {StepStartTime:yyyy-MM-dd HH:mm:ss.fff}");

            // End time and duration are printed only for a finished step, so a step still in
            // progress shows its start time alone.
            if (StepEndTime.HasValue)
            {
                sb.AppendLine($"End Time: {StepEndTime.Value:yyyy-MM-dd HH:mm:ss.fff}");
                sb.AppendLine($"Duration: {Duration.TotalSeconds:F2}s");
            }

            sb.AppendLine($"Status: {Status}");
            sb.AppendLine($"Loaded Successfully: {LoadedSuccessfully}");

            // The decision line is printed only when a failure reason is present, so a failed load
            // with no reason gives no CONTINUE or TERMINATE line.
            if (!LoadedSuccessfully && !string.IsNullOrEmpty(LoadFailureReason))
            {
                sb.AppendLine($"   Load Failure: {LoadFailureReason}");
                sb.AppendLine($"   User Decision: {(UserChoseToContinue ? "CONTINUE" : "TERMINATE")}");
            }

            if (!string.IsNullOrEmpty(RuleText))
            {
                sb.AppendLine($"Rule Text: {RuleText}");
            }

            if (!string.IsNullOrEmpty(FuturePriceAction))
            {
                sb.AppendLine($"Future Price Action: {FuturePriceAction}");
            }

            if (MinMaxApplied)
            {
                sb.AppendLine();
                sb.AppendLine($"📊 MinMax Strategy Applied:");
                sb.AppendLine($"   Strategy Name: {MinMaxStrategyName}");
                sb.AppendLine($"   Type: {MinMaxType}");
                sb.AppendLine($"   Comparison Level: {MinMaxComparisonLevel}");

                if (MinMaxProcessingDuration.HasValue)
                {
                    sb.AppendLine($"   Processing Time: {MinMaxProcessingDuration.Value.TotalSeconds:F2}s");
                }

                sb.AppendLine($"   SKUs Modified by MinMax: {SkusAffectedByMinMax:N0}");
                sb.AppendLine($"      ↑ Increased: {SkusIncreasedByMinMax:N0}");
                sb.AppendLine($"      ↓ Decreased: {SkusDecreasedByMinMax:N0}");
                sb.AppendLine($"      = Unchanged: {SkusUnchangedByMinMax:N0}");

                // Currency values use the current culture, so the symbol and separators depend on
                // the machine that writes the log.
                if (MinMaxAverageAdjustment != 0)
                {
                    sb.AppendLine($"   💰 Average Price Adjustment: {MinMaxAverageAdjustment:C2}");
                }

                // Log sample records if available
                if (MinMaxTopSamples?.Any() == true)
                {
                    sb.AppendLine($"   📋 Top {MinMaxTopSamples.Count} Price Changes:");
                    foreach (var sample in MinMaxTopSamples)
                    {
                        // A difference of zero is shown with the down arrow.
                        var arrow = sample.Difference > 0 ? "↑" : "↓";
                        // The custom format always shows a sign, so 2.5 prints as "+2.50%" and
                        // -2.5 as "-2.50%".
                        sb.AppendLine($"      {arrow} SKU {sample.SKU}: {sample.PriceBefore:C2} → {sample.PriceAfter:C2} (Δ {sample.Difference:C2}, {sample.PercentChange:+0.00;-0.00}%)");
                    }
                }
            }

            // A scheme name without RoundingApplied, or the flag set with no name, prints nothing.
            if (RoundingApplied && !string.IsNullOrEmpty(RoundingSchemeName))
            {
                sb.AppendLine($"Rounding Scheme: {RoundingSchemeName}");
            }

            if (NoDecreasesEnabled)
            {
                sb.AppendLine($"No Decreases: ENABLED");
            }

            // This throws if AppliedFilters is set to null, unlike the sample list above.
            if (AppliedFilters.Any())
            {
                sb.AppendLine($"Filters Applied: {string.Join(", ", AppliedFilters)}");
            }

            if (!string.IsNullOrEmpty(SqlGenerated))
            {
                sb.AppendLine($"SQL Executed: {SqlExecutedSuccessfully}");
                sb.AppendLine($"SQL Query:");
                // Only "\n" is replaced, so each line of the SQL gets the indent; a "\r" before it
                // stays in place.
                sb.AppendLine($"   {SqlGenerated.Replace("\n", "\n   ")}");
            }

            sb.AppendLine($"SKUs Affected: {SkusAffected:N0}");

            // A count of zero is left out because the line does not apply to Order steps.
            if (RecordsWithFPChange > 0)
            {
                sb.AppendLine($"Records with FP Change: {RecordsWithFPChange:N0}");
            }

            if (HasException)
            {
                sb.AppendLine($"⚠️ EXCEPTION OCCURRED:");
                sb.AppendLine($"   Type: {ExceptionType}");
                sb.AppendLine($"   Message: {ExceptionMessage}");
                if (!string.IsNullOrEmpty(ExceptionStackTrace))
                {
                    sb.AppendLine($"   Stack Trace:");
                    // The stack trace is indented the same way as the SQL so that it reads as one
                    // block under its heading.
                    sb.AppendLine($"      {ExceptionStackTrace.Replace("\n", "\n      ")}");
                }
            }

            // Entries come out in the dictionary's enumeration order, which is not sorted by key.
            if (AdditionalInfo.Any())
            {
                sb.AppendLine($"Additional Information:");
                foreach (var kvp in AdditionalInfo)
                {
                    sb.AppendLine($"   {kvp.Key}: {kvp.Value}");
                }
            }

            sb.AppendLine($"═══════════════════════════════════════════════════════");
            sb.AppendLine();

            return sb.ToString();
        }
    }
}
