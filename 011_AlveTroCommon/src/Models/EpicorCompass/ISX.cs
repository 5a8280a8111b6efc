/*
 * Holds one promotion row for a sku and store: its type, key start date and inverted sequence, a
 * price or percent off, sales totals, scheduled and actual dates, item fields under isx_in_, and
 * loyalty settings, all as settable properties.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class ISX
    {
        public string isx_promo_type { get; set; }
        public string isx_sku { get; set; }
        public string isx_store { get; set; }
        public NullableDateTime isx_key_start_date { get; set; }
        /// <summary>
        /// isx_inverted_sequence is a plain int, so an unset one is 0, not null.
        /// isx_sequence_entered below is a separate int? value.
        /// </summary>
        public int isx_inverted_sequence { get; set; }
        public string isx_record_type_fg { get; set; }
        public string isx_active_promo_fg { get; set; }
        /// <summary>
        /// isx_promotion_price and isx_percent_off_retail are both decimal?, and nothing here makes
        /// them exclusive, so a row can carry either, both or neither.
        /// </summary>
        public decimal? isx_promotion_price { get; set; }
        public decimal? isx_percent_off_retail { get; set; }
        public string isx_code_1 { get; set; }
        public string isx_code_2 { get; set; }
        public string isx_code_3 { get; set; }
        public string isx_code_4 { get; set; }
        public string isx_sales_data_transmitted_fg { get; set; }
        public string isx_remote_system_code { get; set; }
        public int? isx_sequence_entered { get; set; }
        public decimal? isx_quantity_sold { get; set; }
        public decimal? isx_sales_dollars { get; set; }
        public decimal? isx_sales_cost_dollars { get; set; }
        /// <summary>
        /// Scheduled and actual start and end dates are four separate properties, and any of them
        /// can be unset independently of the others.
        /// </summary>
        public NullableDateTime isx_scheduled_start_date { get; set; }
        public NullableDateTime isx_actual_start_date { get; set; }
        public NullableDateTime isx_scheduled_end_date { get; set; }
        public NullableDateTime isx_actual_end_date { get; set; }
        public string isx_in_department { get; set; }
        public string isx_in_class { get; set; }
        public string isx_in_description { get; set; }
        public string isx_in_sequence { get; set; }
        public string isx_in_primary_vendor { get; set; }
        public int? isx_dpf_formula_id { get; set; }
        public string isx_dpf_description { get; set; }
        public string isx_mark_down_flag { get; set; }
        public string isx_loyalty_only_promo_flag { get; set; }
        public string isx_loyalty_level_from { get; set; }
        public string isx_loyalty_level_thru { get; set; }
        public NullableDateTime isx_db_update_datetime { get; set; }
    }
}
