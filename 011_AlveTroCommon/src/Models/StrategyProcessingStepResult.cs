/*
 * Records the outcome of one strategy step and renders it either as a tab-aligned text row
 * (LogText, under LogHeaderText) or as a StrategyExecutionDetailLog via ToDetailLog. Timing starts
 * when the object is constructed, and setting SkusAffected or Exception stamps ProcessingEnd, so
 * the last of those set fixes the reported duration; until then the duration keeps growing with
 * the clock. The skip flags, Exception and the inactive flag pick the row layout, and an attached
 * SavedSelectionLoadResult adds load-failure detail lines under any layout.
 */
using AlveTro.Common.Enums;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// Represents the result details for a processed strategy step, including SKU counts, timing, loading status, and return statistics.
    /// </summary>
    /// <remarks>This class is typically used to encapsulate information about the outcome of a processing
    /// step within a larger workflow, such as strategy execution or pipeline processing. It provides properties for
    /// tracking counts, status, loading issues, skipped steps, and processing timestamps. All properties are mutable,
    /// allowing for incremental updates as processing progresses.</remarks>
    public class StrategyProcessingStepResult
    {
        /// <summary>
        /// Backing field for Exception, kept separate so its setter can also stamp the end time.
        /// </summary>
        private Exception? exception;
        /// <summary>
        /// Backing field for SkusAffected, for the same end-time stamping.
        /// </summary>
        private int skusAffected;
        /// <summary>
        /// Set only by the constructor; nothing in the class changes it afterwards.
        /// </summary>
        private readonly bool StepInactive;

        /// <summary>
        /// stepType and name label the log row; indexOf and totalCount give its "[n of m]" position.
        /// stepInactive marks a step that is disabled in the strategy, which is logged as INACTIVE.
        /// </summary>
        public StrategyProcessingStepResult(string stepType, string name, int indexOf, int totalCount, bool stepInactive = false)
        {
            StepType = stepType;
            Name = name;
            IndexOf = indexOf;
            TotalCount = totalCount;
            StepInactive = stepInactive;
        }

        #region Strategy Selection Settings
        public bool SkippedDueToLoadFailure { get; set; } = false;
        public bool SkippedNoMatchingData { get; set; } = false;
        public bool SkippedNotConfigured { get; set; } = false;
        /// <summary>
        /// Read only when SkippedNotConfigured is set; a null or whitespace value is replaced in
        /// LogText by "not runnable as configured".
        /// </summary>
        public string? SkippedReason { get; set; } = null;
        public bool UserChoseToContinue { get; set; } = false;
        /// <summary>
        /// Only changes the wording of the load-failure line, choosing the remembered auto-continue
        /// text over the user-choice text; it has no effect unless UserChoseToContinue is also set.
        /// </summary>
        public bool AutoContinued { get; set; } = false;
        #endregion

        #region SQL records (simple summary info)
        public string? RuleText { get; set; } = null;
        /// <summary>
        /// ToDetailLog joins these with a blank line between queries into SqlGenerated; a null or
        /// empty list gives null there.
        /// </summary>
        public List<string>? SqlQueriesExecuted { get; set; } = null;
        public bool SqlExecutedSuccessfully { get; set; } = false;
        #endregion

        #region Advanced Rules Settings
        public string? RoundingSchemeName { get; set; } = null;
        public bool RoundingApplied { get; set; }
        public bool NoDecreasesEnabled { get; set; }
        public string? FuturePriceAction { get; set; } = null;
        /// <summary>
        /// ToDetailLog flattens this into one "key=value" string per value, e.g. {"Dept":
        /// ["10","20"]} becomes "Dept=10" and "Dept=20"; null gives an empty list.
        /// </summary>
        public Dictionary<string, List<string>>? AppliedFilters { get; set; } = null;
        public bool MinMaxApplied { get; set; } = false;
        public string? MinMaxStrategyName { get; set; } = null;
        public MinMaxType? MinMaxType { get; set; } = null;
        public SetToPriceLevelEnum? MinMaxComparisonLevel { get; set; } = null;
        public int SkusAffectedByMinMax { get; set; } = 0;
        /// <summary>
        /// Printed as currency in the MinMax log lines only when it is non-zero.
        /// </summary>
        public decimal MinMaxAverageAdjustment { get; set; } = 0;
        public int SkusIncreasedByMinMax { get; set; } = 0;
        public int SkusDecreasedByMinMax { get; set; } = 0;
        public int SkusUnchangedByMinMax { get; set; } = 0;
        public DateTime? MinMaxStartTime { get; set; } = null;
        public DateTime? MinMaxEndTime { get; set; } = null;
        /// <summary>
        /// Zero unless both times are set; e.g. a start of 10:00:00 and an end of 10:00:02.5 give
        /// 2.5 seconds, which prints as "2.50s".
        /// </summary>
        public TimeSpan MinMaxProcessingTime =>
            (MinMaxEndTime != null && MinMaxStartTime != null) ? MinMaxEndTime.Value - MinMaxStartTime.Value : TimeSpan.Zero;
        #endregion

        #region Excel Log Rows
        public static string LogHeaderText
        {
            get
            {
                // Type and Name are padded to the same widths (-14, -50) as in the LogText rows so
                // the tab-separated columns line up; the second line is a rule of 110 '='
                // characters.
                return $"{"     Type",-14}\t{"Name",-50}\t{"Step Number"}\t{"Skus",9}\t{"Changes",9}\tTimeText" + $"\n{new string('=', 110)}";
            }
        }

        public Exception? Exception
        {
            get => exception;
            // Any assignment, null included, also stamps ProcessingEnd with the current local
            // time.
            set
            {
                exception = value;
                ProcessingEnd = DateTime.Now;
            }
        }

        /// <summary>
        /// The initializer is always overwritten, because the constructor sets this value.
        /// </summary>
        public int IndexOf { get; private set; } = 1;

        /// <summary>
        /// Rebuilt on each read, taking the first matching case: clean run, no matching data, not
        /// configured, continued load failure, inactive, then the exception layout. A skip flag
        /// wins over a set Exception, so the exception message is then not shown. A load failure
        /// with no continue choice also reaches the last layout, printing an empty message when
        /// Exception is null.
        /// </summary>
        public string LogText
        {
            get
            {
                string results;
                if (Exception == null && SkippedDueToLoadFailure == false && !SkippedNoMatchingData && !SkippedNotConfigured && !StepInactive)
                {
                    results = $"{StepType,-14}\t{Name,-50}\t[{IndexOf,2} of {TotalCount,2}]\t{SkusAffected,9:N0}\t{RecordWithFPChangeFromCP,9:N0}\t{ProcessingTimeText}";

                    // The MinMax detail lines appear only in the clean-run layout, never under a
                    // skip or exception.
                    if (MinMaxApplied)
                    {
                        // A null MinMaxType or comparison level prints as "Unknown".
                        results += $"\n\t📊 MinMax: '{MinMaxStrategyName}' ({MinMaxType?.ToString() ?? "Unknown"} of FP and {MinMaxComparisonLevel?.ToString() ?? "Unknown"})";
                        results += $"\n\t   ⚡ {SkusAffectedByMinMax:N0} SKUs modified by MinMax (↑{SkusIncreasedByMinMax:N0} ↓{SkusDecreasedByMinMax:N0} ={SkusUnchangedByMinMax:N0}) in {MinMaxProcessingTime.TotalSeconds:F2}s";
                        if (MinMaxAverageAdjustment != 0)
                        {
                            results += $"\n\t   💰 Average adjustment: {MinMaxAverageAdjustment:C2}";
                        }
                    }
                }
                else if (SkippedNoMatchingData)
                {
                    results = $"{StepType,-14}\t{Name,-50}\t[{IndexOf,2} of {TotalCount,2}]\t{SkusAffected,9:N0}\t{RecordWithFPChangeFromCP,9:N0}\t{ProcessingTimeText}"
                        + $"\n\t*** NO MATCHING DATA - 0 SKUs (step would not have changed anything) ***";
                }
                else if (SkippedNotConfigured)
                {
                    // The null-forgiving operator only reflects that the null or whitespace case
                    // is already handled on the left of the conditional.
                    string reason = string.IsNullOrWhiteSpace(SkippedReason) ? "not runnable as configured" : SkippedReason!;
                    results = $"{StepType,-14}\t{Name,-50}\t[{IndexOf,2} of {TotalCount,2}]\t{SkusAffected,9:N0}\t{RecordWithFPChangeFromCP,9:N0}\t{ProcessingTimeText}"
                        + $"\n\t*** SKIPPED — {reason} ***";
                }
                else if (SkippedDueToLoadFailure && UserChoseToContinue)
                {
                    string userText = AutoContinued ? "AUTO CONTINUE (remembered)" : "USER CHOSE TO CONTINUE";
                    results = $"{StepType,-14}\t{Name,-50}\t[{IndexOf,2} of {TotalCount,2}]\t{SkusAffected,9:N0}\t{RecordWithFPChangeFromCP,9:N0}\t{ProcessingTimeText}" + $"\n\t*** SKIPPED DUE TO LOAD FAILURE - {userText} ***";
                }
                else if (StepInactive)
                {
                    results = $"{StepType,-14}\t{Name,-50}\t[{IndexOf,2} of {TotalCount,2}]\t{SkusAffected,9:N0}\t{RecordWithFPChangeFromCP,9:N0}\t{ProcessingTimeText}"
                        + $"\n\t*** INACTIVE — step is disabled in the strategy ***";
                }
                else
                {
                    // Unlike the other layouts, this one labels the SKU and time columns and puts
                    // the exception message on its own line.
                    results = $"{StepType,-14}\t{Name,-50}\t[{IndexOf,2} of {TotalCount,2}]\tSkus:\t{SkusAffected,9:N0}\t{RecordWithFPChangeFromCP,9:N0}\tTime:\t{ProcessingTimeText}" +
                       $"\n\tException:\t{Exception?.Message}";
                }

                // Append detailed savedSelectionLoadResult information if available
                if (SavedSelectionLoadResult != null)
                {
                    // Add failure reason if available
                    if (!string.IsNullOrEmpty(SavedSelectionLoadResult.FailureReason))
                    {
                        results += "\n\t\t\t### Failure Reason: " + SavedSelectionLoadResult.FailureReason;
                    }

                    // Add user choice information if available
                    if (SavedSelectionLoadResult.UserChoiceTimestamp.HasValue)
                    {
                        // The decision word comes from this object's UserChoseToContinue, not from
                        // the load result. The timestamp is formatted and labelled UTC without any
                        // conversion.
                        results += $"\n\t\t\t### User Decision: {(UserChoseToContinue ? "CONTINUE" : "TERMINATE")} at {SavedSelectionLoadResult.UserChoiceTimestamp.Value:yyyy-MM-dd HH:mm:ss} UTC";
                    }

                    // Add detailed load errors if available
                    if (SavedSelectionLoadResult.LoadErrors?.Count > 0)
                    {
                        // Reached only when LoadErrors is non-null and non-empty, because a null
                        // Count compares false. Each error can add a rounding-scheme line, a
                        // selection-box block, both, or nothing.
                        foreach (var error in SavedSelectionLoadResult.LoadErrors)
                        {
                            if (!string.IsNullOrEmpty(error.RoundingSchemeNotFound))
                            {
                                // Special handling for rounding scheme errors - show the rounding scheme name
                                results += "\n\t\t\t### Rounding Scheme Failed to Load: " + error.RoundingSchemeNotFound;
                            }

                            if (!string.IsNullOrEmpty(error.SelectionBoxName))
                            {
                                // Labels are padded to 22 characters so the name and value lines
                                // align, with ValueOrValues supplying the word in the second
                                // label.
                                results += $"\n\t\t\t### Selection Box Loading ERROR" + 
                                           $"\n\t\t\t{"  Selection Box Name: ",-22}{error.SelectionBoxName}" +
                                           $"\n\t\t\t{"  " + error.ValueOrValues + " NOT Loaded:",-22}{error.SelectionBoxValue}";
                            }
                        }
                    }
                }

                return results;
            }
        }

        public string Name { get; private set; }

        /// <summary>
        /// Null while the step is running; the SkusAffected and Exception setters stamp it, and
        /// callers may also set it directly.
        /// </summary>
        public DateTime? ProcessingEnd { get; set; } = null;

        /// <summary>
        /// Captured at construction and never reset, so create the object when the step begins or
        /// its time will include any delay before that.
        /// </summary>
        public DateTime ProcessingStart { get; private set; } = DateTime.Now;

        public TimeSpan ProcessingTimeSpan
        {
            get
            {
                // With no end stamped, the span runs to now, so repeated reads of an unfinished
                // step return growing values.
                if (ProcessingEnd.HasValue == false)
                {
                    return DateTime.Now.Subtract(ProcessingStart);
                }
                return ProcessingEnd.Value.Subtract(ProcessingStart);
            }
        }

        public string ProcessingTimeText
        {
            get
            {
                // E.g. 125.4 s gives "2m 05s", 42.7 s gives "42s" (truncated, not rounded) and 0.3
                // s gives "<1s". The span is recomputed on each read.
                if (ProcessingTimeSpan.TotalMinutes >= 1)
                {
                    return $"{(int)ProcessingTimeSpan.TotalMinutes}m {ProcessingTimeSpan.Seconds:00}s";
                }
                else if (ProcessingTimeSpan.TotalSeconds >= 1)
                {
                    return $"{(int)ProcessingTimeSpan.TotalSeconds}s";
                }

                return "<1s";
            }
        }

        public int SkusAffected
        {
            get { return skusAffected; }
            set
            {
                skusAffected = value;
                // Setting the count marks the step finished, so assign it once the step's work is
                // done; a later assignment moves the end time again.
                ProcessingEnd = DateTime.Now;
            }
        }

        public string? StepType { get; private set; }

        public int TotalCount { get; private set; } = 0;
        #endregion Excel Log Row

        #region Strategy Progress
        /// <summary>
        /// Printed in the Changes column of every layout and copied to RecordsWithFPChange in
        /// ToDetailLog.
        /// </summary>
        public int RecordWithFPChangeFromCP { get; set; } = 0;
        #endregion Strategy Progress

        #region Detailed Logging Support

        /// <summary>
        /// Detailed logging information for this step
        /// </summary>
        public SavedSelectionLoadResult? SavedSelectionLoadResult { get; set; }

        /// <summary>
        /// Should strategy continue processing subsequent steps? (True if user chose Continue)
        /// </summary>
        public bool ContinueProcessingStrategy => this.SavedSelectionLoadResult?.ContinueProcessingStrategy ?? false;

        /// <summary>
        /// Converts this StrategyProcessingStepResult to a StrategyExecutionDetailLog for persistence
        /// </summary>
        public StrategyExecutionDetailLog ToDetailLog(string strategyName)
        {
            // Timestamp is the time of conversion, not of the step, and LoadedSuccessfully is true
            // when no load result is attached. Status is Failed for any exception and Skipped for
            // load-failure or not-configured skips; otherwise it is Success, which includes
            // no-matching-data and inactive steps. MinMaxProcessingDuration stays null unless
            // MinMaxApplied is set.
            var log = new StrategyExecutionDetailLog
            {
                Timestamp = DateTime.Now,
                StrategyName = strategyName,
                StepName = this.Name,
                StepType = this.StepType,
                StepNumber = this.IndexOf,
                TotalSteps = this.TotalCount,
                StepStartTime = this.ProcessingStart,
                StepEndTime = this.ProcessingEnd,
                RuleText = this.RuleText,
                LoadedSuccessfully = this.SavedSelectionLoadResult?.Success ?? true,
                LoadFailureReason = this.SavedSelectionLoadResult?.FailureReason,
                UserChoseToContinue = this.UserChoseToContinue,
                SqlGenerated = this.SqlQueriesExecuted?.Any() == true ? string.Join("\n\n", this.SqlQueriesExecuted) : null,
                SqlExecutedSuccessfully = this.SqlExecutedSuccessfully,
                SkusAffected = this.SkusAffected,
                RecordsWithFPChange = this.RecordWithFPChangeFromCP,
                HasException = this.Exception != null,
                ExceptionType = this.Exception?.GetType().Name,
                ExceptionMessage = this.Exception?.Message,
                ExceptionStackTrace = this.Exception?.StackTrace,
                RoundingSchemeName = this.RoundingSchemeName,
                RoundingApplied = this.RoundingApplied,
                NoDecreasesEnabled = this.NoDecreasesEnabled,
                FuturePriceAction = this.FuturePriceAction,
                AppliedFilters = this.AppliedFilters?.SelectMany(kvp =>
                    kvp.Value.Select(v => $"{kvp.Key}={v}")).ToList() ?? new List<string>(),
                MinMaxApplied = this.MinMaxApplied,
                MinMaxStrategyName = this.MinMaxStrategyName,
                MinMaxType = this.MinMaxType?.ToString(),
                MinMaxComparisonLevel = this.MinMaxComparisonLevel?.ToString(),
                SkusAffectedByMinMax = this.SkusAffectedByMinMax,
                MinMaxAverageAdjustment = this.MinMaxAverageAdjustment,
                SkusIncreasedByMinMax = this.SkusIncreasedByMinMax,
                SkusDecreasedByMinMax = this.SkusDecreasedByMinMax,
                SkusUnchangedByMinMax = this.SkusUnchangedByMinMax,
                MinMaxProcessingDuration = this.MinMaxApplied ? this.MinMaxProcessingTime : null,
                Status = this.Exception != null ? "Failed" :
                         this.SkippedDueToLoadFailure ? "Skipped" :
                         this.SkippedNotConfigured ? "Skipped" : "Success"
            };

            return log;
        }
        #endregion Detailed Logging Support
    }
}
