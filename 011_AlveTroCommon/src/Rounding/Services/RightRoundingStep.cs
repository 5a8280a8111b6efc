/*
 * Raises the cents of a price to the smallest allowed value of the first right rule whose range
 * holds it, and keeps the whole part. When nothing applies, the price is returned as it is, with
 * one cent above it as the next candidate.
 */
using AlveTro.Common.Rounding.Services;
using AlveTro.Data.Entities.Models;

namespace AlveTro.Common.Rounding.Services
{
    public class RightRoundingStep : IRoundingStep
    {
        public Models.RoundingType Type => Models.RoundingType.RightType;

        public decimal Apply(decimal retail, RoundingScheme scheme, out decimal nextValue)
        {
            if (scheme.RightRules == null || scheme.RightRules.Count == 0)
            {
                nextValue = retail + 0.01m;
                return retail;
            }

            var rule = scheme.RightRules
                .FirstOrDefault(r => r.FromValue <= retail && r.ToValue >= retail);

            if (rule == null || rule.AllowedValues == null || rule.AllowedValues.Count == 0)
            {
                nextValue = retail + 0.01m;
                return retail;
            }

            decimal intPart = Math.Floor(retail);
            decimal decimalPortion = retail - intPart;

            // When we have retail = 2.49, decimalPortion is 0.49.
            // Allowed values: 0.99, 0.89... 0.49
            // We find the smallest one >= 0.49.

            var optimalValue = rule.AllowedValues
                .Where(x => x.AllowedValue >= decimalPortion)
                .OrderBy(x => x.AllowedValue)
                .FirstOrDefault();

            // A cent portion above every allowed value, such as 0.995 against a highest value of
            // 0.99, leaves the price unchanged.
            if (optimalValue == null)
            {
               nextValue = retail + 0.01m;
               return retail;
            }

            // For 7.30 with allowed values 0.49 and 0.99, the result is 7.49.
            decimal newRetail = intPart + optimalValue.AllowedValue;
            nextValue = newRetail + 0.01m;
            return newRetail;
        }
    }
}
