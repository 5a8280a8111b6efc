/*
 * Immutable record naming a strategy step, its formula and its step number.
 */
namespace AlveTro.Models;

public record SaveStrategyResult(string StrategyName, string StepName, string Formula, string StepNumber);
