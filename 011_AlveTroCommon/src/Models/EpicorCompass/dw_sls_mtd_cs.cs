/*
 * Declares a flat, mutable record of sales totals with the members of dw_sls_mtd plus a customer
 * and a job number placed between terminal and clerk. The remaining members match that class in
 * name, type and order. There is no shared base, so moving data between the two means copying each
 * property.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class dw_sls_mtd_cs
{
    public NullableDateTime dwsm_date { get; set; }
    public string dwsm_store { get; set; }
    public int? dwsm_terminal { get; set; }
    /// <summary>
    /// Customer is a string that defaults to null, and job number is int?, so both can be left
    /// unset.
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
    /// The ten alternate tender slots run 1 through 9 and then a, each its own nullable property.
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
    /// Totals are stored values, not computed from the tenders or discounts, so they can disagree
    /// with them.
    /// </summary>
    public decimal? dwsm_invoice_total { get; set; }
    public decimal? dwsm_gross_dollars { get; set; }
    public decimal? dwsm_total_at_cost { get; set; }
    /// <summary>
    /// Taxable and non-taxable discount parts are kept in separate members, and adding a pair where
    /// either part is null gives null, for example 2m + null is null.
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
    /// <summary>
    /// Sales tax is stored on its own, and nothing here ties it to the tax code or to the taxable
    /// amounts.
    /// </summary>
    public decimal? dwsm_sales_tax { get; set; }
    /// <summary>
    /// The transaction count is int?, so null means not set, not zero.
    /// </summary>
    public int? dwsm_transactions { get; set; }
}
