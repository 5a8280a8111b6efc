/*
 * Declares a flat, mutable summary record whose members match dw_sls_item_dtl_mtd_cs one for one
 * in name, type and order. It has no methods or checks, and since it is a separate type with no
 * shared base, values move between the two only by copying each property.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class dw_sls_item_dtl_mtd_cs_f
{
    public NullableDateTime dwsm_date { get; set; }
    public string dwsm_store { get; set; }
    public string dwsm_customer { get; set; }
    public int? dwsm_job_number { get; set; }
    public string dwsm_clerk { get; set; }
    public string dwsm_salesperson_no { get; set; }
    public string dwsm_sales_xaction_type { get; set; }
    public string dwsm_taxable_flag { get; set; }
    /// <summary>
    /// Adding any nullable measure to a null one gives null, so 10m + null is null; code that
    /// totals these values has to treat nulls itself.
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
    /// This margin is stored, not derived, so it can differ from item extension minus cost
    /// extension.
    /// </summary>
    public decimal? dwsm_gross_margin { get; set; }
    /// <summary>
    /// A new instance leaves this null, not 0, which lets an unset count be told apart from zero
    /// transactions.
    /// </summary>
    public int? dwsm_transactions { get; set; }
}
