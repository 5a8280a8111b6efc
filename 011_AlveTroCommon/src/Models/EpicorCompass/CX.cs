/*
 * Holds one contact entry under a customer and job, using the same types as CR's pair for
 * cx_customer and cx_job_number. Several values come with their own NullableDateTime? companion,
 * such as cx_telephone_number with cx_telephone_date, so each value carries its own date instead
 * of one shared stamp. The strings have no initializer and start as null.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class CX
{
    public string cx_customer { get; set; }
    public int cx_job_number { get; set; }
    public string cx_auth_to_chrg_name { get; set; }
    /// <summary>
    /// Four named flags followed by cx_flag_unused_5 to cx_flag_unused_8 make eight string flag
    /// slots, and the type limits none of them to two values.
    /// </summary>
    public string cx_flag_can_charge { get; set; }
    public string cx_opt_out_flag { get; set; }
    public string cx_statement_flag { get; set; }
    public string cx_invoice_flag { get; set; }
    public string cx_flag_unused_5 { get; set; }
    public string cx_flag_unused_6 { get; set; }
    public string cx_flag_unused_7 { get; set; }
    public string cx_flag_unused_8 { get; set; }
    public string cx_title { get; set; }
    public NullableDateTime? cx_title_date { get; set; }
    public string cx_comment { get; set; }
    public NullableDateTime? cx_comment_date { get; set; }
    public string cx_telephone_number { get; set; }
    public NullableDateTime? cx_telephone_date { get; set; }
    public string cx_cell_number { get; set; }
    public NullableDateTime? cx_cell_date { get; set; }
    public string cx_fax_number { get; set; }
    public NullableDateTime? cx_fax_date { get; set; }
    public string cx_pager_number { get; set; }
    public NullableDateTime? cx_pager_date { get; set; }
    public string cx_email_address { get; set; }
    public NullableDateTime? cx_email_date { get; set; }
    public string cx_image_file_name { get; set; }
    public NullableDateTime? cx_image_date { get; set; }
    public string cx_street_1 { get; set; }
    public string cx_street_2 { get; set; }
    public string cx_city { get; set; }
    public string cx_state { get; set; }
    public string cx_country { get; set; }
    public string cx_zip { get; set; }
    public string cx_zip_plus_four { get; set; }
    /// <summary>
    /// Eight numbered free-text codes, twice the four that CR has.
    /// </summary>
    public string cx_user_code_1 { get; set; }
    public string cx_user_code_2 { get; set; }
    public string cx_user_code_3 { get; set; }
    public string cx_user_code_4 { get; set; }
    public string cx_user_code_5 { get; set; }
    public string cx_user_code_6 { get; set; }
    public string cx_user_code_7 { get; set; }
    public string cx_user_code_8 { get; set; }
    /// <summary>
    /// cx_update_date, cx_update_user and cx_update_terminal are set separately from
    /// cx_db_update_datetime and cx_db_date_added below, and this class keeps no link between the
    /// two sets.
    /// </summary>
    public NullableDateTime? cx_update_date { get; set; }
    public string cx_update_user { get; set; }
    public int? cx_update_terminal { get; set; }
    public NullableDateTime? cx_expiration_date { get; set; }
    /// <summary>
    /// An int? month, with nothing here limiting it to 1 through 12.
    /// </summary>
    public int? cx_birth_month { get; set; }
    public string cx_loyalty_id { get; set; }
    public string cx_primary_contact_flag { get; set; }
    public string cx_email_addr_lookup_key { get; set; }
    public NullableDateTime? cx_db_update_datetime { get; set; }
    public NullableDateTime? cx_db_date_added { get; set; }
}
