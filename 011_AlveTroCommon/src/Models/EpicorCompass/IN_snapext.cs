/*
 * Holds one extended snapshot row for an item and store: the date and time it was taken, its data
 * source, and many cost, value, quantity, code and popularity fields, all as settable
 * auto-properties. Every member name of IN_snap appears here with insnex_ in place of insnap_. The
 * row also adds replacement cost, committed, in-transit, on-order, year-to-date and location
 * figures, though the two classes are unrelated types.
 */
using AlveTro.Models.EpicorCompass;
using System;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class IN_snapext
    {
        public NullableDateTime insnex_date_taken { get; set; }
        /// <summary>
        /// insnex_time_taken and insnex_dwit2_transaction_time are plain TimeSpan, not nullable. An
        /// unset one reads as TimeSpan.Zero (00:00:00) and cannot be told apart from a real
        /// midnight.
        /// </summary>
        public TimeSpan insnex_time_taken { get; set; }
        public string insnex_item_number { get; set; }
        public string insnex_store { get; set; }
        public string insnex_data_source { get; set; }
        public string insnex_code_u1 { get; set; }
        public string insnex_code_u2 { get; set; }
        public string insnex_code_u3 { get; set; }
        public string insnex_code_u4 { get; set; }
        public string insnex_discontinued_flag { get; set; }
        public decimal? insnex_replacement_cost { get; set; }
        public decimal? insnex_average_cost { get; set; }
        public decimal? insnex_inv_value_avg { get; set; }
        public decimal? insnex_inv_value_rpl { get; set; }
        /// <summary>
        /// Quantity types differ. Quantity on hand and its average are decimal? and can hold 3.5.
        /// Committed, in-transit, to-transfer and on-order are int?, and the ytd units and average
        /// daily units are long?, so arithmetic across them needs one common type.
        /// </summary>
        public decimal? insnex_quantity_on_hand { get; set; }
        public int? insnex_quantity_committed { get; set; }
        public decimal? insnex_average_quantity_on_hand { get; set; }
        public string insnex_store_closeout_flag { get; set; }
        public string insnex_stocking_unit_of_measure { get; set; }
        public decimal? insnex_retail_price { get; set; }
        public int? insnex_quantity_in_transit { get; set; }
        public int? insnex_quantity_to_transfer { get; set; }
        public int? insnex_quantity_on_order { get; set; }
        public string insnex_code_keep_sales_price { get; set; }
        public string insnex_code_keep_stock_data { get; set; }
        public long? insnex_ytd_purchase_units { get; set; }
        public long? insnex_ytd_sales_units { get; set; }
        public decimal? insnex_gp_dollars { get; set; }
        /// <summary>
        /// insnex_user_code_0 to insnex_user_code_4 are a set separate from insnex_code_u1 to
        /// insnex_code_u4 declared above, and nothing links them.
        /// </summary>
        public string insnex_user_code_0 { get; set; }
        public string insnex_user_code_1 { get; set; }
        public string insnex_user_code_2 { get; set; }
        public string insnex_user_code_3 { get; set; }
        public string insnex_user_code_4 { get; set; }
        public decimal? insnex_number_0 { get; set; }
        public NullableDateTime insnex_dwit2_transaction_date { get; set; }
        public TimeSpan insnex_dwit2_transaction_time { get; set; }
        public string insnex_popularity_code { get; set; }
        public int? insnex_order_point { get; set; }
        public long? insnex_average_daily_units { get; set; }
        public decimal? insnex_int_sales_dollars { get; set; }
        public decimal? insnex_int_COGS { get; set; }
        public decimal? insnex_average_inventory_value { get; set; }
        public string insnex_location_1_codes { get; set; }
        public string insnex_location_2_codes { get; set; }
        public string insnex_location_3_codes { get; set; }
        public string insnex_corporate_pop_code { get; set; }
        public string insnex_user_defined_pop_code_1 { get; set; }
        public string insnex_user_defined_pop_code_2 { get; set; }
        public string insnex_user_defined_pop_code_3 { get; set; }
        public string insnex_user_defined_pop_code_4 { get; set; }
    }
}
