/*
 * Holds one record keyed by two strings, attribute and value, with optional descriptions, sequence
 * and update details, all plain settable properties.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SGAV
{
    //Key
    public string sgav_attribute { get; set; }
    public string sgav_value { get; set; }

    //Optional
    public string sgav_description { get; set; }
    public string sgav_contributed_description { get; set; }
    public string sgav_contributed_item_number { get; set; }
    public string sgav_contributed_comment { get; set; }
    public string sgav_value_sequence_x { get; set; }
    public int? sgav_value_sequence { get; set; }
    public string sgav_updated_user { get; set; }
    /// <summary>
    /// Date and time of update are split: NullableDateTime here, plus a separate int? time.
    /// </summary>
    public NullableDateTime sgav_updated_date { get; set; }
    public int? sgav_updated_time { get; set; }
    public NullableDateTime sgav_db_update_datetime { get; set; }
}
