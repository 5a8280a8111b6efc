/*
 * Copies a rounding level's bounds and settings into the increment-rounding model.
 */
using AlveTro.Common.Models;
using AlveTro.Common.Models.Rounding;

namespace AlveTro.Helper
{
    public static class RoundingLevelExtensions
    {
        public static IncrementRoundingModel AsIncrementRoundingModel(this RoundingLevel roundingLevel)
        {
            // FromValue becomes the base price and SetValue the increment, matching the
            // forPriceAbove and increment roles in RoundingHelper.
            return new IncrementRoundingModel
            {
                AboveAmount = roundingLevel.FromValue,
                IncrementAmount = roundingLevel.SetValue,
                RoundingMethodIndex = roundingLevel.IncrementRounding_SelectedIndex,
                OffsetAmount = roundingLevel.IncrementRounding_OffsetAmount
            };
        }
    }
}
