/*
 * Maps a row of DRAVEZAMailBox_ExportBatch: one member and store's export batch, with a status and
 * optional upload and print times, keyed by a database-generated ID.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    [Table("DRAVEZAMailBox_ExportBatch")]
    public class DRAVEZAMailBox_ExportBatch
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        private string memberNumber;

        public string MemberNumber
        { 
            get
            {
                // The value is stored exactly as it was set and is padded on every read, so each
                // read goes through PaddedMemberNumber.
                return AlveTro.Helper.DRAVEZA.PaddedMemberNumber(memberNumber);
            }
            set
            {
                memberNumber = value;
            } 
        }

        public string Description { get; set; }

        public string StoreNumber { get; set; }

        public int BatchStatus { get; set; }

        /// <summary>
        /// Defaults to local time when the object is built; a value assigned later, such as one
        /// loaded from a row, replaces it.
        /// </summary>
        public DateTime CreateDate { get; set; } = DateTime.Now;

        public System.DateTime? UploadToMailboxDate { get; set; }

        public System.DateTime? PrintDate { get; set; }
    }
}
