/*
 * Declares a flat, mutable summary record made of descriptive fields (date, store, customer, job,
 * department, class, fineline, clerk, terminal, salesperson, vendor, transaction and item type
 * codes, and a taxable flag), then money and unit measures and a transaction count. Every numeric
 * member is nullable, so a missing figure stays null instead of reading as zero.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class dw_sls_item_dtl_mtd
{
    public NullableDateTime dwsm_date { get; set; }
    public string dwsm_store { get; set; }
    public string dwsm_customer { get; set; }
    public int? dwsm_job_number { get; set; }
    public string dwsm_department { get; set; }
    public string dwsm_class { get; set; }
    public string dwsm_fineline { get; set; }
    public string dwsm_clerk { get; set; }
    public int? dwsm_terminal { get; set; }
    public string dwsm_salesperson_no { get; set; }
    public string dwsm_vendor { get; set; }
    public string dwsm_sales_xaction_type { get; set; }
    public string dwsm_sales_item_type { get; set; }
    public string dwsm_taxable_flag { get; set; }
    /// <summary>
    /// From here on the measures mostly come in pairs, a money amount followed by its units, and
    /// the other item-detail summary classes in this folder declare these same members in the same
    /// order.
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
    /// Gross margin is a stored value, not worked out from the item and cost extensions, so nothing
    /// keeps it consistent with them.
    /// </summary>
    public decimal? dwsm_gross_margin { get; set; }
    /// <summary>
    /// The transaction count is the one integer measure; every other measure is decimal?.
    /// </summary>
    public int? dwsm_transactions { get; set; }
}
