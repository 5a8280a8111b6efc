/*
 * Declares a flat, mutable record of sales totals for a date, store, terminal, clerk, salesperson
 * and transaction type. It holds tax, terms and pricing codes, ten alternate tender amounts,
 * invoice, gross and cost totals, a set of terms and trade discount amounts split by taxable and
 * non-taxable, deposits, sales tax and a transaction count. Every numeric member is nullable, and
 * there are no methods or checks.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class dw_sls_mtd
{
    public NullableDateTime dwsm_date { get; set; }
    public string dwsm_store { get; set; }
    public int? dwsm_terminal { get; set; }
    public string dwsm_clerk { get; set; }
    public string dwsm_salesperson_no { get; set; }
    public string dwsm_sales_xaction_type { get; set; }
    /// <summary>
    /// Tax, terms and pricing codes are plain strings, and nothing here checks them against any
    /// list of values.
    /// </summary>
    public string dwsm_tax_code_used { get; set; }
    public string dwsm_terms_code { get; set; }
    public string dwsm_pricing_ind { get; set; }
    /// <summary>
    /// There are ten alternate tender slots, suffixed 1 through 9 and then a, each a separate
    /// property with no indexed access.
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
    /// Invoice, gross and cost totals are stored as given, and nothing here ties them to the tender
    /// amounts or to each other.
    /// </summary>
    public decimal? dwsm_invoice_total { get; set; }
    public decimal? dwsm_gross_dollars { get; set; }
    public decimal? dwsm_total_at_cost { get; set; }
    /// <summary>
    /// Discount amounts are split into taxable and non-taxable members, so a full discount figure
    /// means adding the matching pair, and a null in either makes the lifted sum null.
    /// </summary>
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
    /// The count is int? and stays null until assigned.
    /// </summary>
    public int? dwsm_transactions { get; set; }
}
