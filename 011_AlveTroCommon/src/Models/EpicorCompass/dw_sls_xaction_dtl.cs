/*
 * Holds one sales transaction row as a settable property bag with no logic. It carries the date
 * and time, store, transaction and terminal keys, customer and staff fields, text flags and codes,
 * and invoice, discount, tax and tender amounts. It also holds ship-to and customer address text,
 * card and order references, and further flags. Every numeric field is nullable and the date
 * fields use NullableDateTime, so any property may be absent. The time is a string kept apart from
 * the date, and nothing here keeps related fields consistent with each other.
 */
namespace AlveTro.Common.Models.EpicorCompass;

using AlveTro.Models.EpicorCompass;

public class dw_sls_xaction_dtl {
    public NullableDateTime dwsx_transaction_date { get; set; }
        
    public string dwsx_transaction_time { get; set; }
        
    public string dwsx_store { get; set; }
        
    /// <summary>
    /// dwsx_transaction is a string while dwsx_terminal is int?, so a key built by concatenating
    /// them mixes text and nullable numbers; concatenating a null terminal gives an empty segment
    /// rather than throwing, for example "01" + "-" + (int?)null gives "01-".
    /// </summary>
    public string dwsx_transaction { get; set; }
        
    public int? dwsx_terminal { get; set; }
        
    public string dwsx_customer { get; set; }
        
    public int? dwsx_job_number { get; set; }
        
    public string dwsx_clerk { get; set; }
        
    public string dwsx_salesperson_no { get; set; }
        
    /// <summary>
    /// dwsx_transaction_hour and dwsx_transaction_qtr_hour are stored values, not derived from
    /// dwsx_transaction_time, so editing the time string leaves them unchanged.
    /// </summary>
    public int? dwsx_transaction_hour { get; set; }
        
    public int? dwsx_transaction_qtr_hour { get; set; }
        
    public string dwsx_hhc_id_number { get; set; }
        
    public string dwsx_sales_xaction_type { get; set; }
        
    /// <summary>
    /// Flags such as dwsx_cash_xaction_flag are strings, not bool, so each consumer has to compare
    /// against the exact text stored, and null is a separate state from every value.
    /// </summary>
    public string dwsx_cash_xaction_flag { get; set; }
        
    public string dwsx_cust_phone_number { get; set; }
        
    public string dwsx_tax_code_used { get; set; }
        
    public string dwsx_tm_due_days { get; set; }
        
    public string dwsx_journal_number { get; set; }
        
    public string dwsx_invoice_number { get; set; }
        
    /// <summary>
    /// dwsx_invoice_total is held alongside the gross, discount and tax amounts and is not computed
    /// from them, so it can differ from their sum.
    /// </summary>
    public decimal? dwsx_invoice_total { get; set; }
        
    public decimal? dwsx_gross_dollars { get; set; }
        
    public decimal? dwsx_total_at_cost { get; set; }
        
    public decimal? dwsx_terms_disc_taxable { get; set; }
        
    public decimal? dwsx_terms_disc_non_tax { get; set; }
        
    public decimal? dwsx_terms_non_disc_tax { get; set; }
        
    public decimal? dwsx_terms_no_disc_no_tax { get; set; }
        
    public decimal? dwsx_trade_disc_taxable { get; set; }
        
    public decimal? dwsx_trade_disc_non_tax { get; set; }
        
    public decimal? dwsx_trade_terms_disc_taxable { get; set; }
        
    public decimal? dwsx_trade_terms_disc_non_tax { get; set; }
        
    public decimal? dwsx_tm_disc_price_var_tax_amt { get; set; }
        
    public decimal? dwsx_tm_dsc_prc_var_nontax_amt { get; set; }
        
    public decimal? dwsx_deposits_now_sales { get; set; }
        
    /// <summary>
    /// dwsx_sale_trade_disc_pct and dwsx_sale_terms_disc_pct are stored apart from the matching
    /// discount amounts, and the class does not convert between them or fix whether a percent is
    /// written as 2 or 0.02.
    /// </summary>
    public decimal? dwsx_sale_trade_disc_pct { get; set; }
        
    public decimal? dwsx_trade_roa_discount { get; set; }
        
    public decimal? dwsx_sale_terms_discount { get; set; }
        
    public decimal? dwsx_sale_terms_disc_pct { get; set; }
        
    public string dwsx_sale_cash_disc_taken { get; set; }
        
    public decimal? dwsx_sales_tax { get; set; }
        
    /// <summary>
    /// The four named tender amounts and dwsx_change_given are independent decimal? fields, so
    /// netting tender against change needs each one coalesced, because one null makes a lifted sum
    /// null.
    /// </summary>
    public decimal? dwsx_cash_tendered { get; set; }
        
    public decimal? dwsx_check_tendered { get; set; }
        
    public decimal? dwsx_bankcard_tendered { get; set; }
        
    public decimal? dwsx_charge_tendered { get; set; }
        
    public decimal? dwsx_change_given { get; set; }
        
    public string dwsx_terms_code { get; set; }
        
    public string dwsx_pricing_ind { get; set; }
        
    public decimal? dwsx_pricing_percent { get; set; }
        
    /// <summary>
    /// Alternate tenders 1 to 6 are declared here while 7, 8, 9 and a come near the end of the
    /// class, so changes to the tender set must cover both places; the tenth is suffixed a, not 10.
    /// </summary>
    public decimal? dwsx_alternate_tender_1_amt { get; set; }
        
    public decimal? dwsx_alternate_tender_2_amt { get; set; }
        
    public decimal? dwsx_alternate_tender_3_amt { get; set; }
        
    public decimal? dwsx_alternate_tender_4_amt { get; set; }
        
    public decimal? dwsx_alternate_tender_5_amt { get; set; }
        
    public decimal? dwsx_alternate_tender_6_amt { get; set; }
        
    public string dwsx_customer_code_1 { get; set; }
        
    public string dwsx_customer_code_2 { get; set; }
        
    public string dwsx_customer_code_3 { get; set; }
        
    public string dwsx_customer_code_4 { get; set; }
        
    public string dwsx_transaction_code_1 { get; set; }
        
    public string dwsx_transaction_code_2 { get; set; }
        
    public string dwsx_transaction_code_3 { get; set; }
        
    public string dwsx_transaction_code_4 { get; set; }
        
    public string dwsx_xaction_origination_flag { get; set; }
        
    public string dwsx_order_creation_clerk { get; set; }
        
    public string dwsx_secondary_salesperson { get; set; }
        
    /// <summary>
    /// dwsx_ship_to_number is int? and separate from the ship-to name and address strings, and
    /// nothing links the number to that text, so changing one leaves the other as it was.
    /// </summary>
    public int? dwsx_ship_to_number { get; set; }
        
    /// <summary>
    /// dwsx_realtime_timestamp is an int?, not a date type, and no member converts it.
    /// </summary>
    public int? dwsx_realtime_timestamp { get; set; }
        
    public string dwsx_resale_number { get; set; }
        
    public string dwsx_reference { get; set; }
        
    /// <summary>
    /// dwsx_check_number is numeric while the bankcard and purchase order numbers are strings, so
    /// only the string fields keep leading zeros; a check number of 00123 is held as 123.
    /// </summary>
    public int? dwsx_check_number { get; set; }
        
    public string dwsx_bankcard_number { get; set; }
        
    public string dwsx_purchase_order_number { get; set; }
        
    public string dwsx_order_est_id { get; set; }
        
    public int? dwsx_estimate_number { get; set; }
        
    public int? dwsx_order_number { get; set; }
        
    public string dwsx_completion_flag { get; set; }
        
    public string dwsx_spec_ord_vend { get; set; }
        
    public int? dwsx_oh_no_backord_items { get; set; }
        
    public string dwsx_ship_to_name { get; set; }
        
    public string dwsx_ship_to_addr_1 { get; set; }
        
    public string dwsx_ship_to_addr_2 { get; set; }
        
    public string dwsx_ship_to_city { get; set; }
        
    public string dwsx_ship_to_state { get; set; }
        
    /// <summary>
    /// The postal code is split between the dwsx_ship_to_zip_5 and dwsx_ship_to_zip_4 strings, so
    /// joining them needs a check on a null or empty second part to avoid a trailing separator.
    /// </summary>
    public string dwsx_ship_to_zip_5 { get; set; }
        
    public string dwsx_ship_to_zip_4 { get; set; }
        
    public string dwsx_instructions_1 { get; set; }
        
    public string dwsx_instructions_2 { get; set; }
        
    public string dwsx_authorized_chrg_cust { get; set; }
        
    public string dwsx_bankcard_auth_code { get; set; }
        
    /// <summary>
    /// Card expiry is held as separate int? month and year fields with no range checks, so a month
    /// of 13 or a null year is accepted.
    /// </summary>
    public int? dwsx_bankcard_expir_month { get; set; }
        
    public int? dwsx_bankcard_expir_year { get; set; }
        
    public string dwsx_shptoinvoicetofg { get; set; }
        
    public string dwsx_documentimagingguid { get; set; }
        
    public string dwsx_shipmethod { get; set; }
        
    public string dwsx_invoicedfrombatchinvfg { get; set; }
        
    public string dwsx_trxreversaloccurredfg { get; set; }
        
    public string dwsx_sales_rep { get; set; }
        
    public string dwsx_service_order_trx_fg { get; set; }
        
    public string dwsx_customer_name { get; set; }
        
    public string dwsx_customer_addr_1 { get; set; }
        
    public string dwsx_customer_addr_2 { get; set; }
        
    public string dwsx_customer_addr_3 { get; set; }
        
    public decimal? dwsx_alternate_tender_7_amt { get; set; }
        
    public decimal? dwsx_alternate_tender_8_amt { get; set; }
        
    public decimal? dwsx_alternate_tender_9_amt { get; set; }
        
    public decimal? dwsx_alternate_tender_a_amt { get; set; }
        
    /// <summary>
    /// dwsx_expiration_date is a NullableDateTime held apart from the month and year integers
    /// above, and the class does not keep the two forms in step.
    /// </summary>
    public NullableDateTime dwsx_expiration_date { get; set; }
        
    public string dwsx_pcl_card_type { get; set; }
        
    public string dwsx_mult_bcard_gcards_takenfg { get; set; }
        
    public string dwsx_trd_disc_gc_giveaway_fg { get; set; }
        
    public string dwsx_aeroplan_miles_trx_fg { get; set; }
}
