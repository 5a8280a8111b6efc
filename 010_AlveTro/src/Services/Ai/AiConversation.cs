using System.Text.Json.Nodes;

namespace AlveTro.Services.Ai;

/// <summary>
/// One customer's assistant conversation. Owns the transcript (<see cref="Messages"/> — the Anthropic
/// <c>messages</c> array) and the <see cref="SessionId"/> that groups every leg of the tool loop in
/// the API's audit log.
/// </summary>
public sealed class AiConversation
{
    public AiConversation(string feature, string systemPrompt, IEnumerable<AiTool> tools, string? sessionId = null)
    {
        Feature = feature;
        SystemPrompt = systemPrompt;
        // ToDictionary throws if two tools share a name, and the ordinal comparer makes tool-name
        // lookups case-sensitive.
        Tools = tools.ToDictionary(t => t.Name, StringComparer.Ordinal);
        // A null or blank id gets a new GUID in "N" format, which is 32 hex digits with no
        // hyphens.
        SessionId = string.IsNullOrWhiteSpace(sessionId) ? Guid.NewGuid().ToString("N") : sessionId;
    }

    public string Feature { get; }

    public string SystemPrompt { get; set; }

    /// <summary>Tool registry by name.</summary>
    public IReadOnlyDictionary<string, AiTool> Tools { get; }

    public string SessionId { get; set; }

    /// <summary>Anthropic-format message history: alternating <c>user</c>/<c>assistant</c> turns.</summary>
    public JsonArray Messages { get; } = new JsonArray();

    /// <summary>Next audit sequence number to send.</summary>
    public int NextSequence { get; internal set; } = 1;
}
