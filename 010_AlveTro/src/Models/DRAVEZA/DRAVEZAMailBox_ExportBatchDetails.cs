using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    /// <summary>
    /// One SKU line of a DRAVEZA mailbox export batch (table created by MeltaNex.Create_DRAVEZAMailBox_ExportBatchDetailsTable).
    /// </summary>
    [Table("DRAVEZAMailBox_ExportBatchDetails")]
    public class DRAVEZAMailBox_ExportBatchDetails
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        public int DRAVEZAMailBox_ExportBatch_ID { get; set; }

        public string ItemNumber { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public decimal? CurrentPrice { get; set; }

        public decimal? FuturePrice { get; set; }
    }
}
