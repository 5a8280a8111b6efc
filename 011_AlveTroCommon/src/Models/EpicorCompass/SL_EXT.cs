/*
 * Holds up to fifty free-form string values for one salesperson, keyed by the same
 * sl_salesperson_no property name and type as SL. Every slot is a string, so numbers or dates
 * stored here must be parsed by whoever reads them. An unset slot reads null.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SL_EXT
{
    //Key
    public string sl_salesperson_no { get; set; } //to SL

    //Optional
    public string slext_ext_1 { get; set; }
    /// <summary>
    /// Slots are numbered 1 to 50 with no gaps; reaching slot n means naming slext_ext_n, as there
    /// is no array.
    /// </summary>
    public string slext_ext_2 { get; set; }
    public string slext_ext_3 { get; set; }
    public string slext_ext_4 { get; set; }
    public string slext_ext_5 { get; set; }
    public string slext_ext_6 { get; set; }
    public string slext_ext_7 { get; set; }
    public string slext_ext_8 { get; set; }
    public string slext_ext_9 { get; set; }
    public string slext_ext_10 { get; set; }
    public string slext_ext_11 { get; set; }
    public string slext_ext_12 { get; set; }
    public string slext_ext_13 { get; set; }
    public string slext_ext_14 { get; set; }
    public string slext_ext_15 { get; set; }
    public string slext_ext_16 { get; set; }
    public string slext_ext_17 { get; set; }
    public string slext_ext_18 { get; set; }
    public string slext_ext_19 { get; set; }
    public string slext_ext_20 { get; set; }
    public string slext_ext_21 { get; set; }
    /// <summary>
    /// All fifty slots are independent; setting slot 22 leaves its neighbours null.
    /// </summary>
    public string slext_ext_22 { get; set; }
    public string slext_ext_23 { get; set; }
    public string slext_ext_24 { get; set; }
    public string slext_ext_25 { get; set; }
    public string slext_ext_26 { get; set; }
    public string slext_ext_27 { get; set; }
    public string slext_ext_28 { get; set; }
    public string slext_ext_29 { get; set; }
    public string slext_ext_30 { get; set; }
    public string slext_ext_31 { get; set; }
    public string slext_ext_32 { get; set; }
    public string slext_ext_33 { get; set; }
    public string slext_ext_34 { get; set; }
    public string slext_ext_35 { get; set; }
    public string slext_ext_36 { get; set; }
    /// <summary>
    /// No length or format is enforced on any slot here.
    /// </summary>
    public string slext_ext_37 { get; set; }
    public string slext_ext_38 { get; set; }
    public string slext_ext_39 { get; set; }
    public string slext_ext_40 { get; set; }
    public string slext_ext_41 { get; set; }
    public string slext_ext_42 { get; set; }
    public string slext_ext_43 { get; set; }
    public string slext_ext_44 { get; set; }
    public string slext_ext_45 { get; set; }
    public string slext_ext_46 { get; set; }
    public string slext_ext_47 { get; set; }
    public string slext_ext_48 { get; set; }
    public string slext_ext_49 { get; set; }
    /// <summary>
    /// Slot 50 is the last; a 51st value has no property to go in.
    /// </summary>
    public string slext_ext_50 { get; set; }
}
