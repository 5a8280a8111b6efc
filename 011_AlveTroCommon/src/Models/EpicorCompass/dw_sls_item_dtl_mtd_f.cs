/*
 * Declares a flat, mutable summary record whose members match dw_sls_item_dtl_mtd exactly in name,
 * type and order: fourteen descriptive fields followed by the nullable money, unit, margin and
 * count measures. It has no shared base with that class, so values cross between them only by
 * copying each property.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class dw_sls_item_dtl_mtd_f
{
    public NullableDateTime dwsm_date { get; set; }
    public string dwsm_store { get; set; }
    public string dwsm_customer { get; set; }
    public int? dwsm_job_number { get; set; }
    public string dwsm_department { get; set; }
    public string dwsm_class { get; set; }
    public string dwsm_fineline { get; set; }
    public string dwsm_clerk { get; set; }
    /// <summary>
    /// Terminal is the only descriptive field typed int?; the others are strings.
    /// </summary>
    public int? dwsm_terminal { get; set; }
    public string dwsm_salesperson_no { get; set; }
    public string dwsm_vendor { get; set; }
    public string dwsm_sales_xaction_type { get; set; }
    public string dwsm_sales_item_type { get; set; }
    /// <summary>
    /// The taxable flag is a string, so any test against it compares text.
    /// </summary>
    public string dwsm_taxable_flag { get; set; }
    /// <summary>
    /// These nullable measures stay null when unset, and null carries through sums, so 7.50m + null
    /// gives null.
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
    /// Margin is stored, not calculated here, so nothing keeps it in line with the extensions.
    /// </summary>
    public decimal? dwsm_gross_margin { get; set; }
    public int? dwsm_transactions { get; set; }
}
