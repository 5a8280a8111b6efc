/*
 * Contract that pairs FromValue and ToValue with a list of detail points and a method returning a
 * decimal plus an out driver text.
 */
using AlveTro.Helper.Rounding;

namespace AlveTro.Helper;

public interface IRoundLeftDetailLevelService
{
    decimal FromValue { get; set; }

    decimal GetRoundedValue(decimal roundedValue, out string roundingDriver);

    List<RoundLeftHelperDetailPoint> RoundLeftHelperDetailPoints { get; set; }
    decimal ToValue { get; set; }
}
