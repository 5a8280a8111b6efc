/*
 * Moves the whole-number part of a price up to the nearest allowed ending from the first left rule
 * whose range holds it. The cents are kept, and the value one cent above the result is reported as
 * the next candidate.
 */
using AlveTro.Common.Rounding.Services;
using AlveTro.Data.Entities.Models;

namespace AlveTro.Common.Rounding.Services
{
    public class LeftRoundingStep : IRoundingStep
    {
        public Models.RoundingType Type => Models.RoundingType.LeftType;

        public decimal Apply(decimal retail, RoundingScheme scheme, out decimal nextValue)
        {
            // Set first so that every early return reports one cent above the unchanged input.
            nextValue = retail + 0.01m;

            if (scheme.LeftRules == null || scheme.LeftRules.Count == 0)
                return retail;
            if(retail >= 10.99m)
            {
                Console.WriteLine();
            }

            var rule = scheme.LeftRules
                .FirstOrDefault(r => r.FromValue <= retail && r.ToValue >= retail);

            if (rule?.AllowedEndings == null || rule.AllowedEndings.Count == 0)
                return retail;

            // Calculate the whole portion properly
            int wholePortion = (int)Math.Floor(retail);
            decimal decimalPortion = retail - wholePortion;
            
            // All endings are compared on as many trailing digits as the longest ending has, so
            // endings 5 and 19 are both matched on two digits.
            int numLength = rule.AllowedEndings.Select(e => e.AllowedEnding.ToString().Length).DefaultIfEmpty(1).Max();
            
            int modulus = (int)Math.Pow(10, numLength);
            int endingDigits = wholePortion % modulus;

            // Example with endings 5 and 9 and retail 23.45: the modulus is 10 and the ending
            // digits are 3. The smallest ending of at least 3 is 5, giving 20 + 5 + 0.45 = 25.45.
            int? nextEnding = rule.AllowedEndings
                .Select(e => (int?)e.AllowedEnding)
                .Where(e => e >= endingDigits)
                .OrderBy(e => e)
                .FirstOrDefault();

            // FirstOrDefault yields null when no ending is large enough, so an allowed 0 still
            // counts as a match.
            if (nextEnding == null)
                return retail;

            decimal newValue = (wholePortion / modulus * modulus + nextEnding.Value) + decimalPortion;
            nextValue = newValue + 0.01m;

            return newValue;
        }
    }
}
