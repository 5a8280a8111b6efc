/*
 * Declares fetching sensitivity leaves and attaching them to a strategy comparison tree, with an
 * IsAvailable flag alongside.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using AlveTro.Models;

namespace AlveTro.Services
{
    public interface ISensitivityScoreService
    {
        bool IsAvailable { get; }

        Task<List<SensitivityLeaf>> GetLeavesAsync();

        Task AttachToTreeAsync(List<StrategyComparisonTreeNode> tree, bool combinedStores = false);
    }
}
