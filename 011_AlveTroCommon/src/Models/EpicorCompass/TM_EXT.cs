/*
 * Carries fifty spare text values for a TM record, keyed by tm_code, the same name and type as the
 * key on TM, so the two can be matched on that value. It has no behaviour and uses only built-in
 * types, so it needs no using directive.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public class TM_EXT
{
    /// <summary>
    /// Unlike the int key of TE_EXT, this key is string?, so it can be null and matching on it
    /// depends on which string comparison the caller uses.
    /// </summary>
    public string? tm_code { get; set; }
    /// <summary>
    /// The tmext_ext_N slots run 1 to 50 without gaps, are all string? and default to null; their
    /// meaning is set only by the code that fills or reads them.
    /// </summary>
    public string? tmext_ext_1 { get; set; }
    public string? tmext_ext_2 { get; set; }
    public string? tmext_ext_3 { get; set; }
    public string? tmext_ext_4 { get; set; }
    public string? tmext_ext_5 { get; set; }
    public string? tmext_ext_6 { get; set; }
    public string? tmext_ext_7 { get; set; }
    public string? tmext_ext_8 { get; set; }
    public string? tmext_ext_9 { get; set; }
    public string? tmext_ext_10 { get; set; }
    public string? tmext_ext_11 { get; set; }
    public string? tmext_ext_12 { get; set; }
    public string? tmext_ext_13 { get; set; }
    public string? tmext_ext_14 { get; set; }
    public string? tmext_ext_15 { get; set; }
    public string? tmext_ext_16 { get; set; }
    public string? tmext_ext_17 { get; set; }
    public string? tmext_ext_18 { get; set; }
    public string? tmext_ext_19 { get; set; }
    public string? tmext_ext_20 { get; set; }
    public string? tmext_ext_21 { get; set; }
    public string? tmext_ext_22 { get; set; }
    public string? tmext_ext_23 { get; set; }
    public string? tmext_ext_24 { get; set; }
    public string? tmext_ext_25 { get; set; }
    public string? tmext_ext_26 { get; set; }
    public string? tmext_ext_27 { get; set; }
    public string? tmext_ext_28 { get; set; }
    public string? tmext_ext_29 { get; set; }
    public string? tmext_ext_30 { get; set; }
    public string? tmext_ext_31 { get; set; }
    public string? tmext_ext_32 { get; set; }
    public string? tmext_ext_33 { get; set; }
    public string? tmext_ext_34 { get; set; }
    public string? tmext_ext_35 { get; set; }
    public string? tmext_ext_36 { get; set; }
    public string? tmext_ext_37 { get; set; }
    public string? tmext_ext_38 { get; set; }
    public string? tmext_ext_39 { get; set; }
    public string? tmext_ext_40 { get; set; }
    public string? tmext_ext_41 { get; set; }
    public string? tmext_ext_42 { get; set; }
    public string? tmext_ext_43 { get; set; }
    public string? tmext_ext_44 { get; set; }
    public string? tmext_ext_45 { get; set; }
    public string? tmext_ext_46 { get; set; }
    public string? tmext_ext_47 { get; set; }
    public string? tmext_ext_48 { get; set; }
    public string? tmext_ext_49 { get; set; }
    public string? tmext_ext_50 { get; set; }
}
