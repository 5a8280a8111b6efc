using System.Text.Json;
using System.Text.Json.Nodes;

namespace AlveTro.Services.Ai;

/// <summary>
/// Orchestrates the knowledge-grounded pricing assistant (<see cref="IAiAssistantService"/>): fetches
/// the assistant instructions, then drives <see cref="AiToolLoop"/> with the functional-input tools —
/// <see cref="AiRoundingToolset"/> (rounding) and <see cref="AiStrategyToolset"/> (pricing strategies).
/// A thin coordinator: each tool family stays on its own small single-responsibility class.
/// </summary>
public sealed class AiAssistantService : IAiAssistantService
{
    private readonly IAiMessageSender _sender;
    private readonly AiToolLoop _toolLoop;
    private readonly AiRoundingToolset _roundingToolset;
    private readonly AiStrategyToolset _strategyToolset; // pricing strategy builder

    public AiAssistantService(IAiMessageSender sender, AiToolLoop toolLoop, AiRoundingToolset roundingToolset, AiStrategyToolset strategyToolset)
    {
        _sender = sender;
        _toolLoop = toolLoop;
        _roundingToolset = roundingToolset;
        _strategyToolset = strategyToolset;
    }

    /// <inheritdoc />
    public async Task<AiRunResult> RunAsync(string feature, string userPrompt, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        progress?.Report("Preparing…");

        var systemPrompt = await _sender.GetInstructionsAsync(feature);
        // A blank instructions string is treated as an unreachable service, so the method returns
        // before any conversation is built and no tool loop runs without a system prompt.
        if (string.IsNullOrWhiteSpace(systemPrompt))
        {
            return AiRunResult.Fail("Could not reach the AI service (no instructions). Check your connection and try again.");
        }

        // Functional-input tools (rounding schemes, pricing strategies).
        var tools = _roundingToolset.GetTools().Concat(_strategyToolset.GetTools());
        // Each call builds a new conversation with a fresh session id, so RunAsync keeps no
        // history between calls.
        var conversation = new AiConversation(feature, systemPrompt, tools);
        var turn = await _toolLoop.RunTurnAsync(conversation, userPrompt, progress, ct);
        return turn.Success ? AiRunResult.Ok(turn.Text) : AiRunResult.Fail(turn.Text);
    }

    /// <inheritdoc />
    public Task<AiTurnResult> RunConversationTurnAsync(AiConversation conversation, string userText, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The caller owns the conversation, so its transcript and sequence counter carry over from
        // one turn to the next.
        return _toolLoop.RunTurnAsync(conversation, userText, progress, ct);
    }
}
