/*
 * Holds one change-log row for a customer and job: a date plus the time as separate text, the
 * user, terminal and store fields, and the old and new values as plain strings in crclog_from and
 * crclog_to. Its strings have no initializer, so they start as null.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class CRCLOG
{
    public NullableDateTime? crclog_date { get; set; }
    public string crclog_time { get; set; }
    public string crclog_customer { get; set; }
    public int crclog_job { get; set; }
    public int crclog_change_number { get; set; }
    public string crclog_name { get; set; }
    public string crclog_user { get; set; }
    public int? crclog_terminal { get; set; }
    public string crclog_store { get; set; }
    public string crclog_category { get; set; }
    public int? crclog_source { get; set; }
    public int? crclog_field_id { get; set; }
    public string crclog_from { get; set; }
    public string crclog_to { get; set; }
    public NullableDateTime? crclog_db_update_datetime { get; set; }
}
