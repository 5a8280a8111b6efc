/*
 * Carries one MX text line as plain auto-properties, keyed by group name, message type and line
 * number.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class MX
    {
        public string mx_group_name { get; set; }
        public string mx_message_type { get; set; }
        /// <summary>
        /// Non-nullable, so an unset line number reads as 0.
        /// </summary>
        public int mx_line_nbr { get; set; }
        public string mx_text { get; set; }
        public NullableDateTime mx_db_update_datetime { get; set; }
        public NullableDateTime mx_db_date_added { get; set; }
    }
}
