/*
 * Streams AI analysis text to the caller from a remote proxy that is called over HTTP and answers
 * with server-sent events. AnalyzeAsync starts a background producer running RunMultiTurnAsync,
 * which writes into a channel, and the caller's async enumeration reads from that channel. Each
 * turn posts a JSON body, forwards token events as they arrive, and runs tool_request events
 * through the local tool handler. If a turn produced any tool calls, another turn is posted under
 * the same session id, carrying the text and tool results of that turn. Failures other than
 * cancellation reach the caller as bracketed text in the stream, not as exceptions.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Text;
using System.Threading.Channels;

namespace AlveTro.DiagnosticTool.Services;

/// <summary>
/// Streams Claude analysis through the AlveTro Diagnostic API.
/// Runs a multi-turn loop: streams tokens to the caller and automatically handles tool_request events
/// by executing local database queries and sending results back to Claude.
/// </summary>
public class ClaudeAnalysisService : IClaudeAnalysisService
{
    private IHttpClientFactory _httpClientFactory;

    private IStoreIdentityService _identity;

    /// <summary>
    /// Runs each requested tool locally; its string result is sent back to the proxy on the
    /// following turn.
    /// </summary>
    private ILocalDataToolHandler _toolHandler;

    private ILogger<ClaudeAnalysisService> _logger;

    /// <summary>
    /// Raised whenever the X-Tokens-Remaining-Today header parses as an int; during analysis it
    /// fires on the background producer task, not the caller's context.
    /// </summary>
    public event Action<int>? TokensRemainingUpdated;

    /// <summary>
    /// Always reports true; identity and network reachability are not checked here.
    /// </summary>
    public bool IsAvailable => true;

    // Proxy endpoint — REST/SSE format (not JSON-RPC; no Mcp-* headers)
    private const string AnalyzeEndpoint = "https://diagnostics-service.example/api/diagnostics/ai/analyze";

    public ClaudeAnalysisService(
        IHttpClientFactory httpClientFactory,
        IStoreIdentityService identity,
        ILocalDataToolHandler toolHandler,
        ILogger<ClaudeAnalysisService> logger)
    {
        this._httpClientFactory = httpClientFactory;
        this._identity = identity;
        this._toolHandler = toolHandler;
        this._logger = logger;
    }

    /// <summary>
    /// Also invoked internally after each successful response, so subscribers see both external and
    /// header-driven updates.
    /// </summary>
    public void UpdateTokensRemaining(int remaining) => TokensRemainingUpdated?.Invoke(remaining);

    public async IAsyncEnumerable<string> AnalyzeAsync(
        string systemPrompt,
        string userContent,
        string? module = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // SingleReader holds because only the await foreach below reads from this channel.
        var channel = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

        // Producer: runs the multi-turn agentic loop, writes text tokens to the channel
        _ = Task.Run(async () =>
        {
            try
            {
                await RunMultiTurnAsync(systemPrompt, userContent, module, channel.Writer, ct);
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Written with CancellationToken.None so the error text is delivered even when ct
                // has fired meanwhile.
                try { await channel.Writer.WriteAsync($"[AI error: {ex.Message}]", CancellationToken.None); }
                catch { }
            }
            finally
            {
                // Completing the writer is what ends ReadAllAsync below; without it the caller's
                // enumeration would never finish.
                channel.Writer.Complete();
            }
        }, CancellationToken.None);

        // Consumer: reads from channel and yields to the caller
        await foreach (var token in channel.Reader.ReadAllAsync(ct))
        {
            // If ct fires, ReadAllAsync throws to the caller while the producer, watching the same
            // token, stops on its own.
            yield return token;
        }
    }

    /// <summary>
    /// Multi-turn agentic loop. Calls the proxy, streams text tokens, and handles tool_request events
    /// by executing local DB queries then re-calling the proxy with those results until Claude is done.
    /// </summary>
    private async Task RunMultiTurnAsync(
        string systemPrompt,
        string userContent,
        string? module,
        ChannelWriter<string> writer,
        CancellationToken ct)
    {
        // Empty on the first turn, so tool_results is serialized as null until some turn has made
        // tool calls.
        List<ToolCallRecord> pendingResults = new List<ToolCallRecord>();
        string? assistantText = null;
        // Stays the same across all turns of one analysis so the proxy can tie follow-up requests
        // together.
        string sessionId = Guid.NewGuid().ToString();
        int turn = 0;

        while (true)
        {
            _logger.LogDebug("Claude turn {Turn} starting (session={Session}, tools={ToolCount})", turn, sessionId, pendingResults.Count);
            // Newtonsoft writes null members by default, so module, assistant_text and
            // tool_results are sent as explicit nulls when unset.
            var requestBody = new
            {
                store_number = _identity.StoreNumber,
                vendor_id = _identity.VendorId,
                system_prompt = systemPrompt,
                user_content = userContent,
                session_id = sessionId,
                module,
                assistant_text = assistantText,
                tool_results = pendingResults.Count > 0
                    ? pendingResults.Select(r => new
                    {
                        tool_use_id = r.ToolUseId,
                        tool_name = r.ToolName,
                        tool_input = r.ToolInput,
                        content = r.Content
                    }).ToList<object>()
                    : null
            };

            HttpResponseMessage response;
            try
            {
                using var client = CreateClient();
                var content = new StringContent(
                    JsonConvert.SerializeObject(requestBody),
                    Encoding.UTF8,
                    "application/json");
                var request = new HttpRequestMessage(HttpMethod.Post, AnalyzeEndpoint) { Content = content };
                // ResponseHeadersRead returns once headers arrive, so the SSE body can be read
                // line by line while it is still streaming.
                response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

                // A 429 ends the whole run after one explanatory message; no retry is attempted.
                if (response.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                {
                    await writer.WriteAsync("[Daily AI token limit reached. AI analysis is unavailable for the rest of this session.]", ct);
                    break;
                }

                if (!response.IsSuccessStatusCode)
                {
                    await writer.WriteAsync($"[AI request failed: HTTP {(int)response.StatusCode}]", ct);
                    break;
                }

                if (response.Headers.TryGetValues("X-Tokens-Remaining-Today", out var remainingValues) &&
                    int.TryParse(remainingValues.FirstOrDefault(), out var remaining))
                {
                    UpdateTokensRemaining(remaining);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Claude analysis HTTP request failed");
                await writer.WriteAsync($"[AI unavailable: {ex.Message}]", ct);
                return;
            }

            // Read the SSE stream for this turn
            var turnToolCalls = new List<ToolCallRecord>();
            var textAccumulator = new StringBuilder();

            await using var stream = await response.Content.ReadAsStreamAsync(ct);
            using var reader = new StreamReader(stream);

            while (!ct.IsCancellationRequested)
            {
                string? line;
                try { line = await reader.ReadLineAsync(ct); }
                catch (OperationCanceledException) { return; }

                if (line is null) break;

                // Only "data: " lines carry payloads; blank lines and other SSE fields such as
                // event names are skipped.
                if (!line.StartsWith("data: ", StringComparison.Ordinal)) continue;

                // For example "data: {\"type\":\"token\",\"text\":\"Hi\"}" yields the JSON after
                // the six-character prefix.
                var data = line[6..];
                if (data == "[DONE]") break;

                // Any exception in this block, whether malformed JSON, a tool handler failure or a
                // failed write, drops only this event and reading continues.
                try
                {
                    var ev = JsonConvert.DeserializeObject<SseEvent>(data);
                    if (ev is null) continue;

                    // Unrecognized types fall through with no effect; "done" is likewise a no-op,
                    // since the loop ends on [DONE] or end of stream.
                    switch (ev.Type)
                    {
                        case "token":
                            var token = ev.Text ?? "";
                            textAccumulator.Append(token);
                            await writer.WriteAsync(token, ct);
                            break;

                        case "tool_request":
                            _logger.LogDebug("Claude tool request: {Tool} (id={ToolUseId})", ev.ToolName, ev.ToolUseId);
                            // The tool runs inline, so reading of further events pauses until it
                            // returns.
                            var toolResult = await _toolHandler.ExecuteToolAsync(
                                ev.ToolName ?? "", ev.ToolInput, ct);
                            turnToolCalls.Add(new ToolCallRecord(
                                ev.ToolUseId ?? "", ev.ToolName ?? "", ev.ToolInput, toolResult));
                            break;

                        // A server error event ends the whole run, including any tool calls
                        // already gathered this turn.
                        case "error":
                            await writer.WriteAsync($"[AI error: {ev.Message}]", ct);
                            return;

                        case "done":
                            break;
                    }
                }
                catch { }
            }

            _logger.LogDebug("Claude turn {Turn} complete (session={Session}, tokens={Tokens}, toolCalls={ToolCalls})",
                turn, sessionId, textAccumulator.Length, turnToolCalls.Count);

            // No tool calls → final response complete
            if (turnToolCalls.Count == 0)
                break;

            // Tool calls were made → add a separator so Claude's next text is visually distinct
            if (textAccumulator.Length > 0)
                await writer.WriteAsync("\n\n", ct);

            // Prepare next turn: pass accumulated text + tool results back to the proxy
            assistantText = textAccumulator.ToString();
            // Results replace rather than append: for example, if turn 0 made two tool calls, turn
            // 1 sends exactly those two, and if turn 1 makes none the loop ends.
            pendingResults = turnToolCalls;
            turn++;
        }
    }

    /// <summary>
    /// Uses the named "DiagnosticApi" client, so base settings come from the factory's registration
    /// for that name.
    /// </summary>
    private HttpClient CreateClient()
    {
        var client = _httpClientFactory.CreateClient("DiagnosticApi");
        // The timeout applies to each request until its response headers arrive.
        client.Timeout = TimeSpan.FromMinutes(5);
        return client;
    }

    // ── Deserialization models ──

    private class SseEvent
    {
        /// <summary>
        /// Defaults to empty so an event lacking "type" matches no case in the switch.
        /// </summary>
        [JsonProperty("type")] public string Type { get; set; } = "";
        [JsonProperty("text")] public string? Text { get; set; }
        [JsonProperty("tool_use_id")] public string? ToolUseId { get; set; }
        [JsonProperty("tool_name")] public string? ToolName { get; set; }
        /// <summary>
        /// Kept as the untyped deserialized JSON token and passed unchanged to the tool handler and
        /// back to the proxy.
        /// </summary>
        [JsonProperty("tool_input")] public object? ToolInput { get; set; }
        [JsonProperty("message")] public string? Message { get; set; }
    }

    /// <summary>
    /// Pairs one tool request with its local result; an id or name missing from the event is stored
    /// as an empty string.
    /// </summary>
    private record ToolCallRecord(string ToolUseId, string ToolName, object? ToolInput, string Content);
}
