/*
 * Pairs a terms code string with its description string, with no validation of either.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class dw_terms_code {
    public string dwtm_terms_code { get; set; }
        
    public string dwtm_description { get; set; }
}
