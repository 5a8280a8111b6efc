/*
 * Declares a flat, mutable summary record keyed only by date, store, department, class, fineline
 * and vendor, with the same money and unit measures as the other item-detail summaries. Customer,
 * job, clerk, terminal, salesperson, transaction type, item type and taxable fields are absent,
 * and every measure is nullable.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class dw_sls_item_dtl_mtd_dcf
{
    public NullableDateTime dwsm_date { get; set; }
    public string dwsm_store { get; set; }
    /// <summary>
    /// Department, class and fineline are held as separate strings, and nothing here checks that
    /// they fit together.
    /// </summary>
    public string dwsm_department { get; set; }
    public string dwsm_class { get; set; }
    public string dwsm_fineline { get; set; }
    public string dwsm_vendor { get; set; }
    /// <summary>
    /// The measures below match those of dw_sls_item_dtl_mtd in name, type and order.
    /// </summary>
    public decimal? dwsm_qty_selling_units { get; set; }
    public decimal? dwsm_item_extension { get; set; }
    public decimal? dwsm_cost_extension { get; set; }
    public decimal? dwsm_total_sales { get; set; }
    public decimal? dwsm_total_sales_units { get; set; }
    public decimal? dwsm_net_sales { get; set; }
    public decimal? dwsm_net_sales_units { get; set; }
    public decimal? dwsm_promo_sales { get; set; }
    public decimal? dwsm_promo_units { get; set; }
    public decimal? dwsm_not_in_file_sales { get; set; }
    public decimal? dwsm_not_in_file_units { get; set; }
    public decimal? dwsm_returns { get; set; }
    public decimal? dwsm_return_units { get; set; }
    public decimal? dwsm_defective_returns { get; set; }
    public decimal? dwsm_defective_units { get; set; }
    public decimal? dwsm_transfers { get; set; }
    public decimal? dwsm_transfer_units { get; set; }
    public decimal? dwsm_direct_ship_sales { get; set; }
    public decimal? dwsm_direct_ship_units { get; set; }
    public decimal? dwsm_buyout_sales { get; set; }
    public decimal? dwsm_buyout_units { get; set; }
    public decimal? dwsm_core_sales { get; set; }
    public decimal? dwsm_core_units { get; set; }
    /// <summary>
    /// Gross margin is stored as given and is not computed from the extensions above.
    /// </summary>
    public decimal? dwsm_gross_margin { get; set; }
    public int? dwsm_transactions { get; set; }
}
