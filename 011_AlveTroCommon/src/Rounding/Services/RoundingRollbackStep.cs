/*
 * Sets the trailing cent digits of a price to the ending of the first rollback rule. This applies
 * only when rollback is enabled and the price reaches the rule's lower bound.
 */
using AlveTro.Common.Rounding.Services;

namespace AlveTro.Common.Rounding.Services
{
    public class RoundingRollbackStep : IRoundingStep
    {
        public Models.RoundingType Type => Models.RoundingType.RollBackType;

        public decimal Apply(decimal retail, RoundingScheme scheme, out decimal nextValue)
        {
            if (scheme.RollbackRules == null || scheme.RollbackRules.Count == 0 || scheme.RollbackDigitEnabled == false)
            {
                nextValue = retail + 0.01m;
                return retail;
            }

            // Defaulting to first rule if none specified by range (based on usage)
            var rule = scheme.RollbackRules.FirstOrDefault();
            if (rule == null || retail < rule.FromValue)
            {
                nextValue = retail + 0.01m;
                return retail;
            }

            int tempRetail = (int)(retail * 100);
            // Values below 1 are read as cents, so 0.09 becomes 9; other values are truncated and
            // used as they are, so 95 means 95 cents.
            int endingDigitValue = rule.RollbackValue < 1 ? (int)(rule.RollbackValue * 100) : (int)rule.RollbackValue;
            int numLength = endingDigitValue.ToString().Length;
            int modulus = (int)Math.Pow(10, numLength);
            
            // For 12.37 with ending 9: 1237 cents and modulus 10 give 1230 + 9 = 1239, or 12.39.
            int roundValue = (tempRetail / modulus * modulus) + endingDigitValue;
            decimal newRetail = (decimal)roundValue / 100;

            if (newRetail < rule.FromValue)
            {
                nextValue = retail + 0.01m;
                return retail;
            }

            // Exhaust current cycle by jumping to the next modulus block
            int nextRoundValue = ((roundValue / modulus) + 1) * modulus + endingDigitValue;
            nextValue = (decimal)nextRoundValue / 100;

            return newRetail;
        }
    }
}
