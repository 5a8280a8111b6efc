/*
 * Describes one tab-separated inventory item record for the FileHelpers library, which maps each
 * column to a property in declaration order when a FileHelpers engine reads or writes such lines.
 * Text columns stay strings, while counts, money, factors and dates are typed as nullable int,
 * long, decimal and DateTime so that empty columns can be held as null. The class has no methods,
 * and no converter or formatting attributes are applied, so any parsing rules come from
 * FileHelpers defaults. Every property name in IN_Model_Backup also appears here, often with a
 * richer type, alongside many more columns.
 */
using System;
using FileHelpers;


namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// The tab character is the only column separator, and no quoting attribute is applied, so a
    /// tab inside a value would split it into two columns and shift every later property. With no
    /// optional-field attributes, each line is expected to carry one column per property, in the
    /// order declared below, ending with in_db_update_datetime.
    /// </summary>
    [DelimitedRecord("\t")]
    public class IN_Model_mySql
    {
        /// <summary>
        /// This is the first column. Inserting, removing or reordering any property in this class
        /// moves every column after it, so the declaration order must follow the file layout
        /// exactly.
        /// </summary>
        public string in_item_number { get; set; }

        /// <summary>
        /// Typed as char, so it holds a single character, whereas IN_Model_Backup keeps in_store as
        /// a string; copying between the two needs an explicit conversion.
        /// </summary>
        public char in_store { get; set; }

        /// <summary>
        /// The store-id, sequence-number and all-stores-id groups that follow repeat for
        /// department, prime vendor, manufacturer, short description, class and fineline. The class
        /// group has no all-stores column. All of them stay strings, so padding or leading zeros in
        /// these columns are kept as read.
        /// </summary>
        public string in_dept_seq_1_store_id { get; set; }

        public string in_department { get; set; }

        public string in_class { get; set; }

        public string in_dept_sequence_number { get; set; }

        public string in_dept_seq_all_stores_id { get; set; }

        public string in_prime_seq_1_store_id { get; set; }

        public string in_primary_vendor { get; set; }

        public string in_prime_department { get; set; }

        public string in_prime_class { get; set; }

        public string in_prime_sequence_number { get; set; }

        public string in_prime_seq_all_stores_id { get; set; }

        public string in_mfg_seq_1_store_id { get; set; }

        public string in_manufacturer { get; set; }

        public string in_mfg_department { get; set; }

        public string in_mfg_sequence_number { get; set; }

        public string in_mfg_seq_all_stores_id { get; set; }

        public string in_sds_seq_1_store_id { get; set; }

        public string in_item_short_desc { get; set; }

        public string in_sds_sequence_number { get; set; }

        public string in_sds_seq_all_stores_id { get; set; }

        public string in_cls_seq_1_store_id { get; set; }

        public string in_cls_class { get; set; }

        public string in_cls_sequence_number { get; set; }

        public string in_fis_seq_1_store_id { get; set; }

        public string in_fineline { get; set; }

        public string in_fis_sequence_number { get; set; }

        public string in_fis_seq_all_stores_id { get; set; }

        public string in_record_type { get; set; }

        public string in_stock_in_stores_tbl { get; set; }

        public string in_item_description { get; set; }

        public string in_mfg_part_number { get; set; }

        /// <summary>
        /// This is the first nullable numeric column. An empty value becomes null here, while text
        /// that is not a whole number cannot convert to int and fails the record.
        /// </summary>
        public int? in_alternate_ref_pointer { get; set; }

        public string in_record_added_date { get; set; }

        /// <summary>
        /// decimal? keeps fractional values exactly, unlike a floating type. No decimal separator
        /// or format is set, so the default FileHelpers decimal conversion decides which text is
        /// accepted.
        /// </summary>
        public decimal? in_desired_gross_profit { get; set; }

        /// <summary>
        /// The year and period parts of the report date are separate strings, and nothing here
        /// combines or checks them.
        /// </summary>
        public string in_period_end_report_date_year { get; set; }

        public string in_period_end_report_date_per { get; set; }

        /// <summary>
        /// The in_code_u1 through in_code_d4 columns are plain strings with no length or value
        /// checks.
        /// </summary>
        public string in_code_u1 { get; set; }

        public string in_code_u2 { get; set; }

        public string in_code_u3 { get; set; }

        public string in_code_u4 { get; set; }

        public string in_code_a1 { get; set; }

        public string in_code_a2 { get; set; }

        public string in_code_a3 { get; set; }

        public string in_code_a4 { get; set; }

        public string in_code_b1 { get; set; }

        public string in_code_b2 { get; set; }

        public string in_code_b3 { get; set; }

        public string in_code_b4 { get; set; }

        public string in_code_c1 { get; set; }

        public string in_code_c2 { get; set; }

        public string in_code_c3 { get; set; }

        public string in_code_c4 { get; set; }

        public string in_code_d1 { get; set; }

        public string in_code_d2 { get; set; }

        public string in_code_d3 { get; set; }

        public string in_code_d4 { get; set; }

        public string in_seasonal_sales_code { get; set; }

        public int? in_price_break_codes { get; set; }

        public string in_commission_code { get; set; }

        public int? in_product_code { get; set; }

        public string in_location_codes { get; set; }

        public string in_popularity_code { get; set; }

        public string in_promotional_sales_code { get; set; }

        public string in_lifo_pool_code { get; set; }

        public string in_count_promo { get; set; }

        public string in_rop_protect { get; set; }

        public string in_code_keep_sales_price { get; set; }

        public string in_code_keep_stock_data { get; set; }

        public string in_code_kep_dtl_units_hist { get; set; }

        public string in_code_ikeep_ppromo_hist { get; set; }

        public string in_vendor_backord_qty { get; set; }

        public string in_disc_item { get; set; }

        public string in_season_promo { get; set; }

        public string in_order_indic { get; set; }

        public string in_record_special { get; set; }

        public string in_price_override { get; set; }

        public string in_code_has_alt_num { get; set; }

        public string in_code_pos_returnable { get; set; }

        public string in_code_tax_status { get; set; }

        public string in_price_protect { get; set; }

        public string in_code_print_labels { get; set; }

        public string in_discontinued { get; set; }

        public string in_update_department_data { get; set; }

        public string in_price_rounding_flag { get; set; }

        public string in_kit_rcd { get; set; }

        public string in_secondary_vendor { get; set; }

        public string in_vendor_stock_number { get; set; }

        public string in_catalogue_page { get; set; }

        /// <summary>
        /// The catalogue date appears twice: as year and period strings here, and as the typed
        /// in_catalogue_date below. The class keeps no link between them, so one can be set without
        /// the other.
        /// </summary>
        public string in_catalogue_date_year { get; set; }

        public string in_catalogue_date_per { get; set; }

        /// <summary>
        /// This is the first DateTime? column. With no converter attribute the default FileHelpers
        /// date conversion applies, so the file's date text must match that default or the record
        /// fails, while an empty column gives null.
        /// </summary>
        public DateTime? in_catalogue_date { get; set; }

        public decimal? in_list_price { get; set; }

        public decimal? in_retail_price { get; set; }

        public decimal? in_price_1 { get; set; }

        public decimal? in_price_2 { get; set; }

        public decimal? in_price_3 { get; set; }

        public decimal? in_price_4 { get; set; }

        public decimal? in_price_5 { get; set; }

        public decimal? in_replacement_cost { get; set; }

        public decimal? in_market_cost { get; set; }

        public decimal? in_promotion_price { get; set; }

        public decimal? in_old_retail_price { get; set; }

        public decimal? in_average_cost { get; set; }

        public decimal? in_mfg_vend_cost { get; set; }

        public string in_selling_unit { get; set; }

        /// <summary>
        /// Conversion factors such as this one and in_purchase_con_fact are decimal?, while the
        /// matching decimal-place counts are int?, so a factor and its precision come from separate
        /// columns.
        /// </summary>
        public decimal? in_selling_con_fact { get; set; }

        public string in_pricing_unit { get; set; }

        public int? in_pricing_dec_place { get; set; }

        public DateTime? in_date_last_retail_change { get; set; }

        public int? in_alt_dec_place { get; set; }

        public decimal? in_alt_stk_factor { get; set; }

        public decimal? in_price_stk_factor { get; set; }

        public int? in_stk_dec_place { get; set; }

        public string in_pos_price_unit { get; set; }

        public string in_pos_sell_unit { get; set; }

        public decimal? in_cost_in_price_units { get; set; }

        public decimal? in_cost_in_alt_units { get; set; }

        public DateTime? in_date_last_replace_change { get; set; }

        public DateTime? in_date_last_mfg_change { get; set; }

        public decimal? in_old_promo_price_1 { get; set; }

        public decimal? in_old_promo_price_2 { get; set; }

        public decimal? in_old_promo_price_3 { get; set; }

        public DateTime? in_date_old_promo_start_1 { get; set; }

        public DateTime? in_date_old_promo_end_1 { get; set; }

        public DateTime? in_date_old_promo_start_2 { get; set; }

        public DateTime? in_date_old_promo_end_2 { get; set; }

        public DateTime? in_date_old_promo_start_3 { get; set; }

        public DateTime? in_date_old_promo_end_3 { get; set; }

        public int? in_standard_package { get; set; }

        public int? in_order_multiple { get; set; }

        public string in_stocking_unit { get; set; }

        public string in_purchase_unit { get; set; }

        public decimal? in_purchase_con_fact { get; set; }

        public int? in_purchase_dec_place { get; set; }

        public string in_tally { get; set; }

        public decimal? in_item_weight { get; set; }

        public string in_weight_unit { get; set; }

        /// <summary>
        /// Quantity on hand is decimal?, but the quantity columns that follow are int?, so only
        /// on-hand can carry a fractional amount from the file.
        /// </summary>
        public decimal? in_quantity_on_hand { get; set; }

        public int? in_quantity_on_order { get; set; }

        public int? in_future_order_quantity { get; set; }

        public int? in_committed_quantity { get; set; }

        public int? in_customer_backorder_qty { get; set; }

        public int? in_new_order_quantity { get; set; }

        public int? in_minimum_buy_quantity { get; set; }

        public int? in_maximum_stock_level { get; set; }

        public int? in_sfty_stk { get; set; }

        public int? in_order_point { get; set; }

        public int? in_minimum_op { get; set; }

        public DateTime? in_date_of_last_sale { get; set; }

        public DateTime? in_date_of_last_receipt { get; set; }

        public DateTime? in_last_physical_inv_date { get; set; }

        public decimal? in_lost_sales_data { get; set; }

        public decimal? in_buyouts_data { get; set; }

        public int? in_todate_sales { get; set; }

        public int? in_ytd_trans { get; set; }

        /// <summary>
        /// The thirteen period sales-unit columns are long?, while IN_Model_Backup keeps the same
        /// names as strings, so copying between them needs parsing one way and formatting the
        /// other.
        /// </summary>
        public long? in_sales_units_per_1 { get; set; }

        public long? in_sales_units_per_2 { get; set; }

        public long? in_sales_units_per_3 { get; set; }

        public long? in_sales_units_per_4 { get; set; }

        public long? in_sales_units_per_5 { get; set; }

        public long? in_sales_units_per_6 { get; set; }

        public long? in_sales_units_per_7 { get; set; }

        public long? in_sales_units_per_8 { get; set; }

        public long? in_sales_units_per_9 { get; set; }

        public long? in_sales_units_per_10 { get; set; }

        public long? in_sales_units_per_11 { get; set; }

        public long? in_sales_units_per_12 { get; set; }

        public long? in_sales_units_per_13 { get; set; }

        /// <summary>
        /// Year-to-date dollar totals are decimal?, while the last-year dollar totals further down
        /// are long? and so hold whole numbers only.
        /// </summary>
        public decimal? in_ytd_sales_dollars { get; set; }

        public decimal? in_ytd_cost_dollars { get; set; }

        public decimal? in_ytd_avg_cost_dollars { get; set; }

        public int? in_ytd_promo_units { get; set; }

        public decimal? in_ytd_promo_sales_dollars { get; set; }

        public decimal? in_ytd_promo_cost_dollars { get; set; }

        public int? in_seasonal_units { get; set; }

        public string in_seasonal_flag { get; set; }

        public long? in_ytd_prime_vend_purch_units { get; set; }

        public long? in_ytd_other_purch_units { get; set; }

        public long? in_last_yr_prime_vend_purch { get; set; }

        public long? in_last_yr_other_purch { get; set; }

        public long? in_last_yr_units { get; set; }

        public long? in_last_yr_sales_dollars { get; set; }

        public long? in_last_yr_cost_dollars { get; set; }

        public long? in_last_yr_avg_cost_dollars { get; set; }

        public int? in_last_year_promo_units { get; set; }

        public int? in_last_year_seasonal_units { get; set; }

        public decimal? in_ytd_kit_sales_dollars { get; set; }

        public int? in_ytd_kit_sales_units { get; set; }

        public string in_fum_update_key { get; set; }

        public int? in_fum_array_subscript { get; set; }

        /// <summary>
        /// Lumber dimensions take three int? columns each for thickness, width and length, named
        /// whole, num and den. The class stores them separately and performs no arithmetic on them.
        /// </summary>
        public int? in_lumber_type { get; set; }

        public int? in_unit_thickness_whole { get; set; }

        public int? in_unit_thickness_num { get; set; }

        public int? in_unit_thickness_den { get; set; }

        public int? in_unit_width_whole { get; set; }

        public int? in_unit_width_num { get; set; }

        public int? in_unit_width_den { get; set; }

        public int? in_unit_length_whole { get; set; }

        public int? in_unit_length_num { get; set; }

        public int? in_unit_length_den { get; set; }

        public string in_months_of_purchase_history { get; set; }

        public string in_price_hiding_flag { get; set; }

        public decimal? in_lifetime_units { get; set; }

        public int? in_lifetime_sales_dollars { get; set; }

        public int? in_lifetime_cost_dollars { get; set; }

        public string in_loading_required_flag { get; set; }

        public string in_rental_subtype_record { get; set; }

        public string in_privatefromecommercefg { get; set; }

        public string in_line_item_tax_code { get; set; }

        public string in_rental_price_plan { get; set; }

        public string in_vista_crc_code { get; set; }

        public string in_item_group { get; set; }

        public string in_universal_cost_code { get; set; }

        public decimal? in_hhc_promotion_price { get; set; }

        public decimal? in_todate_sales_dec { get; set; }

        /// <summary>
        /// This decimal? companion sits beside the long? in_sales_units_per_1, just as
        /// in_todate_sales_dec sits beside the int? in_todate_sales. Each pair is two independent
        /// columns, and nothing keeps their values equal.
        /// </summary>
        public decimal? in_sales_units_per_1_dec { get; set; }

        public decimal? in_ytd_promo_units_dec { get; set; }

        public decimal? in_lifetime_promo_units { get; set; }

        public decimal? in_lifetime_promo_sales { get; set; }

        public decimal? in_lifetime_credit_units { get; set; }

        public decimal? in_lifetime_credit_sales { get; set; }

        public string in_mg_group_name { get; set; }

        public string in_partner_crc_code { get; set; }

        public decimal? in_average_quantity_on_hand { get; set; }

        public decimal? in_running_sales_dollars { get; set; }

        public decimal? in_running_cost_dollars { get; set; }

        public int? in_days_used_in_calc { get; set; }

        public string in_last_ratio_info_update { get; set; }

        public int? in_lost_sales_units { get; set; }

        public int? in_lost_sales_number { get; set; }

        public int? in_buyouts_units { get; set; }

        public int? in_buyouts_number { get; set; }



        /// <summary>
        /// This is the last column of each line. It is kept as a string, so no date parsing happens
        /// on it and it holds whatever text follows the final tab.
        /// </summary>
        public string in_db_update_datetime { get; set; }
    }
}
