/*
 * Holds one row of per-store, per-fineline figures as a plain mutable object. The row has
 * identifying strings, several money series split into thirteen numbered period slots, square and
 * linear footage, pricing and discount pairs, a set of text flags and a database update timestamp.
 * Every member is a nullable auto-property with no logic, validation or default, so a new instance
 * holds null everywhere until a caller fills it. Period values sit in separately named properties
 * rather than an array, so code that walks them must name each one. FI_EXT carries extra text
 * columns for the same store and fineline pair.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using AlveTro.Models.EpicorCompass;


namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// There is no constructor or base class, so instances start empty and are filled property by
    /// property; any member a reader relies on must be checked for null first.
    /// </summary>
    public class FI
    {
        /// <summary>
        /// Together with fi_fineline_code, this is the pair that FI_EXT also declares with the same
        /// names and types, and these are the only members the two classes share.
        /// </summary>
        public string? fi_store_number { get; set; }
        public string? fi_fineline_code { get; set; }
        public string? fi_fineline_name { get; set; }
        public string? fi_fineline_name_code { get; set; }
        public string? fi_name_store_number { get; set; }
        public string? fi_stocking_dept { get; set; }
        /// <summary>
        /// This is a nullable int, not a date, and nothing in this class links it to the numbered
        /// period slots below.
        /// </summary>
        public int? fi_last_update_period { get; set; }
        /// <summary>
        /// Thirteen slots with suffixes 1 to 13 and no slot 0 or 14: a value for period n goes in
        /// the property ending _n, so period 7 goes to fi_sales_retail_period_7. Each slot is
        /// nullable on its own, so a row can hold some periods and leave others null.
        /// </summary>
        public decimal? fi_sales_retail_period_1 { get; set; }
        public decimal? fi_sales_retail_period_2 { get; set; }
        public decimal? fi_sales_retail_period_3 { get; set; }
        public decimal? fi_sales_retail_period_4 { get; set; }
        public decimal? fi_sales_retail_period_5 { get; set; }
        public decimal? fi_sales_retail_period_6 { get; set; }
        public decimal? fi_sales_retail_period_7 { get; set; }
        public decimal? fi_sales_retail_period_8 { get; set; }
        public decimal? fi_sales_retail_period_9 { get; set; }
        public decimal? fi_sales_retail_period_10 { get; set; }
        public decimal? fi_sales_retail_period_11 { get; set; }
        public decimal? fi_sales_retail_period_12 { get; set; }
        public decimal? fi_sales_retail_period_13 { get; set; }
        /// <summary>
        /// Uses the same 1 to 13 layout as the retail series above, so pairing retail with cost for
        /// one period means using equal suffixes, such as _3 with _3.
        /// </summary>
        public decimal? fi_sales_cost_period_1 { get; set; }
        public decimal? fi_sales_cost_period_2 { get; set; }
        public decimal? fi_sales_cost_period_3 { get; set; }
        public decimal? fi_sales_cost_period_4 { get; set; }
        public decimal? fi_sales_cost_period_5 { get; set; }
        public decimal? fi_sales_cost_period_6 { get; set; }
        public decimal? fi_sales_cost_period_7 { get; set; }
        public decimal? fi_sales_cost_period_8 { get; set; }
        public decimal? fi_sales_cost_period_9 { get; set; }
        public decimal? fi_sales_cost_period_10 { get; set; }
        public decimal? fi_sales_cost_period_11 { get; set; }
        public decimal? fi_sales_cost_period_12 { get; set; }
        public decimal? fi_sales_cost_period_13 { get; set; }
        /// <summary>
        /// This is the third 13-slot series, and its suffixes match the two sales series, so one
        /// period index addresses all three.
        /// </summary>
        public decimal? fi_purchases_cost_period_1 { get; set; }
        public decimal? fi_purchases_cost_period_2 { get; set; }
        public decimal? fi_purchases_cost_period_3 { get; set; }
        public decimal? fi_purchases_cost_period_4 { get; set; }
        public decimal? fi_purchases_cost_period_5 { get; set; }
        public decimal? fi_purchases_cost_period_6 { get; set; }
        public decimal? fi_purchases_cost_period_7 { get; set; }
        public decimal? fi_purchases_cost_period_8 { get; set; }
        public decimal? fi_purchases_cost_period_9 { get; set; }
        public decimal? fi_purchases_cost_period_10 { get; set; }
        public decimal? fi_purchases_cost_period_11 { get; set; }
        public decimal? fi_purchases_cost_period_12 { get; set; }
        public decimal? fi_purchases_cost_period_13 { get; set; }
        /// <summary>
        /// This is the fourth 13-slot series. Even where its suffixes match
        /// fi_purchases_cost_period_n, the class keeps the two series as separate, unrelated
        /// properties.
        /// </summary>
        public decimal? fi_purch_at_ret_cost_period_1 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_2 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_3 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_4 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_5 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_6 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_7 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_8 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_9 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_10 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_11 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_12 { get; set; }
        public decimal? fi_purch_at_ret_cost_period_13 { get; set; }
        /// <summary>
        /// Holds one value for the whole row, not one per period like the series above.
        /// </summary>
        public decimal? fi_margin_adjustment { get; set; }
        /// <summary>
        /// Both footage values are int?, which cannot hold fractions, so a source value such as
        /// 12.5 must be rounded or cut before it fits.
        /// </summary>
        public int? fi_square_feet { get; set; }
        public int? fi_linear_feet { get; set; }
        /// <summary>
        /// This is the fifth 13-slot series, but its suffix is _per_n, not _period_n. Code that
        /// builds property names from a period number must use the short form here, for example
        /// fi_inv_value_per_9 and not fi_inv_value_period_9.
        /// </summary>
        public decimal? fi_inv_value_per_1 { get; set; }
        public decimal? fi_inv_value_per_2 { get; set; }
        public decimal? fi_inv_value_per_3 { get; set; }
        public decimal? fi_inv_value_per_4 { get; set; }
        public decimal? fi_inv_value_per_5 { get; set; }
        public decimal? fi_inv_value_per_6 { get; set; }
        public decimal? fi_inv_value_per_7 { get; set; }
        public decimal? fi_inv_value_per_8 { get; set; }
        public decimal? fi_inv_value_per_9 { get; set; }
        public decimal? fi_inv_value_per_10 { get; set; }
        public decimal? fi_inv_value_per_11 { get; set; }
        public decimal? fi_inv_value_per_12 { get; set; }
        public decimal? fi_inv_value_per_13 { get; set; }
        /// <summary>
        /// Flag-like members in this class, such as this one and those ending in _flg or _flag, are
        /// strings, not bool, so they hold whatever text the source stores and are compared as
        /// strings.
        /// </summary>
        public string? fi_privatefromecommercefg { get; set; }
        /// <summary>
        /// Nine pairs follow, each a fi_prc_for_* string and a fi_disc_for_* decimal with the same
        /// suffix: cost, core cost, freight cost, and rebate price and cost in a plain, _1 and _2
        /// form. The two halves of a pair are nullable on their own, so one can be set while its
        /// partner is null.
        /// </summary>
        public string? fi_prc_for_cost { get; set; }
        public decimal? fi_disc_for_cost { get; set; }
        public string? fi_prc_for_core_cost { get; set; }
        public decimal? fi_disc_for_core_cost { get; set; }
        public string? fi_prc_for_freight_cost { get; set; }
        public decimal? fi_disc_for_freight_cost { get; set; }
        public string? fi_prc_for_rebate_price { get; set; }
        public decimal? fi_disc_for_rebate_price { get; set; }
        public string? fi_prc_for_rebate_cost { get; set; }
        public decimal? fi_disc_for_rebate_cost { get; set; }
        public string? fi_prc_for_rebate_1_price { get; set; }
        public decimal? fi_disc_for_rebate_1_price { get; set; }
        public string? fi_prc_for_rebate_1_cost { get; set; }
        public decimal? fi_disc_for_rebate_1_cost { get; set; }
        public string? fi_prc_for_rebate_2_price { get; set; }
        public decimal? fi_disc_for_rebate_2_price { get; set; }
        public string? fi_prc_for_rebate_2_cost { get; set; }
        public decimal? fi_disc_for_rebate_2_cost { get; set; }
        /// <summary>
        /// The depth is an int, and the next member records a change to it as a separate string
        /// flag; setting the depth here does not touch that flag.
        /// </summary>
        public int? fi_stock_depth { get; set; }
        public string? fi_stock_depth_changed_flg { get; set; }
        public int? fi_override_vendor_location { get; set; }
        public string? fi_ereturns_overstock_flag { get; set; }
        /// <summary>
        /// Only eight slots, 1 to 8, exist here, unlike the thirteen-slot series, so an index above
        /// 8 has no matching property.
        /// </summary>
        public int? fi_days_delayed_buyback_mvmt_1 { get; set; }
        public int? fi_days_delayed_buyback_mvmt_2 { get; set; }
        public int? fi_days_delayed_buyback_mvmt_3 { get; set; }
        public int? fi_days_delayed_buyback_mvmt_4 { get; set; }
        public int? fi_days_delayed_buyback_mvmt_5 { get; set; }
        public int? fi_days_delayed_buyback_mvmt_6 { get; set; }
        public int? fi_days_delayed_buyback_mvmt_7 { get; set; }
        public int? fi_days_delayed_buyback_mvmt_8 { get; set; }
        public string? fi_adm_protection_flag { get; set; }
        public string? fi_core_bank { get; set; }
        /// <summary>
        /// Only a period 1 slot exists for the core purchases and core inventory values, so unlike
        /// the 13-slot series these cannot be indexed by period.
        /// </summary>
        public decimal? fi_purchases_core_period_1 { get; set; }
        public decimal? fi_inv_core_value_per_1 { get; set; }
        public string? fi_ebt_fs_item_flag { get; set; }
        public string? fi_restricted_hours_sell_code { get; set; }
        public string? fi_restricted_age_item_flag { get; set; }
        public string? fi_special_fee_code { get; set; }
        public string? fi_weighable_flag { get; set; }
        public string? fi_tax_code { get; set; }
        public string? fi_label_format_printer_code { get; set; }
        /// <summary>
        /// This is int?, unlike the other *_code members, which are strings, so a source value with
        /// leading zeros such as 00420 would be stored as 420.
        /// </summary>
        public int? fi_product_code { get; set; }
        public string? fi_location { get; set; }
        public string? fi_tax_exempt_category { get; set; }
        /// <summary>
        /// This is typed as NullableDateTime from the imported AlveTro.Models.EpicorCompass
        /// namespace, not DateTime?, and it is the member that needs that using directive.
        /// </summary>
        public NullableDateTime fi_db_update_datetime { get; set; }
    }
}
