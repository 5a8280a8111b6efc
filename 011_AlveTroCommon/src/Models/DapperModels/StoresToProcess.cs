/*
 * Maps one row of StoresToProcess, keyed by StoreNumber. The key has no database-generated
 * marking, so the caller supplies it.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{

    [Table("StoresToProcess")]
    public class StoresToProcess
    {
        [Key]
        public string StoreNumber { get; set; }
        public string MappingName { get; set; }
        public DateTime CreateDate { get; set; }
    }
}
