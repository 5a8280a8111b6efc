/*
 * Names one cost break and holds its CostBreakDetail rows, which link back through CostBreakId and
 * their CostBreak navigation.
 */
using System.Diagnostics.CodeAnalysis;


namespace AlveTro.Data.Entities.Models
{
    public class CostBreak
    {
        public int CostBreakId { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// CreateDate is not nullable and has no default, so it reads as DateTime.MinValue until
        /// set. LastUpdate can stay null.
        /// </summary>
        public DateTime CreateDate { get; set; }

        public DateTime? LastUpdate { get; set; }

        public bool Active { get; set; }




        // Navigation
        public virtual ICollection<CostBreakDetail> CostBreakDetails { get; set; } = new List<CostBreakDetail>();
    }
}
