/*
 * Holds one list header: id, description, who created and last updated it and when, quantity,
 * price and cost flags, type, store, purpose, and department, class, vendor, manufacturer and
 * fineline fields. It ends with a lock flag and an update timestamp.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;


namespace AlveTro.Common.Models.EpicorCompass
{
    public class ICLH
    {
        /// <summary>
        /// This is the only non-nullable member, so a new instance has id 0.
        /// </summary>
        public int iclh_list_id { get; set; }
        public string? iclh_list_description { get; set; }
        public NullableDateTime iclh_created_date { get; set; }
        public string? iclh_created_by { get; set; }
        public NullableDateTime iclh_updated_date { get; set; }
        public string? iclh_updated_by { get; set; }
        /// <summary>
        /// The three flags are strings named for quantity, price and cost, the same three value
        /// columns ICLD holds.
        /// </summary>
        public string? iclh_quantity_flag { get; set; }
        public string? iclh_price_flag { get; set; }
        public string? iclh_cost_flag { get; set; }
        public string? iclh_type_of_list { get; set; }
        public string? iclh_store { get; set; }
        public string? iclh_purpose { get; set; }
        public string? iclh_department { get; set; }
        public string? iclh_class { get; set; }
        public string? iclh_primary_vendor { get; set; }
        public string? iclh_manufacturer { get; set; }
        public string? iclh_fineline { get; set; }
        public string? iclh_count_list_locked_flag { get; set; }
        public NullableDateTime iclh_db_update_datetime { get; set; }
    }
}
