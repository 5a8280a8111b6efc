/*
 * Holds one item and attribute pair as a two-string key, with an optional value string and update
 * date.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SGIA
{
    //Key
    public string sgia_item_number { get; set; }
    public string sgia_attribute { get; set; }

    //Optional
    public string sgia_value { get; set; }
    public NullableDateTime sgia_db_update_datetime { get; set; }
}
