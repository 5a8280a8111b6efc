/*
 * Maps the header row of one imported mailbox file, with its file type, member, header date,
 * version, expected and actual record counts and download date; other mailbox rows refer to its
 * ID.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace AlveTro.Common.Models.DapperModels;

[Table("DRAVEZAMailBox_Reports")]
public class DRAVEZAMailBox_Reports
{
	[Key]
	[DatabaseGenerated(DatabaseGeneratedOption.Identity)]
	public int ID { get; set; }

	public string? FileType { get; set; }
	public string? MemberNumber { get; set; }
	public DateTime HeaderDate { get; set; }
	public string? Version { get; set; }
	public int ExpectedRecords { get; set; }
	public int ActualRecords { get; set; }
	public DateTime DownloadDate { get; set; }
}
