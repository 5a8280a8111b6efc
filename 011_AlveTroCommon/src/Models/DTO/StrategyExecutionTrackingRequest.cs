/*
 * Data for recording one strategy run: machine and store identity, timing, step counts, per-step
 * rule and min/max settings with their results, and per-store or per-group summaries. The response
 * carries the stored execution id or an error.
 */
using System;
using System.Collections.Generic;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// Request DTO for tracking rule execution
    /// </summary>
    public class StrategyExecutionTrackingRequest
    {
        /// <summary>
        /// null! marks these as required: they start null, but the nullable checks treat them as
        /// set.
        /// </summary>
        public string StoreNumber { get; set; } = null!;
        public int VendorId { get; set; }
        public string ComputerName { get; set; } = null!;
        public string? ComputerGuid { get; set; }  // Unique machine identifier
        public string StrategyName { get; set; } = null!;
        public string ApplicationVersion { get; set; } = null!;

        // Strategy Context
        public string? TriggerSource { get; set; }
        /// <summary>
        /// Nullable, so it can be left unset; the count fields below default to 0 instead.
        /// </summary>
        public int? SecondsSinceLastRun { get; set; }

        // Execution Summary
        public DateTime ExecutionStartUtc { get; set; }
        public DateTime ExecutionEndUtc { get; set; }
        /// <summary>
        /// Stored separately from the start and end times; nothing here derives it or checks it
        /// against them.
        /// </summary>
        public int DurationSeconds { get; set; }
        /// <summary>
        /// These counts are independent values; the class does not require Successful, Failed and
        /// Skipped to add up to TotalSteps.
        /// </summary>
        public int TotalSteps { get; set; }
        public int SuccessfulSteps { get; set; }
        public int FailedSteps { get; set; }
        public int SkippedSteps { get; set; }
        public int TotalSkusAffected { get; set; }
        /// <summary>
        /// Defaults to 2 unless the sender sets another value.
        /// </summary>
        public int SummaryFormatVersion { get; set; } = 2;
        /// <summary>
        /// Set on its own, not computed from the step counts or TerminationReason.
        /// </summary>
        public bool WasSuccessful { get; set; }
        public string? TerminationReason { get; set; }

        // Step details
        public List<StrategyExecutionStepDto> Steps { get; set; } = [];

        // Descriptive summary per (store x group/dept)
        public List<StrategyExecutionStoreSummaryDto> Summaries { get; set; } = [];
    }

    /// <summary>
    /// Descriptive per-(store x group/dept) summary returned by a strategy.
    /// </summary>
    public class StrategyExecutionStoreSummaryDto
    {
        /// <summary>
        /// Defaults to "Store"; StoreNumber and GroupName are both optional.
        /// </summary>
        public string Scope { get; set; } = "Store";
        public string? StoreNumber { get; set; }
        public string? GroupName { get; set; }
        public decimal Increases { get; set; }
        public decimal Decreases { get; set; }
        public decimal AvgChange { get; set; }
        public decimal InventoryValue { get; set; }
        public decimal H1 { get; set; }
        public decimal H2 { get; set; }
        public decimal H3 { get; set; }
        public decimal H4 { get; set; }
        public decimal H5 { get; set; }
        public decimal H6 { get; set; }
        public decimal H7 { get; set; }
        public decimal H8 { get; set; }
        public decimal H9 { get; set; }
        public decimal H10 { get; set; }
        public decimal H11 { get; set; }
        public decimal H12 { get; set; }
        /// <summary>
        /// These four are nullable, unlike the other decimals here, which default to 0.
        /// </summary>
        public decimal? SalesCP { get; set; }
        public decimal? SalesFP { get; set; }
        public decimal? GrossProfitCP { get; set; }
        public decimal? GrossProfitFP { get; set; }
    }

    /// <summary>
    /// Individual step details
    /// </summary>
    public class StrategyExecutionStepDto
    {
        public int StepNumber { get; set; }
        /// <summary>
        /// Repeats the run's step total in every step.
        /// </summary>
        public int TotalSteps { get; set; }
        public string? StepName { get; set; }
        public string? StepType { get; set; }  // "Rule", "CostChange", etc.

        // Rule Details
        public string? RuleText { get; set; }
        public string? FuturePriceAction { get; set; }
        public int ApplyToSkusSelectedIndex { get; set; }

        /// <summary>
        /// Conditions are kept as raw JSON text and are not parsed here.
        /// </summary>
        public string? ConditionsJson { get; set; }

        public bool RoundingApplied { get; set; }
        public string? RoundingSchemeName { get; set; }

        public bool NoDecreasesEnabled { get; set; }
        public bool MinMaxEnabled { get; set; }
        public string? MinMaxStrategyName { get; set; }
        public string? MinMaxType { get; set; }  // "All", "Between", "OtherThan"
        public string? MinMaxComparisonLevel { get; set; }  // "Chain", "Store/Suite", "Department"
        public bool MinMaxApplyRounding { get; set; }
        public string? MinMaxRoundingSchemeName { get; set; }
        public int MinMaxPlusMinusUnitTypeIndex { get; set; }
        public int MinMaxPlusMinusIncrements { get; set; }
        public int MinMaxPlusMinusIndex { get; set; }
        public bool MinMaxPlusMinusEnabled { get; set; }

        // Execution Timing
        public DateTime StepStartUtc { get; set; }
        /// <summary>
        /// Nullable while StepStartUtc is not, so a step can be recorded before it ends.
        /// </summary>
        public DateTime? StepEndUtc { get; set; }
        public int DurationMs { get; set; }

        // Results
        public string? Status { get; set; }  // "Success", "Failed", "Skipped"
        public int SkusAffected { get; set; }
        public int RecordsWithFPChange { get; set; }
        public bool SqlExecutedSuccessfully { get; set; }

        // Min/Max Results
        public int SkusAffectedByMinMax { get; set; }
        /// <summary>
        /// A decimal, while the other min/max results are integer counts.
        /// </summary>
        public decimal MinMaxAverageAdjustment { get; set; }
        public int SkusIncreasedByMinMax { get; set; }
        public int SkusDecreasedByMinMax { get; set; }
        public int SkusUnchangedByMinMax { get; set; }

        // Exceptions
        public bool HasException { get; set; }
        public string? ExceptionType { get; set; }
        public string? ExceptionMessage { get; set; }
    }

    public class StrategyExecutionTrackingResponse
    {
        public int? StrategyExecutionId { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Needs both a returned id and an empty ErrorCode; an ErrorMessage alone doesn't make it
        /// fail.
        /// </summary>
        public bool IsSuccess => StrategyExecutionId.HasValue && string.IsNullOrEmpty(ErrorCode);
    }
}
