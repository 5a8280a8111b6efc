/*
 * Holds one database file entry from a backup's file list: its logical name, physical name and
 * type.
 */
namespace AlveTro.Helper;

public class SQLFile
{
    #region Properties

    public string FileType { get; set; } = string.Empty;

    public string LogicalName { get; set; } = string.Empty;

    public string PhysicalName { get; set; } = string.Empty;

    #endregion Properties
}
