/*
 * Holds one salesperson record: number, name and territory strings, then sales, cost and
 * transaction-count totals under three prefixes, all typed decimal?.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SL
{
    public string sl_salesperson_no { get; set; }
    public string sl_salesperson_name { get; set; }
    public string sl_territory { get; set; }
    public decimal? sl_ptd_sales_dollars { get; set; }
    public decimal? sl_ptd_cost_dollars { get; set; }
    /// <summary>
    /// Transaction counts are decimal?, not integers; cost subtracted from sales is null if either
    /// side is null.
    /// </summary>
    public decimal? sl_ptd_number_of_trx { get; set; }
    public decimal? sl_ytd_sales_dollars { get; set; }
    public decimal? sl_ytd_cost_dollars { get; set; }
    public decimal? sl_ytd_number_of_trx { get; set; }
    public decimal? sl_lyr_sales_dollars { get; set; }
    public decimal? sl_lyr_cost_dollars { get; set; }
    public decimal? sl_lyr_number_of_trx { get; set; }
    public NullableDateTime sl_db_update_datetime { get; set; }
}
