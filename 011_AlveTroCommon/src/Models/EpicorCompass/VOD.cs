/*
 * Holds one line of order verification data as auto-properties with no logic: an item, its
 * quantities, and who verified it, at which terminal and when. Its first four properties have the
 * same suffixes and types as the first four in VOH.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class VOD
    {
        /// <summary>
        /// Non-nullable, so an unset order number reads as 0, not null.
        /// </summary>
        public int vod_order_number { get; set; }
        public string vod_invoice_number { get; set; }
        public string vod_store { get; set; }
        public NullableDateTime vod_inverted_invoice_date { get; set; }
        public string vod_item_number { get; set; }
        public decimal? vod_transaction_quantity { get; set; }
        public decimal? vod_qty_verified_on_ord { get; set; }
        public decimal? vod_qty_verified_on_inv { get; set; }
        public decimal? vod_prior_qty_on_trx { get; set; }
        public string vod_item_type_flag { get; set; }
        public string vod_verify_user { get; set; }
        public int? vod_verify_terminal { get; set; }
        public NullableDateTime vod_verify_date { get; set; }
        public decimal? vod_verify_time { get; set; }
        public NullableDateTime vod_db_update_datetime { get; set; }
    }
}
