/*
 * Maps the same Compass_ST table as the Compass_ST entity, with matching columns and an identity
 * ID. The difference is that every text column here, including the store number and long name, is
 * declared as a nullable string.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;


    [Table("Compass_ST")]
    public class ST_Model_Sql
    {
        [Key,DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        /// <summary>
        /// This is a nullable string of at most one character here, where the other model uses a
        /// non-nullable char.
        /// </summary>
        [MaxLength(1)]
        public string? st_store_number { get; set; }

        [MaxLength(50)]
        public string? st_long_name { get; set; }

        [MaxLength(30)]
        public string? st_short_name { get; set; }

        [MaxLength(32)]
        public string? st_addr_line1 { get; set; }

        [MaxLength(32)]
        public string? st_addr_line2 { get; set; }

        [MaxLength(32)]
        public string? st_addr_line3 { get; set; }

        [MaxLength(1)]
        public string? st_zone { get; set; }

        [MaxLength(3)]
        public string? st_area_code { get; set; }

        [MaxLength(7)]
        public string? st_number { get; set; }

        [MaxLength(20)]
        public string? st_resale_number { get; set; }

        [MaxLength(1)]
        public string? st_warehouse_ind { get; set; }

        [MaxLength(6)]
        public string? st_default_cust_num { get; set; }

        /// <summary>
        /// Null when the row has no recorded update time.
        /// </summary>
        public DateTime? st_db_update_datetime { get; set; }
    }
}
