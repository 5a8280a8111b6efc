/*
 * Carries fifty spare text values for a TE record, keyed by te_terminal_number, which has the same
 * name and int type as the key on TE, so a TE and a TE_EXT instance can be paired by that number.
 * The class has no behaviour and needs no using directive because it uses only built-in types.
 */
namespace AlveTro.Common.Models.EpicorCompass;

public class TE_EXT
{
    /// <summary>
    /// Non-nullable like TE's key, so it defaults to 0 when never set.
    /// </summary>
    public int te_terminal_number { get; set; }
    /// <summary>
    /// All fifty teext_ext_N properties are string? and numbered 1 to 50 without gaps; nothing here
    /// gives them separate meanings, so what each slot holds is decided wherever they are filled or
    /// read, and code that walks them by name must build names from 1 through 50.
    /// </summary>
    public string? teext_ext_1 { get; set; }
    public string? teext_ext_2 { get; set; }
    public string? teext_ext_3 { get; set; }
    public string? teext_ext_4 { get; set; }
    public string? teext_ext_5 { get; set; }
    public string? teext_ext_6 { get; set; }
    public string? teext_ext_7 { get; set; }
    public string? teext_ext_8 { get; set; }
    public string? teext_ext_9 { get; set; }
    public string? teext_ext_10 { get; set; }
    public string? teext_ext_11 { get; set; }
    public string? teext_ext_12 { get; set; }
    public string? teext_ext_13 { get; set; }
    public string? teext_ext_14 { get; set; }
    public string? teext_ext_15 { get; set; }
    public string? teext_ext_16 { get; set; }
    public string? teext_ext_17 { get; set; }
    public string? teext_ext_18 { get; set; }
    public string? teext_ext_19 { get; set; }
    public string? teext_ext_20 { get; set; }
    public string? teext_ext_21 { get; set; }
    public string? teext_ext_22 { get; set; }
    public string? teext_ext_23 { get; set; }
    public string? teext_ext_24 { get; set; }
    public string? teext_ext_25 { get; set; }
    public string? teext_ext_26 { get; set; }
    public string? teext_ext_27 { get; set; }
    public string? teext_ext_28 { get; set; }
    public string? teext_ext_29 { get; set; }
    public string? teext_ext_30 { get; set; }
    public string? teext_ext_31 { get; set; }
    public string? teext_ext_32 { get; set; }
    public string? teext_ext_33 { get; set; }
    public string? teext_ext_34 { get; set; }
    public string? teext_ext_35 { get; set; }
    public string? teext_ext_36 { get; set; }
    public string? teext_ext_37 { get; set; }
    public string? teext_ext_38 { get; set; }
    public string? teext_ext_39 { get; set; }
    public string? teext_ext_40 { get; set; }
    public string? teext_ext_41 { get; set; }
    public string? teext_ext_42 { get; set; }
    public string? teext_ext_43 { get; set; }
    public string? teext_ext_44 { get; set; }
    public string? teext_ext_45 { get; set; }
    public string? teext_ext_46 { get; set; }
    public string? teext_ext_47 { get; set; }
    public string? teext_ext_48 { get; set; }
    public string? teext_ext_49 { get; set; }
    public string? teext_ext_50 { get; set; }
}
