/*
 * Holds major and minor schema version numbers plus free-text extended info.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class SchemaInfo
{
    public int SchemaMajorVersion { get; set; }
    public int SchemaMinorVersion { get; set; }
    public string SchemaExtendedInfo { get; set; }
}
