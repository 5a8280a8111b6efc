/*
 * Holds a record number, three nullable integer version parts, a step and an updating flag, and
 * keeps the timestamp as text rather than a date type, so ordering by it depends on its format.
 */
namespace AlveTro.Common.Models.EpicorCompass;


public class dw_version {
    public int dwver_record_no { get; set; }
        
    public int? dwver_eagle_pco_major { get; set; }
        
    public int? dwver_eagle_pco_minor { get; set; }
        
    public int? dwver_eagle_pco_revision { get; set; }
        
    public int? dwver_step { get; set; }
        
    public string dwver_updating_flag { get; set; }
        
    public string dwver_timestamp { get; set; }
}
