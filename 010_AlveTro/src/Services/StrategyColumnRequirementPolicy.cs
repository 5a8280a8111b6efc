using AlveTro.Common.Enums;

namespace AlveTro.Services;

/// <summary>Which main-table columns the comparison engine must fetch: promo-strategy levels
/// that are not yet offered with the open column views but would be once their own field is
/// added, plus cost-basis price columns not in the effective price column view.</summary>
public static class StrategyColumnRequirementPolicy
{
    /// <summary>
    /// Each cost basis maps to one price column. Output order follows this table, not the caller's
    /// order.
    /// </summary>
    private static readonly (MarginCostBasis Basis, MainTableFieldTypeEnum Field)[] CostBasisFields =
    {
        (MarginCostBasis.DeliveredAverage, MainTableFieldTypeEnum.DLYP),
        (MarginCostBasis.BillCost, MainTableFieldTypeEnum.BILLLANDCOST),
        (MarginCostBasis.Acv, MainTableFieldTypeEnum.ACVUNT),
        (MarginCostBasis.Bestp, MainTableFieldTypeEnum.BESTP),
    };

    /// <summary>Maps a promo level to the main-table field with the same member name.</summary>
    public static bool TryGetFieldForLevel(SetToPriceLevelEnum level, out MainTableFieldTypeEnum field) =>
        Enum.TryParse(level.ToString(), out field);

    public static IReadOnlyList<MainTableFieldTypeEnum> RequiredColumns(
        IEnumerable<SetToPriceLevelEnum>? levelsUsed,
        IEnumerable<MarginCostBasis>? costBasesUsed,
        IReadOnlySet<MainTableFieldTypeEnum> fieldsInViews,
        IReadOnlySet<MainTableFieldTypeEnum> fieldsInColumnView,
        bool isValraVex,
        bool isVelleRex,
        bool usesObriToLevels = false)
    {
        // Level fields come first in the result, then cost-basis fields. No field appears twice.
        var required = new List<MainTableFieldTypeEnum>();

        // Distinct stops a repeated level from being tested twice. Null means no levels.
        foreach (var level in (levelsUsed ?? Array.Empty<SetToPriceLevelEnum>()).Distinct())
        {
            // Levels already offered with the open views need nothing fetched.
            if (FuturePriceSetToLevelPolicy.IsOffered(level, fieldsInViews, isValraVex, isVelleRex, usesObriToLevels))
                continue;
            // Levels with no main-table field of the same member name are skipped.
            if (!TryGetFieldForLevel(level, out var field))
                continue;
            if (required.Contains(field))
                continue;

            // Adds the field to a copy, so the caller's set is left as it was. The field is
            // required only if adding it alone makes the level offered.
            var withField = new HashSet<MainTableFieldTypeEnum>(fieldsInViews);
            withField.Add(field);
            if (FuturePriceSetToLevelPolicy.IsOffered(level, withField, isValraVex, isVelleRex, usesObriToLevels))
                required.Add(field);
        }

        var basesUsed = (costBasesUsed ?? Array.Empty<MarginCostBasis>()).ToHashSet();
        foreach (var (cb, field) in CostBasisFields)
        {
            // Skips a price column already in the effective view or already required.
            if (!basesUsed.Contains(cb) || fieldsInColumnView.Contains(field) || required.Contains(field))
                continue;
            required.Add(field);
        }
        return required;
    }
}
