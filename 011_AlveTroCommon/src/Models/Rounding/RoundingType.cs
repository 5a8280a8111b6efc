/*
 * Thirty rounding type names, valued 0 to 29 in declaration order. Some names read alike, such as
 * MaximumRetail and MaximimRetail, yet each member has its own value.
 */
namespace AlveTro.Common.Models.Rounding
{
    public enum RoundingType
    {
        RightType,
        LeftType,
        RollBackType,
        RoundingRange,
        EnabledType,
        MaximumRetail,
        StaticScheme,
        Increment,
        IgnoreWholeDollars,
        /// <summary>
        /// UnKnownType is 9, not 0, so a default RoundingType is RightType.
        /// </summary>
        UnKnownType,
        Amount_Above,
        BreakPointEnabled,
        EndingsDigit_Index,
        EndingsDigit_Message,
        Increment_Offset,
        Increment_ZeroOffset,
        LeftNormal,
        MaximimRetail,
        Miscellaneous_CostPlusMargin,
        Miscellaneous_SteppedBasedOn,
        None,
        Normal,
        Percent_Above,
        Range,
        RollBackOneDigit,
        RoundingLeft,
        ScaleBasedPrice,
        Static,
        WholeDollarIgnore,
        WholeDollarIgnored,
    }
}
