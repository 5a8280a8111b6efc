using System;
using System.Collections.Generic;
using AlveTro.Common.Enums;

namespace AlveTro.Services;

/// <summary>
/// Decides whether a Set‑To‑Price level can be offered (enabled) in the dialog
/// context. Pure and stateless.
/// </summary>
public static class FuturePriceSetToLevelPolicy
{
    /// <summary>
    /// Whether <paramref name="level"/> should be enabled given the field metadata
    /// of the context's selected views and the <paramref name="isBloomRetail"/> mode.
    /// </summary>
    public static bool IsOffered(
        SetToPriceLevelEnum level,
        IReadOnlySet<MainTableFieldTypeEnum> fieldsInViews,
        bool isBloomRetail,
        bool isVelleRex = false,
        bool usesObriToLevels = false)
    {
        // Return paths skip the field check at the end; a case that breaks falls through to it.
        switch (level)
        {
            // Always offered.
            case SetToPriceLevelEnum.NotSet:
            case SetToPriceLevelEnum.CurrentPrice:
            case SetToPriceLevelEnum.FuturePrice:
            case SetToPriceLevelEnum.RemoveChange:
            case SetToPriceLevelEnum.Margin:
            case SetToPriceLevelEnum.CostBreak:
            case SetToPriceLevelEnum.StoreCost:
            case SetToPriceLevelEnum.Sku:
            case SetToPriceLevelEnum.FixedRetail:
            case SetToPriceLevelEnum.MarginSnapshot:
                return true;

            case SetToPriceLevelEnum.Sybefen_MapPriceAmt:
            case SetToPriceLevelEnum.Sybefen_ImapPriceAmt:
                // On VelleRex setups these are offered without needing their field in a view.
                return isVelleRex || IsFieldInViews(level, fieldsInViews);

            // With the alternate level labels, Level 5 is offered outside the
            // isBloomRetail mode; otherwise it falls through to the field check.
            case SetToPriceLevelEnum.Level5:
                // Without the alternate labels, Level5 needs its field in a view, just like Level3
                // and Level4.
                if (usesObriToLevels) return !isBloomRetail;
                break;

            // Hidden in the isBloomRetail mode.
            case SetToPriceLevelEnum.Retail:
            case SetToPriceLevelEnum.Level1:
            case SetToPriceLevelEnum.Level2:
                return !isBloomRetail;

            // Zone levels: hidden in the isBloomRetail mode, otherwise need their field in a view.
            case SetToPriceLevelEnum.RetailZone:
            case SetToPriceLevelEnum.Level1Zone:
            case SetToPriceLevelEnum.Level2Zone:
                return !isBloomRetail && IsFieldInViews(level, fieldsInViews);
        }

        // Default: offered only if the level's backing field is in a selected view.
        return IsFieldInViews(level, fieldsInViews);
    }

    private static bool IsFieldInViews(
        SetToPriceLevelEnum level,
        IReadOnlySet<MainTableFieldTypeEnum> fieldsInViews)
    {
        // This relies on each level having an identically named MainTableFieldTypeEnum member. A
        // level with no such member is never offered by this check. The parse is case-sensitive.
        return Enum.TryParse(level.ToString(), out MainTableFieldTypeEnum field)
            && fieldsInViews.Contains(field);
    }
}
