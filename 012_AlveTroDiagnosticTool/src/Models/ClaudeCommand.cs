namespace AlveTro.DiagnosticTool.Models;

/// <summary>
/// Represents a predefined Claude analysis command.
/// </summary>
public record ClaudeCommand(
    string CommandId,
    string Title,
    string Description,
    string Prompt);
