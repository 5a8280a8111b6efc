namespace AlveTro.ViewModels;

/// <summary>
/// Actions offered by the strategy utilities window.
/// </summary>
public enum StrategyUtilityAction
{
    /// <summary>
    /// No action selected.
    /// </summary>
    None,

    /// <summary>
    /// Compare two strategies step by step.
    /// </summary>
    CompareStrategies,

    /// <summary>
    /// Improve the current strategy by adding only the missing steps.
    /// </summary>
    ImproveCurrentStrategy,

    /// <summary>
    /// Create the ObriTo Program strategies from carried step settings.
    /// </summary>
    ObriToAssessment
}
