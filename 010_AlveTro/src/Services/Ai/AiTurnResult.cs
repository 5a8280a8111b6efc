namespace AlveTro.Services.Ai;

/// <summary>
/// The outcome of one assistant turn: the assembled reply text plus the tools the model invoked (shown to the
/// customer as a small status row, e.g. "Strategy builder opened" / "All Items opened").
/// </summary>
public sealed record AiTurnResult(bool Success, string Text, IReadOnlyList<string> ToolNames)
{
    public static AiTurnResult Ok(string text, IReadOnlyList<string> toolNames) => new(true, text, toolNames);

    /// <summary>
    /// A failure puts the message in Text and an empty tool list, so callers can read ToolNames
    /// without a null check.
    /// </summary>
    public static AiTurnResult Fail(string message) => new(false, message, Array.Empty<string>());
}
