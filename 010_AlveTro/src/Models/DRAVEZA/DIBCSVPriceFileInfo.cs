/*
 * Holds a file name, the header names collected for that file, and a flag telling whether the file
 * counts as DIBCSV price format.
 */
using System.Collections.Generic;

namespace AlveTro.Models.DRAVEZA
{
	public class DIBCSVPriceFileInfo
	{
		public List<string> Headers { get; set; } = new List<string>();

		public DIBCSVPriceFileInfo(string fileName)
		{
			FileName = fileName;
		}

		public bool IsDIBCSVPriceFileFormat { get; set; }
		public string FileName { get; }
	}
}
