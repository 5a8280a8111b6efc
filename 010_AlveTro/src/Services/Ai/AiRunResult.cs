namespace AlveTro.Services.Ai;

/// <summary>
/// The outcome of one assistant run. A failure carries a message a technician can read
/// straight out — a provider error or a tool that could not answer — so the chat panel
/// can show it in place.
/// </summary>
public sealed record AiRunResult(bool Success, string Text)
{
    /// <summary>
    /// On success, Text is the assistant's reply.
    /// </summary>
    public static AiRunResult Ok(string text) => new(true, text);

    /// <summary>
    /// On failure, Text holds the message the chat panel shows in place of a reply.
    /// </summary>
    public static AiRunResult Fail(string message) => new(false, message);
}
