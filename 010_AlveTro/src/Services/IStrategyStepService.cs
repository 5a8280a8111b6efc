/*
 * Declares building a strategy step model from a config, sequence, SKU count and step type, and
 * reading its instructions text. It tracks dirty state through IsStepDirty and MarkStepAsClean,
 * counts a step's SKUs and converts conditions.
 */
using AlveTro.Common.Models;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Helper.StrategySelections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    public interface IStrategyStepService
    {
        StrategyStepModel BuildStrategyStepModel(GlobalFileConfig config, int sequence, int skuCount, StrategyStepType stepType);
        string GetInstructionsTextFromModel(StrategyStepModel model);
        bool IsStepDirty(StrategyStepModel model);
        void MarkStepAsClean(StrategyStepModel model);
        Task<int> GetSkuCountAsync(string strategyName, string stepName);
        List<StrategyStepConditionModel> ConvertConditions(List<StrategyCondition> conditions);
    }
}
