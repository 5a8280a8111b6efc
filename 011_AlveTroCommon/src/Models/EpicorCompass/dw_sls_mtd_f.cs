/*
 * Holds one row of sales totals as an inert settable property bag: a date, store and terminal,
 * clerk and salesperson, text codes, ten alternate tender amounts, invoice, gross, cost, discount,
 * deposit and tax amounts, and an integer count. It matches dw_sls_mtd_cs_f field for field except
 * that it has no customer or job number, so its rows carry no values for splitting by those keys.
 */
namespace AlveTro.Common.Models.EpicorCompass;

using AlveTro.Models.EpicorCompass;

public class dw_sls_mtd_f {
    /// <summary>
    /// dwsm_date is a NullableDateTime rather than DateTime?, so it does not get the lifted
    /// operators of DateTime?, and comparisons depend on the members NullableDateTime itself
    /// defines.
    /// </summary>
    public NullableDateTime dwsm_date { get; set; }
        
    public string dwsm_store { get; set; }
        
    /// <summary>
    /// dwsm_terminal is int? here while dw_terminal.dwt_number is a plain int, so comparing the two
    /// with == returns false whenever this side is null.
    /// </summary>
    public int? dwsm_terminal { get; set; }
        
    public string dwsm_clerk { get; set; }
        
    public string dwsm_salesperson_no { get; set; }
        
    public string dwsm_sales_xaction_type { get; set; }
        
    public string dwsm_tax_code_used { get; set; }
        
    public string dwsm_terms_code { get; set; }
        
    public string dwsm_pricing_ind { get; set; }
        
    public decimal? dwsm_alternate_tender_1_amt { get; set; }
        
    public decimal? dwsm_alternate_tender_2_amt { get; set; }
        
    public decimal? dwsm_alternate_tender_3_amt { get; set; }
        
    public decimal? dwsm_alternate_tender_4_amt { get; set; }
        
    public decimal? dwsm_alternate_tender_5_amt { get; set; }
        
    public decimal? dwsm_alternate_tender_6_amt { get; set; }
        
    public decimal? dwsm_alternate_tender_7_amt { get; set; }
        
    public decimal? dwsm_alternate_tender_8_amt { get; set; }
        
    public decimal? dwsm_alternate_tender_9_amt { get; set; }
        
    public decimal? dwsm_alternate_tender_a_amt { get; set; }
        
    /// <summary>
    /// No property is computed from another, so setting dwsm_gross_dollars or any discount field
    /// leaves dwsm_invoice_total unchanged, and the stored totals can disagree with their parts.
    /// </summary>
    public decimal? dwsm_invoice_total { get; set; }
        
    public decimal? dwsm_gross_dollars { get; set; }
        
    public decimal? dwsm_total_at_cost { get; set; }
        
    public decimal? dwsm_terms_disc_taxable { get; set; }
        
    public decimal? dwsm_terms_disc_non_tax { get; set; }
        
    public decimal? dwsm_terms_non_disc_tax { get; set; }
        
    public decimal? dwsm_terms_no_disc_no_tax { get; set; }
        
    public decimal? dwsm_trade_disc_taxable { get; set; }
        
    public decimal? dwsm_trade_disc_non_tax { get; set; }
        
    public decimal? dwsm_trade_terms_disc_taxable { get; set; }
        
    public decimal? dwsm_trade_terms_disc_non_tax { get; set; }
        
    public decimal? dwsm_tm_disc_price_var_tax_amt { get; set; }
        
    public decimal? dwsm_tm_dsc_prc_var_nontax_amt { get; set; }
        
    public decimal? dwsm_deposits_now_sales { get; set; }
        
    public decimal? dwsm_trade_roa_discount { get; set; }
        
    public decimal? dwsm_sale_terms_discount { get; set; }
        
    public decimal? dwsm_sales_tax { get; set; }
        
    public int? dwsm_transactions { get; set; }
}
