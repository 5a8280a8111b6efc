/*
 * Declares the AI transport: fetch a feature's instructions, and send request JSON that returns a
 * status and body.
 */
using System.Threading.Tasks;

namespace AlveTro.Services.Ai
{
    public interface IAiMessageSender
    {
        Task<string> GetInstructionsAsync(string feature);

        Task<(int Status, string Body)> SendAsync(string requestJson, string feature, string sessionId, int sequence);
    }
}
