/*
 * Holds one rounding-left detail level per configured range, each built through a factory
 * delegate, and finds the level whose range covers a given value.
 */
using AlveTro.Common.Models.Rounding;
using System.Collections.Generic;
using System.Linq;

namespace AlveTro.Helper
{
    public class RoundingLeftService : IRoundingLeftService
    {

        public List<IRoundLeftDetailLevelService> RoundLeftHelperDetailLevels { get; set; } = new List<IRoundLeftDetailLevelService>();
        public RoundingLeftService(
            RoundLeftDetailLevelServiceFactoryDelegate roundLeftDetailLevelServiceFactoryDelegate,
            List<RoundingLevel> roundingLeft)
        {
            // HasRoundingLeft shows only whether any levels were configured. Levels whose Points
            // are null or hold no positive value are skipped, so it can be true with no usable
            // level.
            if (roundingLeft.Count == 0)
            {
                HasRoundingLeft = false;
                return;
            }
            HasRoundingLeft = true;
            foreach (RoundingLevel c in roundingLeft)
            {
                if (c.Points != null && c.Points.Any(x => x > decimal.Zero))
                {
                    var newRoundingLeftDetailLevelService = roundLeftDetailLevelServiceFactoryDelegate.Invoke(c.FromValue, c.ToValue, c.Points);
                    RoundLeftHelperDetailLevels.Add(newRoundingLeftDetailLevelService);
                }
            }
        }
        public bool HasRoundingLeft { get; private set; }


        public IRoundLeftDetailLevelService? GetMatchingDetailLevel(decimal roundedValue)
        {
            // Bounds are inclusive and levels are checked in input order, so with overlapping
            // ranges the first one wins; the result is null when no range covers the value.
            return RoundLeftHelperDetailLevels.Where(x => x.FromValue <= roundedValue && x.ToValue >= roundedValue).FirstOrDefault();
        }
    }
}
