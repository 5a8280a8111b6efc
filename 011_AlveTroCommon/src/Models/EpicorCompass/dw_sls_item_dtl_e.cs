/*
 * Declares a plain, mutable class that carries one record of transaction-line attributes: date,
 * time, store, transaction and reference number, followed by promotion, loyalty, cost and price
 * fields and a block of generically named slots. With no constructor, methods or checks, any mix
 * of values is accepted, including all nulls, and callers fill and read it directly through its
 * properties.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Linq.Expressions;
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class dw_sls_item_dtl_e
{
    public NullableDateTime dwsie_transaction_date { get; set; }
    /// <summary>
    /// The time is kept as raw text with no parsing, so any format checks or conversion to a time
    /// of day are left to the code that reads it.
    /// </summary>
    public string dwsie_transaction_time { get; set; }
    public string dwsie_store { get; set; }
    public string dwsie_transaction { get; set; }
    /// <summary>
    /// This is the only non-nullable number in the class, so a new instance starts at 0, and a
    /// stored 0 cannot be told apart from a value that was never set.
    /// </summary>
    public int dwsie_reference_no { get; set; }
    /// <summary>
    /// Flags are strings, not bools, so any test on them compares text, and a null flag is not the
    /// same as an empty one.
    /// </summary>
    public string dwsie_tally_flag { get; set; }
    public string dwsie_item_was_scanned_fg { get; set; }
    public string dwsie_freight_flags { get; set; }
    /// <summary>
    /// Unset nullable amounts stay null, and C# lifted arithmetic carries that null forward: 4.25m
    /// + a null commission cost gives null, not 4.25.
    /// </summary>
    public decimal? dwsie_commission_cost { get; set; }
    public string dwsie_comm_cost_source_flag { get; set; }
    public decimal? dwsie_return_price { get; set; }
    public int? dwsie_dyn_promo_formula_id { get; set; }
    public decimal? dwsie_dp_coupon_savings { get; set; }
    public string dwsie_mip_promo_id { get; set; }
    public string dwsie_loyalty_only_flag { get; set; }
    public string dwsie_loyalty_level_from { get; set; }
    public string dwsie_loyalty_level_thru { get; set; }
    public string dwsie_markdown_promo_flag { get; set; }
    public string dwsie_timed_promotion_flag { get; set; }
    /// <summary>
    /// The promotion window is also held as two strings, and nothing here makes the end time fall
    /// after the start time.
    /// </summary>
    public string dwsie_promo_start_time_hhmm { get; set; }
    public string dwsie_promo_end_time_hhmm { get; set; }
    /// <summary>
    /// The generic slots come in fixed counts, five ints, five decimals, ten flags and twenty-five
    /// character fields, with no indexed access, so another slot needs another property.
    /// </summary>
    public int? dwsie_generic_int_1 { get; set; }
    public int? dwsie_generic_int_2 { get; set; }
    public int? dwsie_generic_int_3 { get; set; }
    public int? dwsie_generic_int_4 { get; set; }
    public int? dwsie_generic_int_5 { get; set; }
    public decimal? dwsie_generic_decimal_1 { get; set; }
    public decimal? dwsie_generic_decimal_2 { get; set; }
    public decimal? dwsie_generic_decimal_3 { get; set; }
    public decimal? dwsie_generic_decimal_4 { get; set; }
    public decimal? dwsie_generic_decimal_5 { get; set; }
    public string dwsie_generic_flag_1 { get; set; }
    public string dwsie_generic_flag_2 { get; set; }
    public string dwsie_generic_flag_3 { get; set; }
    public string dwsie_generic_flag_4 { get; set; }
    public string dwsie_generic_flag_5 { get; set; }
    public string dwsie_generic_flag_6 { get; set; }
    public string dwsie_generic_flag_7 { get; set; }
    public string dwsie_generic_flag_8 { get; set; }
    public string dwsie_generic_flag_9 { get; set; }
    public string dwsie_generic_flag_10 { get; set; }
    public string dwsie_generic_char_1 { get; set; }
    public string dwsie_generic_char_2 { get; set; }
    public string dwsie_generic_char_3 { get; set; }
    public string dwsie_generic_char_4 { get; set; }
    public string dwsie_generic_char_5 { get; set; }
    public string dwsie_generic_char_6 { get; set; }
    public string dwsie_generic_char_7 { get; set; }
    public string dwsie_generic_char_8 { get; set; }
    public string dwsie_generic_char_9 { get; set; }
    public string dwsie_generic_char_10 { get; set; }
    public string dwsie_generic_char_11 { get; set; }
    public string dwsie_generic_char_12 { get; set; }
    public string dwsie_generic_char_13 { get; set; }
    public string dwsie_generic_char_14 { get; set; }
    public string dwsie_generic_char_15 { get; set; }
    public string dwsie_generic_char_16 { get; set; }
    public string dwsie_generic_char_17 { get; set; }
    public string dwsie_generic_char_18 { get; set; }
    public string dwsie_generic_char_19 { get; set; }
    public string dwsie_generic_char_20 { get; set; }
    public string dwsie_generic_char_21 { get; set; }
    public string dwsie_generic_char_22 { get; set; }
    public string dwsie_generic_char_23 { get; set; }
    public string dwsie_generic_char_24 { get; set; }
    public string dwsie_generic_char_25 { get; set; }
    /// <summary>
    /// This uses the same type as the transaction date, so both timestamps follow whatever null
    /// handling that type has.
    /// </summary>
    public NullableDateTime dwsie_db_update_datetime { get; set; }
}
