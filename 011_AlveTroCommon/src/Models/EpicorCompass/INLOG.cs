/*
 * Holds one record of inlog_-prefixed values as plain settable properties; the date is a
 * NullableDateTime while the time is kept separately as a string.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class INLOG
    {
        public NullableDateTime inlog_date { get; set; }
        public string inlog_time { get; set; }
        public string inlog_item_number { get; set; }
        /// <summary>
        /// The only non-nullable number here: it starts at 0 until set, unlike terminal, source and
        /// field id, which start as null.
        /// </summary>
        public int inlog_change_number { get; set; }
        public string inlog_name { get; set; }
        public string inlog_user { get; set; }
        public int? inlog_terminal { get; set; }
        public string inlog_category { get; set; }
        public int? inlog_source { get; set; }
        public int? inlog_field_id { get; set; }
        public string inlog_from { get; set; }
        public string inlog_to { get; set; }
        public string inlog_store_table { get; set; }
        public NullableDateTime inlog_db_update_datetime { get; set; }
    }
}
