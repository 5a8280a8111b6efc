namespace AlveTro.ViewModels;

/// <summary>
/// Which side of a threshold a critical-pricing audit condition counts.
/// </summary>
public enum CriticalPricingComparison
{
    /// <summary>SourceValue is less than the value.</summary>
    Below,

    /// <summary>SourceValue is greater than the value.</summary>
    Above,

    /// <summary>SourceValue is not equal to the value.</summary>
    NotEqualTo,

    /// <summary>SourceValue exactly equals the value.</summary>
    EqualTo
}
