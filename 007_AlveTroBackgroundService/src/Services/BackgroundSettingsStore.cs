using System;
using System.Collections.Generic;

using System.Globalization;

using System.Threading;

using System.Threading.Tasks;

using AlveTro.Common.Enums;

using AlveTro.Common.Services.Background;

using AlveTro.Common.Services.Sync;

using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Logging;



using CommonSettings = AlveTro.Common.Services.ApplicationSettingsStore;



namespace AlveTro.BackgroundService.Services;



/// <summary>

/// Reads the background job's schedule straight from the live state database, so the service follows the

/// settings as soon as someone saves them in the admin utility — no JSON hand-off, no restart.

///

/// Uses the shared ApplicationSettingsStore so the service reads and writes settings exactly as the admin

/// utility does.

/// </summary>

public sealed class BackgroundSettingsStore

{

    private readonly Func<string> connectionStringFactory;

    private readonly ILogger<BackgroundSettingsStore> logger;



    public BackgroundSettingsStore(Func<string> connectionStringFactory, ILogger<BackgroundSettingsStore> logger = null)

    {

        this.connectionStringFactory = connectionStringFactory;

        this.logger = logger;

    }





    public async Task<BackgroundSchedule> GetScheduleAsync(BackgroundJobType jobType, CancellationToken ct)

    {

        var (enabledKey, daysKey, timeKey, lastRunKey) = KeysFor(jobType);



        await using var connection = new SqlConnection(connectionStringFactory());

        await connection.OpenAsync(ct).ConfigureAwait(false);



        // The four reads run one after another on the same open connection. A missing time of day
        // defaults to 02:00.
        return new BackgroundSchedule

        {

            Enabled = ParseBool(await GetRawAsync(connection, enabledKey, ct)),

            Days = BackgroundSchedule.ParseDays(await GetRawAsync(connection, daysKey, ct)),

            TimeOfDay = ParseTime(await GetRawAsync(connection, timeKey, ct), TimeSpan.FromHours(2)),

            LastRunUtc = ParseUtc(await GetRawAsync(connection, lastRunKey, ct)),

        };

    }



    /// <summary>

    /// What the nightly data refresh includes and how it refreshes. These three are the Data Update job's

    /// settings and belong to it.

    /// </summary>

    public async Task<DataUpdateOptions> GetDataUpdateOptionsAsync(CancellationToken ct)

    {

        await using var connection = new SqlConnection(connectionStringFactory());

        await connection.OpenAsync(ct).ConfigureAwait(false);



        return new DataUpdateOptions

        {

            IncludePos = ParseBool(await GetRawAsync(connection, DataUpdateOptionKeys.includePos, ct)),

            IncludeVendor = ParseBool(await GetRawAsync(connection, DataUpdateOptionKeys.includeVendor, ct)),

            ExecuteStrategy = ParseBool(await GetRawAsync(connection, DataUpdateOptionKeys.executeStrategy, ct)),

        };

    }



    public async Task SetLastRunUtcAsync(BackgroundJobType jobType, DateTime utc, CancellationToken ct)

    {

        var (_, _, _, lastRunKey) = KeysFor(jobType);



        await using var connection = new SqlConnection(connectionStringFactory());

        await connection.OpenAsync(ct).ConfigureAwait(false);



        // The time is converted to UTC and written in round-trip "o" format, so ParseUtc can read
        // it back with its offset. A DateTime of unspecified kind is treated as local by
        // ToUniversalTime.
        await SetRawAsync(connection, lastRunKey, utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture), ct).ConfigureAwait(false);

    }



    /// <summary>The local calendar date the catch-up check last ran, stored as a plain date.</summary>
    public async Task<DateTime?> GetVendorCatchUpLastRunDateAsync(CancellationToken ct)
    {
        await using var connection = new SqlConnection(connectionStringFactory());
        await connection.OpenAsync(ct).ConfigureAwait(false);

        var raw = await GetRawAsync(connection, nameof(ApplicationSettingKey.VendorCatchUpLastRunDate), ct).ConfigureAwait(false);

        // The invariant culture is tried first so that the "yyyy-MM-dd" text written below parses
        // the same on every machine. The current culture only catches values entered by hand. The
        // time part is dropped, and empty or unparseable text gives null.
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)
               || DateTime.TryParse(raw, CultureInfo.CurrentCulture, DateTimeStyles.None, out value)
               ? value.Date
               : null;
    }

    public async Task SetVendorCatchUpLastRunDateAsync(DateTime localDate, CancellationToken ct)
    {
        await using var connection = new SqlConnection(connectionStringFactory());
        await connection.OpenAsync(ct).ConfigureAwait(false);

        // The value is written as a date-only invariant string, so the read above turns it back
        // into the same calendar date whatever the machine's culture.
        await SetRawAsync(
                connection,
                nameof(ApplicationSettingKey.VendorCatchUpLastRunDate),
                localDate.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ct)
            .ConfigureAwait(false);
    }

    public async Task<TimeSpan> GetVendorPublicationCutoffAsync(CancellationToken ct)
    {
        await using var connection = new SqlConnection(connectionStringFactory());
        await connection.OpenAsync(ct).ConfigureAwait(false);

        var raw = await GetRawAsync(connection, nameof(ApplicationSettingKey.VendorPublicationCutoff), ct)
            .ConfigureAwait(false);

        return AlveTro.Common.Services.Sync.VendorPublicationCutoff.TryParse(raw, out var cutoff)
            ? cutoff
            : AlveTro.Common.Services.Sync.VendorPublicationCutoff.Default;
    }

    public async Task<string> GetExePathAsync(CancellationToken ct)

    {

        await using var connection = new SqlConnection(connectionStringFactory());

        await connection.OpenAsync(ct).ConfigureAwait(false);



        // The path is returned as stored. It is null if the setting or its table is missing, or if
        // the read fails.
        return await GetRawAsync(connection, nameof(ApplicationSettingKey.AlveTroExePath), ct).ConfigureAwait(false);

    }



    public async Task<bool> GetServiceUpdatesPausedAsync(CancellationToken ct)

    {

        await using var connection = new SqlConnection(connectionStringFactory());

        await connection.OpenAsync(ct).ConfigureAwait(false);

        return ParseBool(await GetRawAsync(connection, nameof(ApplicationSettingKey.BackgroundServiceUpdatesPaused), ct).ConfigureAwait(false));

    }



    /// <summary>

    /// Records that the service's own update has been parked. The admin utility reads this back to explain where

    /// the restart went, since the two never talk directly.

    /// </summary>

    public async Task SetServiceUpdatesPausedAsync(bool paused, CancellationToken ct)

    {

        await using var connection = new SqlConnection(connectionStringFactory());

        await connection.OpenAsync(ct).ConfigureAwait(false);



        await SetRawAsync(connection, nameof(ApplicationSettingKey.BackgroundServiceUpdatesPaused), paused ? bool.TrueString : bool.FalseString, ct).ConfigureAwait(false);

    }



    /// <summary>Reads a string setting straight from the database.</summary>

    public async Task<string> GetStringAsync(ApplicationSettingKey key, CancellationToken ct)

    {

        await using var connection = new SqlConnection(connectionStringFactory());

        await connection.OpenAsync(ct).ConfigureAwait(false);



        // The enum name is the settings key, so renaming an enum member changes which row is read.
        return await GetRawAsync(connection, key.ToString(), ct).ConfigureAwait(false);

    }



    public async Task<VendorSyncGuard.Decision> GetVendorSyncDecisionAsync(CancellationToken ct)

    {

        try

        {

            await using var connection = new SqlConnection(connectionStringFactory());

            await connection.OpenAsync(ct).ConfigureAwait(false);



            var tableNamesJson = await GetRawAsync(

                connection,

                nameof(ApplicationSettingKey.VendorSyncSourceDateFingerprint),

                ct).ConfigureAwait(false);

            var tableNames = VendorSyncFingerprint.TableNamesFrom(tableNamesJson);

            // An empty or unreadable fingerprint means there is nothing to compare against, so the
            // decision is not to skip.
            if (tableNames.Count == 0)
            {
                return new VendorSyncGuard.Decision(false, "no vendor data fingerprint recorded");
            }

            var recordedText = await GetRawAsync(
                connection,
                nameof(ApplicationSettingKey.VendorSyncLastRunUtc),
                ct).ConfigureAwait(false);

            // The current culture is tried first and the invariant culture second, the reverse of
            // the catch-up date read. Neither attempt asks for universal adjustment, so the parsed
            // value keeps whatever kind the text implies.
            if (!DateTime.TryParse(recordedText, CultureInfo.CurrentCulture, DateTimeStyles.None, out var recordedUtc)
                && !DateTime.TryParse(recordedText, CultureInfo.InvariantCulture, DateTimeStyles.None, out recordedUtc))
            {
                return new VendorSyncGuard.Decision(false, "no recorded vendor sync timestamp");
            }

            var now = await VendorSyncFingerprint.ReadAsync(connection, tableNames, ct).ConfigureAwait(false);

            var publicationText = await GetRawAsync(
                connection,
                nameof(ApplicationSettingKey.VendorPublicationCutoff),
                ct).ConfigureAwait(false);

            var cutoff = AlveTro.Common.Services.Sync.VendorPublicationCutoff.TryParse(publicationText, out var parsed)
                ? parsed
                : AlveTro.Common.Services.Sync.VendorPublicationCutoff.Default;

            // The guard is given the raw fingerprint JSON, not the parsed table names, together
            // with the freshly read fingerprint. It uses local time for the publication cutoff,
            // not UTC.
            return VendorSyncGuard.Evaluate(recordedUtc, tableNamesJson, now, false, cutoff, DateTime.Now);
        }

        catch (Exception ex)
        {
            // Any failure, including a connection failure or cancellation, turns into a decision
            // that does not skip the sync. The exception is logged only at debug level.
            logger?.LogDebug(ex, "Could not evaluate the vendor sync guard; allowing the run");
            return new VendorSyncGuard.Decision(false, "vendor sync guard could not be evaluated");
        }
    }



    public async Task<string> GetRawSettingAsync(string key, CancellationToken ct)

    {

        await using var connection = new SqlConnection(connectionStringFactory());

        await connection.OpenAsync(ct).ConfigureAwait(false);



        return await GetRawAsync(connection, key, ct).ConfigureAwait(false);

    }



    public async Task<bool> GetFeatureEnabledAsync(CancellationToken ct)

    {

        await using var connection = new SqlConnection(connectionStringFactory());

        await connection.OpenAsync(ct).ConfigureAwait(false);



        return ParseBool(await GetRawAsync(connection, nameof(ApplicationSettingKey.BackgroundServiceEnabled), ct).ConfigureAwait(false));

    }



    /// <summary>

    /// How often the supervisor re-reads its settings, in minutes, never less than one. The default comes from the

    /// caller rather than the database, because this number decides how soon a change made there is noticed.

    /// </summary>

    public async Task<int> GetTickIntervalMinutesAsync(int fallback, CancellationToken ct)

    {

        await using var connection = new SqlConnection(connectionStringFactory());

        await connection.OpenAsync(ct).ConfigureAwait(false);



        var raw = await GetRawAsync(connection, TickIntervalKey, ct).ConfigureAwait(false);

        // ParseInt accepts zero and negative values, so the clamp keeps the interval at one minute
        // or more. For example, a stored "0" or "-5" gives 1, and unreadable text gives the
        // caller's fallback before the clamp.
        return Math.Max(1, ParseInt(raw, fallback));

    }



    /// <summary>The Data Update job's include switches, under the names the options tab saves them.</summary>
    internal static (string includePos, string includeVendor, string executeStrategy) DataUpdateOptionKeys => (
        nameof(ApplicationSettingKey.BackgroundIncludePos),
        nameof(ApplicationSettingKey.BackgroundIncludeVendor),
        nameof(ApplicationSettingKey.BackgroundExecuteStrategy));

    /// <summary>The interval the options tab saves as how often the service checks for due work.</summary>
    internal const string TickIntervalKey = nameof(ApplicationSettingKey.BackgroundCheckIntervalMinutes);

    internal static (string enabled, string days, string time, string lastRun) KeysFor(BackgroundJobType jobType)

    {

        // Every job type other than PosImport uses the Data Update keys.
        return jobType switch

        {

            BackgroundJobType.PosImport => (

                nameof(ApplicationSettingKey.PosImportBackgroundEnabled),

                nameof(ApplicationSettingKey.PosImportBackgroundScheduleDays),

                nameof(ApplicationSettingKey.PosImportBackgroundTimeOfDay),

                nameof(ApplicationSettingKey.PosImportBackgroundLastRunUtc)),



            _ => (

                nameof(ApplicationSettingKey.BackgroundDataUpdateEnabled),

                nameof(ApplicationSettingKey.BackgroundDataUpdateDays),

                nameof(ApplicationSettingKey.BackgroundDataUpdateTime),

                nameof(ApplicationSettingKey.Bkgrd_LastRun_DataUpdate)),

        };

    }



    /// <summary>

    /// Carries the retired Vendor/POS schedules into the Data Update job, from the service.

    ///

    /// This has to happen here and not only in the admin utility's install/upgrade path: a store that updates

    /// itself silently never restarts the processes that run that migration, so on its own it would never

    /// happen and a machine whose schedule lived on the old jobs would silently stop importing.

    /// </summary>

    public async Task MigrateSchedulesIfNeededAsync(CancellationToken ct)

    {

        try

        {

            // Each callback opens its own connection, so no connection is held open while the
            // migrator runs between reads and writes.
            var result = await Common.Services.Background.BackgroundScheduleMigrator.MigrateAsync(

                async key =>

                {

                    await using var read = new SqlConnection(connectionStringFactory());

                    await read.OpenAsync(ct).ConfigureAwait(false);

                    return await GetRawAsync(read, key, ct).ConfigureAwait(false);

                },

                async (key, value) =>

                {

                    await using var write = new SqlConnection(connectionStringFactory());

                    await write.OpenAsync(ct).ConfigureAwait(false);

                    await SetRawAsync(write, key, value, ct).ConfigureAwait(false);

                }).ConfigureAwait(false);



            if (result == Common.Services.Background.BackgroundScheduleMigrator.Result.Migrated)

            {

                logger?.LogInformation(

                    "Migrated the retired Vendor/POS schedules into the Data Update job from the service. "

                    + "Without this a silently-updated store would never migrate and would stop importing.");

            }

        }

        catch (Exception ex)

        {

            // A failed migration is logged and swallowed, so the service keeps starting and the
            // migration is tried again on the next call.
            logger?.LogWarning(ex, "Could not migrate the retired background schedules");

        }

    }



    /// <summary>

    /// A settings table that does not exist yet. Two ways to hit it, and both want silence rather than an alarm:

    /// first run before the admin utility has ever been opened (it is what creates the table), and a version

    /// update where it is not part of what ships. The supervisor already does nothing unless somebody enabled

    /// something in there, so a missing table needs no different treatment.

    /// </summary>

    private const int InvalidObjectName = 208;



    /// <summary>

    /// One line per distinct cause.

    /// </summary>

    private readonly HashSet<int> reportedSqlErrors = new();



    private async Task<string> GetRawAsync(SqlConnection connection, string key, CancellationToken ct)

    {

        try

        {

            return await CommonSettings.ReadRawAsync(connection, key, ct).ConfigureAwait(false);

        }

        catch (SqlException ex) when (ex.Number == InvalidObjectName)

        {

            // A missing table reads as "not set", the same as an absent row, so every caller falls
            // back to its default without logging anything.
            return null;

        }

        catch (SqlException ex)

        {

            // Any other SQL failure is also turned into "not set" after logging, so callers never
            // see the exception. A read failure therefore looks like an unset value, and booleans
            // come out false.
            ReportReadFailure(key, ex);

            return null;

        }

    }



    private void ReportReadFailure(string key, SqlException ex)

    {

        // HashSet.Add returns false for an error number already seen, so only the first failure of
        // each kind is logged for the life of this store, whatever key hit it. Different keys
        // failing with the same number stay silent after the first.
        if (!reportedSqlErrors.Add(ex.Number))

        {

            return;

        }



        logger?.LogError(

            ex,

            "The background service cannot read its configuration (setting '{Setting}', SQL error {Number}). "

              + "It will do nothing until this is fixed. If the service runs as Local System, that account most "

              + "likely has no rights to this AlveTro database — either grant it access, or reinstall the "

              + "service under a Windows user that has it (Options > Background Service > Advanced).",

            key,

            ex.Number);

    }



    private static Task SetRawAsync(SqlConnection connection, string key, string value, CancellationToken ct)

    {

        // Every value goes through here and is stored with the type tag "string", including
        // booleans and dates.
        return CommonSettings.WriteRawAsync(connection, key, value, "string", ct);

    }



    internal static bool ParseBool(string raw)

    {

        if (string.IsNullOrWhiteSpace(raw))

        {

            return false;

        }



        raw = raw.Trim();

        // Only "true", "1" and "yes" count as true, with case ignored for the words. Anything
        // else, including "on" or "y", is false.
        return raw.Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase) || raw == "1" || raw.Equals("yes", StringComparison.OrdinalIgnoreCase);

    }



    private static int ParseInt(string raw, int fallback)

    {

        return int.TryParse(raw, System.Globalization.NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    }



    internal static TimeSpan ParseTime(string raw, TimeSpan fallback)

    {

        if (string.IsNullOrWhiteSpace(raw))

        {

            return fallback;

        }



        // The value is parsed with the invariant culture, so "02:00" or "2:00" both work.
        // Unparseable text gives the fallback rather than an error.
        return TimeSpan.TryParse(raw.Trim(), CultureInfo.InvariantCulture, out var value) ? value : fallback;

    }



    internal static DateTime? ParseUtc(string raw)

    {

        if (string.IsNullOrWhiteSpace(raw))

        {

            return null;

        }



        // AssumeUniversal treats text without an offset as UTC, and AdjustToUniversal turns any
        // offset into UTC. For example, "2:00+01:00" is read as 1:00 UTC.
        return DateTime.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)

               ? value

               : null;

    }

}
