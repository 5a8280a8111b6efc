using System;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// One row of the IN item table as read from SQL. Property names must match column names
    /// exactly, since Dapper maps by name.
    /// </summary>
    public class IN_Model_Sql
    {
        /// <summary>
        /// A non-null char, unlike in_store on IN_SKURETAIL_Sql and IN_POSStoreNumberInfo, which
        /// are strings; a mapping fed an empty or multi-character value must convert it first.
        /// </summary>
        public char in_store { get; set; } // CHAR
        /// <summary>
        /// Item number and store together identify an item row per store; other models join on this
        /// same pair.
        /// </summary>
        public string in_item_number { get; set; } // VARCHAR (nullable)
        public string in_dept_seq_1_store_id { get; set; } // VARCHAR (nullable)
        public string in_department { get; set; } // VARCHAR (nullable)
        public string in_class { get; set; } // VARCHAR (nullable)
        public string in_dept_sequence_number { get; set; } // VARCHAR (nullable)
        public string in_dept_seq_all_stores_id { get; set; } // VARCHAR (nullable)
        public string in_prime_seq_1_store_id { get; set; } // VARCHAR (nullable)
        public string in_primary_vendor { get; set; } // VARCHAR (nullable)
        public string in_prime_department { get; set; } // VARCHAR (nullable)
        public string in_prime_class { get; set; } // VARCHAR (nullable)
        public string in_prime_sequence_number { get; set; } // VARCHAR (nullable)
        public string in_prime_seq_all_stores_id { get; set; } // VARCHAR (nullable)
        public string in_mfg_seq_1_store_id { get; set; } // VARCHAR (nullable)
        public string in_manufacturer { get; set; } // VARCHAR (nullable)
        public string in_mfg_department { get; set; } // VARCHAR (nullable)
        public string in_mfg_sequence_number { get; set; } // VARCHAR (nullable)
        public string in_mfg_seq_all_stores_id { get; set; } // VARCHAR (nullable)
        public string in_sds_seq_1_store_id { get; set; } // VARCHAR (nullable)
        public string in_item_short_desc { get; set; } // VARCHAR (nullable)
        public string in_sds_sequence_number { get; set; } // VARCHAR (nullable)
        public string in_sds_seq_all_stores_id { get; set; } // VARCHAR (nullable)
        public string in_cls_seq_1_store_id { get; set; } // VARCHAR (nullable)
        public string in_cls_class { get; set; } // VARCHAR (nullable)
        public string in_cls_sequence_number { get; set; } // VARCHAR (nullable)
        public string in_fis_seq_1_store_id { get; set; } // VARCHAR (nullable)
        public string in_fineline { get; set; } // VARCHAR (nullable)
        public string in_fis_sequence_number { get; set; } // VARCHAR (nullable)
        public string in_fis_seq_all_stores_id { get; set; } // VARCHAR (nullable)
        public string in_record_type { get; set; } // VARCHAR (nullable)
        public string in_stock_in_stores_tbl { get; set; } // VARCHAR (nullable)
        public string in_item_description { get; set; } // VARCHAR (nullable)
        public string in_mfg_part_number { get; set; } // VARCHAR (nullable)
        /// <summary>
        /// Kept as int? so a NULL column maps to null rather than zero.
        /// </summary>
        public int? in_alternate_ref_pointer { get; set; } // INT (nullable)
        /// <summary>
        /// Held as text, not DateTime, so NullableDateTypeHandler does not touch it; parse it
        /// explicitly where a date is needed.
        /// </summary>
        public string in_record_added_date { get; set; } // VARCHAR (nullable)
        /// <summary>
        /// Nullable so an unset target margin stays distinct from a real zero.
        /// </summary>
        public decimal? in_desired_gross_profit { get; set; } // DECIMAL (nullable)
        /// <summary>
        /// Year and period arrive as separate text columns; combine both to get a reporting period.
        /// </summary>
        public string in_period_end_report_date_year { get; set; } // VARCHAR (nullable)
        public string in_period_end_report_date_per { get; set; } // VARCHAR (nullable)
        public string in_code_u1 { get; set; } // VARCHAR (nullable)
        public string in_code_u2 { get; set; } // VARCHAR (nullable)
        public string in_code_u3 { get; set; } // VARCHAR (nullable)
        public string in_code_u4 { get; set; } // VARCHAR (nullable)
        public string in_code_a1 { get; set; } // VARCHAR (nullable)
        public string in_code_a2 { get; set; } // VARCHAR (nullable)
        public string in_code_a3 { get; set; } // VARCHAR (nullable)
        public string in_code_a4 { get; set; } // VARCHAR (nullable)
        public string in_code_b1 { get; set; } // VARCHAR (nullable)
        public string in_code_b2 { get; set; } // VARCHAR (nullable)
        public string in_code_b3 { get; set; } // VARCHAR (nullable)
        public string in_code_b4 { get; set; } // VARCHAR (nullable)
        public string in_code_c1 { get; set; } // VARCHAR (nullable)
        public string in_code_c2 { get; set; } // VARCHAR (nullable)
        public string in_code_c3 { get; set; } // VARCHAR (nullable)
        public string in_code_c4 { get; set; } // VARCHAR (nullable)
        public string in_code_d1 { get; set; } // VARCHAR (nullable)
        public string in_code_d2 { get; set; } // VARCHAR (nullable)
        public string in_code_d3 { get; set; } // VARCHAR (nullable)
        public string in_code_d4 { get; set; } // VARCHAR (nullable)
        public string in_seasonal_sales_code { get; set; } // VARCHAR (nullable)
        public int? in_price_break_codes { get; set; } // INT (nullable)
        public string in_commission_code { get; set; } // VARCHAR (nullable)
        public int? in_product_code { get; set; } // INT (nullable)
        public string in_location_codes { get; set; } // VARCHAR (nullable)
        public string in_popularity_code { get; set; } // VARCHAR (nullable)
        public string in_promotional_sales_code { get; set; } // VARCHAR (nullable)
        public string in_lifo_pool_code { get; set; } // VARCHAR (nullable)
        public string in_count_promo { get; set; } // VARCHAR (nullable)
        public string in_rop_protect { get; set; } // VARCHAR (nullable)
        public string in_code_keep_sales_price { get; set; } // VARCHAR (nullable)
        public string in_code_keep_stock_data { get; set; } // VARCHAR (nullable)
        public string in_code_kep_dtl_units_hist { get; set; } // VARCHAR (nullable)
        public string in_code_ikeep_ppromo_hist { get; set; } // VARCHAR (nullable)
        public string in_vendor_backord_qty { get; set; } // VARCHAR (nullable)
        public string in_disc_item { get; set; } // VARCHAR (nullable)
        public string in_season_promo { get; set; } // VARCHAR (nullable)
        public string in_order_indic { get; set; } // VARCHAR (nullable)
        public string in_record_special { get; set; } // VARCHAR (nullable)
        public string in_price_override { get; set; } // VARCHAR (nullable)
        public string in_code_has_alt_num { get; set; } // VARCHAR (nullable)
        public string in_code_pos_returnable { get; set; } // VARCHAR (nullable)
        public string in_code_tax_status { get; set; } // VARCHAR (nullable)
        public string in_price_protect { get; set; } // VARCHAR (nullable)
        public string in_code_print_labels { get; set; } // VARCHAR (nullable)
        public string in_discontinued { get; set; } // VARCHAR (nullable)
        public string in_update_department_data { get; set; } // VARCHAR (nullable)
        public string in_price_rounding_flag { get; set; } // VARCHAR (nullable)
        public string in_kit_rcd { get; set; } // VARCHAR (nullable)
        public string in_secondary_vendor { get; set; } // VARCHAR (nullable)
        public string in_vendor_stock_number { get; set; } // VARCHAR (nullable)
        public string in_catalogue_page { get; set; } // VARCHAR (nullable)
        public string in_catalogue_date_year { get; set; } // VARCHAR (nullable)
        public string in_catalogue_date_per { get; set; } // VARCHAR (nullable)
        /// <summary>
        /// Prices are nullable; treat null as missing, not free, before computing margin.
        /// </summary>
        public decimal? in_list_price { get; set; } // DECIMAL (nullable)
        public decimal? in_retail_price { get; set; } // DECIMAL (nullable)
        public decimal? in_price_1 { get; set; } // DECIMAL (nullable)
        public decimal? in_price_2 { get; set; } // DECIMAL (nullable)
        public decimal? in_price_3 { get; set; } // DECIMAL (nullable)
        public decimal? in_price_4 { get; set; } // DECIMAL (nullable)
        public decimal? in_price_5 { get; set; } // DECIMAL (nullable)
        /// <summary>
        /// Cost fields are nullable too; a margin calculation must check for null before dividing
        /// or subtracting.
        /// </summary>
        public decimal? in_replacement_cost { get; set; } // DECIMAL (nullable)
        public decimal? in_market_cost { get; set; } // DECIMAL (nullable)
        public decimal? in_promotion_price { get; set; } // DECIMAL (nullable)
        public decimal? in_old_retail_price { get; set; } // DECIMAL (nullable)
        public decimal? in_average_cost { get; set; } // DECIMAL (nullable)
        public decimal? in_mfg_vend_cost { get; set; } // DECIMAL (nullable)
        public string in_selling_unit { get; set; } // VARCHAR (nullable)
        public decimal? in_selling_con_fact { get; set; } // DECIMAL (nullable)
        public string in_pricing_unit { get; set; } // VARCHAR (nullable)
        public int? in_pricing_dec_place { get; set; } // INT (nullable)
        public int? in_alt_dec_place { get; set; } // INT (nullable)
        public decimal? in_alt_stk_factor { get; set; } // DECIMAL (nullable)
        public decimal? in_price_stk_factor { get; set; } // DECIMAL (nullable)
        public int? in_stk_dec_place { get; set; } // INT (nullable)
        public string in_pos_price_unit { get; set; } // VARCHAR (nullable)
        public string in_pos_sell_unit { get; set; } // VARCHAR (nullable)
        public decimal? in_cost_in_price_units { get; set; } // DECIMAL (nullable)
        public decimal? in_cost_in_alt_units { get; set; } // DECIMAL (nullable)
        public decimal? in_old_promo_price_1 { get; set; } // DECIMAL (nullable)
        public decimal? in_old_promo_price_2 { get; set; } // DECIMAL (nullable)
        public decimal? in_old_promo_price_3 { get; set; } // DECIMAL (nullable)
        public int? in_standard_package { get; set; } // INT (nullable)
        public int? in_order_multiple { get; set; } // INT (nullable)
        public string in_stocking_unit { get; set; } // VARCHAR (nullable)
        public string in_purchase_unit { get; set; } // VARCHAR (nullable)
        public decimal? in_purchase_con_fact { get; set; } // DECIMAL (nullable)
        public int? in_purchase_dec_place { get; set; } // INT (nullable)
        public string in_tally { get; set; } // VARCHAR (nullable)
        public decimal? in_item_weight { get; set; } // DECIMAL (nullable)
        public string in_weight_unit { get; set; } // VARCHAR (nullable)
        /// <summary>
        /// On-hand is decimal while most other quantities here are int, so fractional stock can
        /// appear in this column only.
        /// </summary>
        public decimal? in_quantity_on_hand { get; set; } // DECIMAL (nullable)
        public int? in_quantity_on_order { get; set; } // INT (nullable)
        public int? in_future_order_quantity { get; set; } // INT (nullable)
        public int? in_committed_quantity { get; set; } // INT (nullable)
        public int? in_customer_backorder_qty { get; set; } // INT (nullable)
        public int? in_new_order_quantity { get; set; } // INT (nullable)
        public int? in_minimum_buy_quantity { get; set; } // INT (nullable)
        public int? in_maximum_stock_level { get; set; } // INT (nullable)
        public int? in_sfty_stk { get; set; } // INT (nullable)
        public int? in_order_point { get; set; } // INT (nullable)
        public int? in_minimum_op { get; set; } // INT (nullable)
        public decimal? in_lost_sales_data { get; set; } // DECIMAL (nullable)
        public decimal? in_buyouts_data { get; set; } // DECIMAL (nullable)
        public int? in_todate_sales { get; set; } // INT (nullable)
        public int? in_ytd_trans { get; set; } // INT (nullable)
        /// <summary>
        /// Thirteen period buckets of unit sales, held as long? to cover large counts.
        /// </summary>
        public long? in_sales_units_per_1 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_2 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_3 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_4 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_5 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_6 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_7 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_8 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_9 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_10 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_11 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_12 { get; set; } // BIGINT (nullable)
        public long? in_sales_units_per_13 { get; set; } // BIGINT (nullable)
        public decimal? in_ytd_sales_dollars { get; set; } // DECIMAL (nullable)
        public decimal? in_ytd_cost_dollars { get; set; } // DECIMAL (nullable)
        public decimal? in_ytd_avg_cost_dollars { get; set; } // DECIMAL (nullable)
        public int? in_ytd_promo_units { get; set; } // INT (nullable)
        public decimal? in_ytd_promo_sales_dollars { get; set; } // DECIMAL (nullable)
        public decimal? in_ytd_promo_cost_dollars { get; set; } // DECIMAL (nullable)
        public int? in_seasonal_units { get; set; } // INT (nullable)
        public string in_seasonal_flag { get; set; } // VARCHAR (nullable)
        public long? in_ytd_prime_vend_purch_units { get; set; } // BIGINT (nullable)
        public long? in_ytd_other_purch_units { get; set; } // BIGINT (nullable)
        public long? in_last_yr_prime_vend_purch { get; set; } // BIGINT (nullable)
        public long? in_last_yr_other_purch { get; set; } // BIGINT (nullable)
        public long? in_last_yr_units { get; set; } // BIGINT (nullable)
        /// <summary>
        /// Last-year dollar totals are long here while year-to-date totals are decimal, so cents
        /// are absent in these columns.
        /// </summary>
        public long? in_last_yr_sales_dollars { get; set; } // BIGINT (nullable)
        public long? in_last_yr_cost_dollars { get; set; } // BIGINT (nullable)
        public long? in_last_yr_avg_cost_dollars { get; set; } // BIGINT (nullable)
        public int? in_last_year_promo_units { get; set; } // INT (nullable)
        public int? in_last_year_seasonal_units { get; set; } // INT (nullable)
        public decimal? in_ytd_kit_sales_dollars { get; set; } // DECIMAL (nullable)
        public int? in_ytd_kit_sales_units { get; set; } // INT (nullable)
        public string in_fum_update_key { get; set; } // VARCHAR (nullable)
        public int? in_fum_array_subscript { get; set; } // INT (nullable)
        public int? in_lumber_type { get; set; } // INT (nullable)
        /// <summary>
        /// Each dimension is split into whole, numerator and denominator; for example 3, 1, 2 means
        /// 3 1/2. A zero or null denominator must be checked before dividing.
        /// </summary>
        public int? in_unit_thickness_whole { get; set; } // INT (nullable)
        public int? in_unit_thickness_num { get; set; } // INT (nullable)
        public int? in_unit_thickness_den { get; set; } // INT (nullable)
        public int? in_unit_width_whole { get; set; } // INT (nullable)
        public int? in_unit_width_num { get; set; } // INT (nullable)
        public int? in_unit_width_den { get; set; } // INT (nullable)
        public int? in_unit_length_whole { get; set; } // INT (nullable)
        public int? in_unit_length_num { get; set; } // INT (nullable)
        public int? in_unit_length_den { get; set; } // INT (nullable)
        public string in_months_of_purchase_history { get; set; } // VARCHAR (nullable)
        public string in_price_hiding_flag { get; set; } // VARCHAR (nullable)
        public decimal? in_lifetime_units { get; set; } // DECIMAL (nullable)
        /// <summary>
        /// Lifetime dollars are int, unlike lifetime units, which are decimal.
        /// </summary>
        public int? in_lifetime_sales_dollars { get; set; } // INT (nullable)
        public int? in_lifetime_cost_dollars { get; set; } // INT (nullable)
        public string in_loading_required_flag { get; set; } // VARCHAR (nullable)
        public string in_rental_subtype_record { get; set; } // VARCHAR (nullable)
        public string in_privatefromecommercefg { get; set; } // VARCHAR (nullable)
        public string in_line_item_tax_code { get; set; } // VARCHAR (nullable)
        public string in_rental_price_plan { get; set; } // VARCHAR (nullable)
        public string in_vista_crc_code { get; set; } // VARCHAR (nullable)
        public string in_item_group { get; set; } // VARCHAR (nullable)
        public string in_universal_cost_code { get; set; } // VARCHAR (nullable)
        public decimal? in_hhc_promotion_price { get; set; } // DECIMAL (nullable)
        /// <summary>
        /// Decimal companions to int counters, for the same quantities with fractional parts.
        /// </summary>
        public decimal? in_todate_sales_dec { get; set; } // DECIMAL (nullable)
        public decimal? in_sales_units_per_1_dec { get; set; } // DECIMAL (nullable)
        public decimal? in_ytd_promo_units_dec { get; set; } // DECIMAL (nullable)
        public decimal? in_lifetime_promo_units { get; set; } // DECIMAL (nullable)
        public decimal? in_lifetime_promo_sales { get; set; } // DECIMAL (nullable)
        public decimal? in_lifetime_credit_units { get; set; } // DECIMAL (nullable)
        public decimal? in_lifetime_credit_sales { get; set; } // DECIMAL (nullable)
        public string in_mg_group_name { get; set; } // VARCHAR (nullable)
        public string in_partner_crc_code { get; set; } // VARCHAR (nullable)
        public decimal? in_average_quantity_on_hand { get; set; } // DECIMAL (nullable)
        public decimal? in_running_sales_dollars { get; set; } // DECIMAL (nullable)
        public decimal? in_running_cost_dollars { get; set; } // DECIMAL (nullable)
        public int? in_days_used_in_calc { get; set; } // INT (nullable)
        public string in_last_ratio_info_update { get; set; } // VARCHAR (nullable)
        public int? in_lost_sales_units { get; set; } // INT (nullable)
        public int? in_lost_sales_number { get; set; } // INT (nullable)
        public int? in_buyouts_units { get; set; } // INT (nullable)
        public int? in_buyouts_number { get; set; } // INT (nullable)
        /// <summary>
        /// Update timestamp kept as raw text, not parsed.
        /// </summary>
        public string in_db_update_datetime { get; set; } // VARCHAR (nullable)
        /// <summary>
        /// DateTime? columns go through NullableDateTypeHandler when it is registered, so
        /// unparseable values arrive as null, not an error.
        /// </summary>
        public DateTime? in_catalogue_date { get; set; } // DATE (nullable)
        public DateTime? in_date_last_retail_change { get; set; } // DATE (nullable)
        public DateTime? in_date_last_replace_change { get; set; } // DATE (nullable)
        public DateTime? in_date_last_mfg_change { get; set; } // DATE (nullable)
        public DateTime? in_date_old_promo_start_1 { get; set; } // DATE (nullable)
        public DateTime? in_date_old_promo_end_1 { get; set; } // DATE (nullable)
        public DateTime? in_date_old_promo_start_2 { get; set; } // DATE (nullable)
        public DateTime? in_date_old_promo_end_2 { get; set; } // DATE (nullable)
        public DateTime? in_date_old_promo_start_3 { get; set; } // DATE (nullable)
        public DateTime? in_date_old_promo_end_3 { get; set; } // DATE (nullable)
        public DateTime? in_date_of_last_sale { get; set; } // DATE (nullable)
        public DateTime? in_date_of_last_receipt { get; set; } // DATE (nullable)
        public DateTime? in_last_physical_inv_date { get; set; } // DATE (nullable)
    }
}
