/*
 * Narrow copy of store extension data for table Compass_ST_EXT, keyed by a database-generated
 * identity and holding only extension columns 2 and 3.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.EpicorCompass;

[Table("Compass_ST_EXT")]
public class ST_EXT_Sql
{
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public int ID { get; set; }

    /// <summary>
    /// One character as a string, unlike the char in ST_EXT.
    /// </summary>
    [MaxLength(1)]
    public string st_store_number { get; set; }

    [MaxLength(255)]
    public string stext_ext_2 { get; set; }

    [MaxLength(255)]
    public string stext_ext_3 { get; set; }
}
