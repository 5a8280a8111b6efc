/*
 * Maps one row of the DRAVEZAConversions table: a comp SKU, its DIB SKU and match code, and three
 * cost and quantity pairs, all held as text, keyed by a database-generated ID.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models;
[Table("DRAVEZAConversions")]

public class DRAVEZAConversion {
    public string CompSKU { get; set; }
    public string DRAVEZAMult1cost { get; set; }
    public string DRAVEZAMult1qty { get; set; }
    public string DRAVEZAMult2cost { get; set; }
    public string DRAVEZAMult2qty { get; set; }
    public string DRAVEZAMult3cost { get; set; }
    public string DRAVEZAMult3qty { get; set; }
    public string DIBSKU { get; set; }
    [Key]
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public string ID { get; set; }

    /// <summary>
    /// Not stored. True only when every field except ID holds its column caption exactly, compared
    /// case-sensitively, so the caption row can be told apart from data rows.
    /// </summary>
    [NotMapped]
    public bool IsValidHeader {
        get {
            if (CompSKU.Equals("Comp SKU") &&
                DIBSKU.Equals("DRAVEZA SKU") &&
                MatchCode.Equals("Match Code") &&
                DRAVEZAMult3qty.Equals("DRAVEZA Mult 3 qty") &&
                DRAVEZAMult3cost.Equals("DRAVEZA Mult 3 cost") &&
                DRAVEZAMult2qty.Equals("DRAVEZA Mult 2 qty") &&
                DRAVEZAMult2cost.Equals("DRAVEZA Mult 2 cost") &&
                DRAVEZAMult1qty.Equals("DRAVEZA Mult 1 qty") &&
                DRAVEZAMult1cost.Equals("DRAVEZA Mult 1 cost")) {
                return true;
            }
            return false;
        }
    }
    public string MatchCode { get; set; }

}
