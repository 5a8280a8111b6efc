/*
 * Holds one TVP record carrying tvp_item and tvp_store, both string?, with a price, four cost
 * tiers and several retail price levels. Most prices are decimal? and most dates use the project
 * type NullableDateTime, so each value can be absent independently of the others.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class TVP
{
    public string? tvp_item { get; set; }
    public string? tvp_store { get; set; }
    public decimal? tvp_price { get; set; }
    public NullableDateTime tvp_variable_retail_date { get; set; }
    /// <summary>
    /// Tiers 1 to 4 each repeat the same seven properties: a cost, its date and a quantity, a
    /// second set with the _ds_ infix, and a UPC string; there is no tier collection, so code
    /// handling every tier must address each numbered property.
    /// </summary>
    public decimal? tvp_tier1_cost { get; set; }
    public NullableDateTime tvp_tier1_cost_date { get; set; }
    /// <summary>
    /// Tier quantities are int?, so only whole quantities fit and null stays distinct from 0.
    /// </summary>
    public int? tvp_tier1_qty { get; set; }
    public decimal? tvp_tier1_ds_cost { get; set; }
    public NullableDateTime tvp_tier1_ds_cost_date { get; set; }
    public int? tvp_tier1_ds_qty { get; set; }
    public string? tvp_tier1_upc { get; set; }
    public decimal? tvp_tier2_cost { get; set; }
    public NullableDateTime tvp_tier2_cost_date { get; set; }
    public int? tvp_tier2_qty { get; set; }
    public decimal? tvp_tier2_ds_cost { get; set; }
    public NullableDateTime tvp_tier2_ds_cost_date { get; set; }
    public int? tvp_tier2_ds_qty { get; set; }
    public string? tvp_tier2_upc { get; set; }
    public decimal? tvp_tier3_cost { get; set; }
    public NullableDateTime tvp_tier3_cost_date { get; set; }
    public int? tvp_tier3_qty { get; set; }
    public decimal? tvp_tier3_ds_cost { get; set; }
    public NullableDateTime tvp_tier3_ds_cost_date { get; set; }
    public int? tvp_tier3_ds_qty { get; set; }
    public string? tvp_tier3_upc { get; set; }
    public decimal? tvp_tier4_cost { get; set; }
    public NullableDateTime tvp_tier4_cost_date { get; set; }
    public int? tvp_tier4_qty { get; set; }
    public decimal? tvp_tier4_ds_cost { get; set; }
    public NullableDateTime tvp_tier4_ds_cost_date { get; set; }
    public int? tvp_tier4_ds_qty { get; set; }
    public string? tvp_tier4_upc { get; set; }
    public string? tvp_pricing_method { get; set; }
    public string? tvp_updated_by_tier_flag { get; set; }
    public NullableDateTime tvp_date_added { get; set; }
    public NullableDateTime tvp_date_updated { get; set; }
    public decimal? tvp_rpe_lvl1_retail_price { get; set; }
    public NullableDateTime tvp_rpe_lvl1_retail_date { get; set; }
    public decimal? tvp_rpe_lvl2_retail_price { get; set; }
    public NullableDateTime tvp_rpe_lvl2_retail_date { get; set; }
    /// <summary>
    /// Whole and fractional variable retail each pair a price with its own unit string and date,
    /// and the class does no unit conversion between them.
    /// </summary>
    public decimal? tvp_whole_var_retail_price { get; set; }
    public string? tvp_whole_var_retail_uom { get; set; }
    public NullableDateTime tvp_whole_var_retail_date { get; set; }
    public decimal? tvp_fract_var_retail_price { get; set; }
    public string? tvp_fract_var_retail_uom { get; set; }
    public NullableDateTime tvp_fract_var_retail_date { get; set; }
    public string? tvp_catalog_sku { get; set; }
    public NullableDateTime tvp_db_update_datetime { get; set; }
}
