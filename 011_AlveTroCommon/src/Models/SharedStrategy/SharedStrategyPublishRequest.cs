/*
 * The request pairs a strategy definition, never null by default, with a machine hash string; the
 * response returns the assigned id, version and template key.
 */
namespace AlveTro.Common.Models.SharedStrategy;

public class PublishSharedStrategyRequest
{
    public SharedStrategyDefinition Definition  { get; set; } = new();
    public string                   MachineHash { get; set; } = "";
}

public class PublishSharedStrategyResponse
{
    public int    Id          { get; set; }
    public int    Version     { get; set; }
    public string TemplateKey { get; set; } = "";
}
