/*
 * Holds one record keyed by an attribute string, with optional text settings, one nullable integer
 * and an update date; the class has no logic and no base type.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SGA
{
    //Key
    public string sga_attribute { get; set; }

    //Optional
    public string sga_description { get; set; }
    public string sga_entry_control { get; set; }
    public string sga_edi_qualifier_code { get; set; }
    public string sga_edi_use_which_field_flag { get; set; }
    public string sga_value_flag { get; set; }
    public string sga_value_prefix { get; set; }
    public string sga_value_midfix { get; set; }
    public string sga_value_suffix { get; set; }
    /// <summary>
    /// The only number here; unset it stays null, not 0.
    /// </summary>
    public int? sga_value_denominator { get; set; }
    public string sga_attribute_special_flag { get; set; }
    public NullableDateTime sga_db_update_datetime { get; set; }
}
