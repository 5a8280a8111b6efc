/*
 * Holds one range row of a cost break, from RangeFrom to RangeTo, with a rounding flag and an
 * optional scheme. CostBreakId ties it to its parent.
 */
using System.Diagnostics.CodeAnalysis;


namespace AlveTro.Data.Entities.Models
{
    public class CostBreakDetail
    {
        public int CostBreakDetailId { get; set; }

        public int CostBreakId { get; set; }

        public decimal RangeFrom { get; set; }
        public decimal RangeTo { get; set; }
        public bool UseRounding { get; set; }

        /// <summary>
        /// RoundingScheme is nullable text kept apart from the UseRounding flag, so the flag can be
        /// true while the scheme is null.
        /// </summary>
        public string? RoundingScheme { get; set; }

        // Navigation
        public virtual CostBreak CostBreak { get; set; }




    }
}
