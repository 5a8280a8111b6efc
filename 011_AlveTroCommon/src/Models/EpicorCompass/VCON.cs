/*
 * Holds one VCON record, a contact name stored against a string? vendor and store pair, with phone
 * numbers, an address, eight numbered user codes and who last changed it. All text is string? with
 * no format checks, so addresses and phone numbers are kept exactly as given.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class VCON
{
    public string? vcon_vendor { get; set; }
    public string? vcon_store { get; set; }
    public string? vcon_contact_name { get; set; }
    public string? vcon_primary_contact_flag { get; set; }
    public string? vcon_opt_out_flag { get; set; }
    public string? vcon_email_po_flag { get; set; }
    public string? vcon_title { get; set; }
    public string? vcon_comment { get; set; }
    public string? vcon_phone { get; set; }
    public string? vcon_cell { get; set; }
    public string? vcon_fax { get; set; }
    public string? vcon_pager { get; set; }
    public string? vcon_email_address { get; set; }
    public string? vcon_image_filename { get; set; }
    public string? vcon_street_1 { get; set; }
    public string? vcon_street_2 { get; set; }
    public string? vcon_city { get; set; }
    public string? vcon_state { get; set; }
    public string? vcon_country { get; set; }
    public string? vcon_zip { get; set; }
    public string? vcon_zip_plus_four { get; set; }
    public string? vcon_user_code_1 { get; set; }
    public string? vcon_user_code_2 { get; set; }
    public string? vcon_user_code_3 { get; set; }
    public string? vcon_user_code_4 { get; set; }
    public string? vcon_user_code_5 { get; set; }
    public string? vcon_user_code_6 { get; set; }
    public string? vcon_user_code_7 { get; set; }
    public string? vcon_user_code_8 { get; set; }
    /// <summary>
    /// The change stamp is split across a NullableDateTime date, a user string and an int? terminal
    /// number, unlike TE's non-nullable te_terminal_number, and is separate from
    /// vcon_db_update_datetime.
    /// </summary>
    public NullableDateTime vcon_update_date { get; set; }
    public string? vcon_update_user { get; set; }
    public int? vcon_update_terminal { get; set; }
    public string? vcon_email_addr_lookup_key { get; set; }
    public NullableDateTime vcon_db_update_datetime { get; set; }
}
