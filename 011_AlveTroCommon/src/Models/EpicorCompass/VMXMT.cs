/*
 * Holds one record of vendor settings as public read-write auto-properties, with no constructor,
 * methods or checks, so each value stays whatever the caller or a mapper sets. Text fields start
 * as null, and the int? fields also start as null rather than 0, which lets a reader tell an
 * absent number from a stored zero. The one date field is a NullableDateTime from the imported
 * AlveTro.Models.EpicorCompass namespace, which is why the using directive is here.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class VMXMT
    {
        public string vmxmt_vendor_code { get; set; }
        public string vmxmt_store { get; set; }
        public string vmxmt_alt_store { get; set; }
        /// <summary>
        /// Nullable, so a missing vendor number reads as null; code that needs a plain int must
        /// handle that case, for example with GetValueOrDefault, which gives 0.
        /// </summary>
        public int? vmxmt_vendor_number { get; set; }
        public string vmxmt_user_number { get; set; }
        public string vmxmt_user_password { get; set; }
        public string vmxmt_customer_password { get; set; }
        public string vmxmt_format { get; set; }
        public string vmxmt_protocol { get; set; }
        public string vmxmt_logical_term_id { get; set; }
        public string vmxmt_supplier_id { get; set; }
        public string vmxmt_round_code { get; set; }
        public string vmxmt_order_flag { get; set; }
        /// <summary>
        /// Twelve numbered option strings follow, 1 through 12; the class treats them all alike and
        /// gives none of them a meaning.
        /// </summary>
        public string vmxmt_special_options_1 { get; set; }
        public string vmxmt_special_options_2 { get; set; }
        public string vmxmt_special_options_3 { get; set; }
        public string vmxmt_special_options_4 { get; set; }
        public string vmxmt_special_options_5 { get; set; }
        public string vmxmt_special_options_6 { get; set; }
        public string vmxmt_special_options_7 { get; set; }
        public string vmxmt_special_options_8 { get; set; }
        public string vmxmt_special_options_9 { get; set; }
        public string vmxmt_special_options_10 { get; set; }
        public string vmxmt_special_options_11 { get; set; }
        public string vmxmt_special_options_12 { get; set; }
        public string vmxmt_async_phone_num { get; set; }
        public string vmxmt_ip_address { get; set; }
        public string vmxmt_system_type { get; set; }
        /// <summary>
        /// Retry count and retry interval are both int? with no range check, so negative or null
        /// values pass through unchanged.
        /// </summary>
        public int? vmxmt_num_retries { get; set; }
        public int? vmxmt_retry_interval { get; set; }
        public string vmxmt_node_id { get; set; }
        public int? vmxmt_client { get; set; }
        public string vmxmt_vendor_location { get; set; }
        public string vmxmt_options { get; set; }
        public string vmxmt_seller_node_id { get; set; }
        public string vmxmt_trading_partner_id { get; set; }
        public string vmxmt_acxdx_trading_partner_id { get; set; }
        public int? vmxmt_primary_warehouse { get; set; }
        public string vmxmt_transmit_method { get; set; }
        public string vmxmt_adis_cust_core_ret { get; set; }
        public string vmxmt_adis_cust_defect_ret { get; set; }
        public string vmxmt_adis_cust_overstk_ret { get; set; }
        public int? vmxmt_jobber_number_at_vendor { get; set; }
        /// <summary>
        /// Six numbered secondary vendor strings, 1 through 6; nothing here requires them to be
        /// filled in order.
        /// </summary>
        public string vmxmt_secondary_vendor_1 { get; set; }
        public string vmxmt_secondary_vendor_2 { get; set; }
        public string vmxmt_secondary_vendor_3 { get; set; }
        public string vmxmt_secondary_vendor_4 { get; set; }
        public string vmxmt_secondary_vendor_5 { get; set; }
        public string vmxmt_secondary_vendor_6 { get; set; }
        public string vmxmt_polling_method { get; set; }
        public string vmxmt_shipper_code { get; set; }
        public NullableDateTime vmxmt_db_update_datetime { get; set; }
    }
}
