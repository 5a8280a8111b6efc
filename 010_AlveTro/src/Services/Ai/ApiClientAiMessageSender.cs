using System.Text.Json;

namespace AlveTro.Services.Ai;

/// <summary>
/// <see cref="IAiMessageSender"/> adapter over the shared <see cref="IApiClientService"/>, so the assistant rides the
/// app's existing HTTPS plumbing: the license token on the URL, license headers, and the client handshake.
/// </summary>
public sealed class ApiClientAiMessageSender : IAiMessageSender
{
    private readonly IApiClientService _apiClient;

    /// <summary>
    /// This is a pure pass-through. It adds no retry or error mapping, and the status and body come
    /// back exactly as the API client returns them.
    /// </summary>
    public ApiClientAiMessageSender(IApiClientService apiClient)
    {
        _apiClient = apiClient;
    }

    /// <inheritdoc />
    public Task<string> GetInstructionsAsync(string feature) => _apiClient.GetAiInstructionsAsync(feature);

    /// <inheritdoc />
    public Task<(int Status, string Body)> SendAsync(string requestJson, string feature, string sessionId, int sequence)
        => _apiClient.SendAiMessagesAsync(requestJson, feature, sessionId, sequence);
}
