using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    /// <summary>
    /// Change log row for inventory items, one row per changed field. Ordering entries needs
    /// ivlog_date, ivlog_time and ivlog_change_number together, because the date carries no time
    /// and ivlog_time is "HH:MM:SS" text. ivlog_change_number is a non-nullable int, so a missing
    /// value reads as 0. ivlog_from and ivlog_to are text whatever the field type, so numbers and
    /// dates must be parsed by the reader.
    /// </summary>
    public class IVLOG
    {
        /// <summary>
        /// Date of inventory item log entry (indexed)
        /// </summary>
        public NullableDateTime ivlog_date { get; set; }

        /// <summary>
        /// Time of inventory item log entry (HH:MM:SS)
        /// </summary>
        public string ivlog_time { get; set; }

        /// <summary>
        /// Indexed with ivlog_date + ivlog_time + ivlog_change_number
        /// </summary>
        public string ivlog_item_number { get; set; }

        /// <summary>
        /// Vendor for item (indexed)
        /// </summary>
        public string ivlog_vendor { get; set; }

        /// <summary>
        /// Indexed with ivlog_date + ivlog_time + ivlog_item_number
        /// </summary>
        public int ivlog_change_number { get; set; }

        /// <summary>
        /// Name of file the change was made in (indexed)
        /// </summary>
        public string ivlog_name { get; set; }

        /// <summary>
        /// User who made the change (indexed)
        /// </summary>
        public string ivlog_user { get; set; }

        /// <summary>
        /// Terminal ID where change was made (indexed)
        /// </summary>
        public int? ivlog_terminal { get; set; }

        /// <summary>
        /// How the change was made (Visitor, CreateKey, ReplaceKey, Deleted)
        /// </summary>
        public string ivlog_category { get; set; }

        /// <summary>
        /// Context for audit (Keyboard - ADD = 1, CHG = 2, DEL = 3; API/EDX Code = 4, modpath.py ADD = 5, CHG = 6, DEL = 7)
        /// </summary>
        public int? ivlog_source { get; set; }

        /// <summary>
        /// ID of field changed
        /// </summary>
        public int? ivlog_field_id { get; set; }

        /// <summary>
        /// Contents changed from
        /// </summary>
        public string ivlog_from { get; set; }

        /// <summary>
        /// Contents changed to
        /// </summary>
        public string ivlog_to { get; set; }

        /// <summary>
        /// Table being audited, usually IV (indexed)
        /// </summary>
        public string ivlog_store_table { get; set; }

        /// <summary>
        /// Row update datetime
        /// </summary>
        public NullableDateTime ivlog_db_update_datetime { get; set; }
    }
}
