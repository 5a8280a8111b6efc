/*
 * Builds the service from a from/to decimal range and rounding points.
 */
namespace AlveTro.Helper;

public delegate IRoundLeftDetailLevelService
    RoundLeftDetailLevelServiceFactoryDelegate(
        decimal fromValue,
        decimal toValue,
        List<decimal> roundingPoints);
