namespace AlveTro.DiagnosticTool.Models;

/// <summary>
/// Represents a line in the diagnostic terminal output panel.
/// </summary>
public record TerminalLine(string Message, TerminalLineType Type, DateTime Timestamp);

/// <summary>
/// Types of terminal output lines for styling.
/// </summary>
public enum TerminalLineType
{
    /// <summary>
    /// Info is the zero value, so an unset or default TerminalLineType is styled as Info.
    /// </summary>
    Info,
    Success,
    Warning,
    Error,
    Command,
    Output
}
