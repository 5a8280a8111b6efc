namespace AlveTro.Common.Enums;

public static class SetToPriceLevelEnumExtensions
{
    /// <summary>
    /// Members appended after MfgCost that name a level already there give that level's first
    /// name; any other member gives itself. A level's name is read as a field or column name, so
    /// the level lists and the code that sets and tests a level use the first name.
    /// </summary>
    public static SetToPriceLevelEnum FirstName(this SetToPriceLevelEnum level) => level switch
    {
        SetToPriceLevelEnum.None or SetToPriceLevelEnum.NONE or SetToPriceLevelEnum.none or SetToPriceLevelEnum.Null => SetToPriceLevelEnum.NotSet,
        SetToPriceLevelEnum.CurrentRetail => SetToPriceLevelEnum.CurrentPrice,
        SetToPriceLevelEnum.FutureRetail => SetToPriceLevelEnum.FuturePrice,
        SetToPriceLevelEnum.RemovePriceChange => SetToPriceLevelEnum.RemoveChange,
        SetToPriceLevelEnum.SetToMargin or SetToPriceLevelEnum.MarginSpecific or SetToPriceLevelEnum.SpecificMargin
            or SetToPriceLevelEnum.SetToSpecificMargin or SetToPriceLevelEnum.TargetMargin => SetToPriceLevelEnum.Margin,
        SetToPriceLevelEnum.SetToCostBreakSpecific or SetToPriceLevelEnum.CostBreakSpecific or SetToPriceLevelEnum.SpecificCostBreak
            or SetToPriceLevelEnum.SpecificCostBreakModel or SetToPriceLevelEnum.GP1_Change => SetToPriceLevelEnum.CostBreak,
        SetToPriceLevelEnum.Competitor1 => SetToPriceLevelEnum.Comp1,
        SetToPriceLevelEnum.Competitor2 => SetToPriceLevelEnum.Comp2,
        SetToPriceLevelEnum.Competitor3 => SetToPriceLevelEnum.Comp3,
        SetToPriceLevelEnum.Competitor4 => SetToPriceLevelEnum.Comp4,
        SetToPriceLevelEnum.Competitor5 => SetToPriceLevelEnum.Comp5,
        SetToPriceLevelEnum.SKU or SetToPriceLevelEnum.SetToSku or SetToPriceLevelEnum.ListedPrice or SetToPriceLevelEnum.VendorUPCRetail
            or SetToPriceLevelEnum.SkuSpecific or SetToPriceLevelEnum.SetToSpecificSku => SetToPriceLevelEnum.Sku,
        SetToPriceLevelEnum.SetFixedRetail or SetToPriceLevelEnum.FixedRetailPrice or SetToPriceLevelEnum.SetToFixedRetailSpecific
            or SetToPriceLevelEnum.SpecificRetail or SetToPriceLevelEnum.FixedRetailOverride or SetToPriceLevelEnum.SetPrice
            or SetToPriceLevelEnum.PriceSpecific => SetToPriceLevelEnum.FixedRetail,
        SetToPriceLevelEnum.SybefenMSURetail => SetToPriceLevelEnum.Sybefen_MSURetail,
        SetToPriceLevelEnum.SybefenMAPPrice => SetToPriceLevelEnum.Sybefen_MapPriceAmt,
        SetToPriceLevelEnum.SybefenIMAPPrice => SetToPriceLevelEnum.Sybefen_ImapPriceAmt,
        SetToPriceLevelEnum.SnapshotMargin => SetToPriceLevelEnum.MarginSnapshot,
        _ => level,
    };
}
