/*
 * Holds one record keyed by a product string, with descriptive text, comments, five style-matrix
 * attribute slots, template links and update details. Flags are strings rather than bools, so any
 * test on them compares text.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass;

public class SGP
{
    //Key
    public string sgp_product { get; set; }

    //Optional
    public string sgp_product_type { get; set; }
    public string sgp_product_style { get; set; }
    public string sgp_value_list_attribute { get; set; }
    public string sgp_value_list_name { get; set; }
    public string sgp_description { get; set; }
    public string sgp_template_item { get; set; }
    public string sgp_active_flag { get; set; }
    public string sgp_pattern_item_description { get; set; }
    public string sgp_pattern_item_number { get; set; }
    public string sgp_comment_point_of_sale { get; set; }
    public string sgp_comment_purchase_order { get; set; }
    public string sgp_comment_label { get; set; }
    /// <summary>
    /// One x slot plus y_1 to y_4 make five attribute slots, and each is null on its own until set.
    /// </summary>
    public string sgp_style_matrix_attribute_x { get; set; }
    public string sgp_style_matrix_attribute_y_1 { get; set; }
    public string sgp_style_matrix_attribute_y_2 { get; set; }
    public string sgp_style_matrix_attribute_y_3 { get; set; }
    public string sgp_style_matrix_attribute_y_4 { get; set; }
    public string sgp_updated_user { get; set; }
    /// <summary>
    /// Update date and time are separate: NullableDateTime here, and an int? time on the next
    /// property.
    /// </summary>
    public NullableDateTime sgp_updated_date { get; set; }
    public int? sgp_updated_time { get; set; }
    public string sgp_product_template { get; set; }
    public string sgp_product_is_template_flag { get; set; }
    public NullableDateTime sgp_db_update_datetime { get; set; }
}
