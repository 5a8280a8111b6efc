/*
 * Carries one DE record as a plain mutable object with no methods, constructor or validation, so
 * callers set and read every value directly through public auto-properties. Text values are
 * string?, amounts are decimal?, and counts and codes are int?. One update stamp uses
 * NullableDateTime, so each value can be absent. A new instance holds null in every string?,
 * decimal? and int? property because none has an initializer. Most of the class is six runs of
 * twenty-five numbered period properties, which callers reach by name rather than by index.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// No key is enforced: two instances with the same de_store_number and de_department are
    /// unrelated objects. Equality is by reference because the class overrides neither Equals nor
    /// GetHashCode.
    /// </summary>
    public class DE
    {
        /// <summary>
        /// de_store_number and de_department are strings, so values such as "01" and "1" stay
        /// distinct; DE_EXT declares properties with these same two names.
        /// </summary>
        public string? de_store_number { get; set; }
        public string? de_department { get; set; }
        public string? de_dept_name { get; set; }
        /// <summary>
        /// Stored as given with no range check; nothing here derives it from the period sales cost
        /// and price figures below.
        /// </summary>
        public decimal? de_std_gross_profit { get; set; }
        public string? de_sub_acct_no { get; set; }
        public string? de_pos_sub_acct_no { get; set; }
        /// <summary>
        /// Flags such as de_non_merchandise_flag are held as string?, not bool, so any text is
        /// accepted and callers must compare against the exact characters they expect.
        /// </summary>
        public string? de_non_merchandise_flag { get; set; }
        /// <summary>
        /// de_last_update is an int?, separate from the NullableDateTime de_db_update_datetime at
        /// the end; nothing here keeps the two in step.
        /// </summary>
        public int? de_last_update { get; set; }
        /// <summary>
        /// This starts the first of six blocks of 25 decimal? properties, suffixed _1 through _25
        /// with no _0. Period n of a block is the property ending in _n, so period 3 of sales cost
        /// is de_sales_cost_period_3. There is no array or indexer, so a loop over periods must
        /// name each property or use reflection.
        /// </summary>
        public decimal? de_sales_cost_period_1 { get; set; }
        public decimal? de_sales_cost_period_2 { get; set; }
        public decimal? de_sales_cost_period_3 { get; set; }
        public decimal? de_sales_cost_period_4 { get; set; }
        public decimal? de_sales_cost_period_5 { get; set; }
        public decimal? de_sales_cost_period_6 { get; set; }
        public decimal? de_sales_cost_period_7 { get; set; }
        public decimal? de_sales_cost_period_8 { get; set; }
        public decimal? de_sales_cost_period_9 { get; set; }
        public decimal? de_sales_cost_period_10 { get; set; }
        public decimal? de_sales_cost_period_11 { get; set; }
        public decimal? de_sales_cost_period_12 { get; set; }
        public decimal? de_sales_cost_period_13 { get; set; }
        public decimal? de_sales_cost_period_14 { get; set; }
        public decimal? de_sales_cost_period_15 { get; set; }
        public decimal? de_sales_cost_period_16 { get; set; }
        public decimal? de_sales_cost_period_17 { get; set; }
        public decimal? de_sales_cost_period_18 { get; set; }
        public decimal? de_sales_cost_period_19 { get; set; }
        public decimal? de_sales_cost_period_20 { get; set; }
        public decimal? de_sales_cost_period_21 { get; set; }
        public decimal? de_sales_cost_period_22 { get; set; }
        public decimal? de_sales_cost_period_23 { get; set; }
        public decimal? de_sales_cost_period_24 { get; set; }
        public decimal? de_sales_cost_period_25 { get; set; }
        /// <summary>
        /// Sales price periods line up with the sales cost periods above by suffix only. A cost of
        /// 60 in de_sales_cost_period_4 and a price of 100 in de_sales_price_period_4 sit in
        /// separate properties, and no margin of 40 is stored or computed.
        /// </summary>
        public decimal? de_sales_price_period_1 { get; set; }
        public decimal? de_sales_price_period_2 { get; set; }
        public decimal? de_sales_price_period_3 { get; set; }
        public decimal? de_sales_price_period_4 { get; set; }
        public decimal? de_sales_price_period_5 { get; set; }
        public decimal? de_sales_price_period_6 { get; set; }
        public decimal? de_sales_price_period_7 { get; set; }
        public decimal? de_sales_price_period_8 { get; set; }
        public decimal? de_sales_price_period_9 { get; set; }
        public decimal? de_sales_price_period_10 { get; set; }
        public decimal? de_sales_price_period_11 { get; set; }
        public decimal? de_sales_price_period_12 { get; set; }
        public decimal? de_sales_price_period_13 { get; set; }
        public decimal? de_sales_price_period_14 { get; set; }
        public decimal? de_sales_price_period_15 { get; set; }
        public decimal? de_sales_price_period_16 { get; set; }
        public decimal? de_sales_price_period_17 { get; set; }
        public decimal? de_sales_price_period_18 { get; set; }
        public decimal? de_sales_price_period_19 { get; set; }
        public decimal? de_sales_price_period_20 { get; set; }
        public decimal? de_sales_price_period_21 { get; set; }
        public decimal? de_sales_price_period_22 { get; set; }
        public decimal? de_sales_price_period_23 { get; set; }
        public decimal? de_sales_price_period_24 { get; set; }
        public decimal? de_sales_price_period_25 { get; set; }
        /// <summary>
        /// Budget figures use the same _1 to _25 scheme; a null budget and a zero budget are
        /// different states, and nothing here turns one into the other.
        /// </summary>
        public decimal? de_sales_budget_period_1 { get; set; }
        public decimal? de_sales_budget_period_2 { get; set; }
        public decimal? de_sales_budget_period_3 { get; set; }
        public decimal? de_sales_budget_period_4 { get; set; }
        public decimal? de_sales_budget_period_5 { get; set; }
        public decimal? de_sales_budget_period_6 { get; set; }
        public decimal? de_sales_budget_period_7 { get; set; }
        public decimal? de_sales_budget_period_8 { get; set; }
        public decimal? de_sales_budget_period_9 { get; set; }
        public decimal? de_sales_budget_period_10 { get; set; }
        public decimal? de_sales_budget_period_11 { get; set; }
        public decimal? de_sales_budget_period_12 { get; set; }
        public decimal? de_sales_budget_period_13 { get; set; }
        public decimal? de_sales_budget_period_14 { get; set; }
        public decimal? de_sales_budget_period_15 { get; set; }
        public decimal? de_sales_budget_period_16 { get; set; }
        public decimal? de_sales_budget_period_17 { get; set; }
        public decimal? de_sales_budget_period_18 { get; set; }
        public decimal? de_sales_budget_period_19 { get; set; }
        public decimal? de_sales_budget_period_20 { get; set; }
        public decimal? de_sales_budget_period_21 { get; set; }
        public decimal? de_sales_budget_period_22 { get; set; }
        public decimal? de_sales_budget_period_23 { get; set; }
        public decimal? de_sales_budget_period_24 { get; set; }
        public decimal? de_sales_budget_period_25 { get; set; }
        /// <summary>
        /// Purchase cost periods follow the same scheme; totals such as periods 1 to 12 are left to
        /// callers, who must decide how to treat null entries.
        /// </summary>
        public decimal? de_purchase_cost_period_1 { get; set; }
        public decimal? de_purchase_cost_period_2 { get; set; }
        public decimal? de_purchase_cost_period_3 { get; set; }
        public decimal? de_purchase_cost_period_4 { get; set; }
        public decimal? de_purchase_cost_period_5 { get; set; }
        public decimal? de_purchase_cost_period_6 { get; set; }
        public decimal? de_purchase_cost_period_7 { get; set; }
        public decimal? de_purchase_cost_period_8 { get; set; }
        public decimal? de_purchase_cost_period_9 { get; set; }
        public decimal? de_purchase_cost_period_10 { get; set; }
        public decimal? de_purchase_cost_period_11 { get; set; }
        public decimal? de_purchase_cost_period_12 { get; set; }
        public decimal? de_purchase_cost_period_13 { get; set; }
        public decimal? de_purchase_cost_period_14 { get; set; }
        public decimal? de_purchase_cost_period_15 { get; set; }
        public decimal? de_purchase_cost_period_16 { get; set; }
        public decimal? de_purchase_cost_period_17 { get; set; }
        public decimal? de_purchase_cost_period_18 { get; set; }
        public decimal? de_purchase_cost_period_19 { get; set; }
        public decimal? de_purchase_cost_period_20 { get; set; }
        public decimal? de_purchase_cost_period_21 { get; set; }
        public decimal? de_purchase_cost_period_22 { get; set; }
        public decimal? de_purchase_cost_period_23 { get; set; }
        public decimal? de_purchase_cost_period_24 { get; set; }
        public decimal? de_purchase_cost_period_25 { get; set; }
        /// <summary>
        /// Same _1 to _25 scheme; de_purch_at_retail_period_N and de_purchase_cost_period_N with
        /// equal N are separate properties that nothing here links.
        /// </summary>
        public decimal? de_purch_at_retail_period_1 { get; set; }
        public decimal? de_purch_at_retail_period_2 { get; set; }
        public decimal? de_purch_at_retail_period_3 { get; set; }
        public decimal? de_purch_at_retail_period_4 { get; set; }
        public decimal? de_purch_at_retail_period_5 { get; set; }
        public decimal? de_purch_at_retail_period_6 { get; set; }
        public decimal? de_purch_at_retail_period_7 { get; set; }
        public decimal? de_purch_at_retail_period_8 { get; set; }
        public decimal? de_purch_at_retail_period_9 { get; set; }
        public decimal? de_purch_at_retail_period_10 { get; set; }
        public decimal? de_purch_at_retail_period_11 { get; set; }
        public decimal? de_purch_at_retail_period_12 { get; set; }
        public decimal? de_purch_at_retail_period_13 { get; set; }
        public decimal? de_purch_at_retail_period_14 { get; set; }
        public decimal? de_purch_at_retail_period_15 { get; set; }
        public decimal? de_purch_at_retail_period_16 { get; set; }
        public decimal? de_purch_at_retail_period_17 { get; set; }
        public decimal? de_purch_at_retail_period_18 { get; set; }
        public decimal? de_purch_at_retail_period_19 { get; set; }
        public decimal? de_purch_at_retail_period_20 { get; set; }
        public decimal? de_purch_at_retail_period_21 { get; set; }
        public decimal? de_purch_at_retail_period_22 { get; set; }
        public decimal? de_purch_at_retail_period_23 { get; set; }
        public decimal? de_purch_at_retail_period_24 { get; set; }
        public decimal? de_purch_at_retail_period_25 { get; set; }
        /// <summary>
        /// de_square_feet and de_linear_feet are int?, so fractional values cannot be held, and
        /// zero or negative values are not rejected.
        /// </summary>
        public int? de_square_feet { get; set; }
        public int? de_linear_feet { get; set; }
        public string? de_purchasing { get; set; }
        /// <summary>
        /// The eight string properties from de_tax_merch to de_no_tax_freight form a base set. The
        /// _cr and _td blocks below repeat the same eight in the same order with a suffix, giving
        /// three parallel sets of eight.
        /// </summary>
        public string? de_tax_merch { get; set; }
        public string? de_no_tax_merch { get; set; }
        public string? de_tax_non_merch { get; set; }
        public string? de_no_tax_non_merch { get; set; }
        public string? de_labor { get; set; }
        public string? de_no_tax_labor { get; set; }
        public string? de_freight { get; set; }
        public string? de_no_tax_freight { get; set; }
        public string? de_merch_cr { get; set; }
        public string? de_merch_no_tax_cr { get; set; }
        public string? de_non_merch_cr { get; set; }
        /// <summary>
        /// Spelled de_non_mrch_no_tx_cr, shorter than its neighbours; anything that finds
        /// properties by name must use this exact spelling, and the _td block repeats it.
        /// </summary>
        public string? de_non_mrch_no_tx_cr { get; set; }
        public string? de_labor_cr { get; set; }
        public string? de_no_tax_labor_cr { get; set; }
        public string? de_freight_cr { get; set; }
        public string? de_no_tax_freight_cr { get; set; }
        /// <summary>
        /// The _td set keeps the same eight positions as the base and _cr sets; a caller choosing
        /// one value by category must read from the matching set, since no lookup happens here.
        /// </summary>
        public string? de_merch_td { get; set; }
        public string? de_merch_no_tax_td { get; set; }
        public string? de_non_merch_td { get; set; }
        public string? de_non_mrch_no_tx_td { get; set; }
        public string? de_labor_td { get; set; }
        public string? de_no_tax_labor_td { get; set; }
        public string? de_freight_td { get; set; }
        public string? de_no_tax_freight_td { get; set; }
        public string? de_cogs { get; set; }
        public string? de_inv { get; set; }
        /// <summary>
        /// Five transfer strings, de_transfer and four de_trans_ names, sit beside de_cogs and
        /// de_inv; all are plain text with no format check.
        /// </summary>
        public string? de_transfer { get; set; }
        public string? de_trans_sls { get; set; }
        public string? de_trans_cog { get; set; }
        public string? de_trans_fgt { get; set; }
        public string? de_trans_pur_inv { get; set; }
        /// <summary>
        /// This sixth period block is suffixed _per_N instead of _period_N, so code that builds
        /// property names from one pattern will miss these unless it handles both.
        /// </summary>
        public decimal? de_inv_value_per_1 { get; set; }
        public decimal? de_inv_value_per_2 { get; set; }
        public decimal? de_inv_value_per_3 { get; set; }
        public decimal? de_inv_value_per_4 { get; set; }
        public decimal? de_inv_value_per_5 { get; set; }
        public decimal? de_inv_value_per_6 { get; set; }
        public decimal? de_inv_value_per_7 { get; set; }
        public decimal? de_inv_value_per_8 { get; set; }
        public decimal? de_inv_value_per_9 { get; set; }
        public decimal? de_inv_value_per_10 { get; set; }
        public decimal? de_inv_value_per_11 { get; set; }
        public decimal? de_inv_value_per_12 { get; set; }
        public decimal? de_inv_value_per_13 { get; set; }
        public decimal? de_inv_value_per_14 { get; set; }
        public decimal? de_inv_value_per_15 { get; set; }
        public decimal? de_inv_value_per_16 { get; set; }
        public decimal? de_inv_value_per_17 { get; set; }
        public decimal? de_inv_value_per_18 { get; set; }
        public decimal? de_inv_value_per_19 { get; set; }
        public decimal? de_inv_value_per_20 { get; set; }
        public decimal? de_inv_value_per_21 { get; set; }
        public decimal? de_inv_value_per_22 { get; set; }
        public decimal? de_inv_value_per_23 { get; set; }
        public decimal? de_inv_value_per_24 { get; set; }
        public decimal? de_inv_value_per_25 { get; set; }
        /// <summary>
        /// The string properties from here to de_non_stock_inv_acct are independent of one another;
        /// setting one never changes another.
        /// </summary>
        public string? de_cogs_adj { get; set; }
        public string? de_inv_adj { get; set; }
        public string? de_privatefromecommercefg { get; set; }
        public string? de_shrinkage_account { get; set; }
        public string? de_rebates_due { get; set; }
        public string? de_scrap_account { get; set; }
        public string? de_exclude_calc_point { get; set; }
        /// <summary>
        /// Nothing here multiplies by this value; it is stored as given, including null or zero.
        /// </summary>
        public decimal? de_trip_point_multiplier { get; set; }
        public string? de_defective_inv_acct { get; set; }
        public string? de_pending_inv_acct { get; set; }
        public string? de_in_store_gift_card_acct { get; set; }
        public string? de_ebt_fs_item_flag { get; set; }
        public string? de_restricted_hours_sell_code { get; set; }
        public string? de_restricted_age_item_flag { get; set; }
        public string? de_special_fee_code { get; set; }
        public string? de_weighable_flag { get; set; }
        public string? de_tax_code { get; set; }
        public string? de_label_format_printer_code { get; set; }
        /// <summary>
        /// de_product_code is the only _code property typed int?, so leading zeros in a source
        /// value are lost. Codes held as string?, such as de_tax_code, keep them.
        /// </summary>
        public int? de_product_code { get; set; }
        public string? de_cores_inv_acct { get; set; }
        public string? de_tint_inv_acct { get; set; }
        public string? de_prepaid_inv_acct { get; set; }
        public string? de_non_stock_inv_acct { get; set; }
        /// <summary>
        /// This is the only property whose type is not built in; its null and default behaviour
        /// come from NullableDateTime itself, not from anything declared here.
        /// </summary>
        public NullableDateTime de_db_update_datetime { get; set; }
    }
}
