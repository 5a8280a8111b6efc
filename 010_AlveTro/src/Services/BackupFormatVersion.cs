/*
 * Backup format versions, with Unknown as the zero default value.
 */
namespace AlveTro.Services;

public enum BackupFormatVersion
{
    Unknown = 0,
    V1_Legacy = 1,
    V2_Current = 2,
    V3_Current = 3
}
