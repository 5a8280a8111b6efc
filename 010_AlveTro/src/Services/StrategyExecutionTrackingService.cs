/*
 * Turns a finished strategy run into a tracking request and posts it through the API client,
 * returning the execution id that the server assigns. PostExecutionAsync calls BuildRequest, which
 * adds store and machine identity from application settings, run-level counts and UTC times, and
 * then maps each step result with MapStepResult. A failure, whether returned by the API or thrown,
 * is logged as a warning and turns into null.
 */
using AlveTro.Common;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Posts strategy execution tracking data to the cloud API.
/// </summary>
public class StrategyExecutionTrackingService : IStrategyExecutionTrackingService
{
    private readonly IApiClientService _apiClientService;
    private readonly ApplicationSettingsService _applicationSettingsService;
    private readonly ILogger<StrategyExecutionTrackingService> _logger;

    public StrategyExecutionTrackingService(
        IApiClientService apiClientService,
        ApplicationSettingsService applicationSettingsService,
        ILogger<StrategyExecutionTrackingService> logger)
    {
        _apiClientService = apiClientService;
        _applicationSettingsService = applicationSettingsService;
        _logger = logger;
    }

    /// <summary>
    /// Posts a complete strategy execution record to the cloud API.
    /// </summary>
    /// <returns>The execution id assigned by the cloud, or null on failure.</returns>
    public async Task<int?> PostExecutionAsync(
        string strategyName,
        DateTime executionStart,
        DateTime executionEnd,
        List<StrategyProcessingStepResult> results,
        bool wasSuccessful,
        string? terminationReason,
        List<StrategyExecutionStoreSummaryDto> summaries,
        string? triggerSource = null,
        int? secondsSinceLastRun = null)
    {
        // The try covers building the request as well as posting it, so an error while mapping the
        // results also ends in a warning and null.
        try
        {
            var request = BuildRequest(strategyName, executionStart, executionEnd, results,
                wasSuccessful, terminationReason, summaries, triggerSource, secondsSinceLastRun);

            var response = await _apiClientService.PostStrategyExecutionAsync(request);

            // Only the response's own success flag decides the outcome; the id it carries is
            // returned unchanged.
            if (response.IsSuccess)
            {
                _logger.LogInformation(
                    "Strategy execution tracked to cloud: '{StrategyName}' (ID={ExecutionId}, {StepCount} steps, {SummaryCount} summaries)",
                    strategyName, response.StrategyExecutionId, results.Count, summaries?.Count ?? 0);
                return response.StrategyExecutionId;
            }
            else
            {
                _logger.LogWarning(
                    "Strategy execution tracking failed: {ErrorCode} - {ErrorMessage}",
                    response.ErrorCode, response.ErrorMessage);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to post strategy execution tracking for '{StrategyName}'", strategyName);
            return null;
        }
    }

    private StrategyExecutionTrackingRequest BuildRequest(
        string strategyName,
        DateTime executionStart,
        DateTime executionEnd,
        List<StrategyProcessingStepResult> results,
        bool wasSuccessful,
        string? terminationReason,
        List<StrategyExecutionStoreSummaryDto> summaries,
        string? triggerSource,
        int? secondsSinceLastRun)
    {
        // A step counts as successful when it has no exception and was not skipped for a load
        // failure. Steps skipped for other reasons, such as no matching data, count as successful.
        var successfulSteps = results.Count(r => r.Exception == null && !r.SkippedDueToLoadFailure);
        // The failed and skipped counts are computed separately, each from its own condition.
        var failedSteps = results.Count(r => r.Exception != null);
        var skippedSteps = results.Count(r => r.SkippedDueToLoadFailure);

        // Times are sent as UTC; ToUniversalTime treats values of unspecified kind as local.
        // DurationSeconds is truncated, so a run of 90.9 s is sent as 90. A null summaries list is
        // sent as an empty list.
        var request = new StrategyExecutionTrackingRequest
        {
            StoreNumber = _applicationSettingsService.StoreNumber ?? string.Empty,
            VendorId = _applicationSettingsService.PrimaryVendorId,
            ComputerName = Environment.MachineName,
            ComputerGuid = _applicationSettingsService.ComputerSettings?.GUID,
            StrategyName = strategyName,
            ApplicationVersion = AlveTroVersionSettings.ProgramVersionSemVer,
            TriggerSource = triggerSource,
            SecondsSinceLastRun = secondsSinceLastRun,
            ExecutionStartUtc = executionStart.ToUniversalTime(),
            ExecutionEndUtc = executionEnd.ToUniversalTime(),
            DurationSeconds = (int)(executionEnd - executionStart).TotalSeconds,
            TotalSteps = results.Count,
            SuccessfulSteps = successfulSteps,
            FailedSteps = failedSteps,
            SkippedSteps = skippedSteps,
            TotalSkusAffected = results.Sum(r => r.SkusAffected),
            WasSuccessful = wasSuccessful,
            TerminationReason = terminationReason,
            Summaries = summaries ?? [],
        };

        // Steps are added in the same order as the results, one per result.
        foreach (var result in results)
        {
            request.Steps.Add(MapStepResult(result));
        }

        return request;
    }

    /// <summary>
    /// Status gives the exception precedence over the load-failure skip, so a step with both is
    /// sent as "Failed". DurationMs truncates, so 1500.9 ms is sent as 1500. Enum values are sent
    /// as their names, or as null when absent.
    /// </summary>
    private static StrategyExecutionStepDto MapStepResult(StrategyProcessingStepResult result)
    {
        return new StrategyExecutionStepDto
        {
            StepNumber = result.IndexOf,
            TotalSteps = result.TotalCount,
            StepName = result.Name,
            StepType = result.StepType,
            RuleText = result.RuleText,
            FuturePriceAction = result.FuturePriceAction,
            ApplyToSkusSelectedIndex = 0,
            ConditionsJson = null,
            RoundingApplied = result.RoundingApplied,
            RoundingSchemeName = result.RoundingSchemeName,
            NoDecreasesEnabled = result.NoDecreasesEnabled,
            MinMaxEnabled = result.MinMaxApplied,
            MinMaxStrategyName = result.MinMaxStrategyName,
            MinMaxType = result.MinMaxType?.ToString(),
            MinMaxComparisonLevel = result.MinMaxComparisonLevel?.ToString(),
            StepStartUtc = result.ProcessingStart.ToUniversalTime(),
            StepEndUtc = result.ProcessingEnd?.ToUniversalTime(),
            DurationMs = (int)result.ProcessingTimeSpan.TotalMilliseconds,
            Status = result.Exception != null ? "Failed" : result.SkippedDueToLoadFailure ? "Skipped" : "Success",
            SkusAffected = result.SkusAffected,
            RecordsWithFPChange = result.RecordWithFPChangeFromCP,
            SqlExecutedSuccessfully = result.SqlExecutedSuccessfully,
            SkusAffectedByMinMax = result.SkusAffectedByMinMax,
            MinMaxAverageAdjustment = result.MinMaxAverageAdjustment,
            SkusIncreasedByMinMax = result.SkusIncreasedByMinMax,
            SkusDecreasedByMinMax = result.SkusDecreasedByMinMax,
            SkusUnchangedByMinMax = result.SkusUnchangedByMinMax,
            HasException = result.Exception != null,
            ExceptionType = result.Exception?.GetType().Name,
            ExceptionMessage = result.Exception?.Message,
        };
    }
}
