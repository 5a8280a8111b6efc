using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    /// <summary>
    /// One log row per import run; the Dapper view of the ImportProcessing table.
    /// </summary>
    [Table("ImportProcessing")]
    public class ImportProcessing
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        public string? POSName { get; set; }

        public string? DLLName { get; set; }

        public string? POSStoreNumber { get; set; }

        public string? BaseImportFileName { get; set; }

        /// <summary>
        /// RecordsImported is the row count for the run. It may be 0.
        /// </summary>
        public int RecordsImported { get; set; }

        public DateTime CreateDate { get; set; }

        /// <summary>
        /// What the run did, e.g. a "Prices updated to Store" row. Not a column of the table this
        /// program creates, so it is never written; "SELECT *" reads it where the table has it.
        /// </summary>
        [NotMapped]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Marks a row that is to be cleared; read like <see cref="Description"/>.
        /// </summary>
        [NotMapped]
        public bool ToDelete { get; set; }
    }
}
