/*
 * Full content of a shared strategy: named steps with rule text, an Order number and an active
 * flag, plus the RoundingSchemeModel entries it carries. Order is its own field, so it can differ
 * from list position.
 */
using AlveTro.Common.Models.Rounding;

namespace AlveTro.Common.Models.SharedStrategy;

public class SharedStrategyDefinition
{
    public int    VendorType  { get; set; }
    public string TemplateKey { get; set; } = "";
    public int    Version     { get; set; }
    public string Name        { get; set; } = "";
    public string Description { get; set; } = "";
    public List<SharedStrategyStep> Steps { get; set; } = [];
    public List<RoundingSchemeModel> RoundingSchemes { get; set; } = [];
}

public class SharedStrategyStep
{
    public string Name     { get; set; } = "";
    public string RuleText { get; set; } = "";
    public int    Order    { get; set; }
    public bool   IsActive { get; set; }
}
