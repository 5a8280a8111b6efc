/*
 * Holds one change-log row for a contact, with CRCLOG's fields under cxclog_ names plus
 * cxclog_contact_name. That is the only property here declared string?, and so the only string
 * openly allowed to be null. Old and new values stay as text in cxclog_from and cxclog_to.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class CXCLOG
{
    public NullableDateTime? cxclog_date { get; set; }
    public string cxclog_time { get; set; }
    public string cxclog_customer { get; set; }
    public int cxclog_job { get; set; }
    public string? cxclog_contact_name { get; set; }
    public int cxclog_change_number { get; set; }
    public string cxclog_name { get; set; }
    public string cxclog_user { get; set; }
    public int? cxclog_terminal { get; set; }
    public string cxclog_store { get; set; }
    public string cxclog_category { get; set; }
    public int? cxclog_source { get; set; }
    public int? cxclog_field_id { get; set; }
    public string cxclog_from { get; set; }
    public string cxclog_to { get; set; }
    public NullableDateTime? cxclog_db_update_datetime { get; set; }
}
