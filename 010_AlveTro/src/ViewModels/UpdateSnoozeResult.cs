namespace AlveTro.ViewModels
{
    /// <summary>
    /// Window result for UpdateSnoozeWindow - decides when the updater prompts again
    /// after a "Later" decision (business logic 1.7.38.8).
    /// </summary>
    public enum UpdateSnoozeResult
    {
        /// <summary>
        /// Each snooze value sets how long until the update prompt appears again.
        /// </summary>
        Dismissed,
        UpdateNow,
        Snooze1Hour,
        Snooze1Day,
        Snooze1Week
    }
}
