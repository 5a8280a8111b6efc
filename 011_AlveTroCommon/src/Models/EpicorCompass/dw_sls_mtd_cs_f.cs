/*
 * Holds one row of sales totals as a settable property bag with no behavior. It carries a date,
 * text and nullable integer keys for store, terminal, customer, job, clerk and salesperson, and
 * text codes for transaction type, tax, terms and pricing. It also carries nullable decimal
 * amounts for tenders, totals, discounts, deposits and tax, and an integer count. Every
 * value-typed property is nullable and none has a default or validation, so a consumer must treat
 * any field as possibly absent.
 */
namespace AlveTro.Common.Models.EpicorCompass;

using AlveTro.Models.EpicorCompass;

public class dw_sls_mtd_cs_f {
    /// <summary>
    /// NullableDateTime is a type from AlveTro.Models.EpicorCompass, which is why that
    /// namespace is imported here.
    /// </summary>
    public NullableDateTime dwsm_date { get; set; }
        
    /// <summary>
    /// String properties have no initializer, so a new instance leaves them null rather than empty,
    /// and code reading dwsm_store has to check for null.
    /// </summary>
    public string dwsm_store { get; set; }
        
    public int? dwsm_terminal { get; set; }
        
    /// <summary>
    /// dwsm_customer and dwsm_job_number are the only two properties this class has beyond
    /// dw_sls_mtd_f, which otherwise carries the same names and types, so code copying between the
    /// two must drop or supply these.
    /// </summary>
    public string dwsm_customer { get; set; }
        
    public int? dwsm_job_number { get; set; }
        
    public string dwsm_clerk { get; set; }
        
    public string dwsm_salesperson_no { get; set; }
        
    public string dwsm_sales_xaction_type { get; set; }
        
    public string dwsm_tax_code_used { get; set; }
        
    public string dwsm_terms_code { get; set; }
        
    public string dwsm_pricing_ind { get; set; }
        
    /// <summary>
    /// The ten alternate tender amounts are numbered 1 through 9 and then a, so code that builds a
    /// property name from an index must handle the tenth case as a, not 10.
    /// </summary>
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
    /// Amounts are decimal? and not decimal, so summing them with + gives null as soon as any
    /// operand is null; for example 5.00 + null is null, so totals need ?? 0 or GetValueOrDefault
    /// on each term.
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
        
    /// <summary>
    /// dwsm_transactions is int? while amounts are decimal?, so dividing an amount by it gives a
    /// decimal? that is null when the count is null, and a count of 0 makes decimal division throw
    /// DivideByZeroException.
    /// </summary>
    public int? dwsm_transactions { get; set; }
}
