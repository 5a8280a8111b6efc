/*
 * Import match kinds; Unknown comes first, so it is the zero default.
 */
namespace AlveTro.DataImport.Enums;

public enum ImportMatchTypeEnum
{
    Unknown,
    FileHelpers,
    HardCoded,
    Backup,
    ExcelImportMap,
    Error,
    LegacyMe,
    PrimaryPos
}
