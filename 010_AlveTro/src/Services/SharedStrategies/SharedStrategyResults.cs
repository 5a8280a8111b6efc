using AlveTro.Common.Models.SharedStrategy;

namespace AlveTro.Services.SharedStrategies;

/// <summary>
/// What installing (or updating) a shared strategy produced: the local strategy name it was
/// installed under, how many steps were written, and notes for the user.
/// </summary>
public class SharedStrategyInstallResult
{
    public string LocalStrategyName { get; set; } = string.Empty;

    public int StepCount { get; set; }

    public List<string> Warnings { get; } = [];
}

/// <summary>
/// A local strategy turned into a shareable definition, with the portability notes found on the way.
/// </summary>
public class SharedStrategyBuildResult
{
    public SharedStrategyDefinition Definition { get; set; } = new();

    public List<string> Warnings { get; } = [];
}
