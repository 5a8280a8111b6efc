namespace AlveTro.Services;

/// <summary>DTO for the AI instructions response.</summary>
internal sealed class AiInstructionsDto
{
    public string? Instructions { get; set; }
}

/// <summary>Body for starting a support chat.</summary>
public sealed class SupportChatStartRequest
{
    public string? StoreName { get; set; }
    public string? VendorName { get; set; }
    public string? PosSystem { get; set; }
    public string? AppVersion { get; set; }
    public string? MachineName { get; set; }
}

/// <summary>Result of starting a support chat.</summary>
public sealed class SupportChatStartResponse
{
    public Guid ConversationId { get; set; }
}

/// <summary>Body for set-messages.</summary>
public sealed class SupportChatMessagesRequest
{
    public List<SupportChatTranscriptMessage> Messages { get; set; } = [];
}
/// <summary>
/// Role defaults to "Customer" and Content defaults to empty, so a message serializes with a value
/// in both even when they are never set.
/// </summary>
public sealed class SupportChatTranscriptMessage
{
    public string Role { get; set; } = "Customer";
    public string Content { get; set; } = string.Empty;
    public string? ToolNames { get; set; }
}

/// <summary>Body for the handoff.</summary>
public sealed class SupportChatHandoffRequest
{
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
}

/// <summary>Result of a handoff.</summary>
public sealed class SupportChatHandoffResponse
{
    /// <summary>
    /// Outcome holds one of these three strings. It starts as Failed, so a response that never sets
    /// it reads as a failure.
    /// </summary>
    public const string LiveChat = "LiveChat";
    public const string Emailed = "Emailed";
    public const string Failed = "Failed";

    public string Outcome { get; set; } = Failed;
    /// <summary>
    /// ChatUrl only applies to the LiveChat outcome.
    /// </summary>
    public string? ChatUrl { get; set; }
    public string? Message { get; set; }
}
