/*
 * Holds one record keyed by an item number, with representative item, product and value-list
 * strings, a string flag and an update date; nothing is validated here.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SGIR
{
    //Key
    public string sgir_item_number { get; set; }

    //Optional
    public string sgir_representative_item { get; set; }
    public string sgir_group_product { get; set; }
    public string sgir_product_type { get; set; }
    public string sgir_product_style { get; set; }
    public string sgir_value_list_attribute { get; set; }
    public string sgir_value_list_name { get; set; }
    public string sgir_representative_member_fg { get; set; }
    public NullableDateTime sgir_db_update_datetime { get; set; }
}
