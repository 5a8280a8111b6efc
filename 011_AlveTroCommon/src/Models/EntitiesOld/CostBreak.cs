/*
 * Maps the CostBreaks table: a named break of at most 15 characters, with an active flag and two
 * timestamps.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    [Table("CostBreaks")]
    public class CostBreak
    {
        [Key]
        public int CostBreakId { get; set; }

        [MaxLength(15)]
        public string Name { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// Both timestamps take local DateTime.Now when the object is constructed, and nothing in
        /// this class refreshes LastUpdate.
        /// </summary>
        public DateTime CreateDate { get; set; } = DateTime.Now;

        public DateTime LastUpdate { get; set; } = DateTime.Now;
    }
}
