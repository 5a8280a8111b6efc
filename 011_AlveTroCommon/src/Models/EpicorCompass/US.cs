/*
 * Holds one US record, identified by the string? pair us_user and us_store that US_EXT also
 * carries, along with numbered codes and flags, sign-on history, password status and favourites.
 * It is a plain property bag with no checks, so counters and dates stay whatever the caller
 * assigned.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class US
{
    public string? us_user { get; set; }
    public string? us_store { get; set; }
    /// <summary>
    /// us_code_1 to us_code_8 and us_flag_1 to us_flag_4 are numbered string? slots with no names
    /// of their own, so their meaning is fixed only by the code that reads them.
    /// </summary>
    public string? us_code_1 { get; set; }
    public string? us_code_2 { get; set; }
    public string? us_code_3 { get; set; }
    public string? us_code_4 { get; set; }
    public string? us_code_5 { get; set; }
    public string? us_code_6 { get; set; }
    public string? us_code_7 { get; set; }
    public string? us_code_8 { get; set; }
    public string? us_flag_1 { get; set; }
    public string? us_flag_2 { get; set; }
    public string? us_flag_3 { get; set; }
    public string? us_flag_4 { get; set; }
    public string? us_signed_on { get; set; }
    public string? us_full_name { get; set; }
    /// <summary>
    /// Sign-on and sign-off moments are split into a NullableDateTime date and a separate string
    /// time, and the failed-password time into hour and minute ints, so getting one instant means
    /// combining the parts yourself.
    /// </summary>
    public NullableDateTime us_last_signon_date { get; set; }
    public string? us_last_signon_time { get; set; }
    public NullableDateTime us_last_signoff_date { get; set; }
    public string? us_last_signoff_time { get; set; }
    public string? us_last_terminal_used { get; set; }
    public int? us_ptd_elapsed_time { get; set; }
    public int? us_ytd_elapsed_time { get; set; }
    public string? us_check_password { get; set; }
    public int? us_cash_drawer_number { get; set; }
    public string? us_salesperson { get; set; }
    public string? us_contractor_access_cust { get; set; }
    public string? us_login_name { get; set; }
    public string? us_email_status { get; set; }
    public string? us_job_code { get; set; }
    public string? us_employee_id { get; set; }
    /// <summary>
    /// Typed decimal?, not as a flag.
    /// </summary>
    public decimal? us_allow_credit { get; set; }
    public string? us_econtractorfirsttimefg { get; set; }
    public int? us_econtractorfavoritetrxno { get; set; }
    public string? us_econtractorfavoritedept { get; set; }
    public string? us_econtractorfavoriteclass { get; set; }
    public string? us_econtractorfavoritefineline { get; set; }
    public string? us_pswd_high_sec_passwords_flg { get; set; }
    public string? us_pswd_locked_out_flag { get; set; }
    public string? us_pswd_chg_on_next_signon_flg { get; set; }
    public NullableDateTime us_pswd_entered_date { get; set; }
    public NullableDateTime us_pswd_expiration_date { get; set; }
    public NullableDateTime us_pswd_termination_date { get; set; }
    public int? us_pswd_failed_count { get; set; }
    public NullableDateTime us_pswd_failed_date { get; set; }
    public int? us_pswd_failed_time_hh { get; set; }
    public int? us_pswd_failed_time_mm { get; set; }
    public string? us_technician { get; set; }
    public NullableDateTime us_db_update_datetime { get; set; }
}
