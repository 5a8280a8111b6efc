/*
 * Holds one vendor record as a flat class of public get/set properties with no methods, so all
 * reading, writing and checking happen in code that uses it. The groups run in order: identity and
 * names, addresses and phones, user codes and ordering policy, vm_gl_ accounts, terms and discount
 * totals, minimum-order settings, per-channel quarter and year counts, twenty vm_edi_ document
 * pairs, vm_mcba_ fields, buyer and freight settings, remit-to address, and a closing database
 * update stamp. Every value-type property is nullable, so each can be null as well as zero.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class VM
    {
        /// <summary>
        /// vm_vendor_code and vm_store come first, but nothing in the class marks them as a key, so
        /// any uniqueness rule lives in the code that loads or saves vendors.
        /// </summary>
        public string vm_vendor_code { get; set; }
        public string vm_store { get; set; }
        public string vm_short_name { get; set; }
        /// <summary>
        /// The pay-to vendor is given as a code and store pair of strings, the same shape as
        /// vm_vendor_code and vm_store; the class holds no reference to another VM, so finding that
        /// vendor takes separate code.
        /// </summary>
        public string vm_pay_to_vendor_id { get; set; }
        public string vm_pay_to_vendor_store { get; set; }
        public string vm_vendor_lookup_name { get; set; }
        public string vm_network_id_code { get; set; }
        public string vm_network_id { get; set; }
        public string vm_vendor_name { get; set; }
        /// <summary>
        /// Several fields appear twice, once plain and once with the vm_mcba_ prefix, such as
        /// vm_vendor_name and vm_mcba_vendor_name; they are independent properties, so setting one
        /// leaves the other unchanged and the two may differ.
        /// </summary>
        public string vm_mcba_vendor_name { get; set; }
        public string vm_address_line1 { get; set; }
        public string vm_mcba_address_line1 { get; set; }
        public string vm_address_line2 { get; set; }
        public string vm_mcba_address_line2 { get; set; }
        public string vm_city { get; set; }
        public string vm_mcba_city { get; set; }
        public string vm_state { get; set; }
        /// <summary>
        /// The ZIP code is split into vm_zip_1st_five and vm_zip_2nd_four while vm_mcba_zip_code is
        /// one string, so code moving between the two forms must split or join them itself; strings
        /// keep any leading zeros a number type would drop.
        /// </summary>
        public string vm_zip_1st_five { get; set; }
        public string vm_zip_2nd_four { get; set; }
        public string vm_mcba_zip_code { get; set; }
        /// <summary>
        /// Phone numbers are three strings for area code, prefix and number, while
        /// vm_mcba_phone_number is a single string; the alt and fax numbers below use the same
        /// three-part split.
        /// </summary>
        public string vm_area_code { get; set; }
        public string vm_phone_prefix { get; set; }
        public string vm_ph_number { get; set; }
        public string vm_mcba_phone_number { get; set; }
        public string vm_contact { get; set; }
        public string vm_mcba_contact { get; set; }


        public string vm_alt_area_code { get; set; }
        public string vm_alt_phone_prefix { get; set; }
        public string vm_alt_ph_number { get; set; }
        public string vm_fax_area_code { get; set; }
        public string vm_fax_phone_prefix { get; set; }
        public string vm_fax_ph_number { get; set; }
        /// <summary>
        /// The four user codes are numbered slots rather than a collection, so a fifth would need a
        /// new property here and in anything that maps these.
        /// </summary>
        public string vm_user_code_1 { get; set; }
        public string vm_user_code_2 { get; set; }
        public string vm_user_code_3 { get; set; }
        public string vm_user_code_4 { get; set; }
        public string vm_fill_policy { get; set; }
        public string vm_vendor_type { get; set; }
        public string vm_mcba_vendor_type { get; set; }
        public string vm_drop_ship_code { get; set; }
        public string vm_status { get; set; }
        public string vm_fob_point { get; set; }
        public string vm_auto_distribution_flag { get; set; }
        public string vm_assigned_cust_num { get; set; }
        public string vm_ship_via { get; set; }
        /// <summary>
        /// vm_lead_time holds whole numbers in an int?, and vm_lead_time_1 to vm_lead_time_3
        /// further down are separate slots; nothing here ties them together.
        /// </summary>
        public int? vm_lead_time { get; set; }
        public string vm_show_booth { get; set; }


        /// <summary>
        /// The vm_gl_ account is split into main and sub strings, while vm_mcba_default_ap_acct is
        /// one string, so the two forms do not map onto each other without joining or splitting.
        /// </summary>
        public string vm_gl_main_account { get; set; }
        public string vm_gl_sub_account { get; set; }
        public string vm_mcba_default_ap_acct { get; set; }

        public string vm_terms { get; set; }
        public NullableDateTime vm_last_activity_date { get; set; }
        /// <summary>
        /// The discount totals mix types: the first three are decimal?, while
        /// vm_discounts_lost_last_year is int? and can hold whole numbers only.
        /// </summary>
        public decimal? vm_discounts_ytd { get; set; }
        public decimal? vm_discounts_lost_ytd { get; set; }
        public decimal? vm_discounts_last_year { get; set; }
        public int? vm_discounts_lost_last_year { get; set; }
        /// <summary>
        /// Each minimum for dollars, weight, units and billing amount is an int? paired with a
        /// string companion ending in _def; vm_min_po_line_amount breaks the pattern as a decimal?.
        /// </summary>
        public int? vm_minimum_dollars { get; set; }
        public string vm_min_dollars_def { get; set; }
        public int? vm_minimum_weight { get; set; }
        public string vm_min_weight_def { get; set; }
        public int? vm_minimum_units { get; set; }
        public string vm_min_units_def { get; set; }
        public int? vm_minimum_billing_amt { get; set; }
        public string vm_min_billing_amt_def { get; set; }
        public decimal? vm_min_po_line_amount { get; set; }
        /// <summary>
        /// The vm_wh_, vm_ds_ and vm_sp_ groups each carry current-quarter, last-quarter,
        /// year-to-date and last-year counts as int?, with vm_wh_ adding four buy counters; in
        /// every one, null stays distinct from 0.
        /// </summary>
        public int? vm_wh_current_qtr { get; set; }
        public int? vm_wh_last_qtr { get; set; }
        public int? vm_wh_year_to_date { get; set; }
        public int? vm_wh_last_year { get; set; }
        public int? vm_wh_qtr_buys { get; set; }
        public int? vm_wh_last_qtr_buys { get; set; }
        public int? vm_wh_ytd_buys { get; set; }
        public int? vm_wh_last_year_buys { get; set; }
        public int? vm_ds_current_qtr { get; set; }
        public int? vm_ds_last_qtr { get; set; }
        public int? vm_ds_year_to_date { get; set; }
        public int? vm_ds_last_year { get; set; }
        public int? vm_sp_current_qtr { get; set; }
        public int? vm_sp_last_qtr { get; set; }
        public int? vm_sp_year_to_date { get; set; }
        public int? vm_sp_last_year { get; set; }
        public int? vm_units_ordered { get; set; }
        public int? vm_units_received { get; set; }
        public NullableDateTime vm_date_of_last_receipt { get; set; }
        public NullableDateTime vm_date_last_period_report { get; set; }
        /// <summary>
        /// The vm_edi_ settings include twenty numbered vm_edi_doc_type_ and vm_edi_doc_ack_ pairs
        /// rather than an array, so code that walks them must name each property or use reflection,
        /// and a type in slot n pairs only with the ack in the same slot.
        /// </summary>
        public string vm_edi_xmission_type { get; set; }
        public string vm_edi_xmission_schedule { get; set; }
        public string vm_edi_documents_traded { get; set; }
        public string vm_edi_doc_type_1 { get; set; }
        public string vm_edi_doc_ack_1 { get; set; }
        public string vm_edi_doc_type_2 { get; set; }
        public string vm_edi_doc_ack_2 { get; set; }
        public string vm_edi_doc_type_3 { get; set; }
        public string vm_edi_doc_ack_3 { get; set; }
        public string vm_edi_doc_type_4 { get; set; }
        public string vm_edi_doc_ack_4 { get; set; }
        public string vm_edi_doc_type_5 { get; set; }
        public string vm_edi_doc_ack_5 { get; set; }
        public string vm_edi_doc_type_6 { get; set; }
        public string vm_edi_doc_ack_6 { get; set; }
        public string vm_edi_doc_type_7 { get; set; }
        public string vm_edi_doc_ack_7 { get; set; }
        public string vm_edi_doc_type_8 { get; set; }
        public string vm_edi_doc_ack_8 { get; set; }
        public string vm_edi_doc_type_9 { get; set; }
        public string vm_edi_doc_ack_9 { get; set; }
        public string vm_edi_doc_type_10 { get; set; }
        public string vm_edi_doc_ack_10 { get; set; }
        public string vm_edi_doc_type_11 { get; set; }
        public string vm_edi_doc_ack_11 { get; set; }
        public string vm_edi_doc_type_12 { get; set; }
        public string vm_edi_doc_ack_12 { get; set; }
        public string vm_edi_doc_type_13 { get; set; }
        public string vm_edi_doc_ack_13 { get; set; }
        public string vm_edi_doc_type_14 { get; set; }
        public string vm_edi_doc_ack_14 { get; set; }
        public string vm_edi_doc_type_15 { get; set; }
        public string vm_edi_doc_ack_15 { get; set; }
        public string vm_edi_doc_type_16 { get; set; }
        public string vm_edi_doc_ack_16 { get; set; }
        public string vm_edi_doc_type_17 { get; set; }
        public string vm_edi_doc_ack_17 { get; set; }
        public string vm_edi_doc_type_18 { get; set; }
        public string vm_edi_doc_ack_18 { get; set; }
        public string vm_edi_doc_type_19 { get; set; }
        public string vm_edi_doc_ack_19 { get; set; }
        public string vm_edi_doc_type_20 { get; set; }
        public string vm_edi_doc_ack_20 { get; set; }
        public string vm_edi_translation_type { get; set; }
        public string vm_edi_filler { get; set; }
        public string vm_transmit_item_number { get; set; }
        public string vm_transmit_quantity { get; set; }
        public int? vm_purge_po_history { get; set; }
        public string vm_alt_fax_intl_number { get; set; }
        public string vm_catalog_image_id { get; set; }
        public string vm_vmlsc_vendor_uses_subline { get; set; }
        public string vm_mcba_country { get; set; }
        public string vm_mcba_temp_perm_flag { get; set; }
        public int? vm_mcba_federal_id_no { get; set; }
        public string vm_mcba_federal_id_type { get; set; }
        public string vm_mcba_1099_category { get; set; }
        /// <summary>
        /// The vm_mcba_ purchase, balance and payment amounts are decimal?, while the order,
        /// line-item and late-line counts that follow are int?.
        /// </summary>
        public decimal? vm_mcba_purchases_ytd { get; set; }
        public decimal? vm_mcba_purchases_last_yr { get; set; }
        public decimal? vm_mcba_balance_due { get; set; }
        public decimal? vm_mcba_amount_paid_ytd { get; set; }
        public decimal? vm_mcba_amount_pd_last_yr { get; set; }
        public string vm_mcba_buyer_contact { get; set; }
        public string vm_mcba_fob_code { get; set; }
        public string vm_mcba_ship_via_code { get; set; }
        public string vm_mcba_print_price_flag { get; set; }
        public string vm_mcba_acknowledge_flag { get; set; }
        public string vm_mcba_confirm_flag { get; set; }
        public int? vm_mcba_pos_ytd { get; set; }
        public int? vm_mcba_line_items_ytd { get; set; }
        public int? vm_mcba_late_lines_ytd { get; set; }
        public decimal? vm_mcba_pct_late_last_yr { get; set; }
        public decimal? vm_mcba_avg_cost_var_pct { get; set; }
        public decimal? vm_mcba_avg_rej_items_pct { get; set; }
        public int? vm_mcba_avg_days_late { get; set; }
        /// <summary>
        /// The commodity codes are five numbered string slots, like the three buyer ids further
        /// down; unused slots stay null unless the filler sets them.
        /// </summary>
        public string vm_mcba_commodity_code_1 { get; set; }
        public string vm_mcba_commodity_code_2 { get; set; }
        public string vm_mcba_commodity_code_3 { get; set; }
        public string vm_mcba_commodity_code_4 { get; set; }
        public string vm_mcba_commodity_code_5 { get; set; }
        public string vm_vmlsc_use_vendor { get; set; }
        public string vm_vmlsc_use_store { get; set; }
        public string vm_inc_core_in_min { get; set; }
        public string vm_include_core_in_po { get; set; }
        public int? vm_lead_time_1 { get; set; }
        public int? vm_lead_time_2 { get; set; }
        public int? vm_lead_time_3 { get; set; }
        public int? vm_max_days_for_non_final { get; set; }
        public string vm_buyer_id { get; set; }
        /// <summary>
        /// The eight vm_bbd_mvc_ settings are numbered int? slots 1 to 8 with no shared bound or
        /// default applied here.
        /// </summary>
        public int? vm_bbd_mvc_1_days_to_delay { get; set; }
        public int? vm_bbd_mvc_2_days_to_delay { get; set; }
        public int? vm_bbd_mvc_3_days_to_delay { get; set; }
        public int? vm_bbd_mvc_4_days_to_delay { get; set; }
        public int? vm_bbd_mvc_5_days_to_delay { get; set; }
        public int? vm_bbd_mvc_6_days_to_delay { get; set; }
        public int? vm_bbd_mvc_7_days_to_delay { get; set; }
        public int? vm_bbd_mvc_8_days_to_delay { get; set; }
        public string vm_ps_post_option { get; set; }
        public int? vm_ps_days_auto_post_primary { get; set; }
        public int? vm_ps_days_auto_post_second { get; set; }
        public int? vm_units_received_last_year { get; set; }
        public int? vm_units_ordered_last_year { get; set; }
        public int? vm_wh_returned_year_to_date { get; set; }
        public int? vm_wh_returned_last_year { get; set; }
        /// <summary>
        /// vm_coop_percentage is decimal? but vm_coop_dollars is int?, so the dollar figure holds
        /// whole amounts only, while vm_annual_commit_dollars below is decimal?.
        /// </summary>
        public decimal? vm_coop_percentage { get; set; }
        public int? vm_coop_dollars { get; set; }
        public string vm_append_to_rv_docs_flag { get; set; }
        public decimal? vm_annual_commit_dollars { get; set; }
        public decimal? vm_annual_commit_units { get; set; }
        public string vm_prc_for_cost { get; set; }
        public decimal? vm_disc_for_cost { get; set; }
        public string vm_mcu_id { get; set; }
        public string vm_einv_stk_ord_option { get; set; }
        public string vm_einv_phone_ord_option { get; set; }
        public string vm_einv_wh_inq_option { get; set; }
        public string vm_create_non_minimum_orders { get; set; }
        public string vm_um_mapping_plan { get; set; }
        public string vm_update_lead_time { get; set; }
        public string vm_print_due_date { get; set; }
        public decimal? vm_freight_charge_pct { get; set; }
        public int? vm_minimum_threshold_pct { get; set; }
        public int? vm_minimum_cubes { get; set; }
        public string vm_minimum_uom { get; set; }
        public int? vm_minimum_vendor_units { get; set; }
        public string vm_buyer_id_2 { get; set; }
        public string vm_buyer_id_3 { get; set; }
        public string vm_header_discount_code { get; set; }
        public string vm_line_discount_code { get; set; }
        public string vm_certified_flag { get; set; }
        public string vm_defective_policy_code { get; set; }
        public string vm_billing_address { get; set; }
        /// <summary>
        /// The freight factor is a decimal? with string companions for its unit and base;
        /// vm_freight_charge_pct above and the freight minimums below are separate fields the class
        /// does not relate.
        /// </summary>
        public decimal? vm_freight_factor { get; set; }
        public string vm_freight_factor_um { get; set; }
        public string vm_freight_factor_base { get; set; }
        /// <summary>
        /// The remit-to address has three lines instead of two, its own split ZIP and country;
        /// vm_remit_to_use_address_flag is a string, so callers decide how its value is read.
        /// </summary>
        public string vm_remit_to_address_line1 { get; set; }
        public string vm_remit_to_address_line2 { get; set; }
        public string vm_remit_to_address_line3 { get; set; }
        public string vm_remit_to_city { get; set; }
        public string vm_remit_to_state { get; set; }
        public string vm_remit_to_zip_1st_five { get; set; }
        public string vm_remit_to_zip_2nd_four { get; set; }
        public string vm_remit_to_country { get; set; }
        public string vm_remit_to_use_address_flag { get; set; }
        /// <summary>
        /// vm_purchasing_stores is one string rather than a list, so any separator or packing of
        /// several stores is a convention of the code that reads and writes it.
        /// </summary>
        public string vm_purchasing_stores { get; set; }
        public int? vm_freight_minimum_dollars { get; set; }
        public int? vm_freight_minimum_weight { get; set; }
        public string vm_bank_code { get; set; }
        public int? vm_special_order_days { get; set; }
        public decimal? vm_edirp_threshold_pcnt { get; set; }
        public decimal? vm_edirp_threshold_amt { get; set; }
        public string vm_check_language_flag { get; set; }
        public string vm_keep_defect_core_flag { get; set; }
        public string vm_adder_type { get; set; }
        public string vm_min_units_type_flag { get; set; }
        public string vm_sybefen_certified_vendor_flag { get; set; }
        public int? vm_pur_units_ordered { get; set; }
        public int? vm_pur_units_received { get; set; }
        public int? vm_pur_units_ordered_last_yr { get; set; }
        public int? vm_pur_units_received_last_yr { get; set; }
        public string vm_use_edi_cost_flag { get; set; }
        public string vm_ship_date_when { get; set; }
        public int? vm_ship_date_days_to_add { get; set; }
        public int? vm_cancel_date_days_to_add { get; set; }
        public string vm_vendor_ffl { get; set; }
        public string vm_ffl_city_long { get; set; }
        /// <summary>
        /// All four record classes here end with a property of this suffix and type, so
        /// change-tracking code can treat them alike.
        /// </summary>
        public NullableDateTime vm_db_update_datetime { get; set; }
    }
}
