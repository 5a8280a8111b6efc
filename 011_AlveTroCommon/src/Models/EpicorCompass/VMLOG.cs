/*
 * Holds one change entry for a vendor and store: date, time, user, terminal, category, source,
 * field id, and the before and after values as strings. vmlog_change_number is its only
 * non-nullable int, so unset reads as 0.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class VMLOG
{
    public NullableDateTime vmlog_date { get; set; }
    public string vmlog_time { get; set; }
    public string vmlog_vendor_code { get; set; }
    public string vmlog_store { get; set; }
    public int    vmlog_change_number { get; set; }
    public string vmlog_name { get; set; }
    public string vmlog_user { get; set; }
    public int?   vmlog_terminal { get; set; }
    public string vmlog_category { get; set; }
    public int?   vmlog_source { get; set; }
    public int?   vmlog_field_id { get; set; }
    public string vmlog_from { get; set; }
    public string vmlog_to { get; set; }
    public NullableDateTime vmlog_db_update_datetime { get; set; }
}
