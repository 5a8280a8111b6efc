/*
 * Holds a spreadsheet's file name, its header names and whether it matched the expected format.
 */
namespace AlveTro.Models.Propello
{
	public class PropelloSpreadsheetInfo
	{
		public List<string> Headers { get; set; } = new List<string>();
		public PropelloSpreadsheetInfo(string fileName)
		{
			FileName = fileName;
		}
		public bool IsPropelloExcelFormat { get; set; }
		public string FileName { get; }
	}
}
