/*
 * Declares the strategy execution log lifecycle: start with a name and step count, log step
 * details, then complete with results, total duration and outcome. It also exposes the current
 * detail and summary log paths and records a Query Store performance analysis.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Common.Models;
using AlveTro.Common.Models.Diagnostics;

namespace AlveTro.Services
{
    public interface IStrategyExecutionLoggerService
    {
        Task StartStrategyExecutionAsync(string strategyName, int totalSteps);
        Task LogStepDetailAsync(StrategyExecutionDetailLog detailLog);
        /// <summary>
        /// ruleStepCount and pricedSkuCount default to -1 rather than 0, so an omitted value stays
        /// distinct from a real zero count.
        /// </summary>
        Task CompleteStrategyExecutionAsync(List<StrategyProcessingStepResult> results, TimeSpan totalDuration,
                                            bool wasSuccessful, string? terminationReason = null,
                                            UnpricedSkuReport? unpricedSkuReport = null,
                                            int skuExceptionConflictsNotApplied = 0,
                                            int ruleStepCount = -1,
                                            IReadOnlyList<string>? otherStrategiesWithRules = null,
                                            int pricedSkuCount = -1);
        string GetCurrentDetailLogPath();
        string GetCurrentSummaryLogPath();
        Task LogPerformanceAnalysisAsync(QueryStoreAnalysisResult analysis);
    }
}
