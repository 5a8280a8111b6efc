/*
 * Writes a plain-text record of each strategy run to two timestamped files in a fixed folder under
 * the common application-data directory: a detail log that grows as steps run, and a summary log
 * written once at the end. StartStrategyExecutionAsync opens a run: it purges old logs, fixes both
 * file paths and writes the detail header. LogStepDetailAsync and LogPerformanceAnalysisAsync then
 * append to the detail file, and CompleteStrategyExecutionAsync builds the summary and appends it
 * to both files. The paths, strategy name and start time are instance fields shared by these
 * calls, and an empty path means no run has started yet. Every write goes through one
 * semaphore-guarded append helper that logs I/O errors instead of throwing.
 */
using AlveTro.Common.Models;
using AlveTro.Common.Models.Diagnostics;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Text;

namespace AlveTro.Services;

public class StrategyExecutionLoggerService : IStrategyExecutionLoggerService
{
    private readonly ILogger<StrategyExecutionLoggerService> _logger;
    private readonly string _baseLogDirectory;
    /// <summary>
    /// Set by StartStrategyExecutionAsync in local time, and used for the file-name timestamp, the
    /// detail header and the summary's start line.
    /// </summary>
    private DateTime _executionStartTime;
    /// <summary>
    /// Stays empty until the first StartStrategyExecutionAsync, and the Log and Complete methods
    /// return early while it is empty. It is never cleared afterwards, so calls made after
    /// CompleteStrategyExecutionAsync still append to the last run's files.
    /// </summary>
    private string _currentDetailLogPath = string.Empty;
    private string _currentSummaryLogPath = string.Empty;
    /// <summary>
    /// Kept so that CompleteStrategyExecutionAsync can print the strategy name without the caller
    /// passing it again.
    /// </summary>
    private string _currentStrategyName = string.Empty;

    // Thread safety
    private readonly SemaphoreSlim _fileLock = new(1, 1);

    public StrategyExecutionLoggerService(ILogger<StrategyExecutionLoggerService> logger)
    {
        _logger = logger;

        // Set up log directory in ProgramData
        _baseLogDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "LorraBex", "AlveTro", "Logs", "StrategyExecution");

        // Creating the folder does nothing if it already exists. A failure here propagates out of
        // the constructor, unlike the write helper, which swallows errors.
        Directory.CreateDirectory(_baseLogDirectory);
    }

    /// <summary>
    /// Starts logging a new strategy execution session
    /// </summary>
    public async Task StartStrategyExecutionAsync(string strategyName, int totalSteps)
    {
        // Runs before the new files exist, so this run's logs are never candidates for deletion.
        // Any purge failure is logged and the run continues.
        PurgeOldLogs(30);

        // From here on, the start time and name describe the new run, even if an earlier run was
        // never completed.
        _executionStartTime = DateTime.Now;
        _currentStrategyName = strategyName;

        // Create timestamped log file names
        var timestamp = _executionStartTime.ToString("yyyyMMdd_HHmmss");
        // For example, "Q1/Promo." becomes "Q1_Promo": the name is split on the '/', the pieces
        // are joined with '_', and the trailing dot is trimmed.
        var safeStrategyName = MakeSafeFileName(strategyName);

        // Both files share the name stem and a timestamp with one-second resolution. Two starts of
        // the same strategy within the same second therefore get identical paths, and because
        // every write appends, both runs end up in the same files.
        _currentDetailLogPath = Path.Combine(
            _baseLogDirectory,
            $"{safeStrategyName}_Detail_{timestamp}.log");

        _currentSummaryLogPath = Path.Combine(
            _baseLogDirectory,
            $"{safeStrategyName}_Summary_{timestamp}.log");

        // Write header to detail log
        var header = new StringBuilder();
        header.AppendLine("╔═══════════════════════════════════════════════════════════════════════════╗");
        header.AppendLine("║                    STRATEGY EXECUTION DETAIL LOG                          ║");
        header.AppendLine("╚═══════════════════════════════════════════════════════════════════════════╝");
        header.AppendLine();
        header.AppendLine($"Strategy Name: {strategyName}");
        header.AppendLine($"Execution Start: {_executionStartTime:yyyy-MM-dd HH:mm:ss.fff}");
        header.AppendLine($"Total Steps: {totalSteps}");
        header.AppendLine($"Machine: {Environment.MachineName}");
        header.AppendLine($"User: {Environment.UserName}");
        header.AppendLine();
        header.AppendLine("════════════════════════════════════════════════════════════════════════════");
        header.AppendLine();

        // The helper appends, so this first write creates the detail file. If the write fails, the
        // error is only logged and the run continues with no header.
        await WriteToFileAsync(_currentDetailLogPath, header.ToString());

        _logger.LogInformation("📋 Strategy execution logging started for '{StrategyName}'", strategyName);
        _logger.LogInformation("   Detail Log: {DetailLog}", _currentDetailLogPath);
        _logger.LogInformation("   Summary Log: {SummaryLog}", _currentSummaryLogPath);
    }

    /// <summary>
    /// Logs detailed information about an individual step execution
    /// </summary>
    public async Task LogStepDetailAsync(StrategyExecutionDetailLog detailLog)
    {
        // Without a started run there is no file to write to, so the step is dropped after a
        // warning rather than raising an error.
        if (string.IsNullOrEmpty(_currentDetailLogPath))
        {
            _logger.LogWarning("LogStepDetailAsync called before StartStrategyExecutionAsync");
            return;
        }

        // The step's text layout comes from the model itself; this service only appends it to the
        // file.
        var logContent = detailLog.ToDetailedLogString();
        await WriteToFileAsync(_currentDetailLogPath, logContent);

        // Log errors/warnings to main logger as well
        if (detailLog.HasException)
        {
            // An exception takes precedence over a load failure, so a step with both is reported
            // once, as an error.
            _logger.LogError("Step '{StepName}' failed: {ExceptionMessage}",
                detailLog.StepName, detailLog.ExceptionMessage);
        }
        else if (!detailLog.LoadedSuccessfully)
        {
            _logger.LogWarning("Step '{StepName}' skipped: {Reason}",
                detailLog.StepName, detailLog.LoadFailureReason);
        }
        else
        {
            // Successful steps go to the main logger only at Debug level, so they appear there
            // only when Debug is enabled; the full record is still in the detail file.
            _logger.LogDebug("Step '{StepName}' completed - {SkusAffected} SKUs affected in {Duration}s",
                detailLog.StepName, detailLog.SkusAffected, detailLog.Duration.TotalSeconds);
        }
    }

    /// <summary>
    /// Completes the execution and writes summary information
    /// </summary>
    public async Task CompleteStrategyExecutionAsync(
        List<StrategyProcessingStepResult> results,
        TimeSpan totalDuration,
        bool wasSuccessful,
        string? terminationReason = null,
        UnpricedSkuReport? unpricedSkuReport = null,
        int skuExceptionConflictsNotApplied = 0,
        int ruleStepCount = -1,
        IReadOnlyList<string>? otherStrategiesWithRules = null,
        int pricedSkuCount = -1)
    {
        // This guard checks the summary path, but the detail path is set at the same time, so
        // either check means "StartStrategyExecutionAsync has run".
        if (string.IsNullOrEmpty(_currentSummaryLogPath))
        {
            _logger.LogWarning("CompleteStrategyExecutionAsync called before StartStrategyExecutionAsync");
            return;
        }

        // Build summary log
        var summarySb = new StringBuilder();
        summarySb.AppendLine("╔═══════════════════════════════════════════════════════════════════════════╗");
        summarySb.AppendLine("║                    STRATEGY EXECUTION SUMMARY                             ║");
        summarySb.AppendLine("╚═══════════════════════════════════════════════════════════════════════════╝");
        summarySb.AppendLine();
        summarySb.AppendLine($"Strategy Name: {_currentStrategyName}");
        summarySb.AppendLine($"Execution Start: {_executionStartTime:yyyy-MM-dd HH:mm:ss.fff}");
        // The end time is read when the summary is built, while Total Duration is whatever the
        // caller passes in; the two values are not reconciled.
        summarySb.AppendLine($"Execution End: {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}");
        summarySb.AppendLine($"Total Duration: {FormatDuration(totalDuration)}");
        summarySb.AppendLine($"Status: {(wasSuccessful ? "✓ COMPLETED SUCCESSFULLY" : "✗ FAILED/TERMINATED")}");

        // For failed runs the reason is printed here and again in the closing block further down.
        if (!string.IsNullOrEmpty(terminationReason))
        {
            summarySb.AppendLine($"Termination Reason: {terminationReason}");
        }

        summarySb.AppendLine();
        summarySb.AppendLine("════════════════════════════════════════════════════════════════════════════");
        summarySb.AppendLine();

        // Add each step's results
        summarySb.AppendLine(StrategyProcessingStepResult.LogHeaderText);
        summarySb.AppendLine();

        // These totals cover only the results passed in, and they drive both the statistics block
        // and the "no prices were changed" check.
        int totalSkusAffected = 0;
        int successCount = 0;
        int failureCount = 0;
        int skippedCount = 0;

        foreach (var result in results)
        {
            summarySb.AppendLine(result.LogText);
            summarySb.AppendLine();

            totalSkusAffected += result.SkusAffected;

            // Each errored or load-skipped step counts as skipped if the user chose to continue,
            // and as failed otherwise. For example, three results (ok, exception with continue,
            // exception without continue) give 1 successful, 1 skipped and 1 failed.
            if (result.Exception != null || result.SkippedDueToLoadFailure)
            {
                if (result.UserChoseToContinue)
                    skippedCount++;
                else
                    failureCount++;
            }
            else
            {
                // Steps skipped for no matching data or for not being configured carry neither an
                // exception nor a load failure, so they count as successful here.
                successCount++;
            }
        }

        summarySb.AppendLine();

        // Statistics
        summarySb.AppendLine("════════════════════════════════════════════════════════════════════════════");
        summarySb.AppendLine();
        summarySb.AppendLine("EXECUTION STATISTICS:");
        summarySb.AppendLine($"   Total Steps: {results.Count}");
        summarySb.AppendLine($"   Successful Steps: {successCount}");
        summarySb.AppendLine($"   Failed Steps: {failureCount}");
        summarySb.AppendLine($"   Skipped Steps: {skippedCount}");
        summarySb.AppendLine($"   Total SKUs Affected: {totalSkusAffected:N0}");
        // A value of -1 means the caller did not supply a net priced count, and the line is left
        // out. A value of 0 is printed.
        if (pricedSkuCount >= 0)
        {
            summarySb.AppendLine($"   Net Price Changes After All Steps: {pricedSkuCount:N0}");
            summarySb.AppendLine("      (Each step's Changes column is counted when that step runs; later steps can override it.)");
        }

        var avgDurationText = "N/A";
        if (results.Count > 0)
        {
            // For example, 120 s over 4 results gives 30 s, which prints as "30.0s". With no
            // results, the text stays "N/A" and no division happens.
            var avgSecs = totalDuration.TotalSeconds / results.Count;
            if (double.IsFinite(avgSecs))
            {
                // The clamp keeps the value between 0 and just under the largest TimeSpan, so
                // FromSeconds cannot overflow and a negative total prints as 0ms.
                avgDurationText = FormatDuration(TimeSpan.FromSeconds(Math.Clamp(avgSecs, 0, TimeSpan.MaxValue.TotalSeconds - 1)));
            }
        }
        summarySb.AppendLine($"   Average Duration per Step: {avgDurationText}");

        // Zero or a negative count leaves this line out entirely.
        if (skuExceptionConflictsNotApplied > 0)
        {
            summarySb.AppendLine($"   Conflicting Duplicate SKU Exceptions NOT Applied: {skuExceptionConflictsNotApplied:N0} (highest-Id kept; see detail log)");
        }

        summarySb.AppendLine();

        // Items that received no new price — the strategy's steps did not select
        // them, which is not an error.
        AppendUnroundedPricingStepSection(summarySb, results);
        if (unpricedSkuReport is not null)
        {
            AppendUnpricedSkuSection(summarySb, unpricedSkuReport);
        }

        if (wasSuccessful)
        {
            // A "successful" run that changed nothing must not read the same as one that changed
            // prices, so the reason is written out.
            if (totalSkusAffected == 0 || pricedSkuCount == 0)
            {
                // The warning is reached when no step reported affected SKUs, or when the net
                // priced count is known to be 0. An unknown count of -1 alone never triggers it.
                summarySb.AppendLine("⚠ Strategy execution completed, but no prices were changed.");
                // A ruleStepCount of -1 falls back to the number of results. An empty notice adds
                // no indented line under the warning.
                var noChangesNotice = AlveTro.Common.Helper.EmptyStrategyRunNotice.Describe(
                    _currentStrategyName,
                    ruleStepCount >= 0 ? ruleStepCount : results.Count,
                    totalSkusAffected,
                    otherStrategiesWithRules,
                    pricedSkuCount);
                if (noChangesNotice.Length > 0)
                {
                    summarySb.AppendLine($"   {noChangesNotice}");
                }
            }
            else
            {
                summarySb.AppendLine("✓ Strategy execution completed successfully.");
            }
        }
        else
        {
            summarySb.AppendLine("✗ Strategy execution terminated with errors.");
            if (!string.IsNullOrEmpty(terminationReason))
            {
                summarySb.AppendLine($"   Reason: {terminationReason}");
            }
        }

        summarySb.AppendLine();
        // Pointing to the detail file lets a reader of the summary alone find the per-step
        // records.
        summarySb.AppendLine($"Detail log available at: {_currentDetailLogPath}");
        summarySb.AppendLine();
        summarySb.AppendLine("════════════════════════════════════════════════════════════════════════════");

        // Write summary
        await WriteToFileAsync(_currentSummaryLogPath, summarySb.ToString());

        // Also append summary to the detail log (redundancy is good for troubleshooting)
        await WriteToFileAsync(_currentDetailLogPath, summarySb.ToString());

        // Both files have been written by this point. Write failures are only logged, so these
        // lines appear even if the files were not updated.
        _logger.LogInformation("📊 Strategy execution logging completed");
        _logger.LogInformation("   Total Duration: {Duration}", FormatDuration(totalDuration));
        _logger.LogInformation("   Total SKUs Affected: {SkusAffected:N0}", totalSkusAffected);
        _logger.LogInformation("   Status: {Status}", wasSuccessful ? "SUCCESS" : "FAILED");
        // The null-conditional check means a missing report, or one with no unpriced SKUs, logs
        // nothing here.
        if (unpricedSkuReport?.HasUnpricedSkus == true)
        {
            _logger.LogInformation(
                "   {Unpriced:N0} SKUs received no pricing rule ({NoCost:N0} have no cost, {NoStep:N0} matched no step)",
                unpricedSkuReport.TotalUnpriced, unpricedSkuReport.NoCostCount, unpricedSkuReport.MatchedNoStepCount);
        }
    }

    /// <summary>
    /// Writes a section listing the steps that affected SKUs and wrote a computed price without rounding it.
    /// </summary>
    private static void AppendUnroundedPricingStepSection(StringBuilder summarySb, List<StrategyProcessingStepResult> results)
    {
        // A step qualifies only if it ran without error, was not skipped for any of the three
        // reasons, changed at least one SKU, and the detector reports that its rule writes a
        // computed price without rounding.
        var unrounded = results
            .Where(r => r.Exception is null
                && !r.SkippedDueToLoadFailure
                && !r.SkippedNoMatchingData
                && !r.SkippedNotConfigured
                && r.SkusAffected > 0
                && AlveTro.Common.Helper.UnroundedPriceStepDetector.WritesUnroundedComputedPrice(r.RuleText, r.RoundingApplied))
            .ToList();

        if (unrounded.Count == 0)
        {
            return;
        }

        // The header appears only when at least one step qualifies, because the method returned
        // early on an empty list.
        summarySb.AppendLine($"STEPS THAT PRICED ITEMS WITH NO ROUNDING SCHEME: {unrounded.Count:N0}");
        summarySb.AppendLine("   These steps calculated a price and wrote it exactly as calculated.");
        summarySb.AppendLine("   Later steps overwrite earlier ones, so if one of these runs after a step");
        summarySb.AppendLine("   that does round, the unrounded price is the one that ships.");
        foreach (var step in unrounded)
        {
            // The columns are padded to fixed widths (name left-aligned in 50 characters, index in
            // 4, count in 9 with separators) so that rows line up in the text file.
            summarySb.AppendLine($"      {step.Name,-50} [{step.IndexOf,4}]  {step.SkusAffected,9:N0} SKUs");
        }
        summarySb.AppendLine();
    }

    private static void AppendUnpricedSkuSection(StringBuilder summarySb, UnpricedSkuReport report)
    {
        // The null-conditional check also covers a null report, so the method does nothing if the
        // caller passes one.
        if (report?.HasUnpricedSkus != true)
        {
            return;
        }

        summarySb.AppendLine($"ITEMS LEFT WITHOUT A NEW PRICE: {report.TotalUnpriced:N0}");
        summarySb.AppendLine("   Not an error — the strategy's steps did not select these items.");
        if (report.NoRuleCount > 0)
        {
            summarySb.AppendLine($"   {report.NoRuleCount:N0} were touched by no step at all (PSRuleHistory is empty).");
            summarySb.AppendLine("      This is what Strategy > Show Skus NOT included in Strategy loads.");
        }
        if (report.NoCostCount > 0)
        {
            summarySb.AppendLine($"   {report.NoCostCount:N0} have no cost (StoreCost and Cost are both 0 or empty).");
            summarySb.AppendLine("      A margin price cannot be calculated without a cost, so these are");
            summarySb.AppendLine("      excluded from every margin step. Supply a cost in your POS data.");
        }
        if (report.MatchedNoStepCount > 0)
        {
            summarySb.AppendLine($"   {report.MatchedNoStepCount:N0} have a cost but matched no step's filter.");
        }
        // Only tables with at least one unpriced item get a line. Tables where everything was
        // priced are left out of the breakdown.
        foreach (var table in report.Tables.Where(t => t.Unpriced > 0))
        {
            summarySb.AppendLine($"      {table.TableName}: {table.Unpriced:N0} ({table.NoCost:N0} with no cost, {table.NoRule:N0} touched by no step)");
        }
        summarySb.AppendLine();
    }

    /// <summary>
    /// Logs performance analysis results from Query Store diagnostics
    /// </summary>
    public async Task LogPerformanceAnalysisAsync(QueryStoreAnalysisResult analysis)
    {
        // Like step details, the analysis is dropped with a warning if no run has started.
        if (string.IsNullOrEmpty(_currentDetailLogPath))
        {
            _logger.LogWarning("LogPerformanceAnalysisAsync called before StartStrategyExecutionAsync");
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine();
        sb.AppendLine("╔═══════════════════════════════════════════════════════════════════════════╗");
        sb.AppendLine("║                    QUERY PERFORMANCE ANALYSIS                             ║");
        sb.AppendLine("╚═══════════════════════════════════════════════════════════════════════════╝");
        sb.AppendLine();

        if (analysis.SlowQueries.Count > 0)
        {
            sb.AppendLine($"SLOW QUERIES ({analysis.SlowQueries.Count}):");
            sb.AppendLine();
            foreach (var q in analysis.SlowQueries)
            {
                sb.AppendLine($"   Query ID: {q.QueryId}");
                sb.AppendLine($"   Executions: {q.ExecutionCount:N0}");
                sb.AppendLine($"   Avg Duration: {q.AvgDurationMs:N2}ms");
                sb.AppendLine($"   Max Duration: {q.MaxDurationMs:N2}ms");
                sb.AppendLine($"   Avg Logical Reads: {q.AvgLogicalReads:N0}");
                sb.AppendLine($"   Query Text:");
                // The text is split on '\n' and each line is trimmed at the end, which also strips
                // a trailing '\r' from Windows line endings. Every line is then indented under its
                // query.
                foreach (var line in q.QueryText.Split('\n'))
                {
                    sb.AppendLine($"      {line.TrimEnd()}");
                }
                sb.AppendLine();
            }
        }
        else
        {
            sb.AppendLine("No slow queries detected (all queries under 1 second average).");
            sb.AppendLine();
        }

        if (analysis.MissingIndexes.Count > 0)
        {
            sb.AppendLine($"MISSING INDEX RECOMMENDATIONS ({analysis.MissingIndexes.Count}):");
            sb.AppendLine();
            foreach (var m in analysis.MissingIndexes)
            {
                sb.AppendLine($"   Table: {m.TableName}");
                sb.AppendLine($"   Impact Score: {m.ImpactScore:N2}  (User Seeks: {m.UserSeeks:N0})");
                // Null column lists print as "(none)", so every index entry has the same lines.
                sb.AppendLine($"   Equality Columns: {m.EqualityColumns ?? "(none)"}");
                sb.AppendLine($"   Inequality Columns: {m.InequalityColumns ?? "(none)"}");
                sb.AppendLine($"   Included Columns: {m.IncludedColumns ?? "(none)"}");
                sb.AppendLine($"   Recommended:");
                sb.AppendLine($"      {m.CreateIndexStatement}");
                sb.AppendLine();
            }
        }
        else
        {
            sb.AppendLine("No missing index recommendations — existing indexes are sufficient.");
            sb.AppendLine();
        }

        sb.AppendLine("════════════════════════════════════════════════════════════════════════════");
        sb.AppendLine();

        // The analysis goes only to the detail file. The main logger gets one line below, chosen
        // by HasSignificantFindings.
        await WriteToFileAsync(_currentDetailLogPath, sb.ToString());

        if (analysis.HasSignificantFindings)
        {
            _logger.LogWarning("Performance analysis found optimization opportunities — see strategy detail log");
        }
        else
        {
            _logger.LogInformation("Performance analysis complete — no significant issues detected");
        }
    }

    /// <summary>
    /// Gets the current detail log file path
    /// </summary>
    public string GetCurrentDetailLogPath() => _currentDetailLogPath;

    /// <summary>
    /// Gets the current summary log file path
    /// </summary>
    public string GetCurrentSummaryLogPath() => _currentSummaryLogPath;

    // ========== PRIVATE HELPERS ==========

    /// <summary>
    /// Deletes log files older than <paramref name="retentionDays"/> days from the log directory.
    /// Failures are swallowed so a locked file never blocks a strategy run.
    /// </summary>
    private void PurgeOldLogs(int retentionDays)
    {
        try
        {
            // With 30 days and a current time of the 31st at noon, the cutoff is the 1st at noon
            // of the same month, and any .log file last written before that is deleted.
            var cutoff = DateTime.Now.AddDays(-retentionDays);
            foreach (var file in Directory.GetFiles(_baseLogDirectory, "*.log"))
            {
                // Age is judged by last write time, so an old file that is still being appended to
                // is kept.
                if (File.GetLastWriteTime(file) < cutoff)
                {
                    File.Delete(file);
                }
            }
        }
        catch (Exception ex)
        {
            // One exception ends the whole loop, so the remaining old files wait until the next
            // run starts.
            _logger.LogWarning(ex, "Failed to purge old strategy execution logs");
        }
    }

    /// <summary>
    /// Writes content to file with async locking to prevent concurrent access issues
    /// </summary>
    private async Task WriteToFileAsync(string filePath, string content)
    {
        // A single permit serializes appends from this instance, so content from concurrent calls
        // is never interleaved in a file. Other instances or processes are not covered by this
        // lock.
        await _fileLock.WaitAsync();
        try
        {
            // AppendAllTextAsync creates the file if it is missing and otherwise adds to the end,
            // which is why the header, steps and summary accumulate in order.
            await File.AppendAllTextAsync(filePath, content);
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so a logging failure never stops a strategy run;
            // the caller cannot tell that the write failed.
            _logger.LogError(ex, "Failed to write to strategy execution log file: {FilePath}", filePath);
        }
        finally
        {
            // Releasing in finally keeps the semaphore usable even after a failed write, so later
            // writes do not block forever.
            _fileLock.Release();
        }
    }

    /// <summary>
    /// Makes a file name safe by removing invalid characters
    /// </summary>
    private static string MakeSafeFileName(string fileName)
    {
        var invalidChars = Path.GetInvalidFileNameChars();
        // Runs of invalid characters collapse because empty pieces are removed; "a//b" gives
        // "a_b". A name made only of invalid characters gives an empty stem, so the file starts
        // with "_Detail_".
        var safeString = string.Join("_", fileName.Split(invalidChars, StringSplitOptions.RemoveEmptyEntries))
                              .TrimEnd('.');
        return safeString;
    }

    /// <summary>
    /// Formats a TimeSpan for human-readable display
    /// </summary>
    private static string FormatDuration(TimeSpan duration)
    {
        // Examples: 3725 s gives "1h 2m 5s", 90 s gives "1m 30s", 2.34 s gives "2.3s", and 0.5 s
        // gives "500ms". Only the leading unit uses a total, so hours past 24 keep counting up.
        if (duration.TotalHours >= 1)
        {
            return $"{(int)duration.TotalHours}h {duration.Minutes}m {duration.Seconds}s";
        }
        else if (duration.TotalMinutes >= 1)
        {
            return $"{(int)duration.TotalMinutes}m {duration.Seconds}s";
        }
        else if (duration.TotalSeconds >= 1)
        {
            // Below one minute, fractional seconds are kept to one decimal instead of being
            // truncated like the larger units.
            return $"{duration.TotalSeconds:F1}s";
        }
        else
        {
            return $"{duration.TotalMilliseconds:F0}ms";
        }
    }
}
