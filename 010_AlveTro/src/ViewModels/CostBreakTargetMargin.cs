/*
 * Treats margins of 1 or more as percentages and divides them by 100.
 */
namespace AlveTro.ViewModels
{
    public static class CostBreakTargetMargin
    {
        public static decimal Normalize(decimal targetMargin)
        {
            return targetMargin >= 1m ? targetMargin / 100m : targetMargin;
        }
    }
}
