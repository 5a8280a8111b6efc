/*
 * Holds one sales line item as settable properties with no logic. It records where and when the
 * sale happened, the customer, item and clerk, and quantities in selling, pricing and stocking
 * units. It also carries several prices and the sales, returns, transfers and margin totals. Only
 * dwsi_reference_no is a non-nullable value type; every other number is int? or decimal?, so a
 * missing value stays null. The first six properties reappear with identical names and types in
 * dw_sls_item_dtl_EXT, which lets an extension row be matched to its detail row.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_sls_item_dtl
    {
        /// <summary>
        /// The date and time are held apart: the date as a NullableDateTime and the time as a
        /// string, with the hour and quarter hour repeated as int? further down.
        /// </summary>
        public NullableDateTime dwsi_transaction_date { get; set; }
        public string dwsi_transaction_time { get; set; }
        public string dwsi_store { get; set; }
        public string dwsi_transaction { get; set; }
        /// <summary>
        /// This is the only non-nullable value type in the class, so an instance never given a
        /// reference number reads 0 rather than null.
        /// </summary>
        public int dwsi_reference_no { get; set; }
        public string dwsi_tally_flag { get; set; }
        public string dwsi_customer { get; set; }
        public int? dwsi_job_number { get; set; }
        public string dwsi_item { get; set; }
        public string dwsi_department { get; set; }
        public string dwsi_class { get; set; }
        public string dwsi_fineline { get; set; }
        public string dwsi_clerk { get; set; }
        public int? dwsi_terminal { get; set; }
        public string dwsi_salesperson_no { get; set; }
        public int? dwsi_transaction_hour { get; set; }
        public int? dwsi_transaction_qtr_hour { get; set; }
        public string dwsi_vendor { get; set; }
        public string dwsi_sales_xaction_type { get; set; }
        public string dwsi_cash_xaction_flag { get; set; }
        public string dwsi_sales_item_type { get; set; }
        public string dwsi_slash_flag { get; set; }
        public string dwsi_taxable_flag { get; set; }
        public string dwsi_promo_discount { get; set; }
        /// <summary>
        /// Each of the three units of measure is a string code paired with a decimal? quantity
        /// below (selling, pricing, stocking); nothing here converts between them.
        /// </summary>
        public string dwsi_selling_u_m { get; set; }
        public string dwsi_pricing_u_m { get; set; }
        public string dwsi_stocking_u_m { get; set; }
        public string dwsi_record_special { get; set; }
        public string dwsi_pos_disc_flag { get; set; }
        public string dwsi_kit_record_flag { get; set; }
        public string dwsi_nif_item_flag { get; set; }
        public string dwsi_nif_sku_number { get; set; }
        public string dwsi_item_trade_discount_flag { get; set; }
        public string dwsi_item_terms_discount_flag { get; set; }
        public decimal? dwsi_d_p_percent_amt { get; set; }
        public decimal? dwsi_qty_selling_units { get; set; }
        public decimal? dwsi_qty_pricing_units { get; set; }
        public decimal? dwsi_qty_stocking_units { get; set; }
        /// <summary>
        /// The decimal placements are separate int? values and the two factors are decimal?. The
        /// class applies neither to the quantities or prices, so code that relies on them must
        /// apply them itself.
        /// </summary>
        public int? dwsi_decimal_placement { get; set; }
        public int? dwsi_alt_dec_place { get; set; }
        public int? dwsi_stk_dec_place { get; set; }
        public decimal? dwsi_alt_stk_factor { get; set; }
        public decimal? dwsi_price_stk_factor { get; set; }
        /// <summary>
        /// These six prices are all decimal?. A null price stays null rather than 0, and C# lifted
        /// arithmetic propagates it: 12.50m plus a null price gives null, not 12.50.
        /// </summary>
        public decimal? dwsi_retail_price { get; set; }
        public decimal? dwsi_list_price { get; set; }
        public decimal? dwsi_sugg_price { get; set; }
        public decimal? dwsi_cust_price { get; set; }
        public decimal? dwsi_original_selling_price { get; set; }
        public decimal? dwsi_actual_selling_price { get; set; }
        public decimal? dwsi_cost { get; set; }
        public decimal? dwsi_cost_pricing_units { get; set; }
        public decimal? dwsi_desired_gross_profit { get; set; }
        public decimal? dwsi_qty_tl2_header_sell_units { get; set; }
        public decimal? dwsi_tm_disc_price_var_amt { get; set; }
        /// <summary>
        /// The extensions and totals are stored values in their own right. Nothing computes
        /// dwsi_item_extension or dwsi_gross_margin from the quantities and prices, so changing one
        /// does not update the others.
        /// </summary>
        public decimal? dwsi_item_extension { get; set; }
        public decimal? dwsi_cost_extension { get; set; }
        /// <summary>
        /// From here to dwsi_core_units, amounts and unit counts come in pairs, all decimal?, such
        /// as dwsi_total_sales with dwsi_total_sales_units and dwsi_returns with dwsi_return_units.
        /// </summary>
        public decimal? dwsi_total_sales { get; set; }
        public decimal? dwsi_total_sales_units { get; set; }
        public decimal? dwsi_net_sales { get; set; }
        public decimal? dwsi_net_sales_units { get; set; }
        public decimal? dwsi_promo_sales { get; set; }
        public decimal? dwsi_promo_units { get; set; }
        public decimal? dwsi_not_in_file_sales { get; set; }
        public decimal? dwsi_not_in_file_units { get; set; }
        public decimal? dwsi_returns { get; set; }
        public decimal? dwsi_return_units { get; set; }
        public decimal? dwsi_defective_returns { get; set; }
        public decimal? dwsi_defective_units { get; set; }
        public decimal? dwsi_transfers { get; set; }
        public decimal? dwsi_transfer_units { get; set; }
        public decimal? dwsi_direct_ship_sales { get; set; }
        public decimal? dwsi_direct_ship_units { get; set; }
        public decimal? dwsi_buyout_sales { get; set; }
        public decimal? dwsi_buyout_units { get; set; }
        public decimal? dwsi_core_sales { get; set; }
        public decimal? dwsi_core_units { get; set; }
        public decimal? dwsi_gross_margin { get; set; }
        public string dwsi_special_xaction_type { get; set; }
        public string dwsi_directshipbuyoutflag { get; set; }
        /// <summary>
        /// This is a separate string from dwsi_tally_flag, which is one of the six properties
        /// shared with the extension class.
        /// </summary>
        public string dwsi_tally { get; set; }
        public int? dwsi_lumber_type { get; set; }
        public string dwsi_manual_cost_entered_flag { get; set; }
        public string dwsi_line_item_tax_code { get; set; }
        public string dwsi_core_flag { get; set; }
        public string dwsi_millwork_assembly_type { get; set; }
        public string dwsi_special_fee_flag { get; set; }
        public string dwsi_wholesale_ship_method { get; set; }
        public string dwsi_order_creation_clerk { get; set; }
        public string dwsi_description { get; set; }
        public string dwsi_user_code_1 { get; set; }
        public string dwsi_user_code_2 { get; set; }
        public string dwsi_user_code_3 { get; set; }
        public string dwsi_return_reason_code { get; set; }
        public string dwsi_special_item_type { get; set; }
        public string dwsi_line_item_tender_type { get; set; }
        /// <summary>
        /// This timestamp is an int?, not a date type, so comparing it with dwsi_transaction_date
        /// needs a conversion done elsewhere.
        /// </summary>
        public int? dwsi_realtime_timestamp { get; set; }
        public string dwsi_sales_rep { get; set; }
        public string dwsi_scanned_upc_code { get; set; }
        /// <summary>
        /// A second set of unit codes, quantities and price under the actual_ prefix sits beside
        /// the selling and pricing values above; both sets are stored, and neither is derived from
        /// the other.
        /// </summary>
        public string dwsi_actual_selling_um { get; set; }
        public string dwsi_actual_pricing_um { get; set; }
        public decimal? dwsi_actual_sell_qty { get; set; }
        public decimal? dwsi_actual_price_qty { get; set; }
        public decimal? dwsi_actual_price { get; set; }
        public decimal? dwsi_origorderqtysellunits { get; set; }
        /// <summary>
        /// Thirteen postcode strings follow, spelled without underscores after the dwsi_ prefix,
        /// unlike most names in this class.
        /// </summary>
        public string dwsi_postcodebackorder { get; set; }
        public string dwsi_postcodesellorcancel { get; set; }
        public string dwsi_postcodeunusual { get; set; }
        public string dwsi_postcodebuyout { get; set; }
        public string dwsi_postcodecredititem { get; set; }
        public string dwsi_postcodemerch { get; set; }
        public string dwsi_postcodecore { get; set; }
        public string dwsi_postcodecoreexchange { get; set; }
        public string dwsi_postcodetaxable { get; set; }
        public string dwsi_postcodenontaxable { get; set; }
        public string dwsi_postcodenondisc { get; set; }
        public string dwsi_postcodeinwarehousefg { get; set; }
        public string dwsi_postcodeinstorefg { get; set; }
        public int? dwsi_ord_srced_from_xfr_trx_no { get; set; }
        public string dwsi_howcorepostedfg { get; set; }
        public string dwsi_zerocostpostedfg { get; set; }
        public string dwsi_pricingsource { get; set; }
        /// <summary>
        /// The four adr_ad_ properties mix types. The store and transaction are strings, like
        /// dwsi_store and dwsi_transaction, while the reference and sequence numbers are int?,
        /// unlike the non-nullable dwsi_reference_no.
        /// </summary>
        public string dwsi_adr_ad_store_number { get; set; }
        public string dwsi_adr_ad_trx_number { get; set; }
        public int? dwsi_adr_ad_ref_number { get; set; }
        public int? dwsi_adr_ad_seq_number { get; set; }
        /// <summary>
        /// This order number is a string and its line number below is an int?, the same split as
        /// dwit2_po_document and dwit2_po_line_number in dw_itr2.
        /// </summary>
        public string dwsi_pu_d_pur_order_no { get; set; }
        public int? dwsi_pu_d_pur_ord_lne_no { get; set; }
        public string dwsi_addrskufg { get; set; }
    }
}
