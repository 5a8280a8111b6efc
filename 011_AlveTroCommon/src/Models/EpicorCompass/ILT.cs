/*
 * Holds one record of ilt_-prefixed values as plain settable properties with no behaviour, using
 * NullableDateTime from the imported namespace for every date.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class ILT
    {
        public string ilt_item_number { get; set; }
        public string ilt_store { get; set; }
        public NullableDateTime ilt_invert_receipt_date { get; set; }
        /// <summary>
        /// Non-nullable, so a new instance reads 0 here until assigned, whereas both lead-time ints
        /// below start as null and can stay unset on their own.
        /// </summary>
        public int ilt_sequence_number { get; set; }
        public string ilt_vendor { get; set; }
        public string ilt_po_number { get; set; }
        public NullableDateTime ilt_creation_date { get; set; }
        public NullableDateTime ilt_date_transmitted { get; set; }
        public NullableDateTime ilt_date_due { get; set; }
        public NullableDateTime ilt_date_received { get; set; }
        public int? ilt_lead_time { get; set; }
        public string ilt_use_for_lt_calc { get; set; }
        public int? ilt_last_calc_lead_time { get; set; }
        public NullableDateTime ilt_db_update_datetime { get; set; }
    }
}
