using AlveTro.Common.Models;
using AlveTro.Services;

namespace AlveTro.ViewModels;

/// <summary>
/// One outcome in the Price Survey rules view: a rule that can affect the product, with its
/// heading, how it changes the price, any cost break / rounding / caps, and the conditions in
/// plain English.
/// </summary>
public sealed class PsRuleStepEntry
{
    public required PsRuleReference Reference { get; init; }
    /// <summary>
    /// SetThePrice tells apart the rule that decided the Future Price from rules that only matched
    /// earlier.
    /// </summary>
    public required bool SetThePrice { get; init; }

    /// <summary>
    /// The step itself, when <see cref="Reference"/> is a step; null for a Sku Level Exception.
    /// </summary>
    public StrategyStepModel? Step { get; init; }

    public string DisplayName => Reference.DisplayName;

    public bool IsStep => Step is not null;

    /// <summary>Short label for the role this rule played.</summary>
    public string ListRole => SetThePrice ? "Set the Future Price" : "Matched earlier";

    /// <summary>What role this rule played for the one product being inspected.</summary>
    public string Role => (SetThePrice, Reference.Kind == PsRuleKind.SkuException) switch
    {
        (true, true) => "This Sku Level Exception set the Future Price of the selected item.",
        (false, true) => "This Sku Level Exception matched the selected item, but something later set its Future Price.",
        (true, _) => "This step set the Future Price of the selected item.",
        (false, _) => "This step matched the selected item, but a later step set its Future Price.",
    };

    /// <summary>How the rule changes the price of items that match it.</summary>
    public string ActionSentence { get; init; } = string.Empty;

    /// <summary>What the rule covers.</summary>
    public string? ApplyToSentence { get; init; } = string.Empty;

    /// <summary>The step's cost break table rendered as text, or null when it uses none.</summary>
    public string? CostBreakTable { get; init; }

    /// <summary>Price increments plus the minimum and maximum caps, or null when it applies none.</summary>
    public string? RoundingSentence { get; init; }

    /// <summary>Min/Max enforcement, or null when it enforces none.</summary>
    public string? MinMaxSentence { get; init; }

    /// <summary>What happens when the change is a decrease, or null when not given.</summary>
    public string? DecreasesSentence { get; init; }

    /// <summary>
    /// Overrides the header shown for this rule's summary when set.
    /// </summary>
    public string? Header { get; init; }

    public List<string> ConditionSentences { get; init; } = new();

    public bool HasConditions => ConditionSentences.Count > 0;

    /// <summary>
    /// Sits over the condition sentences. Null when a Sku Level Exception has none.
    /// </summary>
    public string? ConditionsHeader => HasConditions
        ? "and only items where all of the following are true:"
        : Reference.Kind == PsRuleKind.SkuException
            ? null
            : "It has no other selections, so it covers all of these items.";

    /// <summary>
    /// The header the form gives this rule's summary: the explicit header, else the step's name
    /// and position, else the rule's display name.
    /// </summary>
    public string StepHeader => Header ?? (Step is null
        ? DisplayName
        : $"Step {Step.Sequence}: {Step.Name}{(Step.Active ? string.Empty : " (inactive)")}");

    public string Message { get; init; } = string.Empty;
}
