using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    /// <summary>
    /// Maps one store number of a store group to its POS and Epicor store numbers; the Dapper view
    /// of the StoreGroupDetail table.
    /// </summary>
    [Table("StoreGroupDetail")]
    public class StoreGroupDetail
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        /// <summary>
        /// Points to StoreGroup.ID despite the plural name.
        /// </summary>
        public int StoreGroups_ID { get; set; }

        public string? StoreNumber { get; set; }

        public string? POSStoreNumber { get; set; }

        public DateTime? LastUpdate { get; set; }

        public string? EpicorStoreNumber { get; set; }
    }
}
