using AlveTro.Common.Services.Sync;

namespace AlveTro.Common.Tests;

public class VendorSyncGuardTests
{
    private const string Fingerprint = "v1|DRAVEZACatalogRecords:120:88";
    private static readonly TimeSpan Cutoff = new(9, 0, 0);

    /// <summary>
    /// Kind is Local because the cutoff is a local time of day.
    /// </summary>
    private static DateTime Local(int day, int hour) => new(2024, 6, day, hour, 0, 0, DateTimeKind.Local);

    [Fact]
    public void Skips_only_when_data_is_unchanged_and_synced_after_the_latest_publication()
    {
        // Monday 10:00: today's 09:00 catalog is out. A sync at 09:30 has it; one at 08:00 does not.
        var now = Local(3, 10);
        // A skip needs all three: a recorded sync, matching non-empty fingerprints, and a sync
        // after the latest publication.
        Assert.True(VendorSyncGuard.Evaluate(Local(3, 9).AddMinutes(30), Fingerprint, Fingerprint, false, Cutoff, now).ShouldSkip);
        Assert.False(VendorSyncGuard.Evaluate(Local(3, 8), Fingerprint, Fingerprint, false, Cutoff, now).ShouldSkip);

        // Changed or empty local tables, or no recorded sync, never skip.
        Assert.False(VendorSyncGuard.Evaluate(Local(3, 9).AddMinutes(30), Fingerprint, "v1|DRAVEZACatalogRecords:121:90", false, Cutoff, now).ShouldSkip);
        // Zero counts mean empty tables, which never skip, even when the fingerprint is unchanged.
        Assert.False(VendorSyncGuard.Evaluate(Local(3, 9).AddMinutes(30), "v1|DRAVEZACatalogRecords:0:0", "v1|DRAVEZACatalogRecords:0:0", false, Cutoff, now).ShouldSkip);
        Assert.False(VendorSyncGuard.Evaluate(null, Fingerprint, Fingerprint, false, Cutoff, now).ShouldSkip);
    }

    [Fact]
    public void A_weekday_only_vendor_publishes_nothing_at_the_weekend()
    {
        // Sunday 2024-06-02 noon: the latest weekday publication was Friday 09:00.
        var sunday = Local(2, 12);
        var fridaySync = new DateTime(2024, 5, 31, 15, 0, 0, DateTimeKind.Local);

        // A weekday-only vendor has no weekend publication, so on Sunday the latest is Friday at
        // the cutoff.
        Assert.Equal(new DateTime(2024, 5, 31, 9, 0, 0), VendorSyncGuard.LatestPublication(true, Cutoff, sunday));
        Assert.True(VendorSyncGuard.Evaluate(fridaySync, Fingerprint, Fingerprint, true, Cutoff, sunday).ShouldSkip);
        // Without the weekday flag, Sunday's 09:00 publication is later than the Friday sync, so
        // the sync runs.
        Assert.False(VendorSyncGuard.Evaluate(fridaySync, Fingerprint, Fingerprint, false, Cutoff, sunday).ShouldSkip);
    }
}
