/*
 * Pairs a non-nullable integer number, which reads as 0 when unset, with a name string.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class dw_terminal {
    public int dwt_number { get; set; }
        
    public string dwt_name { get; set; }
}
