namespace AlveTro.Propello.Timing;

/// <summary>
/// Null object for <see cref="ITimingHistory"/>: the seeds, unchanged, and no memory. Null
/// object rather than <c>ITimingHistory?</c> because the UI reads the clock more often than it
/// writes it (every tick of an estimate's countdown) and a null check at every read would be
/// logic for the sake of a caller that has nothing to do — the same reasoning as <c>NullLog</c>.
/// </summary>
public sealed class NoTimingHistory : ITimingHistory
{
    /// <summary>
    /// Stateless, so one shared instance serves every caller.
    /// </summary>
    public static readonly NoTimingHistory Instance = new();
    /// <summary>
    /// Always returns the seed unchanged, so the figure shown is the fixed default.
    /// </summary>
    public TimeSpan Estimate(string key, double units, TimeSpan seed) => seed;
    public void Record(string key, double units, TimeSpan actual) { }
}
