/*
 * Declares getting a strategy's current stamp string by strategy name.
 */
using System.Threading.Tasks;

namespace AlveTro.Services
{
    public interface IStrategyFreshnessService
    {
        Task<string> GetCurrentStampAsync(string strategyName);
    }
}
