/*
 * Holds one record keyed by an item-number string, with optional product, type, style and
 * value-list strings, a flag kept as a string, and an update date.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SGI
{
    //Key
    public string sgi_item_number { get; set; }

    //Optional
    public string sgi_product_type { get; set; }
    public string sgi_product_style { get; set; }
    public string sgi_value_list_attribute { get; set; }
    public string sgi_value_list_name { get; set; }
    public string sgi_product { get; set; }
    public string sgi_phantom_item_number_flag { get; set; }
    public NullableDateTime sgi_db_update_datetime { get; set; }
}
