/*
 * Maps one row of DRAVEZAMailBox_PurchaseHistory, linked to its file header by
 * DRAVEZAMailBox_ReportsID. It has thirteen decimal columns, H0 to H12, alongside
 * CurrentMonthDate, plus item-detail properties that are not table columns.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

[Table("DRAVEZAMailBox_PurchaseHistory")]
public class DRAVEZAMailBox_PurchaseHistory
{
	[Key]
	[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
	public int ID { get; set; }

	public int DRAVEZAMailBox_ReportsID { get; set; }
	public string? Recordcode { get; set; }
	public string? MemberNumber { get; set; }
	public string? ItemNumber { get; set; }
	public string? ProductCode { get; set; }
	public DateTime CurrentMonthDate { get; set; }
	/// <summary>
	/// H0 through H12 are separate properties, so code that reads them by position has to name each
	/// one.
	/// </summary>
	public decimal H0 { get; set; }
	public decimal H1 { get; set; }
	public decimal H2 { get; set; }
	public decimal H3 { get; set; }
	public decimal H4 { get; set; }
	public decimal H5 { get; set; }
	public decimal H6 { get; set; }
	public decimal H7 { get; set; }
	public decimal H8 { get; set; }
	public decimal H9 { get; set; }
	public decimal H10 { get; set; }
	public decimal H11 { get; set; }
	public decimal H12 { get; set; }

	/// <summary>
	/// Not stored with this table; these mirror the DRAVEZAMailBox_IMC columns so item details can be
	/// filled in after loading.
	/// </summary>
	[NotMapped]
	public string? Vendor { get; set; }

	/// <summary>
	/// Until something assigns them, these hold their defaults: null for strings and 0 for
	/// decimals.
	/// </summary>
	[NotMapped]
	public string? Dept { get; set; }

	[NotMapped]
	public decimal MemberRetail { get; set; }

	[NotMapped]
	public decimal MemberMargin { get; set; }

	[NotMapped]
	public string? PersonalSKU { get; set; }

	[NotMapped]
	public string? AuxFlag { get; set; }

	[NotMapped]
	public string? AuxFlag2 { get; set; }

	[NotMapped]
	public decimal OP1 { get; set; }

	[NotMapped]
	public decimal OQ1 { get; set; }

	[NotMapped]
	public decimal OP2 { get; set; }

	[NotMapped]
	public decimal OQ2 { get; set; }
}
