using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services.Background;

using Microsoft.Extensions.Logging;

using ApplicationSettingKey = AlveTro.Common.Enums.ApplicationSettingKey;
using LorraBexVendor = AlveTro.Common.Enums.LorraBexVendor;
using VendorTypeEnum = AlveTro.Common.Enums.VendorTypeEnum;

namespace AlveTro.BackgroundService.Services;

/// <summary>
/// Checks in with the platform on a schedule. Each check-in reports job states and queued command results,
/// runs any commands the platform returns, and remembers whether service updates are paused. A store
/// without a store number or vendor configured is simply skipped.
///
/// The server's <c>NextPollSeconds</c> sets the cadence (an hour by default, never under 15 s); after
/// commands have run, the next check-in comes 15 s later.
/// </summary>
public sealed class ServiceHeartbeat
{
    private static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(1);
    private static readonly TimeSpan MinimumInterval = TimeSpan.FromSeconds(15);

    private readonly ILogger<ServiceHeartbeat> logger;
    private readonly BackgroundSettingsStore settingsStore;
    private readonly ServiceCheckinClient client;
    private readonly IBackgroundJobStatusService statusService;
    private readonly ServiceCommandDispatcher dispatcher;

    private DateTime nextCheckinUtc = DateTime.MinValue;
    private bool? rememberedServiceUpdatesPaused;

    // Command results waiting for the next check-in to report back. Cleared only once a check-in succeeds —
    // a failed one just leaves them queued for the next round.
    private readonly List<ServiceCommandResultDto> pendingResults = new();

    public ServiceHeartbeat(
        ILogger<ServiceHeartbeat> logger,
        BackgroundSettingsStore settingsStore,
        ServiceCheckinClient client,
        IBackgroundJobStatusService statusService,
        ServiceCommandDispatcher dispatcher)
    {
        this.logger = logger;
        this.settingsStore = settingsStore;
        this.client = client;
        this.statusService = statusService;
        this.dispatcher = dispatcher;
    }

    /// <summary>
    /// Forces the next <see cref="TickAsync"/> to check in straight away.
    /// </summary>
    public void RequestImmediateCheckin() => nextCheckinUtc = DateTime.MinValue;

    public async Task TickAsync(CancellationToken ct)
    {
        // Gate for the cadence. RequestImmediateCheckin resets this to MinValue, so the next tick
        // always passes.
        if (DateTime.UtcNow < nextCheckinUtc) return;

        // Schedule the retry now, not after the call — otherwise one unreachable service would hammer the
        // platform once per background-runner tick, which is exactly what the cadence exists to prevent.
        nextCheckinUtc = DateTime.UtcNow.Add(DefaultInterval);

        try
        {
            await CheckInAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation asked for by the caller propagates. Any other
            // OperationCanceledException, such as an HTTP timeout, falls through and is logged
            // like any other failure.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Service heartbeat failed; will retry next cycle.");
        }
    }

    private async Task CheckInAsync(CancellationToken ct)
    {
        var storeNumber = await settingsStore.GetRawSettingAsync("StoreNumber", ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(storeNumber))
        {
            logger.LogDebug("Service heartbeat skipped — no store number configured yet.");
            return;
        }

        // The vendor comes from the raw LorraBexVendor setting, resolved to its VendorID here.
        var vendorId = await ResolveVendorIdAsync(ct).ConfigureAwait(false);
        // Zero is the "no vendor" value from ResolveVendorIdAsync. It is returned both when
        // nothing is set and when resolving fails.
        if (vendorId == 0)
        {
            logger.LogDebug("Service heartbeat skipped — no vendor configured yet.");
            return;
        }

        var request = await BuildRequestAsync(ct).ConfigureAwait(false);
        var response = await client.CheckInAsync(storeNumber, vendorId, request, ct).ConfigureAwait(false);

        // With no response, the one-hour retry set in TickAsync stands. Pending results stay
        // queued for that next attempt.
        if (response is null) return;

        // This runs before the results are cleared and the interval is read. A failure to persist
        // the flag is logged inside and does not stop the rest of the check-in.
        await RememberServiceUpdatesPausedAsync(response.ServiceUpdatesPaused, ct).ConfigureAwait(false);

        // The response proves these reached the server, and the same response returns further instructions.
        // Keeping them (rather than dropping on success) would loop the same output back forever.
        RemoveReportedResults(request.CommandResults);

        // A zero or negative NextPollSeconds means the default hour. Small values are clamped, so
        // 5 gives 15 s and 3600 gives one hour.
        var interval = response.NextPollSeconds > 0
            ? TimeSpan.FromSeconds(response.NextPollSeconds)
            : DefaultInterval;
        nextCheckinUtc = DateTime.UtcNow.Add(interval < MinimumInterval ? MinimumInterval : interval);

        // Without commands, the server's interval set above is the one kept.
        if (response.Commands.Count == 0) return;

        logger.LogInformation("Service check-in returned {Count} command(s).", response.Commands.Count);

        // Run commands in the order they were issued. Each result is kept to be reported back on the next
        // check-in.
        foreach (var command in response.Commands)
        {
            var result = await dispatcher.ExecuteAsync(command, ct).ConfigureAwait(false);

            // This list is also read while building the request and trimmed after a successful
            // check-in, so every access takes the same lock.
            lock (pendingResults) pendingResults.Add(result);
        }

        // Commands exist, so run again promptly — the operator is waiting on an answer.
        nextCheckinUtc = DateTime.UtcNow.Add(MinimumInterval);
    }

    private async Task<ServiceCheckinRequestDto> BuildRequestAsync(CancellationToken ct)
    {
        // The GUID comes from ComputerSettings rather than being generated here, so it's the same identity the
        // GUI uses — the one the server already knows this machine by.
        var request = new ServiceCheckinRequestDto
        {
            MachineName = Environment.MachineName,
            PCGUID = await ReadPcGuidAsync(ct).ConfigureAwait(false),
            ServiceVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
            AppVersion = await settingsStore.GetStringAsync(ApplicationSettingKey.AppVersion, ct).ConfigureAwait(false),
            FeatureEnabled = await SafeFeatureEnabledAsync(ct).ConfigureAwait(false),
        };

        // This copies what is queued at this moment. Results added later wait for the following
        // check-in.
        lock (pendingResults) request.CommandResults.AddRange(pendingResults);

        foreach (var jobType in new[] { BackgroundJobType.WeeklyBackup, BackgroundJobType.AutoPriceChange })
        {
            var state = await BuildJobStateAsync(jobType, ct).ConfigureAwait(false);
            // A job whose state can't be read is left out, so the check-in still goes ahead
            // without it.
            if (state != null) request.Jobs.Add(state);
        }

        return request;
    }

    private async Task<ServiceJobStateDto?> BuildJobStateAsync(BackgroundJobType jobType, CancellationToken ct)
    {
        try
        {
            var schedule = await settingsStore.GetScheduleAsync(jobType, ct).ConfigureAwait(false);
            var status = await statusService.GetAsync(jobType, ct).ConfigureAwait(false);

            return new ServiceJobStateDto
            {
                JobType = jobType.ToString(),
                Enabled = schedule.Enabled,
                ScheduleSummary = schedule.Describe(),
                NextRunUtc = schedule.NextRunLocal(DateTime.UtcNow)?.ToUniversalTime(),
                LastRunUtc = schedule.LastRunUtc,
                LastState = status?.State.ToString(),
                LastMessage = Truncate(status?.Message, 400),
            };
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not read state for {JobType}", jobType);
            return null;
        }
    }

    /// <summary>
    /// Remembers whether the manager has paused background-service updates, but logs only when the
    /// value flips — this runs on every check-in, and a once-an-hour heartbeat shouldn't write a line
    /// to the service log that often.
    ///
    /// Updates by the background service are not the same as updates by the app: the app's own updater
    /// is unaffected by this flag and still runs. The value is persisted, so the decision still holds
    /// if the service process restarts.
    /// </summary>
    private async Task RememberServiceUpdatesPausedAsync(bool paused, CancellationToken ct)
    {
        // The remembered value starts as null, so the first response after start always writes the
        // setting.
        if (rememberedServiceUpdatesPaused == paused) return;

        try
        {
            await settingsStore.SetServiceUpdatesPausedAsync(paused, ct).ConfigureAwait(false);
            // This is set only after the write succeeds. If the write fails, the next check-in
            // tries again.
            rememberedServiceUpdatesPaused = paused;

            logger.LogInformation(paused
                ? "Manager has paused updates by the background service; the app's own updater is unaffected."
                : "Updates by the background service are not paused.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            logger.LogWarning(ex, "Could not record whether updates by the background service are paused");
        }
    }

    /// <summary>
    /// Whether the Background Service feature is on for this store — read fresh each check-in so the
    /// platform sees a toggle promptly. A failure reads as off.
    /// </summary>
    private async Task<bool> SafeFeatureEnabledAsync(CancellationToken ct)
    {
        try
        {
            return await settingsStore.GetFeatureEnabledAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
    }

    // ComputerSettings holds a small JSON blob with the GUID inside it.
    private async Task<string?> ReadPcGuidAsync(CancellationToken ct)
    {
        try
        {
            var raw = await settingsStore.GetRawSettingAsync("ComputerSettings", ct).ConfigureAwait(false);
            // A missing setting or a missing "GUID" property sends a null PCGUID rather than
            // failing the check-in.
            if (string.IsNullOrWhiteSpace(raw)) return null;

            using var doc = JsonDocument.Parse(raw);
            return doc.RootElement.TryGetProperty("GUID", out var guid) ? guid.GetString() : null;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not read PCGUID from ComputerSettings");
            return null;
        }
    }

    private async Task<int> ResolveVendorIdAsync(CancellationToken ct)
    {
        try
        {
            var raw = await settingsStore.GetRawSettingAsync("LorraBexVendor", ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(raw)) return 0;

            // Parsing ignores case and surrounding whitespace. NotChosen counts as unconfigured.
            if (!Enum.TryParse<VendorTypeEnum>(raw.Trim(), ignoreCase: true, out var vendor) ||
                vendor == VendorTypeEnum.NotChosen) return 0;

            return new LorraBexVendor(vendor).VendorId;
        }
        catch (Exception ex)
        {
            logger.LogDebug(ex, "Could not resolve vendor id for the heartbeat");
            return 0;
        }
    }

    private void RemoveReportedResults(List<ServiceCommandResultDto> reported)
    {
        // Results are matched by CommandId. Results queued while this check-in was in flight have
        // not been reported yet, so they survive.
        if (reported.Count == 0) return;

        lock (pendingResults)
        {
            foreach (var result in reported)
                pendingResults.RemoveAll(r => r.CommandId == result.CommandId);
        }
    }

    /// <summary>
    /// For example, a 500-character message keeps its first 400 characters. Null and empty are
    /// returned as they are.
    /// </summary>
    private static string? Truncate(string? value, int max) =>
        string.IsNullOrEmpty(value) || value.Length <= max ? value : value[..max];
}
