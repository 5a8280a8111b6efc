using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

/// <summary>
/// Confirmation header fields joined with an item line; carries the same count columns as
/// DRAVEZAMailBox_Reports.
/// </summary>
[Table("DRAVEZAMailBox_OrderConfirmations")]
public class DRAVEZAMailBox_OrderConfirmations
{
	[Key]
	[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
	public int ID { get; set; }

	public int DRAVEZAMailBox_ReportsID { get; set; }
	public string? FileType { get; set; }
	public string? MemberNumber { get; set; }
	public string? ItemNumber { get; set; }
	public DateTime HeaderDate { get; set; }
	public string? Version { get; set; }
	/// <summary>
	/// ExpectedRecords against ActualRecords lets an import be checked for a short file.
	/// </summary>
	public int ExpectedRecords { get; set; }
	public int ActualRecords { get; set; }
	public DateTime DownloadDate { get; set; }
	public decimal MemberRetail { get; set; }
}
