/*
 * Holds one item transaction record for a SKU as plain settable properties, with no logic, checks
 * or defaults beyond those of C#. It carries quantities, costs and prices before and after the
 * transaction, along with document, transfer, vendor, rebate and GL values. The first six
 * properties are non-nullable and form the key. Every other value-type property is nullable, so a
 * missing value can be held as null rather than 0. Date columns use NullableDateTime, which comes
 * from the namespace imported by this using directive. dw_itr2_EXT repeats the same six key
 * properties, so its rows can be matched to these.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// No constructor is declared, so a new instance has 0 in the int key properties and null in
    /// every string and nullable numeric property.
    /// </summary>
    public class dw_itr2
    {
        /// <summary>
        /// First of the six key properties, which run through dwit2_key_sequence and appear with
        /// identical names and types in dw_itr2_EXT. As plain ints, an unset dwit2_key_file_yy or
        /// dwit2_key_file_mm reads 0, not null.
        /// </summary>
        public int dwit2_key_file_yy { get; set; }
        public int dwit2_key_file_mm { get; set; }
        public string dwit2_key_store { get; set; }
        public int dwit2_key_relative { get; set; }
        public int dwit2_key_batch_number { get; set; }
        public int dwit2_key_sequence { get; set; }
        /// <summary>
        /// The hour and quarter hour are separate int? numbers, and nothing here keeps them
        /// consistent with dwit2_transaction_date or dwit2_transaction_time.
        /// </summary>
        public int? dwit2_transaction_hour { get; set; }
        public int? dwit2_transaction_qtr_hour { get; set; }
        public NullableDateTime dwit2_transaction_date { get; set; }
        /// <summary>
        /// The transaction time is a string rather than part of the date, so any ordering or
        /// arithmetic on it needs parsing by the code that reads it.
        /// </summary>
        public string dwit2_transaction_time { get; set; }
        public string dwit2_category { get; set; }
        public int? dwit2_source { get; set; }
        public string dwit2_sub_source { get; set; }
        public string dwit2_store { get; set; }
        public string dwit2_sku { get; set; }
        public string dwit2_gl_pff_indicator { get; set; }
        public string dwit2_gl_pff_ctl_acct { get; set; }
        /// <summary>
        /// This control date is a NullableDateTime while dwit2_gl_pff_ctl_time is an int?, so any
        /// combining of the two happens outside this class.
        /// </summary>
        public NullableDateTime dwit2_gl_pff_ctl_date_pk { get; set; }
        public int? dwit2_gl_pff_ctl_time { get; set; }
        /// <summary>
        /// Quantities and extended amounts are decimal?, so fractional stocking units and currency
        /// values are held exactly, without floating-point rounding.
        /// </summary>
        public decimal? dwit2_qty_stocking_units { get; set; }
        public int? dwit2_pos_yp_record_count { get; set; }
        public int? dwit2_pos_yp_record_batch { get; set; }
        public decimal? dwit2_extended_cost { get; set; }
        public decimal? dwit2_extended_sell_price { get; set; }
        public string dwit2_sub_type { get; set; }
        public decimal? dwit2_sub_stocking_units { get; set; }
        public int? dwit2_sub_count { get; set; }
        public decimal? dwit2_sub_extended_cost { get; set; }
        public decimal? dwit2_sub_extended_sell_price { get; set; }
        /// <summary>
        /// These flags are strings, not bools, so the class accepts any text; code that tests them
        /// must compare against the exact values the source uses.
        /// </summary>
        public string dwit2_keep_stock_flag { get; set; }
        public string dwit2_keep_sales_prices_flag { get; set; }
        public string dwit2_retail_changed_flag { get; set; }
        public string dwit2_qoh_changed_flag { get; set; }
        public string dwit2_avg_cost_changed_flag { get; set; }
        public string dwit2_repl_cost_changed_flag { get; set; }
        public string dwit2_mfg_cost_changed_flag { get; set; }
        public string dwit2_core_flag { get; set; }
        public string dwit2_market_cost_chngd_flag { get; set; }
        public string dwit2_stk_unit_changed_flag { get; set; }
        public string dwit2_core_flag_after { get; set; }
        public string dwit2_trx_price_cost_type { get; set; }
        /// <summary>
        /// Before and after values are not declared in matching pairs or with matching names.
        /// Quantity on hand and average cost sit together here, but the other after values follow
        /// and their before values come later under shorter names, such as
        /// dwit2_replacement_cost_after and dwit2_repl_cost_before, or dwit2_order_multiple_after
        /// and dwit2_order_mult_before. Search for both spellings when changing one side.
        /// </summary>
        public decimal? dwit2_qoh_before { get; set; }
        public decimal? dwit2_qoh_after { get; set; }
        public decimal? dwit2_avg_cost_before { get; set; }
        public decimal? dwit2_avg_cost_after { get; set; }
        public string dwit2_stocking_unit_after { get; set; }
        public decimal? dwit2_replacement_cost_after { get; set; }
        public decimal? dwit2_mfg_vend_cost_after { get; set; }
        public decimal? dwit2_market_cost_after { get; set; }
        public decimal? dwit2_retail_price_after { get; set; }
        /// <summary>
        /// The order multiple and standard package are int?, unlike the decimal? cost and
        /// quantity-on-hand values around them.
        /// </summary>
        public int? dwit2_order_multiple_after { get; set; }
        public int? dwit2_standard_package_after { get; set; }
        public string dwit2_department { get; set; }
        public string dwit2_class { get; set; }
        public string dwit2_stocking_unit_before { get; set; }
        public decimal? dwit2_repl_cost_before { get; set; }
        public decimal? dwit2_mfg_cost_before { get; set; }
        public decimal? dwit2_market_cost_before { get; set; }
        public decimal? dwit2_retail_price_before { get; set; }
        public int? dwit2_order_mult_before { get; set; }
        public int? dwit2_standard_pack_before { get; set; }
        public string dwit2_user { get; set; }
        public int? dwit2_terminal { get; set; }
        public string dwit2_document_number { get; set; }
        public string dwit2_document_store { get; set; }
        public string dwit2_customer_number { get; set; }
        public int? dwit2_job_number { get; set; }
        /// <summary>
        /// As with the transaction date and time, the override date is a NullableDateTime and its
        /// time is a string.
        /// </summary>
        public NullableDateTime dwit2_date_override { get; set; }
        public string dwit2_time_override { get; set; }
        public string dwit2_xfr_from_store { get; set; }
        public string dwit2_xfr_to_store { get; set; }
        public string dwit2_inv_location { get; set; }
        public string dwit2_rcin_sku_from { get; set; }
        public string dwit2_rcin_sku_to { get; set; }
        public string dwit2_legacy_application { get; set; }
        public string dwit2_po_document { get; set; }
        public string dwit2_vendor_code { get; set; }
        public string dwit2_vendor_store { get; set; }
        public string dwit2_rebate_plan { get; set; }
        public string dwit2_rebate_contract_id { get; set; }
        public decimal? dwit2_rebate_amount { get; set; }
        public string dwit2_item_nif { get; set; }
        public string dwit2_nif_item_number { get; set; }
        public string dwit2_nif_store { get; set; }
        public string dwit2_nif_short_desc { get; set; }
        public string dwit2_nif_primary_vendor { get; set; }
        public NullableDateTime dwit2_alter_eff_date { get; set; }
        public string dwit2_alt_part_number { get; set; }
        public int? dwit2_po_line_number { get; set; }
        public decimal? dwit2_cogs_adjustment { get; set; }
        public int? dwit2_rv_sequence_num { get; set; }
        public int? dwit2_rv_session_num { get; set; }
        public decimal? dwit2_rv_qty_sold { get; set; }
        public decimal? dwit2_rv_total_cogs { get; set; }
        public decimal? dwit2_rv_total_adj { get; set; }
        public decimal? dwit2_rv_went_neg_adj { get; set; }
        public string dwit2_promo_item { get; set; }
        /// <summary>
        /// The committed quantity is int?, unlike the decimal? quantity-on-hand values. Copying a
        /// quantity on hand of 2.5 into it would need an explicit cast, and that cast truncates the
        /// value to 2.
        /// </summary>
        public int? dwit2_committed_qty_after { get; set; }
        public decimal? dwit2_trade_discount { get; set; }
        public string dwit2_cutsmods_desc { get; set; }
        public string dwit2_cutsmods_from_sku { get; set; }
        public string dwit2_return_reason { get; set; }
        public int? dwit2_anx_prior_sequence { get; set; }
        /// <summary>
        /// The core return quantities before and after are int?, so they too hold only whole
        /// numbers.
        /// </summary>
        public int? dwit2_core_ret_qty_before { get; set; }
        public int? dwit2_core_ret_qty_after { get; set; }
        public int? dwit2_core_po_ret_qty_before { get; set; }
        public int? dwit2_core_po_ret_qty_after { get; set; }
        /// <summary>
        /// From here to dwit2_core_po_ret_qty_a_flag, each property is a string flag named after
        /// value properties above. Most simply append _flag, but some shorten the name
        /// (dwit2_stk_unit_before_flag, dwit2_std_pack_before_flag, dwit2_core_po_ret_qty_b_flag).
        /// Others name two values at once (dwit2_doc_and_store_flag, dwit2_customer_and_job_flag,
        /// dwit2_vendor_and_store_flag), and dwit2_nif_info_flag and dwit2_cutsmods_info_flag match
        /// a group by prefix. Nothing ties a flag to its value, so setting one leaves the other
        /// unchanged.
        /// </summary>
        public string dwit2_department_flag { get; set; }
        public string dwit2_class_flag { get; set; }
        public string dwit2_stk_unit_before_flag { get; set; }
        public string dwit2_repl_cost_before_flag { get; set; }
        public string dwit2_mfg_cost_before_flag { get; set; }
        public string dwit2_market_cost_before_flag { get; set; }
        public string dwit2_retail_price_before_flag { get; set; }
        public string dwit2_order_mult_before_flag { get; set; }
        public string dwit2_std_pack_before_flag { get; set; }
        public string dwit2_user_flag { get; set; }
        public string dwit2_terminal_flag { get; set; }
        public string dwit2_doc_and_store_flag { get; set; }
        public string dwit2_customer_and_job_flag { get; set; }
        public string dwit2_date_time_override_flag { get; set; }
        public string dwit2_xfr_from_store_flag { get; set; }
        public string dwit2_xfr_to_store_flag { get; set; }
        public string dwit2_inv_location_flag { get; set; }
        public string dwit2_rcin_sku_from_flag { get; set; }
        public string dwit2_rcin_sku_to_flag { get; set; }
        public string dwit2_legacy_application_flag { get; set; }
        public string dwit2_po_document_flag { get; set; }
        public string dwit2_vendor_and_store_flag { get; set; }
        public string dwit2_rebate_plan_flag { get; set; }
        public string dwit2_rebate_contract_id_flag { get; set; }
        public string dwit2_rebate_amount_flag { get; set; }
        public string dwit2_nif_info_flag { get; set; }
        public string dwit2_alter_eff_date_flag { get; set; }
        public string dwit2_alt_part_number_flag { get; set; }
        public string dwit2_po_line_number_flag { get; set; }
        public string dwit2_cogs_adjustment_flag { get; set; }
        public string dwit2_rv_sequence_num_flag { get; set; }
        public string dwit2_rv_session_num_flag { get; set; }
        public string dwit2_rv_qty_sold_flag { get; set; }
        public string dwit2_rv_total_cogs_flag { get; set; }
        public string dwit2_rv_total_adj_flag { get; set; }
        public string dwit2_rv_went_neg_adj_flag { get; set; }
        public string dwit2_promo_item_flag { get; set; }
        public string dwit2_committed_qty_after_flag { get; set; }
        public string dwit2_trade_discount_flag { get; set; }
        public string dwit2_cutsmods_info_flag { get; set; }
        public string dwit2_return_reason_flag { get; set; }
        public string dwit2_anx_prior_sequence_flag { get; set; }
        public string dwit2_core_ret_qty_before_flag { get; set; }
        public string dwit2_core_ret_qty_after_flag { get; set; }
        public string dwit2_core_po_ret_qty_b_flag { get; set; }
        public string dwit2_core_po_ret_qty_a_flag { get; set; }
        /// <summary>
        /// These seven flags are declared before the values they are named after,
        /// dwit2_gl_passoff_department through dwit2_alter_gl_acct further down, which is the
        /// reverse of the block above.
        /// </summary>
        public string dwit2_gl_passoff_dept_flag { get; set; }
        public string dwit2_pos_line_number_flag { get; set; }
        public string dwit2_user_code_1_flag { get; set; }
        public string dwit2_user_code_2_flag { get; set; }
        public string dwit2_user_code_3_flag { get; set; }
        public string dwit2_user_code_4_flag { get; set; }
        public string dwit2_alter_gl_acct_flag { get; set; }
        /// <summary>
        /// From here to dwit2_gl_orig_pff_indicator, no property has a separate _flag companion.
        /// dwit2_promo_discount is a string, whereas dwit2_pos_tax_amount is a decimal?.
        /// </summary>
        public string dwit2_sub_source_type { get; set; }
        public string dwit2_manual_override { get; set; }
        public string dwit2_promo_discount { get; set; }
        public string dwit2_record_special { get; set; }
        public string dwit2_millwork_flag { get; set; }
        public string dwit2_millwork_assembly_type { get; set; }
        public string dwit2_millwork_component_flag { get; set; }
        public string dwit2_pos_taxable_flag { get; set; }
        public string dwit2_pos_tax_code { get; set; }
        public decimal? dwit2_pos_tax_amount { get; set; }
        public string dwit2_component_item_flag { get; set; }
        public string dwit2_gl_orig_pff_indicator { get; set; }
        public string dwit2_gl_passoff_department { get; set; }
        public int? dwit2_pos_line_number { get; set; }
        public string dwit2_user_code_1 { get; set; }
        public string dwit2_user_code_2 { get; set; }
        public string dwit2_user_code_3 { get; set; }
        public string dwit2_user_code_4 { get; set; }
        public string dwit2_alter_gl_acct { get; set; }
        /// <summary>
        /// Two update timestamps close the record, both NullableDateTime; nothing in the class sets
        /// them.
        /// </summary>
        public NullableDateTime dwit2_update_date { get; set; }
        public NullableDateTime dwit2_db_update_datetime { get; set; }
    }
}
