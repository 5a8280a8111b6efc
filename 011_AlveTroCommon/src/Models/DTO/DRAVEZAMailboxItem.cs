/*
 * Entity row that follows one mailbox file through its stages: its FTP name, date and size, when
 * it was discovered and downloaded, the local copy's name, size, date and hash, and when MM
 * processed it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DTO
{

    /// <summary>
    /// Entity Framework maps this class to the DRAVEZAMailboxItems table.
    /// </summary>
    [Table("DRAVEZAMailboxItems")]
    public class DRAVEZAMailboxItem
    {
        /// <summary>
        /// The database assigns this identity value on insert, so new rows leave it unset.
        /// </summary>
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int DRAVEZAMailboxItemId { get; set; }

        public string MemberNumber { get; set; }
        public string MailboxName { get; set; }

        /// <summary>
        /// The nullable dates and sizes stay null until the matching stage records a value.
        /// </summary>
        public string FTPFileName { get; set; }
        public DateTime? FTPFileDate { get; set; }
        public long? FTPFileSize { get; set; }
        public DateTime? FTPDiscoverDate { get; set; }
        public DateTime? FTPDownloadDate { get; set; }


        /// <summary>
        /// Hash of the local file kept as raw bytes; this class does not fix the algorithm.
        /// </summary>
        public byte[] LocalFileHash { get; set; }
        
        public string LocalFileName { get; set; }
        public long? LocalFileSize { get; set; }
        public DateTime? LocalFileDate { get; set; }

        public DateTime? MMProcessDate { get; set; }
    }
}
