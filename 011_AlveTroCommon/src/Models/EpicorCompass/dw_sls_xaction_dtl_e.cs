/*
 * Holds extra per-transaction values as a settable property bag keyed by date, time, store and
 * transaction fields named and typed like those in dw_sls_xaction_dtl. Nothing in the class links
 * the two beyond those shared values. Beyond a few named text fields it carries numbered generic
 * slots: five nullable integers, five nullable decimals, ten flag strings and many character
 * strings, plus an update timestamp. No member validates or relates these values.
 */
namespace AlveTro.Common.Models.EpicorCompass;

using AlveTro.Models.EpicorCompass;

public class dw_sls_xaction_dtl_e {
    /// <summary>
    /// The key fields have the same types as dwsx_transaction_date, dwsx_transaction_time,
    /// dwsx_store and dwsx_transaction, a NullableDateTime and three strings, so comparing them
    /// across the classes needs no conversion.
    /// </summary>
    public NullableDateTime dwsxe_transaction_date { get; set; }
        
    public string dwsxe_transaction_time { get; set; }
        
    public string dwsxe_store { get; set; }
        
    public string dwsxe_transaction { get; set; }
        
    public string dwsxe_freight_policy_fg { get; set; }
        
    public string dwsxe_loaded_by { get; set; }
        
    public string dwsxe_delivered_by { get; set; }
        
    public string dwsxe_checked_by { get; set; }
        
    public string dwsxe_shipped_by { get; set; }
        
    public string dwsxe_cr_loyalty_level { get; set; }
        
    /// <summary>
    /// The generic integer, decimal and flag slots have no names of their own, so their meaning is
    /// set entirely by the code that reads and writes them, and renumbering a slot changes what it
    /// holds.
    /// </summary>
    public int? dwsxe_generic_int_1 { get; set; }
        
    public int? dwsxe_generic_int_2 { get; set; }
        
    public int? dwsxe_generic_int_3 { get; set; }
        
    public int? dwsxe_generic_int_4 { get; set; }
        
    public int? dwsxe_generic_int_5 { get; set; }
        
    public decimal? dwsxe_generic_decimal_1 { get; set; }
        
    public decimal? dwsxe_generic_decimal_2 { get; set; }
        
    public decimal? dwsxe_generic_decimal_3 { get; set; }
        
    public decimal? dwsxe_generic_decimal_4 { get; set; }
        
    public decimal? dwsxe_generic_decimal_5 { get; set; }
        
    public string dwsxe_generic_flag_1 { get; set; }
        
    public string dwsxe_generic_flag_2 { get; set; }
        
    public string dwsxe_generic_flag_3 { get; set; }
        
    public string dwsxe_generic_flag_4 { get; set; }
        
    public string dwsxe_generic_flag_5 { get; set; }
        
    public string dwsxe_generic_flag_6 { get; set; }
        
    public string dwsxe_generic_flag_7 { get; set; }
        
    public string dwsxe_generic_flag_8 { get; set; }
        
    public string dwsxe_generic_flag_9 { get; set; }
        
    public string dwsxe_generic_flag_10 { get; set; }
        
    public string dwsxe_generic_char_1 { get; set; }
        
    public string dwsxe_generic_char_2 { get; set; }
        
    /// <summary>
    /// dwsxe_ship_to_email_address takes the place of generic character slot 3, since the slots run
    /// 1, 2 and then 4 to 25, so code looping over slot numbers 1 to 25 must skip 3 or map it to
    /// this property.
    /// </summary>
    public string dwsxe_ship_to_email_address { get; set; }
        
    public string dwsxe_generic_char_4 { get; set; }
        
    public string dwsxe_generic_char_5 { get; set; }
        
    public string dwsxe_generic_char_6 { get; set; }
        
    public string dwsxe_generic_char_7 { get; set; }
        
    public string dwsxe_generic_char_8 { get; set; }
        
    public string dwsxe_generic_char_9 { get; set; }
        
    public string dwsxe_generic_char_10 { get; set; }
        
    public string dwsxe_generic_char_11 { get; set; }
        
    public string dwsxe_generic_char_12 { get; set; }
        
    public string dwsxe_generic_char_13 { get; set; }
        
    public string dwsxe_generic_char_14 { get; set; }
        
    public string dwsxe_generic_char_15 { get; set; }
        
    public string dwsxe_generic_char_16 { get; set; }
        
    public string dwsxe_generic_char_17 { get; set; }
        
    public string dwsxe_generic_char_18 { get; set; }
        
    public string dwsxe_generic_char_19 { get; set; }
        
    public string dwsxe_generic_char_20 { get; set; }
        
    public string dwsxe_generic_char_21 { get; set; }
        
    public string dwsxe_generic_char_22 { get; set; }
        
    public string dwsxe_generic_char_23 { get; set; }
        
    public string dwsxe_generic_char_24 { get; set; }
        
    public string dwsxe_generic_char_25 { get; set; }
        
    /// <summary>
    /// dwsxe_db_update_datetime is not set by the class itself, so it holds whatever the creator
    /// assigns, or its type's default on a new instance.
    /// </summary>
    public NullableDateTime dwsxe_db_update_datetime { get; set; }
}
