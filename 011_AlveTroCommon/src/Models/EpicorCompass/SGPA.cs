/*
 * Holds one product and attribute pair as a two-string key, with optional product type, style and
 * value-list strings, a nullable sequence number, a default value and an update date.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SGPA
{
    //Key
    public string sgpa_product { get; set; }
    public string sgpa_attribute { get; set; }

    //Optional
    public string sgpa_product_type { get; set; }
    public string sgpa_product_style { get; set; }
    public string sgpa_value_list_attribute { get; set; }
    public string sgpa_value_list_name { get; set; }
    public int? sgpa_sequence { get; set; }
    public string sgpa_value_default { get; set; }
    public NullableDateTime sgpa_db_update_datetime { get; set; }
}
