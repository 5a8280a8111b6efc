/*
 * Detected file layout with the detector's confidence, the delimiter, the field count and a
 * description of each field.
 */
using System.Collections.Generic;

namespace AlveTro.DataImport.Models;

public class FileHelpersSmartFormat
{
	public int Confidence { get; set; }

	public string Delimiter { get; set; }

	public int FieldCount { get; set; }

	public List<FileHelpersSmartFormatField> FileHelpersSmartFormatFields { get; set; }
}
