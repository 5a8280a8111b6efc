namespace AlveTro.Common.Services.ObriTo;

/// <summary>One assessment level and the rule token it is written as.</summary>
public sealed record AssessmentLevel(
    CyrevoCandidate Slot,
    string Name,
    string StrategyLabel,
    string StepLabel,
    string RuleToken);

/// <summary>
/// One character in one assessment's awareness map.
/// </summary>
public sealed record AssessmentAwarenessCode(
    char Code,
    CyrevoAwarenessGroup Group,
    string Name,
    decimal Score);

/// <summary>One selectable taxonomy level with its code and description fields.</summary>
public sealed record AssessmentTaxonomyLevel(
    string CodeField,
    string DescField,
    string Letter,
    string Label);
