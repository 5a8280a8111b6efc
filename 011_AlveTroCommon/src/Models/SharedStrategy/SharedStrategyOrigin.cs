/*
 * Records which shared strategy was installed, by id, template key and version, and the UTC time
 * it was installed.
 */
namespace AlveTro.Common.Models.SharedStrategy;

public class SharedStrategyOrigin
{
    public int    SharedStrategyId { get; set; }
    public string TemplateKey      { get; set; } = "";
    public int    Version          { get; set; }
    public DateTime InstalledUtc   { get; set; }
}
