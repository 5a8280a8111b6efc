using AlveTro.Common.Rounding.Models;
using AlveTro.Data.Entities.Models;
using System.Linq;

namespace AlveTro.Common.Rounding.Services
{
    /// <summary>
    /// Rounding step for whole-dollar prices covered by the scheme's ignore-whole-dollar rules.
    /// Returns the price unchanged and reports the next value one penny above it.
    /// </summary>
    public class IgnoreWholeDollarStep : IRoundingStep
    {
        public RoundingType Type => RoundingType.IgnoreWholeDollars;

        public decimal Apply(decimal retail, RoundingScheme scheme, out decimal nextValue)
        {
            // default: bump by one penny regardless
            nextValue = retail + 0.01M;

            // Without rules the price is returned as is, with the next value one penny higher.
            if (scheme.IgnoreWholeDollarRules == null || scheme.IgnoreWholeDollarRules.Count == 0)
                return retail;

            // Only whole-dollar prices reach the rule lookup, e.g. 4.99 returns at once.
            if (retail % 1 != 0) // not a whole dollar — nothing to do
                return retail;

            var match = scheme.IgnoreWholeDollarRules
                .FirstOrDefault(r => r.FromValue <= retail && r.ToValue >= retail);

            // Both branches return retail, so a matching rule leaves the result the same as no
            // match; 5.00 returns 5.00 with next value 5.01.
            var result = match != null ? retail : retail;
            nextValue = result + 0.01M;
            return result;
        }
    }
}
