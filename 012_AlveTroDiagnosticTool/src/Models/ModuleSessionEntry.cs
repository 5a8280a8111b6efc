namespace AlveTro.DiagnosticTool.Models;

/// <summary>
/// Represents a single module's result within a diagnostic session.
/// </summary>
public record ModuleSessionEntry(
    string Name,
    DateTime RanAt,
    long DurationMs,
    int IssueCount,
    List<string> Issues,
    List<string> Resolutions,
    bool Success);
