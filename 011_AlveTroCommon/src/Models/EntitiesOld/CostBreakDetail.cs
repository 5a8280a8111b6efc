/*
 * Maps the CostBreakDetails table: one decimal range belonging to a CostBreak, with a rounding
 * flag and a scheme name.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    [Table("CostBreakDetails")]
    public class CostBreakDetail
    {
        [Key]
        public int CostBreakDetailId { get; set; }

        /// <summary>
        /// The attribute names the CostBreakId property below as the foreign key backing this
        /// navigation.
        /// </summary>
        [ForeignKey("CostBreakId")]
        public CostBreak CostBreak { get; set; }

        public int CostBreakId { get; set; }

        /// <summary>
        /// The class places no constraint between RangeFrom and RangeTo.
        /// </summary>
        public decimal RangeFrom { get; set; }

        public decimal RangeTo { get; set; }

        public bool UseRounding { get; set; }

        public string RoundingScheme { get; set; }
    }
}
