/*
 * Store master row for table ST_Model: store number, names, address lines and other store codes,
 * all text except the store number.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass;

[Table("ST_Model")]
public class ST_Model
{
    /// <summary>
    /// A single char, the same type as the store number in ST_EXT.
    /// </summary>
    public char st_store_number { get; set; }
    public string st_long_name { get; set; }
    public string st_short_name { get; set; }
    public string st_addr_line1 { get; set; }
    public string st_addr_line2 { get; set; }
    public string st_addr_line3 { get; set; }
    public string st_zone { get; set; }
    public string st_area_code { get; set; }
    public string st_number { get; set; }
    public string st_resale_number { get; set; }
    public string st_warehouse_ind { get; set; }
    public string st_default_cust_num { get; set; }
    /// <summary>
    /// Kept as text, not a DateTime.
    /// </summary>
    public string st_db_update_datetime { get; set; }
}
