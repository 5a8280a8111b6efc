/*
 * Links the stored connection settings to the per-operation export and price-change services.
 * Settings and the enable flag are read from ApplicationSettingsService on every call, so nothing
 * is cached here. Each outbound operation (test, download, review status, push) first normalizes
 * the URL. It then gets a new HttpClient from CreateClient, which runs RequireAllowed first, and
 * disposes that client through its using declaration when the operation ends. Download, review and
 * push load the stored settings through RequireSettings, while the test uses the settings passed
 * in. Describe turns any failure from these calls into the words the user sees.
 */
using System.IO;
using AlveTro.Common.Constants;
using AlveTro.Common.Enums;
using AlveTro.Propello.Export;
using AlveTro.Propello.PriceChanges;
using AlveTro.Common.Services;
using AlveTro.Services.ConfigurationServices;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services.Propello;

/// <summary>
/// IPropelloConnectionService — reads/saves the three ApplicationSettings the
/// settings page edits (url/username plain, password encrypted server-side)
/// and creates one service-local HttpClient per operation for the Propello
/// export and price-change services.
/// </summary>
public sealed class PropelloConnectionService : IPropelloConnectionService
{
    private readonly ApplicationSettingsService _settings;
    /// <summary>
    /// Used for this service's own log lines and to give each per-operation export or price-change
    /// service its own typed logger.
    /// </summary>
    private readonly ILoggerFactory _loggerFactory;

    public PropelloConnectionService(ApplicationSettingsService settings, ILoggerFactory loggerFactory)
    {
        _settings = settings;
        _loggerFactory = loggerFactory;
    }

    public PropelloConnectionSettings GetSettings()
    {
        // Unconfigured until the settings page has been saved once.
        return new PropelloConnectionSettings(
            Url: _settings.GetValue<string>(ApplicationSettingKey.PropelloUrl, string.Empty) ?? string.Empty,
            Username: _settings.GetValue<string>(ApplicationSettingKey.PropelloUsername, string.Empty) ?? string.Empty,
            Password: _settings.GetValue<string>(ApplicationSettingKey.PropelloPassword, string.Empty) ?? string.Empty);
    }

    /// <summary>
    /// Combines the local enable flag with the licence option. RequireAllowed passes the result to
    /// IsAllowed to decide whether a client may be created.
    /// </summary>
    public PropelloDirectAvailability GetAvailability()
        => PropelloDirectIntegrationPolicy.Resolve(IsEnabled, IsRemotelyDisabled);

    /// <summary>
    /// Read with a plain string key and a false default, so a database that never stored the flag
    /// counts as disabled.
    /// </summary>
    public bool IsEnabled => _settings.GetValue("PropelloDirectEnabled", false);

    /// <summary>
    /// When there is no licence, the null-conditional passes null to the policy check.
    /// </summary>
    public bool IsRemotelyDisabled
        => PropelloDirectIntegrationPolicy.IsRemotelyDisabled(_settings.ApplicationLicense?.OptionValue("PropelloDirectDisabled"));

    public async Task SetEnabledAsync(bool enabled)
    {
        // The log line is written only after the awaited save has completed, and it names the
        // operating-system user who made the change.
        await _settings.SetValueAsync("PropelloDirectEnabled", enabled);
        _loggerFactory.CreateLogger<PropelloConnectionService>()
            .LogInformation("Propello API {State} by {User}", enabled ? "enabled" : "disabled", Environment.UserName);
    }

    /// <summary>
    /// Logs the refused availability as a warning, then throws InvalidOperationException with words
    /// meant for the user.
    /// </summary>
    private void RequireAllowed()
    {
        var availability = GetAvailability();
        if (!PropelloDirectIntegrationPolicy.IsAllowed(availability))
        {
            // Every outbound path funnels through here, so this is the single
            // point that guards the retailer's Propello credentials.
            _loggerFactory.CreateLogger<PropelloConnectionService>()
                .LogWarning("Propello direct connection refused: availability is {Availability}", availability);
            throw new InvalidOperationException(
                "The Propello API is not enabled on this computer. Import your Propello export file from the import folder instead.");
        }
    }

    /// <summary>
    /// The check runs before the client is built, so no client is created when it throws.
    /// </summary>
    private HttpClient CreateClient(Uri uri) { RequireAllowed(); return PropelloHttpClient.Create(uri); }

    /// <summary>
    /// Saving checks only the local IsEnabled flag. The licence-side remote disable is checked
    /// later, when an operation calls CreateClient.
    /// </summary>
    public async Task SaveSettingsAsync(PropelloConnectionSettings s)
    {
        // The credentials cannot be persisted while the integration is off.
        if (!IsEnabled)
        {
            _loggerFactory.CreateLogger<PropelloConnectionService>()
                .LogWarning("Refused to save Propello credentials: the Propello API is not enabled on this database");
            throw new InvalidOperationException(
                "The Propello API is not enabled on this computer. Import your Propello export file from the import folder instead.");
        }

        // Nulls are stored as empty strings, matching the empty defaults that GetSettings reads
        // back.
        _settings.SetValue(ApplicationSettingKey.PropelloUrl, s.Url ?? string.Empty);
        _settings.SetValue(ApplicationSettingKey.PropelloUsername, s.Username ?? string.Empty);
        // Password goes through the unencrypted channel so the server
        // encrypts it on SaveChanges when one was entered.
        await _settings.SetValueAsync("PropelloPassword", s.Password ?? string.Empty,
            dataType: "string", needsEncryption: !string.IsNullOrEmpty(s.Password));
    }

    /// <summary>
    /// Tests the settings passed in rather than the stored ones, so values can be checked before
    /// they are saved. The result reports the host, the user, the view name, whether the view was
    /// created, and its column count.
    /// </summary>
    public async Task<PropelloTestResult> TestConnectionAsync(PropelloConnectionSettings s,
        IProgress<PropelloProgressInfo> progress, CancellationToken ct)
    {
        // Blank or malformed input throws ArgumentException here, before RequireAllowed runs
        // inside CreateClient.
        var uri = PropelloUrlNormalizer.Normalize(s.Url);
        using var http = CreateClient(uri);
        var exporter = new AlveTro.Propello.Export.PropelloExportService(http, _loggerFactory.CreateLogger<AlveTro.Propello.Export.PropelloExportService>(), null);
        var options = new PropelloOptions(uri, s.Username, s.Password, Path.GetTempPath(), TimeSpan.Zero);
        var view = await exporter.EnsureViewAsync(options, new ProgressAdapter(progress), ct);
        return new PropelloTestResult(uri.Host, s.Username, view.ViewName, view.Created, view.Columns.Count);
    }

    public async Task<PropelloDownloadResult> DownloadExportAsync(string destinationFolder,
        IProgress<PropelloProgressInfo> progress, CancellationToken ct)
    {
        var s = RequireSettings();
        var uri = PropelloUrlNormalizer.Normalize(s.Url);
        // Created before the export runs so that the destination exists; CreateDirectory does
        // nothing when the folder is already there.
        Directory.CreateDirectory(destinationFolder);
        using var http = CreateClient(uri);
        var exporter = new AlveTro.Propello.Export.PropelloExportService(http, _loggerFactory.CreateLogger<AlveTro.Propello.Export.PropelloExportService>(), null);
        // Unlike the test, which passes TimeSpan.Zero, the download uses ExportTimeout.
        var options = new PropelloOptions(uri, s.Username, s.Password, destinationFolder, ExportTimeout);
        var result = await exporter.DownloadProductExportAsync(options, new ProgressAdapter(progress), ct);
        // A changed column set is only logged. The download still returns normally, and the added
        // and removed lists go back to the caller.
        if (result.View.ColumnsChanged)
        {
            _loggerFactory.CreateLogger<PropelloConnectionService>().LogWarning(
                "Propello view columns changed since the last run: added [{Added}] removed [{Removed}]",
                string.Join(", ", result.View.ColumnsAdded), string.Join(", ", result.View.ColumnsRemoved));
        }
        return new PropelloDownloadResult(result.FilePath, result.Bytes, result.View.ColumnsChanged,
            result.View.ColumnsAdded, result.View.ColumnsRemoved);
    }

    public async Task<IReadOnlyList<PropelloReviewStatus>> GetReviewStatusAsync(
        IReadOnlyCollection<string> storeNumbers, IProgress<PropelloProgressInfo> progress, CancellationToken ct)
    {
        var s = RequireSettings();
        var uri = PropelloUrlNormalizer.Normalize(s.Url);
        using var http = CreateClient(uri);
        var service = new PropelloPriceChangeService(http, _loggerFactory.CreateLogger<PropelloPriceChangeService>(), null);
        // Reported directly because this price-change call takes no progress callback. Elapsed and
        // remaining are null, so PropelloSplashProgress.Map returns a null Percent, which means a
        // busy bar.
        progress?.Report(new PropelloProgressInfo(
            "Review", "Checking what is already waiting in Propello Price Review...", null, null));
        var rows = await service.GetReviewStatusAsync(uri, s.Username, s.Password, storeNumbers, ct);
        // Each portal row is copied into the app's own record type, in the order the service
        // returned them.
        return rows.Select(x => new PropelloReviewStatus(x.StoreNumber, x.StoreName, x.Pending, x.WithRetailChange)).ToList();
    }

    public async Task<PropelloPushOutcome> PushAsync(IReadOnlyList<PropelloPriceChange> changes,
        IProgress<PropelloProgressInfo> progress, CancellationToken ct)
    {
        var s = RequireSettings();
        var uri = PropelloUrlNormalizer.Normalize(s.Url);
        using var http = CreateClient(uri);
        var service = new PropelloPriceChangeService(http, _loggerFactory.CreateLogger<PropelloPriceChangeService>(), null);
        // Select keeps the callers' order and applies no dedup of its own. Each change carries its
        // SKU, store, new retail and effective date.
        var requests = changes.Select(c => new PriceChangeRequest(c.Sku, c.StoreNumber, c.NewRetail, c.EffectiveDate)).ToList();
        var options = new PropelloPushOptions(uri, s.Username, s.Password, requests);
        var result = await service.PushAsync(options, new ProgressAdapter(progress), ct);
        // Requested, Added and Updated are copied as they are, and each NotUploaded entry becomes
        // a PropelloPushFailure holding SKU, store and reason.
        return new PropelloPushOutcome(
            result.Requested, result.Added, result.Updated,
            result.NotUploaded.Select(f => new PropelloPushFailure(f.Sku, f.StoreNumber, f.Reason)).ToList());
    }

    public PropelloUserError Describe(Exception ex, CancellationToken ct)
    {
        // True only for an OperationCanceledException while this token is cancelled. A
        // cancellation exception raised while ct is not cancelled (for example, one caused by a
        // timeout) is instead mapped by its type name.
        var cancelled = ex is OperationCanceledException && ct.IsCancellationRequested;
        // Only the permission exception is matched by type, so that its Step and Status can be
        // passed on. Every other exception goes by its runtime type name, which
        // PropelloUserMessages compares with its name constants.
        return ex switch
        {
            PropelloPermissionException perm => PropelloUserMessages.Describe(
                nameof(PropelloPermissionException), perm.Message, perm.Step, perm.Status, cancelled),
            _ => PropelloUserMessages.Describe(ex.GetType().Name, ex.Message, null, null, cancelled),
        };
    }

    /// <summary>
    /// Throws before any URL normalization or client creation when the stored settings are not
    /// configured.
    /// </summary>
    private PropelloConnectionSettings RequireSettings()
    {
        var s = GetSettings();
        if (!s.IsConfigured)
            throw new InvalidOperationException(
                "Propello is not configured. Enter the Propello URL, username and password in Tools > Options > Propello.");
        return s;
    }

    /// <summary>A Propello export can enqueue a report job that takes several minutes.</summary>
    private static readonly TimeSpan ExportTimeout = TimeSpan.FromMinutes(20);

    /// <summary>Propello.Export progress → the shared PropelloProgressInfo.</summary>
    private sealed class ProgressAdapter : IProgress<PropelloProgress>
    {
        /// <summary>
        /// May be null; in that case Report does nothing.
        /// </summary>
        private readonly IProgress<PropelloProgressInfo>? _inner;
        public ProgressAdapter(IProgress<PropelloProgressInfo>? inner) => _inner = inner;
        /// <summary>
        /// Copies step, message, elapsed and estimated remaining one-to-one.
        /// </summary>
        public void Report(PropelloProgress p)
            => _inner?.Report(new PropelloProgressInfo(p.Step, p.Message, p.Elapsed, p.EstimatedRemaining));
    }
}
