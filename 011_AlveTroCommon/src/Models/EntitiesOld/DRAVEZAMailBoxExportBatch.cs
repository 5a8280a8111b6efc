/*
 * Defines a batch header for a member and a store. It holds a creation date, an integer status,
 * and nullable upload and print dates that stay null until they are set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    /// <summary>
    /// Export batch header. Its detail lines are held in DRAVEZAMailBoxExportBatchDetails.
    /// </summary>
    public class DRAVEZAMailBoxExportBatch
    {
        public DRAVEZAMailBoxExportBatch()
        {
            // Starting with an empty list lets callers add detail lines to a new batch without a
            // null check.
            DRAVEZAMailBoxExportBatchDetails = new List<DRAVEZAMailBoxExportBatchDetail>();
        }
        
        public Int32 Id { get; set; }
        public String MemberNumber { get; set; }
        public String Description { get; set; }
        public DateTime CreateDate { get; set; }
        public int BatchStatus { get; set; }
        public DateTime? UploadToMailboxDate { get; set; }
        public DateTime? PrintDate { get; set; }
        public string StoreNumber { get; set; }

        /// <summary>
        /// This is virtual so Entity Framework can load the detail lines lazily through a proxy.
        /// </summary>
        public virtual ICollection<DRAVEZAMailBoxExportBatchDetail> DRAVEZAMailBoxExportBatchDetails { get; set; }
    }
}
