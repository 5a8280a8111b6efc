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
    }
}
