/*
 * Which side of the decimal point rounding targets; Right is the zero default.
 */
namespace AlveTro.ViewModels
{
    public enum RoundingSideOfDecimal
    {
        Right,
        Left
    }
}
