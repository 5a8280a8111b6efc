/*
 * Holds one exported item line: item number, description, and nullable current and future prices.
 * The line is tied to its batch by DRAVEZAMailBoxExportBatchId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    public class DRAVEZAMailBoxExportBatchDetail
    {
        public Int32 Id { get; set; }
        public Int32 DRAVEZAMailBoxExportBatchId { get; set; }
        public String ItemNumber { get; set; }
        public String Description { get; set; }
        public Decimal? CurrentPrice { get; set; }
        public Decimal? FuturePrice { get; set; }

        /// <summary>
        /// Navigation back to the header; its name plus Id matches the foreign key property above.
        /// </summary>
        public virtual DRAVEZAMailBoxExportBatch DRAVEZAMailBoxExportBatch { get; set; }
    }
}
