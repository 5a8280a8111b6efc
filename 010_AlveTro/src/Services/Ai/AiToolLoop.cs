using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Ai;

/// <summary>
/// Runs one user turn against the AI proxy: push a message, let Claude call tools (each
/// returns live data as a tool result), feed the results back, and repeat until Claude
/// stops asking for tools. The Messages API is stateless, so the loop owns the running
/// history in <see cref="AiConversation.Messages"/>.
///
/// Persistence is the caller's job: Messages is always left well-formed, and the result
/// tells the caller how many entries were added (all-or-nothing — a failed turn removes
/// its partial entries so a retry doesn't duplicate the question).
/// </summary>
public sealed class AiToolLoop
{
    public const string Model = "claude-opus-4-8";
    private const int MaxTokens = 4000;
    /// <summary>Hard cap on tool round-trips within one user turn (runaway guard).</summary>
    private const int MaxToolIterations = 12;

    /// <summary>Spinner phrases for the useful, in-UI tools.</summary>
    private static readonly Dictionary<string, string> FriendlyToolPhrases = new(StringComparer.Ordinal)
    {
        ["list_strategies"] = "Listing strategies",
        ["get_active_strategy"] = "Checking the active strategy",
        ["score_strategy"] = "Scoring the strategy",
        ["strategy_uncovered_skus"] = "Finding coverage gaps",
        ["strategy_steps"] = "Reading the strategy steps",
        ["strategy_step_churn"] = "Analyzing step churn",
        ["list_main_tables"] = "Reading your pricing tables",
        ["list_rounding_schemes"] = "Listing rounding schemes",
        ["get_active_rounding_scheme"] = "Checking the active scheme",
        ["score_rounding_scheme"] = "Scoring the rounding scheme",
        ["ending_transitions"] = "Analyzing price endings",
        ["top_skus_by_impact"] = "Finding the highest-impact SKUs",
        ["search_docs"] = "Searching the documentation",
        ["read_doc"] = "Reading the documentation",
        ["find_lessons"] = "Looking for a lesson",
        ["offer_lesson"] = "Preparing a lesson",
        ["get_store_context"] = "Checking your store setup",
        ["draft_issue"] = "Drafting an issue",
        ["request_human"] = "Getting a person",
    };

    private readonly IAiMessageSender _sender;
    private readonly ILogger<AiToolLoop> _logger;

    public AiToolLoop(IAiMessageSender sender, ILogger<AiToolLoop> logger)
    {
        _sender = sender;
        _logger = logger;
    }

    /// <summary>
    /// Process one user message. <paramref name="progress"/> receives friendly status
    /// lines ("Analyzing…") as the turn advances.
    /// </summary>
    public async Task<AiTurnResult> RunTurnAsync(
        AiConversation conversation,
        string userText,
        IProgress<string>? progress = null,
        CancellationToken ct = default
    )
    {
        // Bookmark of the history length before this turn; a failed or thrown turn trims Messages
        // back to exactly this count, so the user message pushed below never survives a failure.
        var historyCountAtStart = conversation.Messages.Count;
        try
        {
            var result = await RunTurnCoreAsync(conversation, userText, progress, ct);
            if (!result.Success)
            {
                RollBack(conversation, historyCountAtStart);
            }
            return result;
        }
        catch
        {
            // Cancellation and sender exceptions also land here, so the history is restored before
            // the exception reaches the caller.
            RollBack(conversation, historyCountAtStart);
            throw;
        }
    }

    private async Task<AiTurnResult> RunTurnCoreAsync(
        AiConversation conversation,
        string userText,
        IProgress<string>? progress,
        CancellationToken ct
    )
    {
        // Tool definitions are built once per turn from the same registry the loop dispatches
        // against, so every advertised name has a handler.
        var toolDefs = BuildToolDefs(conversation.Tools.Values);
        conversation.Messages.Add(
            new JsonObject { ["role"] = "user", ["content"] = userText }
        );
        var toolNames = new List<string>();
        var finalText = string.Empty;

        // At most 12 requests per turn; the user message counts as iteration 0, so Claude gets up
        // to 11 tool round-trips before the cap path below runs.
        for (var iteration = 0; iteration < MaxToolIterations; iteration++)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(iteration == 0 ? "Analyzing…" : "Thinking…");

            var body = new JsonObject
            {
                ["model"] = Model,
                ["max_tokens"] = MaxTokens,
                ["system"] = conversation.SystemPrompt,
                ["messages"] = JsonNode.Parse(conversation.Messages.ToJsonString())!,
            };
            if (toolDefs.Count > 0)
            {
                body["tools"] = JsonNode.Parse(toolDefs.ToJsonString())!;
            }

            // NextSequence is incremented even when the request fails, so sequence numbers sent
            // for one session are never reused.
            var (status, responseText) = await _sender.SendAsync(
                body.ToJsonString(),
                conversation.Feature,
                conversation.SessionId,
                conversation.NextSequence++
            );
            // Checked again after the send so a cancellation during the request discards the
            // response instead of appending it.
            ct.ThrowIfCancellationRequested();

            // Status 0 or an empty body also fails the turn; DescribeError turns status 0 into a
            // connection message.
            if (status < 200 || status >= 300 || string.IsNullOrWhiteSpace(responseText))
            {
                return AiTurnResult.Fail(DescribeError(status, responseText));
            }

            JsonNode? parsed;
            try
            {
                parsed = JsonNode.Parse(responseText);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AI proxy returned unparseable JSON");
                return AiTurnResult.Fail("The AI service returned an unexpected response.");
            }
            if (parsed is not JsonObject response || response["content"] is not JsonArray content)
            {
                return AiTurnResult.Fail("The AI service returned an unexpected response.");
            }

            var stopReason = response["stop_reason"]?.ToString();
            // Kept across iterations so the cap path can still return the last text Claude
            // produced alongside its tool calls.
            finalText = CollectText(content);
            // Append the COMPLETE assistant content verbatim — for an extended-thinking
            // model this preserves the signed thinking blocks, which must be passed back
            // unmodified or the next request fails with "thinking is missing".
            conversation.Messages.Add(
                new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = JsonNode.Parse(content.ToJsonString())!,
                }
            );

            // Any stop reason other than tool_use ends the turn, including max_tokens or a missing
            // stop_reason, and returns whatever text was collected. A response cut off while it
            // still holds a tool_use block fails the turn, since that call would never get a result.
            if (stopReason != "tool_use")
            {
                if (content.Any(p => p?["type"]?.ToString() == "tool_use"))
                {
                    return AiTurnResult.Fail("The AI response was cut off before it finished. Please try again.");
                }
                return AiTurnResult.Ok(finalText, toolNames);
            }

            // Run every requested tool in real code; wrap each result with its matching
            // tool_use_id and send them back in ONE user message.
            var toolResults = new JsonArray();
            foreach (var part in content)
            {
                if (part?["type"]?.ToString() != "tool_use")
                {
                    continue;
                }
                var name = part["name"]?.ToString() ?? string.Empty;
                // An empty id still produces a tool_result so every tool_use block gets an answer;
                // the API rejects a tool_use left without a matching result.
                var toolUseId = part["id"]?.ToString() ?? string.Empty;
                // A missing or non-object input becomes an empty object, so tools always receive a
                // JsonObject.
                var input = part["input"] as JsonObject ?? new JsonObject();

                progress?.Report(Humanize(name) + "…");
                toolNames.Add(name);

                string resultJson;
                var isError = false;
                if (conversation.Tools.TryGetValue(name, out var tool))
                {
                    try
                    {
                        resultJson = await tool.ExecuteAsync(input);
                    }
                    catch (Exception ex)
                    {
                        // A thrown tool is a tool_result error (so Claude can recover) —
                        // not a failed turn.
                        _logger.LogWarning(ex, "AI tool {Tool} threw", name);
                        resultJson = new JsonObject { ["error"] = ex.Message }.ToJsonString();
                        isError = true;
                    }
                }
                else
                {
                    // A name absent from the registry is answered with an error result instead of
                    // failing the turn, letting Claude correct itself.
                    resultJson = new JsonObject { ["error"] = $"Unknown tool '{name}'." }.ToJsonString();
                    isError = true;
                }

                var toolResult = new JsonObject
                {
                    ["type"] = "tool_result",
                    ["tool_use_id"] = toolUseId,
                    ["content"] = resultJson,
                };
                if (isError)
                {
                    toolResult["is_error"] = true;
                }
                toolResults.Add(toolResult);
            }

            // All results go in one user message; splitting them across several messages would
            // break the required user/assistant alternation.
            conversation.Messages.Add(
                new JsonObject { ["role"] = "user", ["content"] = toolResults }
            );
        }

        // Reaching here means the last appended entry is a user tool_result message, so the
        // assistant entry added below keeps the history alternating.
        _logger.LogWarning(
            "AI run hit the tool-iteration cap ({Max})",
            MaxToolIterations
        );
        var overCap = string.IsNullOrWhiteSpace(finalText)
            ? "I could not finish that in the allotted steps. Please try again."
            : finalText;
        // Plain string content is used here; the API accepts either a string or a block array for
        // a message's content.
        conversation.Messages.Add(
            new JsonObject { ["role"] = "assistant", ["content"] = overCap }
        );
        return AiTurnResult.Ok(overCap, toolNames);
    }

    /// <summary>Roll Messages back to a bookmark after a failed turn so no partial entries remain.</summary>
    private static void RollBack(AiConversation conversation, int count)
    {
        // Removes from the end only, so entries from earlier turns are never touched.
        while (conversation.Messages.Count > count)
        {
            conversation.Messages.RemoveAt(conversation.Messages.Count - 1);
        }
    }

    /// <summary>
    /// Build the Anthropic "tools" array from the registered tools. Names and schemas come from
    /// the registry the loop dispatches against.
    /// </summary>
    private static JsonArray BuildToolDefs(IEnumerable<AiTool> tools)
    {
        var defs = new JsonArray();
        foreach (var tool in tools)
        {
            defs.Add(new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["input_schema"] = JsonNode.Parse(tool.InputSchema.ToJsonString())!,
            });
        }
        return defs;
    }

    /// <summary>Concatenate the text blocks from one assistant response. Responses may carry several text blocks; nothing may be dropped silently.</summary>
    private static string CollectText(JsonArray content)
    {
        var parts = new List<string>();
        foreach (var part in content)
        {
            if (part?["type"]?.ToString() == "text" && part["text"]?.ToString() is string text)
            {
                parts.Add(text);
            }
        }
        // Text blocks are joined with a newline; a response with no text blocks yields an empty
        // string.
        return string.Join("\n", parts);
    }

    /// <summary>Surface the proxy's own error message instead of a generic failure.</summary>
    private static string DescribeError(int status, string? body)
    {
        if (!string.IsNullOrWhiteSpace(body))
        {
            // SafeJson replaces a non-JSON body with "{}", so this parse never throws and falls
            // through to the status message.
            if (JsonNode.Parse(SafeJson(body)) is JsonObject envelope
                && envelope["error"]?["message"]?.ToString() is string message)
            {
                return "AI service error: " + message;
            }
        }
        return status == 0
            ? "Could not reach the AI service. Check your connection and try again."
            : $"AI service returned status {status}.";
    }

    private static string SafeJson(string body)
    {
        try { JsonNode.Parse(body); return body; } catch { return "{}"; }
    }

    /// <summary>Turn a tool name into a friendly spinner phrase. Unknown tools fall back to a tidied form of the name.</summary>
    internal static string Humanize(string toolName)
    {
        if (FriendlyToolPhrases.TryGetValue(toolName, out var phrase))
        {
            return phrase;
        }
        var spaced = toolName.Replace('_', ' ');
        // Empty name stays empty; otherwise "get_foo" becomes "Get foo".
        return spaced.Length == 0 ? spaced : char.ToUpperInvariant(spaced[0]) + spaced[1..];
    }
}
