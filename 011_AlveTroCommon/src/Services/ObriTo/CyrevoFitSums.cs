namespace AlveTro.Common.Services.ObriTo;

// How close the recorded prices sit to the store's legal price steps, summed
// over items and unit sales.
public sealed class CyrevoFitSums
{
    /// <summary>
    /// Item counts and unit sums for each band are kept side by side, so both shares can be taken.
    /// </summary>
    public int Items { get; set; }
    public decimal Units { get; set; }
    public decimal ErrorUnits { get; set; }
    public int ExactItems { get; set; }
    public decimal ExactUnits { get; set; }
    public int NearItems { get; set; }
    public decimal NearUnits { get; set; }
    public int AboveItems { get; set; }
    public decimal AboveUnits { get; set; }
    public int BelowItems { get; set; }
    public decimal BelowUnits { get; set; }

    // Dollars of distance from the step.
    public decimal AbsoluteDollars { get; set; }

    // ErrorUnits as a share of all units; 1 when there are no units.
    public decimal FitError => Units > 0m ? ErrorUnits / Units : 1m;

    // The share of units already exactly on a legal step.
    public decimal ExactShare => Units > 0m ? ExactUnits / Units : 0m;

    /// <summary>
    /// Merges every field. Any new counter must also be added here, or it is lost when sums are
    /// combined.
    /// </summary>
    public void Add(CyrevoFitSums o)
    {
        Items += o.Items; Units += o.Units; ErrorUnits += o.ErrorUnits;
        ExactItems += o.ExactItems; ExactUnits += o.ExactUnits;
        NearItems += o.NearItems; NearUnits += o.NearUnits;
        AboveItems += o.AboveItems; AboveUnits += o.AboveUnits;
        BelowItems += o.BelowItems; BelowUnits += o.BelowUnits;
        AbsoluteDollars += o.AbsoluteDollars;
    }
}
