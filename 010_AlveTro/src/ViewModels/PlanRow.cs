/*
 * Turns a CyrevoPlan into one display row. From copies the plan's name, step count and Outcome
 * figures, adds the rank and recommended flag the caller passes in, and keeps the plan itself in
 * Source. ForExport then builds an anonymous object from the row's columns.
 */
using AlveTro.Common.Services.ObriTo;

namespace AlveTro.ViewModels;

/// <summary>The ranked plans, one line each.</summary>
public sealed record PlanRow(
    int Rank,
    string Name,
    int Steps,
    int PriceChanges,
    decimal ChangedShare,
    int Increases,
    int Decreases,
    decimal MarginBefore,
    decimal MarginAfter,
    decimal MarginChange,
    decimal NetDollars,
    decimal IncreaseDollars,
    decimal DecreaseDollars,
    decimal SensitiveIncreaseShare,
    bool Recommended,
    string Why)
{
    /// <summary>
    /// SensitiveIncreaseShare and Source are left out, so the exported object carries only the
    /// other fifteen columns.
    /// </summary>
    public static object ForExport(PlanRow r) => new
    {
        r.Rank, r.Name, r.Steps, r.PriceChanges, r.ChangedShare, r.Increases, r.Decreases,
        r.MarginBefore, r.MarginAfter, r.MarginChange, r.NetDollars, r.IncreaseDollars,
        r.DecreaseDollars, r.Recommended, r.Why,
    };

    /// <summary>
    /// Browsable(false) keeps grids from showing the plan as a column; it is filled only by From.
    /// </summary>
    [System.ComponentModel.Browsable(false)]
    public CyrevoPlan Source { get; init; } = null!;

    /// <summary>
    /// NetDollars comes from Outcome.AnnualDollars and Why from DecidedBy.
    /// </summary>
    public static PlanRow From(CyrevoPlan p, int rank, bool recommended) => new(
        rank, p.Name, p.Steps.Count,
        p.Outcome.PriceChanges, p.Outcome.ChangedShare,
        p.Outcome.IncreaseItems, p.Outcome.DecreaseItems,
        p.Outcome.MarginBefore, p.Outcome.MarginAfter, p.Outcome.MarginChange,
        p.Outcome.AnnualDollars, p.Outcome.IncreaseDollars, p.Outcome.DecreaseDollars,
        p.Outcome.SensitiveIncreaseShare, recommended, p.DecidedBy)
    { Source = p };
}
