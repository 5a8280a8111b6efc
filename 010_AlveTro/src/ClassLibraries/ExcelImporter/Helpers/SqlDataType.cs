/*
 * Lists column data types with explicit values 0 to 4, each carrying a lowercase SQL type name
 * through its Display attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace AlveTro.ClassLibraries.ExcelImporter.Helpers;
public enum SqlDataType
{
    [Display(Name = "nvarchar")] NVarChar = 0,
    [Display(Name = "decimal")] Decimal = 1,
    [Display(Name = "integer")] Integer = 2,
    [Display(Name = "datetime")] DateTime = 3,
    [Display(Name = "bit")] Bit = 4
}
