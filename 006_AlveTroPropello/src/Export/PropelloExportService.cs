using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using AlveTro.Propello.Timing;

namespace AlveTro.Propello.Export;

/// <summary>
/// The one-click product export: signs in, makes sure the "AlveTro (Auto)" view carries every
/// column of the Products grid, asks for the branch's inventory export over the messaging socket,
/// waits for the report (immediately, or as the alert the server raises when it has staged the
/// file), downloads it into the destination folder and removes the alert.
/// </summary>
public sealed class PropelloExportService
{
    /// <summary>The app the grid-profile and alert calls are made as.</summary>
    private const string App = "Inventory";

    /// <summary>How often the alert listing is read while a staged report is awaited.</summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(10);

    private readonly HttpClient _http;
    private readonly PropelloEndpoints _endpoints;
    private readonly ILogger _log;
    private readonly ITimingHistory _timings;
    private readonly Func<Uri, IPropelloMessaging> _messaging;
    private readonly TimeProvider _clock;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public PropelloExportService(HttpClient http, ILogger<PropelloExportService> log, ITimingHistory? timings = null)
        : this(http, new PropelloEndpoints(), log,
            timings ?? new JsonTimingHistory(JsonTimingHistory.DefaultPath(http.BaseAddress!.Host)),
            null, TimeProvider.System, Task.Delay)
    {
    }

    internal PropelloExportService(HttpClient http,
        PropelloEndpoints endpoints,
        ILogger log,
        ITimingHistory? timings,
        Func<Uri, IPropelloMessaging>? messaging,
        TimeProvider clock,
        Func<TimeSpan, CancellationToken, Task> delay)
    {
        _http = http;
        _endpoints = endpoints;
        _log = log;
        // Without a history, estimates come from NoTimingHistory and nothing is kept.
        _timings = timings ?? NoTimingHistory.Instance;
        // A messaging client is built per call for the base URL of those options.
        _messaging = messaging ?? (baseUrl => new PropelloMessagingClient(baseUrl, endpoints, log));
        _clock = clock;
        _delay = delay;
    }

    /// <summary>Signs in and creates or refreshes the export view; nothing is exported.</summary>
    public async Task<PropelloViewInfo> EnsureViewAsync(PropelloOptions options, IProgress<PropelloProgress>? progress, CancellationToken ct)
    {
        var session = await LoginAsync(options, progress, ct).ConfigureAwait(false);
        var (info, _) = await EnsureViewAsync(session, progress, ct).ConfigureAwait(false);
        return info;
    }

    /// <summary>Exports the branch's products through the view and downloads the file.</summary>
    public async Task<PropelloExportResult> DownloadProductExportAsync(PropelloOptions options, IProgress<PropelloProgress>? progress, CancellationToken ct)
    {
        var started = _clock.GetUtcNow();
        var session = await LoginAsync(options, progress, ct).ConfigureAwait(false);
        var identity = session.Identity!;
        var (info, view) = await EnsureViewAsync(session, progress, ct).ConfigureAwait(false);
        var columns = _endpoints.ReadExportColumns(view);

        // The alerts already present are the baseline: the report is the first new one.
        var baseline = _endpoints.ReadAlertIds(
            await SendJsonAsync(session, _endpoints.BuildAlertsRequest, "Alerts", ct).ConfigureAwait(false));

        var estimate = _timings.Estimate(TimingKeys.Export, 1, TimingKeys.ExportSeed);
        Report(progress, "Export", $"Asking Propello for the product export ({columns.Count} columns)",
            _clock.GetUtcNow() - started, estimate);

        // The id is always in 1..int.MaxValue-1, never zero or negative.
        var requestId = Random.Shared.Next(1, int.MaxValue);
        var payload = _endpoints.BuildExportPayload(identity.BranchId, columns, null, requestId);
        // The socket call runs only after the baseline has been read. A report staged quickly
        // therefore cannot end up in the baseline and be skipped. A zero or negative ReportTimeout
        // falls back to the export seed, the same fallback the alert wait uses.
        var reply = await _messaging(options.BaseUrl)
            .CallAsync(identity, payload, options.ReportTimeout > TimeSpan.Zero ? options.ReportTimeout : TimingKeys.ExportSeed, ct)
            .ConfigureAwait(false);
        var outcome = _endpoints.ReadExportReply(reply);

        string downloadUrl;
        long? alertId = null;
        switch (outcome.State)
        {
            // A ready answer is downloaded directly only when it carries a link. A ready answer
            // without a link falls through and is awaited as an alert, like a queued one.
            case ExportState.Ready when !string.IsNullOrEmpty(outcome.AttachmentUrl):
                downloadUrl = outcome.AttachmentUrl!;
                break;
            case ExportState.Ready:
            case ExportState.Queued:
            case ExportState.InProgress:
                var ready = await WaitForReportAsync(session, baseline, options, progress, started, estimate, ct).ConfigureAwait(false);
                downloadUrl = ready.DownloadUrl;
                alertId = ready.AlertId;
                break;
            // Any other state throws rather than guessing what the server meant.
            default:
                throw new PropelloEndpointChangedException($"The export request got an answer this client does not know: {outcome.Message}");
        }

        Report(progress, "Download", "Downloading the export file", _clock.GetUtcNow() - started);
        var (filePath, bytes) = await DownloadAsync(session, downloadUrl, options.DestinationFolder, ct).ConfigureAwait(false);
        var reportedAt = _clock.GetUtcNow();
        // The timing is recorded only after the file is on disk, so later estimates include
        // download time. A failed or timed-out run records nothing.
        _timings.Record(TimingKeys.Export, 1, reportedAt - started);

        var alertDeleted = false;
        // Only a report that arrived as an alert has one to remove. A failed removal is logged and
        // reported in the result but does not fail the export.
        if (alertId is { } id)
        {
            using var response = await session.SendAsync(() => _endpoints.BuildDeleteAlertRequest(id), App, ct).ConfigureAwait(false);
            alertDeleted = response.IsSuccessStatusCode;
            if (!alertDeleted)
                _log.LogWarning("Could not remove the export alert {AlertId}: {Status}", id, (int)response.StatusCode);
        }

        Report(progress, "Done", $"Saved {Path.GetFileName(filePath)} ({bytes:N0} bytes)", reportedAt - started);
        return new PropelloExportResult(filePath, bytes, reportedAt, alertDeleted, info);
    }

    private async Task<PropelloSession> LoginAsync(PropelloOptions options, IProgress<PropelloProgress>? progress, CancellationToken ct)
    {
        var session = new PropelloSession(_http, _endpoints, _log);
        Report(progress, "Login", $"Signing in to {options.BaseUrl.Host} as {options.Username}");
        await session.LoginAsync(options.Username, options.Password, ct).ConfigureAwait(false);
        return session;
    }

    /// <summary>
    /// Finds the view by name; creates it from the column catalog when missing, and refreshes it
    /// when its columns no longer match the catalog. Returns what was done and the view as stored.
    /// </summary>
    private async Task<(PropelloViewInfo Info, JsonNode? View)> EnsureViewAsync(PropelloSession session, IProgress<PropelloProgress>? progress, CancellationToken ct)
    {
        var branchId = session.Identity!.BranchId;
        Report(progress, "View", $"Checking the '{_endpoints.ViewName}' view");

        var viewId = _endpoints.FindViewId(
            await SendJsonAsync(session, _endpoints.BuildViewListRequest, "View list", ct).ConfigureAwait(false));
        var catalog = await SendJsonAsync(session, _endpoints.BuildColumnCatalogRequest, "Column catalog", ct).ConfigureAwait(false)
                      ?? throw new PropelloEndpointChangedException("The Products grid column catalog came back empty.");
        var catalogFields = _endpoints.ReadCatalogFields(catalog);

        var created = false;
        IReadOnlyList<string> added = [];
        IReadOnlyList<string> removed = [];
        // A newly created view leaves added and removed empty.
        if (viewId is null)
        {
            Report(progress, "View", $"Creating the '{_endpoints.ViewName}' view");
            viewId = _endpoints.ReadCreatedViewId(
                         await SendJsonAsync(session, () => _endpoints.BuildCreateViewRequest(catalog, branchId), "Create view", ct).ConfigureAwait(false))
                     ?? throw new PropelloEndpointChangedException("The view was created but no id came back.");
            created = true;
        }
        else
        {
            var existing = _endpoints.ReadViewFields(
                await SendJsonAsync(session, () => _endpoints.BuildViewRequest(viewId), "Read view", ct).ConfigureAwait(false));
            // Both comparisons are set-based and ordinal. Reordered or duplicated fields do not
            // trigger an update, but a change in letter case does.
            added = catalogFields.Except(existing, StringComparer.Ordinal).ToList();
            removed = existing.Except(catalogFields, StringComparer.Ordinal).ToList();
            if (added.Count > 0 || removed.Count > 0)
            {
                Report(progress, "View", $"Updating the '{_endpoints.ViewName}' view ({added.Count} added, {removed.Count} removed)");
                await SendJsonAsync(session, () => _endpoints.BuildUpdateViewRequest(viewId, catalog, branchId), "Update view", ct).ConfigureAwait(false);
            }
        }

        // The view is read again after any create or update, so the fields returned are the ones
        // the server stored.
        var view = await SendJsonAsync(session, () => _endpoints.BuildViewRequest(viewId), "Read view", ct).ConfigureAwait(false);
        var info = new PropelloViewInfo(_endpoints.ViewName, viewId, created, _endpoints.ReadViewFields(view), added, removed);
        return (info, view);
    }

    /// <summary>Reads the alert listing until the staged report shows up, at most the report timeout.</summary>
    private async Task<ReadyReport> WaitForReportAsync(PropelloSession session, IReadOnlySet<long> baseline, PropelloOptions options,
        IProgress<PropelloProgress>? progress, DateTimeOffset started, TimeSpan estimate, CancellationToken ct)
    {
        var deadline = started + (options.ReportTimeout > TimeSpan.Zero ? options.ReportTimeout : TimingKeys.ExportSeed);
        // The deadline counts from when the whole export started, not from when polling began, so
        // sign-in and view work use up part of the budget. For example, a 10-minute timeout with 1
        // minute spent before the request leaves about 9 minutes of polling.
        while (true)
        {
            var alerts = await SendJsonAsync(session, _endpoints.BuildAlertsRequest, "Alerts", ct).ConfigureAwait(false);
            // The listing is read before the deadline check, so there is always at least one read,
            // even when the budget is already spent.
            if (_endpoints.FindReadyReport(alerts, baseline) is { } ready)
                return ready;

            var now = _clock.GetUtcNow();
            if (now >= deadline)
                throw new PropelloReportTimeoutException(
                    $"Propello did not finish the export within {(options.ReportTimeout > TimeSpan.Zero ? options.ReportTimeout : TimingKeys.ExportSeed):g}.");

            var elapsed = now - started;
            Report(progress, "Waiting", "Propello is preparing the export", elapsed,
                estimate > elapsed ? estimate - elapsed : TimeSpan.Zero);
            // Cancellation during the pause ends the wait by propagating out of the delay.
            await _delay(PollInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Downloads the report into the folder under the name the server gave it.</summary>
    private async Task<(string FilePath, long Bytes)> DownloadAsync(PropelloSession session, string url, string folder, CancellationToken ct)
    {
        // An absolute link is kept as it is; a site-relative one ("/media/x.csv") is resolved
        // against the server's address, which on Linux a lone absolute parse would take for a file.
        var uri = new Uri(_http.BaseAddress!, url);
        using var response = await session.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, uri), App, ct).ConfigureAwait(false);
        EnsureSuccess(response, "Download");

        // The encoded FileNameStar is preferred. Without it, the quoted FileName is used, then the
        // last segment of the link, then a timestamped name.
        var name = response.Content.Headers.ContentDisposition?.FileNameStar
                   ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"')
                   ?? Path.GetFileName(uri.LocalPath);
        if (string.IsNullOrWhiteSpace(name))
            name = $"propello_export_{_clock.GetLocalNow():yyyyMMdd_HHmmss}.xlsx";

        Directory.CreateDirectory(folder);
        // Only the file-name part of the server's name is kept, so the file always lands directly
        // in the folder. File.Create overwrites a file of the same name.
        var filePath = Path.Combine(folder, Path.GetFileName(name));
        await using (var file = File.Create(filePath))
        {
            await response.Content.CopyToAsync(file, ct).ConfigureAwait(false);
        }

        // The size is read from disk after the stream is closed, so it counts the bytes actually
        // written.
        return (filePath, new FileInfo(filePath).Length);
    }

    private async Task<JsonNode?> SendJsonAsync(PropelloSession session, Func<HttpRequestMessage> build, string step, CancellationToken ct)
    {
        using var response = await session.SendAsync(build, App, ct).ConfigureAwait(false);
        EnsureSuccess(response, step);
        return PropelloEndpoints.ParseJson(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
    }

    private static void EnsureSuccess(HttpResponseMessage response, string step)
    {
        // 401 and 403 are reported as a permission problem. Any other failure status is treated as
        // a changed endpoint.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new PropelloPermissionException(step, (int)response.StatusCode, $"{step} returned {(int)response.StatusCode} {response.ReasonPhrase}.");
        if (!response.IsSuccessStatusCode)
            throw new PropelloEndpointChangedException($"{step} returned {(int)response.StatusCode} {response.ReasonPhrase}.");
    }

    private void Report(IProgress<PropelloProgress>? progress, string step, string message, TimeSpan? elapsed = null, TimeSpan? remaining = null)
    {
        _log.LogDebug("{Step}: {Message}", step, message);
        progress?.Report(new PropelloProgress(step, message, elapsed, remaining));
    }
}

/// <summary>The HttpClient every Propello operation sends through (cookies by hand, decompression, 5-minute timeout).</summary>
public static class PropelloHttpClient
{
    public static HttpClient Create(Uri baseUrl) => PropelloSession.CreateHttpClient(baseUrl);
}
