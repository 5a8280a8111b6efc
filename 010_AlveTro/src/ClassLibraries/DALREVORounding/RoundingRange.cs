/*
 * Holds one rounding band as three decimal values: a from value, a to value and the value to set
 * within it.
 */
namespace AlveTro.ClassLibraries.DALREVORounding;

public class RoundingRange
{
    #region Properties

    public decimal FromValue { get; set; }

    public decimal SetToValue { get; set; }

    public decimal ToValue { get; set; }

    #endregion Properties
}
