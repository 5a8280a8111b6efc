/*
 * Holds one rounding rule: a threshold amount, a rounding method index, an increment and an
 * offset.
 */
namespace AlveTro.Common.Models
{
    public class IncrementRoundingModel
    {
        public decimal AboveAmount { get; set; }

        public int RoundingMethodIndex { get; set; }

        public decimal IncrementAmount { get; set; }

        public decimal OffsetAmount { get; set; }
    }
}
