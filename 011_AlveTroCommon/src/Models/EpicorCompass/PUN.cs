/*
 * Holds one PUN record as plain auto-properties: identifying strings, then item, conv and reward
 * groups, each with a stocking-unit quantity and an extension. Dates and times are kept as
 * separate members.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class PUN
    {
        public string? pun_record_type { get; set; }
        public string? pun_customer { get; set; }
        /// <summary>
        /// pun_formula_id is the only non-nullable member, so new PUN() reports 0 for it while
        /// every other member is null.
        /// </summary>
        public int pun_formula_id { get; set; }
        public string? pun_transaction_num { get; set; }
        public string? pun_store_number { get; set; }
        public decimal? pun_item_qty_stocking_units { get; set; }
        public decimal? pun_item_extension { get; set; }
        public NullableDateTime? pun_item_transaction_date { get; set; }
        public string? pun_item_transaction_time { get; set; }
        public string? pun_conv_transaction_num { get; set; }
        public string? pun_conv_store_number { get; set; }
        public NullableDateTime? pun_conv_transaction_date { get; set; }
        public string? pun_conv_transaction_time { get; set; }
        public decimal? pun_conv_qty_stocking_units { get; set; }
        public decimal? pun_conv_extension { get; set; }
        public int? pun_conv_trip_points { get; set; }
        public decimal? pun_reward_qty_stocking_units { get; set; }
        public decimal? pun_reward_extension { get; set; }
        public NullableDateTime? pun_db_update_datetime { get; set; }
    }

}
