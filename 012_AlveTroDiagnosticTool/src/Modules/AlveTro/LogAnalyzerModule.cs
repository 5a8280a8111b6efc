/*
 * Scans the AlveTro log directory and turns the tail of its newest logs into a diagnostic result.
 * RunAsync checks that the directory exists, then runs the application-log pass and then the
 * strategy-log pass. Both passes append to one StringBuilder and one issue list, so the raw output
 * shows the application log first. Each file is tailed by ReadLastLinesAsync and grouped into
 * counted issues by ParseLogForIssues, using keys from ExtractErrorKey.
 */
using System.IO;
using AlveTro.Common.Enums;
using AlveTro.Common.Helper;
using AlveTro.DiagnosticTool.Modules.Core;

namespace AlveTro.DiagnosticTool.Modules.AlveTro;

public class LogAnalyzerModule : IDiagnosticModule
{
    /// <summary>
    /// Tail size used for both the application log and every strategy log read.
    /// </summary>
    private const int MaxLinesPerLog = 500;

    public string Title => "Log Analyzer";
    public string Description => "Reads the latest AlveTro and strategy execution logs and reports errors and warnings.";
    public string Category => "AlveTro";

    public async Task<DiagnosticResult> RunAsync(
        DiagnosticContext context,
        IProgress<string> progress,
        CancellationToken ct = default)
    {
        var result = new DiagnosticResult { ModuleName = Title, Success = true };
        var logSummary = new System.Text.StringBuilder();

        var logDir = PathHelper.GetCommonApplicationDataLorraBexApplicationLogPath(LorraBexApplicationType.AlveTro);
        progress.Report($"Log directory: {logDir}");

        // A missing directory returns before either pass runs, so RawOutput is never assigned and
        // the only issue is this warning.
        if (!Directory.Exists(logDir))
        {
            result.Issues.Add(new DiagnosticIssue($"Log directory not found: {logDir}", IssueSeverity.Warning));
            return result;
        }

        // --- Analyze application logs ---
        await AnalyzeMmLogsAsync(logDir, result, logSummary, progress, ct);

        // --- Analyze strategy execution logs ---
        await AnalyzeStrategyLogsAsync(logDir, result, logSummary, progress, ct);

        // The summary holds every tail line read, not only the matching ones, with a header before
        // each file.
        result.RawOutput = logSummary.ToString();

        if (!result.Issues.Any(i => i.Severity >= IssueSeverity.Error))
            result.Success = true;

        return result;
    }

    private async Task AnalyzeMmLogsAsync(
        string logDir,
        DiagnosticResult result,
        System.Text.StringBuilder summary,
        IProgress<string> progress,
        CancellationToken ct)
    {
        // Only AlveTro-*.log files are considered, sorted newest-written first, so index 0 is the
        // file most recently written to.
        var logFiles = Directory.GetFiles(logDir, "AlveTro-*.log")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTime)
            .ToList();

        if (logFiles.Count == 0)
        {
            result.Issues.Add(new DiagnosticIssue("No AlveTro application log files found.", IssueSeverity.Info));
            progress.Report("No MM log files found.");
            return;
        }

        var latest = logFiles[0];
        // Integer division gives whole kilobytes, e.g. a 1536-byte file is shown as 1 KB.
        progress.Report($"Reading MM log: {latest.Name} ({latest.Length / 1024:N0} KB)...");

        string[] lastLines;
        try
        {
            lastLines = await ReadLastLinesAsync(latest.FullName, MaxLinesPerLog, ct);
        }
        catch (Exception ex)
        {
            // A read failure, including cancellation surfacing as an exception, becomes a warning,
            // and nothing for this log goes into the summary.
            result.Issues.Add(new DiagnosticIssue($"Failed to read MM log: {ex.Message}", IssueSeverity.Warning));
            return;
        }

        summary.AppendLine($"=== MM Application Log: {latest.Name} (last {lastLines.Length} lines) ===");
        var issues = ParseLogForIssues(lastLines, summary, progress);
        foreach (var issue in issues)
            result.Issues.Add(issue);

        // Counting Severity >= Error includes Error and any level ranked above it in the enum.
        progress.Report($"MM log: {issues.Count(i => i.Severity >= IssueSeverity.Error)} error(s), {issues.Count(i => i.Severity == IssueSeverity.Warning)} warning(s).");
    }

    private async Task AnalyzeStrategyLogsAsync(
        string logDir,
        DiagnosticResult result,
        System.Text.StringBuilder summary,
        IProgress<string> progress,
        CancellationToken ct)
    {
        // A StrategyExecution subdirectory takes precedence; the single StrategyExecution.log
        // beside it is read only when that directory is absent.
        var stratLogDir = Path.Combine(logDir, "StrategyExecution");
        if (!Directory.Exists(stratLogDir))
        {
            // Fallback to the single file path
            var fallback = Path.Combine(logDir, "StrategyExecution.log");
            if (File.Exists(fallback))
                await AnalyzeSingleStrategyLogAsync(fallback, result, summary, progress, ct);
            return;
        }

        // Up to three newest files are parsed separately, so one message repeated across two files
        // yields two issues.
        var logFiles = Directory.GetFiles(stratLogDir, "*.log")
            .Select(f => new FileInfo(f))
            .OrderByDescending(f => f.LastWriteTime)
            .Take(3)
            .ToList();

        // Unlike an empty application-log set, this adds no issue and only reports progress.
        if (logFiles.Count == 0)
        {
            progress.Report("No strategy execution log files found.");
            return;
        }

        foreach (var logFile in logFiles)
        {
            progress.Report($"Reading strategy log: {logFile.Name}...");
            await AnalyzeSingleStrategyLogAsync(logFile.FullName, result, summary, progress, ct);
        }
    }

    private async Task AnalyzeSingleStrategyLogAsync(
        string filePath,
        DiagnosticResult result,
        System.Text.StringBuilder summary,
        IProgress<string> progress,
        CancellationToken ct)
    {
        try
        {
            var lastLines = await ReadLastLinesAsync(filePath, MaxLinesPerLog, ct);
            summary.AppendLine($"=== Strategy Log: {Path.GetFileName(filePath)} (last {lastLines.Length} lines) ===");
            var issues = ParseLogForIssues(lastLines, summary, progress);
            foreach (var issue in issues)
                result.Issues.Add(issue);
        }
        catch (Exception ex)
        {
            // Failures here, cancellation included, reach only the progress channel; no issue is
            // recorded for the unreadable file.
            progress.Report($"  Could not read {Path.GetFileName(filePath)}: {ex.Message}");
        }
    }

    /// <summary>
    /// Parses log lines for errors and warnings, deduplicating similar messages.
    /// </summary>
    private static IList<DiagnosticIssue> ParseLogForIssues(
        string[] lines,
        System.Text.StringBuilder summary,
        IProgress<string> progress)
    {
        var issues = new List<DiagnosticIssue>();
        // Keys compare case-insensitively, so messages differing only in letter case merge into
        // one entry.
        var errorMessages = new Dictionary<string, (int count, IssueSeverity severity)>(StringComparer.OrdinalIgnoreCase);

        foreach (var line in lines)
        {
            summary.AppendLine(line);

            // A line carrying both an error tag and a warning tag counts as an error.
            var isError = line.Contains("[ERR]", StringComparison.OrdinalIgnoreCase)
                          || line.Contains("[ERROR]", StringComparison.OrdinalIgnoreCase);
            var isWarn = line.Contains("[WRN]", StringComparison.OrdinalIgnoreCase)
                         || line.Contains("[WARN]", StringComparison.OrdinalIgnoreCase);

            if (isError || isWarn)
            {
                var key = ExtractErrorKey(line);
                var severity = isError ? IssueSeverity.Error : IssueSeverity.Warning;
                // Repeats only raise the count and keep the first severity seen, so a key first
                // logged as a warning stays a warning after later errors.
                if (errorMessages.TryGetValue(key, out var existing))
                    errorMessages[key] = (existing.count + 1, existing.severity);
                else
                    errorMessages[key] = (1, severity);
            }
        }

        // Surface deduplicated issues, most frequent first
        foreach (var (key, (count, severity)) in errorMessages.OrderByDescending(kv => kv.Value.count))
        {
            // A key seen three times displays as "key (×3)"; single occurrences show the bare key.
            var display = count > 1
                ? $"{key} (×{count})"
                : key;

            // The cap is applied after sorting by count, so the 20 most frequent keys are kept.
            issues.Add(new DiagnosticIssue(display, severity));

            // Cap at 20 unique issues per log
            if (issues.Count >= 20)
                break;
        }

        // Reported once per file when no tagged lines were found.
        if (!issues.Any())
            progress.Report("  No errors or exceptions found in log.");

        return issues;
    }

    /// <summary>Extracts a normalised key from a log line to detect duplicates.</summary>
    private static string ExtractErrorKey(string line)
    {
        // Strip timestamp and log level prefix
        var match = System.Text.RegularExpressions.Regex.Match(
            line,
            @"\[(?:ERR|ERROR|WRN|WARN)\]\s+(?:\[.*?\]\s+)?(.+)$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        // The pattern takes the text after a level tag and its whitespace, skipping one optional
        // bracketed group, so "[ERR] [Worker] Timeout" yields "Timeout".
        if (match.Success)
        {
            // Keys longer than 120 characters are cut to 120 plus "...", so messages sharing those
            // first 120 characters merge.
            var msg = match.Groups[1].Value.Trim();
            // Truncate very long messages for the key
            return msg.Length > 120 ? msg[..120] + "..." : msg;
        }

        // Lines with no whitespace after the tag, such as "[ERR]Timeout", keep their whole text,
        // timestamp included, so they rarely merge with others.
        var trimmed = line.Trim();
        return trimmed.Length > 120 ? trimmed[..120] + "..." : trimmed;
    }

    /// <summary>
    /// Reads the last <paramref name="maxLines"/> lines of a file.
    /// Opens the file with ReadWrite sharing so it works even while the
    /// application still has the log file open for writing.
    /// </summary>
    private static async Task<string[]> ReadLastLinesAsync(string filePath, int maxLines, CancellationToken ct)
    {
        // ReadWrite sharing lets the file be opened while another process still has it open for
        // writing.
        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);

        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);

        // Read all lines then take tail — acceptable for log files (typically < 10 MB)
        var allLines = new List<string>(maxLines + 100);
        string? line;
        // Every line is read and held in memory; the list capacity is only a starting size, not a
        // limit.
        while ((line = await reader.ReadLineAsync(ct)) is not null)
            allLines.Add(line);

        // An 800-line file skips 300 lines and returns the last 500; an empty file returns an
        // empty array, and the header then reads "last 0 lines".
        return allLines.Count <= maxLines
            ? allLines.ToArray()
            : allLines.Skip(allLines.Count - maxLines).ToArray();
    }
}
