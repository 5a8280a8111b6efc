namespace AlveTro.DiagnosticTool.Modules.Core;

/// <summary>
/// Contract for all modular diagnostic actions and fixes.
/// </summary>
public partial interface IDiagnosticModule
{
}

/// <summary>
/// Result returned by every diagnostic module run.
/// </summary>
public class DiagnosticResult
{
    public string ModuleName { get; init; } = string.Empty;
    /// <summary>
    /// Not derived from Issues; each module sets it, so a result can hold issues and still be
    /// successful.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>True if the module chose to skip (e.g. security guard, missing params).</summary>
    public bool Skipped { get; set; }

    /// <summary>Human-readable reason the module was skipped.</summary>
    public string? SkipReason { get; set; }

    /// <summary>Issues discovered during the scan.</summary>
    public List<DiagnosticIssue> Issues { get; } = [];

    /// <summary>Resolutions applied (plain English confirmations of what was done).</summary>
    public List<string> Resolutions { get; } = [];

    /// <summary>Wall-clock time for the module run.</summary>
    public TimeSpan Duration { get; set; }

    /// <summary>Timestamp when the module started.</summary>
    public DateTime RanAt { get; } = DateTime.UtcNow;

    /// <summary>Raw log output captured during the run.</summary>
    public string? RawOutput { get; set; }

    /// <summary>
    /// Shortcut for a successful result with no issues or resolutions.
    /// </summary>
    public static DiagnosticResult Ok(string moduleName) =>
        new() { ModuleName = moduleName, Success = true };

    /// <summary>
    /// Skipped results report Success false, so callers should check Skipped before treating false
    /// as a failure.
    /// </summary>
    public static DiagnosticResult Skip(string moduleName, string reason) =>
        new() { ModuleName = moduleName, Success = false, Skipped = true, SkipReason = reason };

    /// <summary>
    /// Creates a failed result already holding one issue; the severity defaults to Error.
    /// </summary>
    public static DiagnosticResult Fail(string moduleName, string message, IssueSeverity severity = IssueSeverity.Error) =>
        new()
        {
            ModuleName = moduleName,
            Success    = false,
            Issues     = { new DiagnosticIssue(message, severity) }
        };
}

/// <summary>An issue found during a diagnostic scan.</summary>
public class DiagnosticIssue(string message, IssueSeverity severity = IssueSeverity.Warning)
{
    public string        Message       { get; } = message;
    public IssueSeverity Severity      { get; } = severity;
    /// <summary>
    /// Optional; an issue with no fix carries only its message and severity.
    /// </summary>
    public DiagnosticFix? SuggestedFix { get; init; }
}

/// <summary>A proposed fix that can be applied to resolve a detected issue.</summary>
public class DiagnosticFix(string description, Func<Task> action)
{
    public string       Description { get; } = description;
    /// <summary>
    /// The fix runs only when a caller invokes this delegate; creating the fix does nothing.
    /// </summary>
    public Func<Task>   Action      { get; } = action;
}
