/*
 * Carries one MSU row: an integer code and description, then ten numbered selling-unit slots, then
 * two trailing fields. Each slot repeats the same five members: unit description, quantity factor,
 * price factor, price type flag and specific price. The slots are separate properties, not an
 * array, so code that walks them must name each suffix from _1 to _10 by hand. No member has logic
 * or validation.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class MSU
    {
        /// <summary>
        /// Non-nullable, so an unset code reads as 0 rather than null, unlike almost every other
        /// numeric member here.
        /// </summary>
        public int msu_code { get; set; }
        public string msu_description { get; set; }
        /// <summary>
        /// Start of slot 1. Slots 2 to 10 keep this member order, so a change to one slot's shape
        /// has to be repeated in all ten.
        /// </summary>
        public string msu_sell_unit_desc_1 { get; set; }
        /// <summary>
        /// Both factors are nullable decimals, so a missing factor stays null and is never silently
        /// 0.
        /// </summary>
        public decimal? msu_qty_factor_1 { get; set; }
        public decimal? msu_price_factor_1 { get; set; }
        /// <summary>
        /// A free string with no enum or length limit enforced here, so any value passes through
        /// unchanged.
        /// </summary>
        public string msu_price_type_flag_1 { get; set; }
        public decimal? msu_specific_price_1 { get; set; }
        public string msu_sell_unit_desc_2 { get; set; }
        public decimal? msu_qty_factor_2 { get; set; }
        public decimal? msu_price_factor_2 { get; set; }
        public string msu_price_type_flag_2 { get; set; }
        public decimal? msu_specific_price_2 { get; set; }
        public string msu_sell_unit_desc_3 { get; set; }
        public decimal? msu_qty_factor_3 { get; set; }
        public decimal? msu_price_factor_3 { get; set; }
        public string msu_price_type_flag_3 { get; set; }
        public decimal? msu_specific_price_3 { get; set; }
        public string msu_sell_unit_desc_4 { get; set; }
        public decimal? msu_qty_factor_4 { get; set; }
        public decimal? msu_price_factor_4 { get; set; }
        public string msu_price_type_flag_4 { get; set; }
        public decimal? msu_specific_price_4 { get; set; }
        public string msu_sell_unit_desc_5 { get; set; }
        public decimal? msu_qty_factor_5 { get; set; }
        public decimal? msu_price_factor_5 { get; set; }
        public string msu_price_type_flag_5 { get; set; }
        public decimal? msu_specific_price_5 { get; set; }
        public string msu_sell_unit_desc_6 { get; set; }
        public decimal? msu_qty_factor_6 { get; set; }
        public decimal? msu_price_factor_6 { get; set; }
        public string msu_price_type_flag_6 { get; set; }
        public decimal? msu_specific_price_6 { get; set; }
        public string msu_sell_unit_desc_7 { get; set; }
        public decimal? msu_qty_factor_7 { get; set; }
        public decimal? msu_price_factor_7 { get; set; }
        public string msu_price_type_flag_7 { get; set; }
        public decimal? msu_specific_price_7 { get; set; }
        public string msu_sell_unit_desc_8 { get; set; }
        public decimal? msu_qty_factor_8 { get; set; }
        public decimal? msu_price_factor_8 { get; set; }
        public string msu_price_type_flag_8 { get; set; }
        public decimal? msu_specific_price_8 { get; set; }
        public string msu_sell_unit_desc_9 { get; set; }
        public decimal? msu_qty_factor_9 { get; set; }
        public decimal? msu_price_factor_9 { get; set; }
        public string msu_price_type_flag_9 { get; set; }
        public decimal? msu_specific_price_9 { get; set; }
        public string msu_sell_unit_desc_10 { get; set; }
        public decimal? msu_qty_factor_10 { get; set; }
        public decimal? msu_price_factor_10 { get; set; }
        public string msu_price_type_flag_10 { get; set; }
        public decimal? msu_specific_price_10 { get; set; }
        /// <summary>
        /// Sits outside the ten slots and does not belong to any one of them.
        /// </summary>
        public decimal? msu_last_retail { get; set; }
        /// <summary>
        /// A string flag, like the per-slot price type flags, with no set of allowed values defined
        /// in this class.
        /// </summary>
        public string msu_sybefen_msu_code_flag { get; set; }
        public NullableDateTime msu_db_update_datetime { get; set; }
    }
}
