using System.Globalization;

using AlveTro.Common.Enums;

namespace AlveTro.Common.Services.Background
{
    /// <summary>
    /// One-time upgrade step that carries the two pre-existing background-job schedules (vendor sync +
    /// POS import) into the new single Data Update schedule, and re-homes the update-check schedule into
    /// its new day-of-week + time keys.
    ///
    /// The caller supplies the two get/set delegates, so the decision logic ("what does this write, and
    /// does it run once") has no UI or scheduler dependency.
    ///
    /// A migrated-flag makes this run only once, so a later run never overwrites the current Data
    /// Update schedule — see <see cref="BackgroundScheduleMigrator.Result.AlreadyDone"/>.
    /// </summary>
    public static class BackgroundScheduleMigrator
    {
        /// <summary>Outcome of <see cref="BackgroundScheduleMigrator.MigrateAsync(Func{string, Task{string}}, Func{string, string, Task})"/>.</summary>
        public enum Result
        {
            /// <summary>The migrated-flag was already set — nothing ran.</summary>
            AlreadyDone,

            /// <summary>Neither old schedule was enabled — no Data Update schedule-key writes; only the
            /// migrated-flag is set.</summary>
            NothingToMigrate,

            /// <summary>One or both old schedules were enabled — the new <c>BackgroundDataUpdate*</c>
            /// schedule keys were written (earliest of the enabled times, each side included when its old
            /// schedule was enabled, <c>ExecuteStrategy</c> off).</summary>
            Migrated,
        }

        /// <summary>Runs the one-time migration. <paramref name="getAsync"/> and
        /// <paramref name="setAsync"/> are the caller's app-settings get/save delegates, called with a
        /// <c>AlveTro.Common.Enums.ApplicationSettingKey</c> string name and, for sets, the
        /// value to save.
        ///
        /// The new schedule is written with all seven days selected, so a weekly old schedule becomes
        /// daily.
        ///
        /// Not transactional: the schedule-key writes are written before the migrated-flag, so if an
        /// error occurs midway through those writes, the flag is still unset and the next call retries
        /// the whole thing.</summary>
        public static async Task<Result> MigrateAsync(Func<string, Task<string?>> getAsync, Func<string, string, Task> setAsync)
        {
            var migratedKey = ApplicationSettingKey.BackgroundScheduleMigrated.ToString();

            // "already done" guard — a later run would otherwise overwrite the Data Update schedule
            if (ParseBool(await getAsync(migratedKey).ConfigureAwait(false))) return Result.AlreadyDone;

            // the enabled-flags of the two old schedules
            var vendorWasOn = ParseBool(await getAsync(ApplicationSettingKey.BackgroundSyncVendorEnabled.ToString()).ConfigureAwait(false));
            var posWasOn = ParseBool(await getAsync(ApplicationSettingKey.BackgroundImportPosEnabled.ToString()).ConfigureAwait(false));

            // runs whether or not either old schedule was enabled — the update-check schedule is not a
            // Data Update step
            await MigrateUpdateCheckScheduleAsync(getAsync, setAsync).ConfigureAwait(false);

            // With neither old side on, only the flag is written. The update-check move above has
            // already run, and the Data Update keys are left as they are.
            if (!vendorWasOn && !posWasOn)
            {
                await setAsync(migratedKey, "true").ConfigureAwait(false);
                return Result.NothingToMigrate;
            }

            var vendorTime = await getAsync(ApplicationSettingKey.BackgroundSyncVendorDailyTime.ToString()).ConfigureAwait(false);
            var posTime = await getAsync(ApplicationSettingKey.BackgroundImportPosDailyTime.ToString()).ConfigureAwait(false);
            // A disabled side's time is passed as null so it cannot pull the run earlier. For
            // example, vendor on at 03:30 with POS off at 01:00 gives 03:30, and both on gives
            // 01:00.
            var earliest = EarlierOf(vendorWasOn ? vendorTime : null, posWasOn ? posTime : null);

            await setAsync(ApplicationSettingKey.BackgroundIncludeVendor.ToString(), vendorWasOn ? "true" : "false").ConfigureAwait(false);
            await setAsync(ApplicationSettingKey.BackgroundIncludePos.ToString(), posWasOn ? "true" : "false").ConfigureAwait(false);
            // Always written off, so a migrated schedule plans no strategy step until the user
            // turns it on.
            await setAsync(ApplicationSettingKey.BackgroundExecuteStrategy.ToString(), "false").ConfigureAwait(false);
            await setAsync(ApplicationSettingKey.BackgroundDataUpdateEnabled.ToString(), "true").ConfigureAwait(false);
            await setAsync(ApplicationSettingKey.BackgroundDataUpdateDays.ToString(), BackgroundSchedule.FormatDays(Enum.GetValues<DayOfWeek>())).ConfigureAwait(false);
            // Only hours and minutes are kept. Seconds and any day part of the parsed value are
            // dropped, so "05:30:45" is written as "05:30".
            await setAsync(ApplicationSettingKey.BackgroundDataUpdateTime.ToString(), $"{earliest.Hours:D2}:{earliest.Minutes:D2}").ConfigureAwait(false);
            // The flag is written last. A failure in any write above leaves it unset, and the next
            // call recomputes the same values from the unchanged old keys.
            await setAsync(migratedKey, "true").ConfigureAwait(false);
            return Result.Migrated;
        }

        /// <summary>Moves the update-check schedule's time from the retired
        /// <c>BACKGROUND_CHECK_UPDATES_DAILY_TIME</c> key into the new day-of-week + time keys — but only
        /// when the new days key is still blank, so an install already migrated is left untouched. All
        /// seven days are selected; an unparseable old time falls back to 04:00.</summary>
        private static async Task MigrateUpdateCheckScheduleAsync(Func<string, Task<string?>> getAsync, Func<string, string, Task> setAsync)
        {
            var daysKey = ApplicationSettingKey.BackgroundCheckUpdatesDays.ToString();
            // Any non-blank days value counts as already moved, even one that names no valid day.
            if (!string.IsNullOrWhiteSpace(await getAsync(daysKey).ConfigureAwait(false))) return;

            var raw = await getAsync(ApplicationSettingKey.BackgroundCheckUpdatesDailyTime.ToString()).ConfigureAwait(false);
            // A missing or unparseable old time gives 04:00.
            var time = TimeSpan.TryParse(raw, CultureInfo.InvariantCulture, out var parsed) ? parsed : TimeSpan.FromHours(4);
            await setAsync(daysKey, BackgroundSchedule.FormatDays(Enum.GetValues<DayOfWeek>())).ConfigureAwait(false);
            await setAsync(ApplicationSettingKey.BackgroundCheckUpdatesTime.ToString(), $"{time.Hours:D2}:{time.Minutes:D2}").ConfigureAwait(false);
        }

        /// <summary>The earliest of up to two formatted time strings — one from each source job, since
        /// running once at the earliest of the two times still covers both, while running once at a
        /// later time would leave one source job's data stale for a day. Either parameter can be null
        /// — null/unparseable is ignored, <c>TimeSpan.FromHours(2)</c> is returned if nothing
        /// is parseable at all.</summary>
        private static TimeSpan EarlierOf(string? first, string? second)
        {
            var a = TimeSpan.TryParse(first, CultureInfo.InvariantCulture, out var t1) ? t1 : (TimeSpan?)null;
            var b = TimeSpan.TryParse(second, CultureInfo.InvariantCulture, out var t2) ? t2 : (TimeSpan?)null;
            // With neither time parseable the result is 02:00, the same as the default
            // BackgroundSchedule.TimeOfDay.
            if (!a.HasValue && !b.HasValue) return TimeSpan.FromHours(2);
            if (!a.HasValue) return b!.Value;
            if (!b.HasValue) return a.Value;
            // On equal times the two values are the same, so either branch gives the same result.
            return a.Value <= b.Value ? a.Value : b.Value;
        }

        /// <summary>
        /// Accepts "true" and "yes" in any case, and "1", with surrounding whitespace. Anything
        /// else, including null and "false", is false.
        /// </summary>
        private static bool ParseBool(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return false;
            raw = raw.Trim();
            return raw.Equals("true", StringComparison.OrdinalIgnoreCase) || raw == "1" || raw.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }
    }
}
