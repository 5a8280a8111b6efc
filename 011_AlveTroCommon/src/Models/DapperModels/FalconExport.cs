/*
 * FileHelpers record for one comma-delimited export line, with fields in declaration order; PRICE
 * and BASE use '.' as the decimal separator, and BK starts as "1".
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using FileHelpers;

namespace AlveTro.Common.Models.DapperModels;

[DelimitedRecord(",")]
public class FalconExport
{
	public string? WHS { get; set; }

	public string? SKU { get; set; }

	public string? UM { get; set; }

	[FieldConverter(ConverterKind.Decimal, ".")]
	public decimal PRICE { get; set; }

	[FieldConverter(ConverterKind.Decimal, ".")]
	public decimal BASE { get; set; }

	public string? BK { get; set; } = "1";
}
