/*
 * Name, type name and position of one detected field.
 */
namespace AlveTro.DataImport.Models;

public class FileHelpersSmartFormatField
{
	public int FieldIndex { get; set; }

	public string FieldName { get; set; }

	public string FieldType { get; set; }
}
