/*
 * Export formats; XLSX is the sole member, so the default.
 */
namespace AlveTro.Services;

public enum ExportType
{
    XLSX
}
