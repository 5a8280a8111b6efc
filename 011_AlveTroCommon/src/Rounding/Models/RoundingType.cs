/*
 * Lists the rounding step kinds that IRoundingStep.Type reports, ending with UnKnownType.
 */
namespace AlveTro.Common.Rounding.Models;

public enum RoundingType
{
    RightType,
    LeftType,
    RollBackType,
    RoundingRangeType,
    EnabledType,
    MaximumRetail,
    StaticScheme,
    Increment,
    IgnoreWholeDollars,
    UnKnownType,
}
