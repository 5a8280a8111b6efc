/*
 * Holds a tax code and location as strings with a nullable decimal rate, so a missing rate stays
 * null rather than zero.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class dw_tax_code {
    public string dwtx_tax_code { get; set; }
        
    public string dwtx_tax_location { get; set; }
        
    public decimal? dwtx_tax_rate { get; set; }
}
