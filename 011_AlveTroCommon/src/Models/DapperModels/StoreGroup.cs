using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels
{
    /// <summary>
    /// Store groups; Active defaults to false, so new groups stay inactive until set.
    /// </summary>
    [Table("StoreGroups")]
    public class StoreGroup
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        /// <summary>
        /// User-friendly or descriptive name of the group.
        /// </summary>
        public string? GroupName { get; set; }

        public DateTime? LastUpdate { get; set; }

        /// <summary>
        /// Flag to mark if made by the AlveTro Data Extractor Service
        /// </summary>
        public bool FromMMDataExtractorService { get; set; }

        /// <summary>
        /// Zone number of the group
        /// </summary>
        public int? ZoneNumber { get; set; }

        /// <summary>
        /// Flag to mark if Active
        /// </summary>
        public bool Active { get; set; } = false;


        /// <summary>
        /// Timestamp when this group record was created.
        /// Defaults to the current local time.
        /// </summary>
        public DateTime CreateDate { get; set; } = DateTime.Now;
    }
}
