/*
 * Holds one setting as three strings, its type, value and name, with no typed conversion.
 */
namespace AlveTro.Common.Models.EpicorCompass
{
    public class dw_set_names
    {
        public string dwnm_setting_type { get; set; }
        public string dwnm_setting_value { get; set; }
        public string dwnm_setting_name { get; set; }
    }
}
