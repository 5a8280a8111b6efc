/*
 * Pairs a cost value with the number of times it occurs.
 */
namespace AlveTro.Models
{
    public class CostBreakCostDistributionModel
    {
        public double Cost { get; set; }
        public int Occurrences { get; set; }
    }
}
