namespace AlveTro.Common.Services.Sync;

/// <summary>
/// Decides whether a vendor sync would bring nothing new, so a scheduled or repeated run can be
/// skipped. A run is skipped only when the local vendor tables are exactly as the last sync left
/// them and that sync already came after the most recent catalog the vendor published.
/// </summary>
public static class VendorSyncGuard
{
	/// <summary>The guard's answer; Reason says why, for the log.</summary>
	public sealed record Decision(bool ShouldSkip, string Reason);

	/// <param name="recordedUtc">When the last sync ran (UTC unless the value says Local); null when never.</param>
	/// <param name="priorFingerprint">The table fingerprint stored by the last sync.</param>
	/// <param name="currentFingerprint">The fingerprint of the same tables read now.</param>
	/// <param name="publishesWeekdaysOnly">The vendor publishes Monday to Friday only.</param>
	/// <param name="publicationCutoff">The local time of day by which a day's catalog is published.</param>
	/// <param name="localNow">The current local time.</param>
	public static Decision Evaluate(
		DateTime? recordedUtc,
		string? priorFingerprint,
		string? currentFingerprint,
		bool publishesWeekdaysOnly,
		TimeSpan publicationCutoff,
		DateTime localNow)
	{
		if (recordedUtc is null)
			return new Decision(false, "no recorded vendor sync");

		if (string.IsNullOrWhiteSpace(priorFingerprint))
			return new Decision(false, "no vendor data fingerprint recorded");

		if (VendorSyncFingerprint.IsEmpty(currentFingerprint))
			return new Decision(false, "the vendor tables hold no data");

		// Any change to the local tables since the last sync (rows, rowversions, a table appearing
		// or going) means the data is no longer what that sync produced.
		if (!string.Equals(priorFingerprint.Trim(), currentFingerprint!.Trim(), StringComparison.Ordinal))
			return new Decision(false, "the vendor tables changed since the last sync");

		var lastSyncLocal = recordedUtc.Value.Kind == DateTimeKind.Local
			? recordedUtc.Value
			: DateTime.SpecifyKind(recordedUtc.Value, DateTimeKind.Utc).ToLocalTime();

		var latestPublication = LatestPublication(publishesWeekdaysOnly, publicationCutoff, localNow);

		if (lastSyncLocal < latestPublication)
			return new Decision(false, $"a newer catalog was due at {latestPublication:g}");

		return new Decision(true, $"vendor data already includes the catalog published {latestPublication:g}");
	}

	/// <summary>
	/// The most recent publication moment at or before <paramref name="localNow"/>: today's cutoff
	/// once it has passed, else the previous day's, stepping back over weekends for a weekday-only
	/// vendor.
	/// </summary>
	public static DateTime LatestPublication(bool publishesWeekdaysOnly, TimeSpan publicationCutoff, DateTime localNow)
	{
		var day = localNow.TimeOfDay >= publicationCutoff ? localNow.Date : localNow.Date.AddDays(-1);

		while (publishesWeekdaysOnly && (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday))
			day = day.AddDays(-1);

		return day + publicationCutoff;
	}
}
