namespace AlveTro.Propello.Timing;

/// <summary>
/// Timing memory used for ETA estimates. <see cref="Estimate"/> combines the
/// seed with remembered costs; <see cref="Record"/> folds in an observation.
/// </summary>
public interface ITimingHistory
{
    /// <summary>
    /// Best-estimate duration for one report, given how many units it
    /// represents and the seed used when nothing has been recorded yet.
    /// </summary>
    TimeSpan Estimate(string key, double units, TimeSpan seed);

    /// <summary>
    /// Folds one measured duration for the given units into the memory for key, for later Estimate
    /// calls.
    /// </summary>
    void Record(string key, double units, TimeSpan actual);
}
