/*
 * Holds one resource row for an item, named by item number, key flag, style attribute, value and
 * filler, and a resource sequence. ires_resource_sequence is a plain int, so it reads 0 rather
 * than null when unset. ires_updated_time is int? and is kept apart from the ires_updated_date
 * value.
 */
using AlveTro.Models.EpicorCompass;

namespace AlveTro.Common.Models.EpicorCompass
{
    public class IRES
    {
        public string ires_item_number { get; set; }
        public string ires_key_flag { get; set; }
        public string ires_key_style_attribute { get; set; }
        public string ires_key_style_value { get; set; }
        public string ires_key_style_filler { get; set; }
        public string ires_resource_flag { get; set; }
        public int ires_resource_sequence { get; set; }
        public string ires_updated_user { get; set; }
        public NullableDateTime ires_updated_date { get; set; }
        public int? ires_updated_time { get; set; }
        public string ires_resource { get; set; }
        public NullableDateTime ires_db_update_datetime { get; set; }
    }
}
