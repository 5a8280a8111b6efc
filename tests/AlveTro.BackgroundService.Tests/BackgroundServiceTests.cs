using System.Globalization;
using AlveTro.BackgroundService.Services;
using AlveTro.Common.Services.Background;

namespace AlveTro.BackgroundService.Tests;

public class HeadlessLauncherTests
{
    // The command words, switches and normalisation of 010's HeadlessRunner.ParseCommand,
    // ParseVendorOnly and ParseOwnerKind (010 is a net10.0-windows app and cannot be referenced).
    private static readonly string[] RunnerCommands = { "data-update", "import-vendor", "import-pos", "install-updates" };

    /// <summary>
    /// Trims first, then strips every leading '-' or '/' and lower-cases, so " --Vendor-Only" and
    /// "/vendor-only" both give "vendor-only".
    /// </summary>
    private static string Normalise(string arg) => arg.Trim().TrimStart('-', '/').ToLowerInvariant();

    /// <summary>
    /// Gives the first argument whose normalised form is a command word, or null when there is
    /// none.
    /// </summary>
    private static string? FirstCommand(IEnumerable<string> args) =>
        args.Select(Normalise).FirstOrDefault(a => RunnerCommands.Contains(a));

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DataUpdate_IsTheHeadlessCommandLineTheAppParses(bool vendorOnly)
    {
        var args = HeadlessLauncher.BuildArguments("data-update", vendorOnly);

        // The switch must be the very first argument, not just present somewhere.
        Assert.Equal("--headless", args[0]);
        Assert.Equal("data-update", FirstCommand(args));
        Assert.Contains("--background", args);
        Assert.Equal(vendorOnly, args.Select(Normalise).Contains("vendor-only"));
        Assert.DoesNotContain(args.Select(Normalise), a => a == "manual");
    }

    [Fact]
    public void EveryPlatformCommand_MapsToACommandTheAppKnows()
    {
        foreach (var type in new[] { "DataUpdate", "ImportVendor", "ImportPos", "InstallUpdates" })
        {
            var word = ServiceCommandDispatcher.HeadlessCommandFor(type);
            // HeadlessCommandFor gives null only for types it does not know (see "Reboot" below),
            // so the four platform types must all round-trip to the word FirstCommand finds.
            Assert.Equal(word, FirstCommand(HeadlessLauncher.BuildArguments(word!, vendorOnly: false)));
        }

        Assert.Null(ServiceCommandDispatcher.HeadlessCommandFor("Reboot"));
    }

    [Theory]
    [InlineData("{\"vendorOnly\":true}", true)]
    [InlineData("{\"VendorOnly\":false}", false)]
    [InlineData(null, false)]
    public void VendorOnly_IsReadFromTheCommandParameters(string? json, bool expected)
    {
        Assert.Equal(expected, ServiceCommandDispatcher.ReadVendorOnly(json));
    }

    [Fact]
    public async Task AnUnknownOrExpiredCommand_IsAnsweredWithoutRunning()
    {
        // Both null dependencies would throw if either the unknown or the expired path reached
        // them, so the test also proves neither one runs anything.
        var dispatcher = new ServiceCommandDispatcher(
            Microsoft.Extensions.Logging.Abstractions.NullLogger<ServiceCommandDispatcher>.Instance, null!, null!);

        var unknown = await dispatcher.ExecuteAsync(new() { CommandId = 1, CommandType = "Reboot" }, default);
        var expired = await dispatcher.ExecuteAsync(new() { CommandId = 2, CommandType = "DataUpdate", ExpiresUtc = DateTime.UtcNow.AddMinutes(-1) }, default);

        Assert.True(unknown.Unsupported);
        Assert.False(unknown.Succeeded);
        // An expired command is a known type and so not Unsupported, but it still fails and keeps
        // its CommandId so the answer matches the request.
        Assert.False(expired.Unsupported);
        Assert.False(expired.Succeeded);
        Assert.Equal(2, expired.CommandId);
    }
}

public class UpdateFeedCheckerTests
{
    /// <summary>
    /// Fields compare as numbers, not text: 8.2.10 beats 8.2.9. Anything after the numeric core,
    /// such as "-beta", does not count.
    /// </summary>
    [Theory]
    [InlineData("8.2.10", "8.2.9", true)]
    [InlineData("8.2.9", "8.2.10", false)]
    [InlineData("8.3.0-beta", "8.2.99", true)]
    [InlineData("8.2", "8.2.1", false)]      // different field counts compare as equal
    [InlineData("8.abc.1", "8.1.1", false)]  // a malformed field is never newer
    [InlineData("1.0.0", null, true)]        // nothing installed yet
    public void IsNewer_ComparesTheDottedNumericCore(string candidate, string? installed, bool newer)
    {
        Assert.Equal(newer, UpdateFeedChecker.IsNewer(candidate, installed));
    }

    [Fact]
    public void LatestFullVersion_SkipsDeltaPackages()
    {
        // The Delta asset is skipped even though 8.3.0 is highest. An asset without a Type counts
        // as full (8.2.0 beats 8.1.0), and one without a Version never wins.
        const string feed = """
            {"Assets":[
              {"Version":"8.1.0","Type":"Full"},
              {"Version":"8.3.0","Type":"Delta"},
              {"Version":"8.2.0"},
              {"Type":"Full"}
            ]}
            """;

        Assert.Equal("8.2.0", UpdateFeedChecker.ParseLatestFullVersion(feed));
        Assert.Null(UpdateFeedChecker.ParseLatestFullVersion("{}"));
    }
}

public class ScheduleSettingsTests
{
    [Fact]
    public void PosImport_HasItsOwnKeys_EveryOtherJobUsesTheDataUpdateKeys()
    {
        // KeysFor gives (enabled, days, time, lastRun); only PosImport has keys of its own.
        Assert.Equal("PosImportBackgroundEnabled", BackgroundSettingsStore.KeysFor(BackgroundJobType.PosImport).enabled);
        // The last-run marker is the one the headless data update writes.
        Assert.Equal("Bkgrd_LastRun_DataUpdate", BackgroundSettingsStore.KeysFor(BackgroundJobType.UpdateCheck).lastRun);
    }

    [Fact]
    public void TheServiceReadsTheNamesTheOptionsTabWrites()
    {
        // The names 010's BackgroundServiceTabViewModel saves the data update's schedule, sources and interval under.
        var (enabled, days, time, _) = BackgroundSettingsStore.KeysFor(BackgroundJobType.DataUpdate);
        Assert.Equal(("BackgroundDataUpdateEnabled", "BackgroundDataUpdateDays", "BackgroundDataUpdateTime"), (enabled, days, time));
        Assert.Equal(("BackgroundIncludePos", "BackgroundIncludeVendor", "BackgroundExecuteStrategy"), BackgroundSettingsStore.DataUpdateOptionKeys);
        Assert.Equal("BackgroundCheckIntervalMinutes", BackgroundSettingsStore.TickIntervalKey);
    }

    [Fact]
    public async Task AMigratedVendorSchedule_IsIncludedUnderTheNameTheServiceReads()
    {
        var store = new Dictionary<string, string> { ["BackgroundSyncVendorEnabled"] = "true", ["BackgroundSyncVendorDailyTime"] = "03:30" };
        // The migrator reads and writes only through these two delegates, so a dictionary is
        // enough to hold the settings. The old vendor-sync schedule must turn on both the vendor
        // source and the data update itself.
        var result = await AlveTro.Common.Services.Background.BackgroundScheduleMigrator.MigrateAsync(
            k => Task.FromResult(store.GetValueOrDefault(k)), (k, v) => { store[k] = v; return Task.CompletedTask; });

        Assert.Equal(AlveTro.Common.Services.Background.BackgroundScheduleMigrator.Result.Migrated, result);
        Assert.Equal("true", store[BackgroundSettingsStore.DataUpdateOptionKeys.includeVendor]);
        Assert.Equal("true", store[BackgroundSettingsStore.KeysFor(BackgroundJobType.DataUpdate).enabled]);
    }

    [Theory]
    [InlineData("True", true)]
    [InlineData(" yes ", true)]
    [InlineData("1", true)]
    [InlineData("on", false)]
    [InlineData(null, false)]
    public void OnlyTrueOneOrYesEnableAJob(string? raw, bool expected)
    {
        // ParseBool must take null despite the non-nullable parameter. Values are trimmed and case
        // is ignored, and "on" is not accepted.
        Assert.Equal(expected, BackgroundSettingsStore.ParseBool(raw!));
    }

    [Fact]
    public void AMissingOrUnreadableTime_FallsBackToTheDefault()
    {
        Assert.Equal(TimeSpan.FromHours(2), BackgroundSettingsStore.ParseTime("soon", TimeSpan.FromHours(2)));
        // Surrounding spaces are trimmed, and a one-digit hour is accepted.
        Assert.Equal(new TimeSpan(5, 30, 0), BackgroundSettingsStore.ParseTime(" 5:30 ", TimeSpan.FromHours(2)));
    }

    [Fact]
    public void ALastRunStoredAsTheStoreWritesIt_EndsTheDueOccurrence()
    {
        // At noon today with a 02:00 schedule, the run is due until a last run after 02:00 today
        // is recorded. The run stored below is at 11:00 local.
        var nowLocal = DateTime.Now.Date.AddHours(12);
        var schedule = new BackgroundSchedule
        {
            Enabled = BackgroundSettingsStore.ParseBool("true"),
            Days = BackgroundSchedule.ParseDays(nowLocal.DayOfWeek.ToString()),
            TimeOfDay = BackgroundSettingsStore.ParseTime("02:00", TimeSpan.Zero),
        };
        Assert.True(schedule.IsDue(nowLocal.ToUniversalTime()));

        // SetLastRunUtcAsync stores the run as round-trip UTC text.
        var stored = nowLocal.AddHours(-1).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        schedule.LastRunUtc = BackgroundSettingsStore.ParseUtc(stored);

        // The parsed value must be UTC, so comparing it with the UTC "now" passed to IsDue is not
        // shifted by the local offset.
        Assert.Equal(DateTimeKind.Utc, schedule.LastRunUtc!.Value.Kind);
        Assert.False(schedule.IsDue(nowLocal.ToUniversalTime()));
    }

    [Fact]
    public void ALastRunWithAnOffset_IsReadAsUtc()
    {
        // 02:00 at +01:00 is 01:00 UTC; text that is not a date gives null rather than throwing.
        Assert.Equal(new DateTime(2024, 3, 4, 1, 0, 0, DateTimeKind.Utc), BackgroundSettingsStore.ParseUtc("2024-03-04T02:00:00+01:00"));
        Assert.Null(BackgroundSettingsStore.ParseUtc("never"));
    }
}
