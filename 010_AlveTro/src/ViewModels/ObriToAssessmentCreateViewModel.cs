/*
 * Carries the text for an ObriTo assessment: a heading, a strategy name, lists of outcome lines
 * and step lines, and a disclaimer. It holds data only, with no logic.
 */
using System.Collections.Generic;
using DevExpress.Mvvm.DataAnnotations;

namespace AlveTro.ViewModels;

/// <summary>
/// View-model for the ObriTo assessment template slots.
/// </summary>
[POCOViewModel]
public class ObriToAssessmentCreateViewModel
{
    public const string StartingPointNote =
        "This strategy is a starting point, not a finished pricing plan. Review every step, add or remove steps as you see fit, and check the prices it sets before you make it active. You are responsible for your store's prices.";

    public virtual string Heading { get; set; } = string.Empty;
    public virtual string StrategyName { get; set; } = string.Empty;
    public virtual List<string> WhatHappens { get; set; } = new();
    public virtual List<string> Steps { get; set; } = new();
    /// <summary>
    /// Each new instance starts with StartingPointNote, so that note is shown unless a caller
    /// replaces it.
    /// </summary>
    public virtual string Disclaimer { get; set; } = StartingPointNote;
}
