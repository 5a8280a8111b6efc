/*
 * Replaces the input with the target retail of the first range rule whose cost bounds, both
 * inclusive, hold it.
 */
using AlveTro.Common.Rounding.Services;

namespace AlveTro.Common.Rounding.Services
{
    public class RoundingRangeStep : IRoundingStep
    {
        public Models.RoundingType Type => Models.RoundingType.RoundingRangeType;

        
        public decimal Apply(decimal cost, RoundingScheme scheme, out decimal nextValue)
        {
            nextValue = cost + 0.01m;
            if (scheme.RangeRules == null || scheme.RangeRules.Count == 0)
                return cost;

            var rule = scheme.RangeRules
                .FirstOrDefault(r => r.FromCost <= cost && r.ToCost >= cost);
            // Without a matching rule the input passes through unchanged, and the next candidate
            // is one cent above whichever value is returned.
            var targetRetail = rule != null ? rule.TargetRetail : cost;
            nextValue = targetRetail + 0.01m;
            return targetRetail;

        }
    }
}
