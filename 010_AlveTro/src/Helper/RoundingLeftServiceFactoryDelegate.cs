/*
 * Builds a rounding service from a list of rounding levels.
 */
using AlveTro.Common.Models.Rounding;

namespace AlveTro.Helper;

public delegate IRoundingLeftService
    RoundingLeftServiceFactoryDelegate(
        List<RoundingLevel> roundingLeft);
