/*
 * Holds one header record as a flat set of public get/set auto-properties with no constructor,
 * methods or validation, so whatever fills an instance decides every value and nothing is checked
 * or derived here. Property names keep a lower snake-case form with an oh_ prefix, and reflection,
 * serializers or name-based mappers see exactly these names, so renaming one changes what they
 * bind to. Every numeric property is nullable except oh_transaction_num, and the codes and flags
 * are plain strings. OH_EXT declares oh_store_number and oh_transaction_num with the same names
 * and types, which lets an instance of each be matched on those two values.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class OH
    {
        /// <summary>
        /// oh_store_number and the oh_transaction_num below are the two properties OH_EXT repeats,
        /// so changing either name or type here stops the two classes from lining up on those
        /// values.
        /// </summary>
        public string oh_store_number { get; set; }
        /// <summary>
        /// A non-nullable int, unlike every other numeric property in this class, so an unset
        /// instance reads 0 rather than null and a real 0 cannot be told apart from a missing
        /// value.
        /// </summary>
        public int oh_transaction_num { get; set; }
        public string oh_transaction_type { get; set; }
        public string oh_transaction_id { get; set; }
        public string oh_customer_number { get; set; }
        /// <summary>
        /// The job, estimate or bid, and order numbers are int? and stay null until assigned, so
        /// code that reads .Value has to check HasValue first or it throws
        /// InvalidOperationException.
        /// </summary>
        public int? oh_job_number { get; set; }
        public int? oh_estimate_or_bid_number { get; set; }
        public int? oh_order_number { get; set; }
        /// <summary>
        /// A stored count, not computed from any collection; the class holds no detail lines, so
        /// nothing keeps this number in step with them.
        /// </summary>
        public int? oh_number_of_detail_lines { get; set; }
        /// <summary>
        /// NullableDateTime comes from AlveTro.Models.EpicorCompass, which is why that
        /// namespace is imported; every date column in this record uses it instead of DateTime?.
        /// </summary>
        public NullableDateTime oh_creation_date { get; set; }
        public NullableDateTime oh_delivery_date { get; set; }
        public NullableDateTime oh_expiration_date { get; set; }
        /// <summary>
        /// Unset string properties default to null, not to an empty string, and the class neither
        /// trims nor pads what is assigned.
        /// </summary>
        public string oh_salesperson_id { get; set; }
        public string oh_clerk { get; set; }
        public string oh_tax_code { get; set; }
        public string oh_terms_code { get; set; }
        public string oh_pricing_indicator { get; set; }
        /// <summary>
        /// The four transaction codes are separate numbered properties rather than a collection, so
        /// code that walks them has to name each one; the same holds for the ship-to address lines,
        /// the special lines and the oh_mcraccountcode group further down.
        /// </summary>
        public string oh_transaction_code_1 { get; set; }
        public string oh_transaction_code_2 { get; set; }
        public string oh_transaction_code_3 { get; set; }
        public string oh_transaction_code_4 { get; set; }
        public string oh_special_ord_vendor { get; set; }
        public string oh_purchase_order_number { get; set; }
        /// <summary>
        /// Money totals are decimal? and only stored: for example, oh_total_shipped_to_date and
        /// oh_total_cost_shipped are not compared or recomputed here, so setting one leaves the
        /// other unchanged.
        /// </summary>
        public decimal? oh_total_at_cost { get; set; }
        public decimal? oh_total_sales_tax { get; set; }
        public decimal? oh_total_shipped_to_date { get; set; }
        public decimal? oh_total_cost_shipped { get; set; }
        public string oh_ship_to_name { get; set; }
        public string oh_ship_to_addr_1 { get; set; }
        public string oh_ship_to_addr_2 { get; set; }
        public string oh_ship_to_addr_3 { get; set; }
        public string oh_special_line_1 { get; set; }
        public string oh_special_line_2 { get; set; }
        public string oh_reference { get; set; }
        public string oh_tran_from_store { get; set; }
        public string oh_tran_to_store { get; set; }
        /// <summary>
        /// Flag properties such as this one are typed string rather than bool or enum, so any text
        /// or null is accepted and the meaning of each value is left to the code that reads it.
        /// </summary>
        public string oh_tran_status_flag { get; set; }
        public string oh_area_code { get; set; }
        public string oh_phone_no { get; set; }
        public string oh_wholesaleorderstatusfg { get; set; }
        public string oh_returnmaterialauthfg { get; set; }
        public string oh_wholesaleroutenumber { get; set; }
        public string oh_wholesalerouteday { get; set; }
        public string oh_wholesaleroutestop { get; set; }
        public string oh_wholesaletrackingnumber { get; set; }
        public string oh_wholesaleshipmethod { get; set; }
        public int? oh_lastupdatedatterminalnum { get; set; }
        public NullableDateTime oh_datetransfercompleted { get; set; }
        public string oh_clerkwhocompletedtransfer { get; set; }
        public NullableDateTime oh_lastupdateddate { get; set; }
        public string oh_overrideholdstatusappfg { get; set; }
        public string oh_directshipmodefg { get; set; }
        public decimal? oh_backorder_subtotal { get; set; }
        public string oh_cost_indicator { get; set; }
        public string oh_retention_flag { get; set; }
        public string oh_completion_flag { get; set; }
        public string oh_resale_number { get; set; }
        /// <summary>
        /// The eight terms and trade discount amounts that start here each keep taxable and
        /// non-taxable parts apart; oh_total_discount further down is its own property and not
        /// their sum, so changing a part leaves the total as it was.
        /// </summary>
        public decimal? oh_terms_discount_taxable { get; set; }
        public decimal? oh_terms_discount_non_tax { get; set; }
        public decimal? oh_terms_non_disc_taxable { get; set; }
        public decimal? oh_terms_non_disc_non_tax { get; set; }
        public decimal? oh_trade_discount_taxable { get; set; }
        public decimal? oh_trade_discount_non_tax { get; set; }
        public decimal? oh_trade_terms_disc_taxable { get; set; }
        public decimal? oh_trade_terms_disc_non_tax { get; set; }
        public decimal? oh_tm_disc_price_var_tax_amt { get; set; }
        public decimal? oh_tm_dsc_prc_var_nontax_amt { get; set; }
        public decimal? oh_total_discount { get; set; }
        /// <summary>
        /// Stored next to oh_total_discount with no link between them; the class derives neither
        /// from the other, so an instance can hold a percent and an amount that disagree.
        /// </summary>
        public decimal? oh_total_discount_percent { get; set; }
        public string oh_trx_in_process_flag { get; set; }
        public string oh_tran_upd_sales_hist_flag { get; set; }
        public string oh_tran_upd_cost_flag { get; set; }
        public string oh_transfer_adjustment_flag { get; set; }
        public string oh_from_store_sys_conf_flag { get; set; }
        public string oh_to_store_sys_conf_flag { get; set; }
        public string oh_upd_comm_qty_trans_flag { get; set; }
        public string oh_upd_qoo_transfer_flag { get; set; }
        public string oh_upd_tran_purch_hist_flag { get; set; }
        public int? oh_system_code { get; set; }
        public string oh_sp_ord_line_vend_code { get; set; }
        public int? oh_number_of_backordered_items { get; set; }
        public int? oh_number_of_millwork_items { get; set; }
        public string oh_archive_invoice_flag { get; set; }
        public string oh_trxn_was_a_bid_rcd_flag { get; set; }
        public decimal? oh_prior_no_active_orders { get; set; }
        public decimal? oh_total_freight_expense { get; set; }
        public int? oh_number_of_items_wo_price { get; set; }
        public decimal? oh_total_trxn_weight { get; set; }
        public string oh_base_weight_unit_of_measure { get; set; }
        public int? oh_line_item_tax_cntr { get; set; }
        public string oh_up_rcd_key { get; set; }
        public int? oh_autogen_po_cntr { get; set; }
        /// <summary>
        /// Despite its name this is a 64-bit integer, not a date type, and no conversion to or from
        /// a date happens in this class.
        /// </summary>
        public long? oh_brrp_date_time_stamp { get; set; }
        public string oh_gift_registry_flag { get; set; }
        public string oh_authorized_chrg_cust { get; set; }
        public string oh_sel_for_batch_invoicing_fg { get; set; }
        public string oh_booking_open_quote_flag { get; set; }
        public string oh_past_due_over_lmt_auth_fg { get; set; }
        public string oh_transfer_passed_to_gl_flag { get; set; }
        public int? oh_so_nif_cntr { get; set; }
        public string oh_createdincatapultfg { get; set; }
        public string oh_create_maintain_mode_fg { get; set; }
        public int? oh_number_tally2_header_w_qty { get; set; }
        public int? oh_num_of_loading_req_items { get; set; }
        public string oh_shptoinvoicetofg { get; set; }
        public int? oh_shptonumber { get; set; }
        public string oh_orderfulfillmentrequiredfg { get; set; }
        public string oh_orderfulfillmentxfrtypefg { get; set; }
        public int? oh_numorderfulfillmentitems { get; set; }
        public string oh_fulfillmentmethodfg { get; set; }
        public int? oh_lottrackingitemswolotscntr { get; set; }
        public string oh_orderfulfillmenttypefg { get; set; }
        public string oh_fulfillmentorigcust { get; set; }
        public int? oh_fulfillmentorigjob { get; set; }
        public string oh_finishedgoodstrxnfg { get; set; }
        public string oh_ordinvdontupdcommqtyfg { get; set; }
        public string oh_saletrxfg { get; set; }
        public string oh_record_transferred_flag { get; set; }
        public int? oh_numofcredititemsintrx { get; set; }
        public int? oh_numofnontaxableitemsintrx { get; set; }
        public string oh_backorderallowedfg { get; set; }
        public int? oh_wholesalereleaseversionno { get; set; }
        public int? oh_wholesaleitemsavailtopick { get; set; }
        public string oh_shipbackordercompletefg { get; set; }
        public int? oh_numitemsreadytoship { get; set; }
        public int? oh_numitemsreadytoinvoice { get; set; }
        public string oh_trxnhasbeenprevinvoicedfg { get; set; }
        public string oh_fulfillmentcreatedinhdrfg { get; set; }
        public string oh_substitutesallowedfg { get; set; }
        public decimal? oh_bo_trade_discount_amount { get; set; }
        public int? oh_numlotskusinbom { get; set; }
        public int? oh_numallocatedlotskusinbom { get; set; }
        public int? oh_numserialskusinbom { get; set; }
        public int? oh_numallocatedserialskusinbom { get; set; }
        public string oh_salesavedasorderfg { get; set; }
        public string oh_clerkwhodeletedthetrxn { get; set; }
        public string oh_blanketordermodefg { get; set; }
        public string oh_last_clerk { get; set; }
        /// <summary>
        /// The blanket-order date, count and day properties are independent of one another, and
        /// nothing here limits the range of the int? values that follow.
        /// </summary>
        public NullableDateTime oh_blanketorderdelvrydate { get; set; }
        public int? oh_blanketordernumofdelvry { get; set; }
        public int? oh_blanketordernumofdays { get; set; }
        public int? oh_blanketordermonthlydelday { get; set; }
        public string oh_thisordhasbeeninvoicedfg { get; set; }
        public string oh_trxorigfromfg { get; set; }
        public string oh_mcraccountcode_1 { get; set; }
        public string oh_mcraccountcode_2 { get; set; }
        public string oh_mcraccountcode_3 { get; set; }
        public string oh_mcraccountcode_4 { get; set; }
        public int? oh_numofdualuseitemsintrx { get; set; }
        public string oh_centralorderdesktrxfg { get; set; }
        public string oh_special_trxn_type { get; set; }
        public string oh_loaded_by { get; set; }
        public string oh_delivered_by { get; set; }
        public string oh_checked_by { get; set; }
        public string oh_delivery_time_code { get; set; }
        public string oh_load_type_code { get; set; }
        public string oh_dyn_promo_upd_occurredfg { get; set; }
        public string oh_roa_dummy_bankcard_rcd_fg { get; set; }
        public int? oh_payment_comment_records { get; set; }
        public string oh_service_order_mode_fg { get; set; }
        public string oh_service_order_status_fg { get; set; }
        public string oh_result_1 { get; set; }
        public string oh_message_1 { get; set; }
        public NullableDateTime oh_date_1 { get; set; }
        public string oh_code_r1 { get; set; }
        public string oh_code_r2 { get; set; }
        public string oh_result_2 { get; set; }
        public string oh_flag_1 { get; set; }
        public string oh_serv_ord_notes_line_1 { get; set; }
        public string oh_serv_ord_notes_line_2 { get; set; }
        public string oh_serv_ord_email_address { get; set; }
        public string oh_serv_ord_serial_number { get; set; }
        public string oh_serv_ord_equip_desc_1 { get; set; }
        public string oh_serv_ord_equip_desc_2 { get; set; }
        public string oh_serv_ord_equip_desc_3 { get; set; }
        public int? oh_serv_ord_equip_fields { get; set; }
        public string oh_serv_ord_code1 { get; set; }
        public string oh_serv_ord_code2 { get; set; }
        public string oh_serv_ord_code3 { get; set; }
        public string oh_serv_ord_equip_location { get; set; }
        public string oh_serv_ord_tech_id { get; set; }
        public string oh_transaction_sub_type { get; set; }
        /// <summary>
        /// oh_order_total is stored as given, not summed from the tax, discount or freight amounts
        /// above, and oh_orig_order_trxn_total below is likewise independent of it.
        /// </summary>
        public decimal? oh_order_total { get; set; }
        public string oh_open_quote_flag { get; set; }
        public string oh_customer_name { get; set; }
        public string oh_xact_deleted_flag { get; set; }
        public string oh_overvolume_flag { get; set; }
        public string oh_hhc_id_number { get; set; }
        /// <summary>
        /// A time-stamp property typed string, unlike the long? oh_brrp_date_time_stamp and the
        /// NullableDateTime dates, so no format or parsing is applied to it.
        /// </summary>
        public string oh_time_stamp { get; set; }
        public decimal? oh_pricing_percent { get; set; }
        public decimal? oh_deposit { get; set; }
        public string oh_sales_rep { get; set; }
        public string oh_printed_flag { get; set; }
        public string oh_sagro_inet_trx_fg { get; set; }
        public string oh_comm_qty_update_fg { get; set; }
        public string oh_transfer_received_flag { get; set; }
        public decimal? oh_orig_order_trxn_total { get; set; }
        public string oh_cod_indicator_fg { get; set; }
        public string oh_address_type { get; set; }
        public string oh_created_in_training_mode_fg { get; set; }
        public string oh_freight_policy_fg { get; set; }
        public string oh_shipped_status_fg { get; set; }
        public decimal? oh_backorder_subtotal_cost { get; set; }
        public string oh_shipped_by { get; set; }
        public string oh_ship_to_email_address { get; set; }
        public string oh_sybefen_warranty_commercial_fg { get; set; }
        public string oh_drivers_license { get; set; }
        public string oh_drivers_license_id { get; set; }
        public string oh_sybefen_warranty_reg_flag { get; set; }
        public string oh_rtn_val_return_with_receipt { get; set; }
        public string oh_layaway_event_code { get; set; }
        public string oh_cell_phone_for_texting { get; set; }
        public string oh_text_customer_for_pickup { get; set; }
        public string oh_dyn_promo_applied_this_trx { get; set; }
        public string oh_use_estore_tax_code_fg { get; set; }
        public string oh_avs_bill_to_name { get; set; }
        public string oh_avs_bill_to_addr_1 { get; set; }
        public string oh_avs_zip { get; set; }
        public string oh_range_mgmt_lane_fg { get; set; }
        /// <summary>
        /// The last property; OP and OPCT also end with a db_update_datetime property of the same
        /// NullableDateTime type.
        /// </summary>
        public NullableDateTime oh_db_update_datetime { get; set; }
    }
}
