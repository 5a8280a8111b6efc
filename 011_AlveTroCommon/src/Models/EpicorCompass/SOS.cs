/*
 * Holds one status record for a transaction at a store, with source, status and prior status, user
 * and terminal, comment, dates and the time spent in that status.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SOS
{
    public int sos_transaction_number { get; set; }
    public string sos_store_number { get; set; }
    public NullableDateTime sos_creation_date { get; set; }
    public NullableDateTime sos_date_status_set { get; set; }
    /// <summary>
    /// Time is a string kept apart from its NullableDateTime date, so combining the two requires
    /// parsing.
    /// </summary>
    public string sos_time_status_set { get; set; }
    public string sos_source { get; set; }
    public string sos_status { get; set; }
    public string sos_prior_status { get; set; }
    public string sos_user { get; set; }
    public int? sos_terminal { get; set; }
    public string sos_comment { get; set; }
    public NullableDateTime sos_date_status_changed { get; set; }
    public string sos_time_status_changed { get; set; }
    public int? sos_days_this_status { get; set; }
    public int? sos_hours_this_status { get; set; }
    public int? sos_minutes_this_status { get; set; }
    public int? sos_seconds_this_status { get; set; }
    public NullableDateTime sos_db_update_datetime { get; set; }
}
