namespace AlveTro.DiagnosticTool.Services;

/// <summary>
/// Interface for Claude AI analysis service.
/// </summary>
public interface IClaudeAnalysisService
{
    /// <summary>
    /// Stream an analysis response from Claude with streaming text output.
    /// </summary>
    /// <param name="systemPrompt">System prompt for the analysis.</param>
    /// <param name="userContent">User content / diagnostic data to analyze.</param>
    /// <param name="module">Optional module identifier.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Async enumerable of text chunks.</returns>
    IAsyncEnumerable<string> AnalyzeAsync(string systemPrompt, string userContent, string? module = null, CancellationToken ct = default);

    /// <summary>
    /// Check if the service is available.
    /// </summary>
    bool IsAvailable { get; }

    /// <summary>
    /// Update the local tokens remaining count.
    /// </summary>
    void UpdateTokensRemaining(int remaining);

    /// <summary>
    /// Event raised when tokens remaining is updated.
    /// </summary>
    event Action<int>? TokensRemainingUpdated;
}
