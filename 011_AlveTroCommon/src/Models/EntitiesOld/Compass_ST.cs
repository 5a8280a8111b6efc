/*
 * Maps one row of the Compass_ST table. A row has a database-generated integer ID plus store name,
 * address lines, zone, area code, number, resale number, warehouse indicator and default customer
 * number, and each text column is capped by a MaxLength attribute.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EntitiesOld
{
    [Table("Compass_ST")]
    public class Compass_ST
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int ID { get; set; }

        /// <summary>
        /// The store number is a single char here, whereas ST_Model_Sql maps the same table's
        /// column as a nullable string.
        /// </summary>
        [MaxLength(1)]
        public char st_store_number { get; set; }

        /// <summary>
        /// Unlike the other text columns, the long name is declared without the ? nullable marker.
        /// </summary>
        [MaxLength(50)]
        public string st_long_name { get; set; }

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
        /// This is nullable, so a row with no recorded update time loads as null rather than a
        /// default date.
        /// </summary>
        public DateTime? st_db_update_datetime { get; set; }
    }
}
