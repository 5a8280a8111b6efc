namespace AlveTro.Services.AutoUpdate;

/// <summary>
/// Decides when a deferred update has gone unapplied long enough to count as expired.
///
/// The clock starts when the deferral is recorded and keeps running across restarts.
/// Pure: no I/O, so the policy is unit-testable without the UI.
/// </summary>
public static class UpdateDeferralPolicy
{
    /// <summary>
    /// Whether a deferral recorded at <paramref name="sinceIso"/> (a round-trip ISO timestamp)
    /// is at least <paramref name="max"/> old at <paramref name="now"/>. An empty or unparseable
    /// stamp is treated as "not expired".
    /// </summary>
    public static bool IsExpired(string? sinceIso, DateTime now, TimeSpan max)
    {
        // Null, empty or unparseable stamps never expire, so a missing record can never fire a
        // warning.
        if (string.IsNullOrEmpty(sinceIso) || !DateTime.TryParse(sinceIso, out var since))
        {
            return false;
        }

        // Inclusive: a stamp exactly max old counts as expired. A stamp later than now gives a
        // negative age and is never expired.
        return now - since >= max;
    }
}
