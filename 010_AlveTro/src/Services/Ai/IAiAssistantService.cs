/*
 * Declares the two async AI entry points: a one-shot run keyed by a feature name, and one turn of
 * an ongoing conversation. Each accepts optional progress text and a cancellation token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Services.Ai
{
    public interface IAiAssistantService
    {
        Task<AiRunResult> RunAsync(string feature, string userPrompt, IProgress<string> progress = null, CancellationToken ct = default);

        Task<AiTurnResult> RunConversationTurnAsync(AiConversation conversation, string userText, IProgress<string> progress = null, CancellationToken ct = default);
    }
}
