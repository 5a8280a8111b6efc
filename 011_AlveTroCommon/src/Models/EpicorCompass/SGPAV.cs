/*
 * Holds one record keyed by product, attribute and value strings together, with optional product
 * type, style and value-list strings and an update date.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SGPAV
{
    //Key
    public string sgpav_product { get; set; }
    public string sgpav_attribute { get; set; }
    public string sgpav_value { get; set; }

    //Optional
    public string sgpav_product_type { get; set; }
    public string sgpav_product_style { get; set; }
    public string sgpav_value_list_attribute { get; set; }
    public string sgpav_value_list_name { get; set; }
    public NullableDateTime sgpav_db_update_datetime { get; set; }
}
