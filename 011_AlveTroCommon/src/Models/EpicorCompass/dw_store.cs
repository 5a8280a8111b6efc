/*
 * Holds store identity as five plain strings, so the store number keeps any leading zeros and may
 * be null.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class dw_store {
    public string dwst_store_number { get; set; }
        
    public string dwst_long_name { get; set; }
        
    public string dwst_short_name { get; set; }
        
    public string dwst_long_store { get; set; }
        
    public string dwst_gl_store_no { get; set; }
}
