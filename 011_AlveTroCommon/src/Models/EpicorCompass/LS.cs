using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Lost sale entry keyed by item, inverted date, inverted time and store. The inverted key
    /// parts sort newest first in the source table. Use ls_effective_date for the real date.
    /// Quantity is in stock units and may be negative, which offsets an earlier entry. Quoted and
    /// competitor prices are nullable, so a price gap can be computed only when both are present.
    /// </summary>
    public class LS
    {
        /// <summary>
        /// Part of composite key (ls_item_number, ls_invert_date, ls_invert_time, ls_store)
        /// </summary>
        public NullableDateTime ls_invert_date { get; set; }

        /// <summary>
        /// Part of composite key (ls_item_number, ls_invert_date, ls_invert_time, ls_store)
        /// </summary>
        public string ls_invert_time { get; set; }

        /// <summary>
        /// Part of composite key (ls_item_number, ls_invert_date, ls_invert_time, ls_store)
        /// </summary>
        public string ls_item_number { get; set; }

        /// <summary>
        /// Part of composite key (ls_item_number, ls_invert_date, ls_invert_time, ls_store)
        /// </summary>
        public string ls_store { get; set; }

        /// <summary>
        /// Date of inventory inversion file entry
        /// </summary>
        public NullableDateTime ls_effective_date { get; set; }

        /// <summary>
        /// User ID
        /// </summary>
        public string ls_user { get; set; }

        /// <summary>
        /// Customer
        /// </summary>
        public string ls_customer { get; set; }

        /// <summary>
        /// Job number
        /// </summary>
        public int? ls_job_number { get; set; }

        /// <summary>
        /// Document number
        /// </summary>
        public string ls_document_number { get; set; }

        /// <summary>
        /// Document store number
        /// </summary>
        public string ls_document_store { get; set; }

        /// <summary>
        /// Sales qty, can be negative
        /// </summary>
        public decimal? ls_qty_in_stk_um { get; set; }

        /// <summary>
        /// Price item was quoted at, use program 5168
        /// </summary>
        public decimal? ls_quoted_price { get; set; }

        /// <summary>
        /// Price competitor claims to be offering, use program 5168
        /// </summary>
        public decimal? ls_competitor_price { get; set; }

        /// <summary>
        /// Name of the competitor
        /// </summary>
        public string ls_competitor_name { get; set; }

        /// <summary>
        /// Sales call reason code
        /// </summary>
        public string ls_reason_code { get; set; }

        /// <summary>
        /// Sales call comments
        /// </summary>
        public string ls_comment { get; set; }

        /// <summary>
        /// Terminal identification number
        /// </summary>
        public string ls_terminal { get; set; }

        /// <summary>
        /// Row update datetime
        /// </summary>
        public NullableDateTime ls_db_update_datetime { get; set; }
    }
}
