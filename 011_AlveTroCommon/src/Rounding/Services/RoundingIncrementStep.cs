/*
 * Snaps a price to a multiple of the increment from the first increment rule whose range holds it.
 * The scheme's integer rounding index chooses the direction.
 */
using AlveTro.Common.Rounding.Services;

namespace AlveTro.Common.Rounding.Services
{
    public class RoundingIncrementStep : IRoundingStep
    {
        public Models.RoundingType Type => Models.RoundingType.Increment;

        public decimal Apply(decimal retail, RoundingScheme scheme, out decimal nextValue)
        {
            if (scheme.IncrementRules == null || scheme.IncrementRules.Count == 0)
            {
                nextValue = retail + 0.01m;
                return retail;
            }

            var rule = scheme.IncrementRules
                .FirstOrDefault(r => r.FromValue <= retail && r.ToValue >= retail);

            if (rule == null || rule.Increment <= 0)
            {
                nextValue = retail + 0.01m;
                return retail;
            }

            decimal tempInc = rule.Increment;
            decimal steps = retail / tempInc;
            decimal newRetail;

            // Index 1 rounds down, 2 rounds up, and any other value rounds to the nearest step
            // with halves away from zero. For 12.37 and increment 0.25, steps is 49.48, giving
            // 12.25, 12.50 and 12.25 respectively.
            newRetail = scheme.IntegerRoundingSelectedIndex switch
            {
                1 => Math.Floor(steps) * tempInc,
                2 => Math.Ceiling(steps) * tempInc,
                _ => Math.Round(steps, MidpointRounding.AwayFromZero) * tempInc
            };

            nextValue = newRetail + 0.01m;
            return newRetail;
        }
    }
}
