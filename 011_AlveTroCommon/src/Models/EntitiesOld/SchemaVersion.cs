/*
 * Records one applied script by id and script name, with a non-nullable applied time.
 */
namespace AlveTro.Common.Models.EntitiesOld;

public class SchemaVersion
{
    public int Id { get; set; }
    public string ScriptName { get; set; }
    public DateTime Applied { get; set; }
}
