using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    /// <summary>
    /// A SKU deleted from a member's store, waiting to be sent to the DRAVEZA mailbox (table created by
    /// MeltaNex.Create_DRAVEZAMailbox_DeletedItems). SubmitDate stays null until the item is sent.
    /// </summary>
    [Table("DRAVEZAMailBox_DeletedItems")]
    public class DRAVEZAMailBox_DeletedItems
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        public string MemberNumber { get; set; } = string.Empty;

        public string ItemNumber { get; set; } = string.Empty;

        public DateTime CreateDate { get; set; }

        public DateTime? SubmitDate { get; set; }
    }
}
