/*
 * Carries fifty spare text values for a US record, keyed like US by the two string? properties
 * us_user and us_store, so matching an extension to its US record needs both values to agree, not
 * just the user. It uses only built-in types and has no behaviour.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public class US_EXT
{
    /// <summary>
    /// Either key property may be null, and nothing here requires them to be set before use.
    /// </summary>
    public string? us_user { get; set; }
    public string? us_store { get; set; }
    /// <summary>
    /// The usext_ext_N slots are string?, numbered 1 to 50 without gaps, and default to null; this
    /// class gives none of them a meaning, so code that walks them by name must build names from 1
    /// through 50.
    /// </summary>
    public string? usext_ext_1 { get; set; }
    public string? usext_ext_2 { get; set; }
    public string? usext_ext_3 { get; set; }
    public string? usext_ext_4 { get; set; }
    public string? usext_ext_5 { get; set; }
    public string? usext_ext_6 { get; set; }
    public string? usext_ext_7 { get; set; }
    public string? usext_ext_8 { get; set; }
    public string? usext_ext_9 { get; set; }
    public string? usext_ext_10 { get; set; }
    public string? usext_ext_11 { get; set; }
    public string? usext_ext_12 { get; set; }
    public string? usext_ext_13 { get; set; }
    public string? usext_ext_14 { get; set; }
    public string? usext_ext_15 { get; set; }
    public string? usext_ext_16 { get; set; }
    public string? usext_ext_17 { get; set; }
    public string? usext_ext_18 { get; set; }
    public string? usext_ext_19 { get; set; }
    public string? usext_ext_20 { get; set; }
    public string? usext_ext_21 { get; set; }
    public string? usext_ext_22 { get; set; }
    public string? usext_ext_23 { get; set; }
    public string? usext_ext_24 { get; set; }
    public string? usext_ext_25 { get; set; }
    public string? usext_ext_26 { get; set; }
    public string? usext_ext_27 { get; set; }
    public string? usext_ext_28 { get; set; }
    public string? usext_ext_29 { get; set; }
    public string? usext_ext_30 { get; set; }
    public string? usext_ext_31 { get; set; }
    public string? usext_ext_32 { get; set; }
    public string? usext_ext_33 { get; set; }
    public string? usext_ext_34 { get; set; }
    public string? usext_ext_35 { get; set; }
    public string? usext_ext_36 { get; set; }
    public string? usext_ext_37 { get; set; }
    public string? usext_ext_38 { get; set; }
    public string? usext_ext_39 { get; set; }
    public string? usext_ext_40 { get; set; }
    public string? usext_ext_41 { get; set; }
    public string? usext_ext_42 { get; set; }
    public string? usext_ext_43 { get; set; }
    public string? usext_ext_44 { get; set; }
    public string? usext_ext_45 { get; set; }
    public string? usext_ext_46 { get; set; }
    public string? usext_ext_47 { get; set; }
    public string? usext_ext_48 { get; set; }
    public string? usext_ext_49 { get; set; }
    public string? usext_ext_50 { get; set; }
}
