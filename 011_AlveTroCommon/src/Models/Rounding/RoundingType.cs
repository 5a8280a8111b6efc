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
        /// UnKnownType comes last, so it is not the default value; an unset RoundingType reads as
        /// RightType.
        /// </summary>
        UnKnownType
    }
}
