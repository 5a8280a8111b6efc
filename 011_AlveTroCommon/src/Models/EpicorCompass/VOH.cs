/*
 * Holds one record of order, invoice, in-process and verify fields as auto-properties with no
 * logic, and shares its first four property suffixes and types with VOD.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class VOH
    {
        public int voh_order_number { get; set; }
        public string voh_invoice_number { get; set; }
        public string voh_store { get; set; }
        public NullableDateTime voh_inverted_invoice_date { get; set; }
        public NullableDateTime voh_order_date { get; set; }
        public string voh_in_process_flag { get; set; }
        public string voh_in_process_user { get; set; }
        public int? voh_in_process_terminal { get; set; }
        public NullableDateTime voh_in_process_date { get; set; }
        /// <summary>
        /// The time is a decimal? held apart from the NullableDateTime date, and nothing here
        /// combines the two.
        /// </summary>
        public decimal? voh_in_process_time { get; set; }
        public NullableDateTime voh_last_verify_end_date { get; set; }
        public NullableDateTime voh_db_update_datetime { get; set; }
    }
}
