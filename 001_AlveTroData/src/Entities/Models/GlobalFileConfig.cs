/*
 * Holds one key and value entry grouped by section and name. Every text field is nullable.
 */
namespace AlveTro.Data.Entities.Models;

public class GlobalFileConfig
{
    public int Id { get; set; }
    public string? Section { get; set; }
    public string? Name { get; set; }
    public string? Key { get; set; }
    public string? Value { get; set; }
}
