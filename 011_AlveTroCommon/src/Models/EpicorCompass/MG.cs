/*
 * Carries one MG row as plain auto-properties with public getters and setters and no logic or
 * validation. It shares the mg_group_name and mg_message_type pair with MX, MXFFL and MXITEM.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class MG
    {
        public string mg_group_name { get; set; }
        public string mg_message_type { get; set; }
        public string mg_group_name_attr { get; set; }
        public string mg_where_note { get; set; }
        public string mg_where_note_type { get; set; }
        public string mg_where_note_status { get; set; }
        /// <summary>
        /// Nullable ints here and below keep "no value" apart from zero; a reader must check
        /// HasValue before doing arithmetic.
        /// </summary>
        public int? mg_where_note_priority { get; set; }
        public string mg_filler { get; set; }
        /// <summary>
        /// Kept as a string, unlike the NullableDateTime members below, so no date parsing or
        /// checking happens for this field.
        /// </summary>
        public string mg_note_follow_up_date { get; set; }
        public int? mg_note_alert_control { get; set; }
        public string mg_display_repeat_flag { get; set; }
        public string mg_print_repeat_flag { get; set; }
        public int? mg_db_message_type { get; set; }
        public string mg_db_customer { get; set; }
        public int? mg_db_job_number { get; set; }
        public string mg_db_vendor_number { get; set; }
        public string mg_db_store { get; set; }
        public string mg_db_ap_voucher_number { get; set; }
        public string mg_db_op_document_number { get; set; }
        /// <summary>
        /// The mg_db_date, mg_db_update_datetime and mg_db_date_added members use the
        /// NullableDateTime type imported from AlveTro.Models.EpicorCompass.
        /// </summary>
        public NullableDateTime mg_db_date { get; set; }
        public NullableDateTime mg_db_update_datetime { get; set; }
        public NullableDateTime mg_db_date_added { get; set; }
    }
}
