using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

/// <summary>
/// One row per item line of an imported mailbox file, tied to its file header through
/// DRAVEZAMailBox_ReportsID.
/// </summary>
[Table("DRAVEZAMailBox_IMC")]
public class DRAVEZAMailBox_IMC
{
	[Key]
	[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
	public int ID { get; set; }

	/// <summary>
	/// Holds the ID of the DRAVEZAMailBox_Reports row this line was imported under.
	/// </summary>
	public int DRAVEZAMailBox_ReportsID { get; set; }
	public string? MemberNumber { get; set; }
	public string? ItemNumber { get; set; }
	public string? Vendor { get; set; }
	public string? Dept { get; set; }
	public decimal MemberRetail { get; set; }
	public decimal MemberMargin { get; set; }
	public string? PersonalSKU { get; set; }
	public string? AuxFlag { get; set; }
	public string? AuxFlag2 { get; set; }
	public decimal OP1 { get; set; }
	public decimal OQ1 { get; set; }
	public decimal OP2 { get; set; }
	public decimal OQ2 { get; set; }
}
