namespace AlveTro.Propello.Export;

/// <summary>
/// One status line for the GUI: what the run is doing right now and, once it
/// can know, how the remaining time is shaping up.
/// </summary>
public sealed record PropelloProgress(
    string Step,
    string Message,
    TimeSpan? Elapsed = null,
    TimeSpan? EstimatedRemaining = null)
{
    /// <summary>
    /// The estimate as shown to the operator, or empty when there is none
    /// yet, so the progress log only gains the line once it means something.
    /// </summary>
    public string EstimateText =>
        EstimatedRemaining is { } t ? $"Estimated time left: {Clock(t)}" : "";

    /// <summary>MM:SS, with the raw total past an hour.</summary>
    public static string Clock(TimeSpan t) => t < TimeSpan.Zero
        ? "0:00"
        : $"{(int)t.TotalMinutes}:{t.Seconds:00}";
}
