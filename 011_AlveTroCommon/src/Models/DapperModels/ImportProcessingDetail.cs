/*
 * Plain record of one import run: file type, file name, process date and lines imported.
 */
namespace AlveTro.Common.Models.DapperModels;

public class ImportProcessingDetail
{
	public string? FileType { get; set; }
	public string? FileName { get; set; }
	public DateTime ProcessDate { get; set; }
	public int LinesImported { get; set; }
}
