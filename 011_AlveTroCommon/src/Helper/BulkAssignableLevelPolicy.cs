using AlveTro.Common.Enums;

namespace AlveTro.Common.Helper;

/// <summary>
/// The pricing levels the import's bulk level picker may take every conflicting item to.
/// </summary>
public static class BulkAssignableLevelPolicy
{
    /// <summary>
    /// Levels the bulk picker may not assign.
    /// </summary>
    private static readonly HashSet<SetToPriceLevelEnum> Excluded =
    [
        SetToPriceLevelEnum.NotSet,
        SetToPriceLevelEnum.RemoveChange,
        SetToPriceLevelEnum.Margin,
        SetToPriceLevelEnum.CostBreak,
        SetToPriceLevelEnum.Sku,
        SetToPriceLevelEnum.FixedRetail,
        SetToPriceLevelEnum.MarginSnapshot
    ];

    /// <summary>Whether the import's bulk level picker may take an item to this level.</summary>
    public static bool IsBulkAssignable(SetToPriceLevelEnum level) => !Excluded.Contains(level);
}
