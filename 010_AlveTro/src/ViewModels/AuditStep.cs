namespace AlveTro.ViewModels;

/// <summary>
/// Processing step context for a validation audit, fed to the audit rules'
/// SkipInSteps guard so a rule can stay muted in the step where its condition
/// is a false-alarm or its prerequisite has not run yet.
/// </summary>
public enum AuditStep
{
    /// <summary>Cost load / copy before any strategy steps.</summary>
    BeforeStep,
    /// <summary>After the step loop, before Min/Max Constraint.</summary>
    AfterStep,
    /// <summary>After Min/Max Constraint has clamped prices to sorted value sets.</summary>
    AfterMinMax,
    /// <summary>After No-Decreases has walked cost increases downward.</summary>
    AfterNoDecreases,
    /// <summary>Scratch column walk-down, before the Futures Page builds.</summary>
    Cleanup
}
