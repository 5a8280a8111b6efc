/*
 * Rounds a decimal under a scheme; one overload also outputs rounding drivers and a maximum.
 */
using AlveTro.Common.Models.Rounding;

namespace AlveTro.Common.Services.Rounding
{
    public interface IRoundingCalculator
    {
        decimal RoundValue(decimal value, RoundingSchemeData schemeData);
        decimal RoundValue(decimal value, RoundingSchemeData schemeData, out string roundingDrivers, out decimal max);
    }
}
