/*
 * Pairs a string id with a name; both start null and nothing enforces uniqueness.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class dw_tax_flag {
    public string dwtf_id { get; set; }
        
    public string dwtf_name { get; set; }
}
