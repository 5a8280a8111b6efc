/*
 * Wraps one GlobalFileConfig entry as a numbered rule of a saved selection. The entry's Key serves
 * as the selection name and its Value as the rule text, and both read as empty when the entry is
 * null. IsValid needs a non-null entry with both non-empty.
 */
using AlveTro.Common.Models.DapperModels;

namespace AlveTro.Common.Models;

public class SavedSelectionDetailModel
{
    private int Index = -2;

    public SavedSelectionDetailModel(GlobalFileConfig? globalFileConfig, int index)
    {
        Index = index;
        GlobalFileConfig = globalFileConfig;
    }

    public GlobalFileConfig? GlobalFileConfig { get; }

    /// <summary>
    /// Index is zero-based, so index 0 gives rule 1.
    /// </summary>
    public int RuleNumber => Index + 1;

    public string SavedSelectionName => GlobalFileConfig?.Key ?? "";

    public string RuleText => GlobalFileConfig?.Value ?? "";

    public bool IsValid => GlobalFileConfig != null && !string.IsNullOrEmpty(GlobalFileConfig.Key) && !string.IsNullOrEmpty(GlobalFileConfig.Value);

    public bool isSpecial => StrategyStepType != Enums.StrategyStepType.Standard;

    public Enums.StrategyStepType StrategyStepType
    {
        get
        {
            // Matches exactly and is case-sensitive; any other name, including empty, maps to
            // Standard, and then isSpecial is false.
            switch (SavedSelectionName)
            {
                case "Custom Groups":
                    return Enums.StrategyStepType.CustomGroups;
                case "Sku Level Exceptions":
                    return Enums.StrategyStepType.SkuLevelExceptions;
                default:
                    return Enums.StrategyStepType.Standard;
            }
        }
    }
}
