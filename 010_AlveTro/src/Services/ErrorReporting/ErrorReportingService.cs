using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using AlveTro.Common.Models.ErrorReporting;
using AlveTro.Common.Services;
using Microsoft.Extensions.Logging;
using Serilog.Events;

namespace AlveTro.Services.ErrorReporting;

/// <summary>
/// Batches diagnostic error reports and ships them to the LorraBex central
/// error-reporting collector.
/// </summary>
/// <remarks>
/// Queued reports are flushed as one batch POST <see cref="FlushDelaySeconds"/>
/// after the first report of a batch window. The sink calls <see cref="Enqueue"/>
/// synchronously and never blocks the application. Any failure during flush or
/// HTTP submit is swallowed — this service must never crash the host application.
/// </remarks>
public sealed class ErrorReportingService : IErrorReportingService, IDisposable
{
    /// <summary>
    /// Once 200 reports are waiting, new ones are dropped until a flush empties the queue.
    /// </summary>
    private const int MaxQueueSize = 200;
    private const int FlushDelaySeconds = 30;
    private const string BatchEndpoint = "api/error-reporting/batch";
    private const string DiagnosticConfigEndpoint = "api/error-reporting/diagnostic-config";

    private readonly IApplicationSettingsService _settings;
    private readonly IApiClientService _apiClient;
    private readonly IApiTokenManager _tokenManager;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<ErrorReportingService> _logger;

    private readonly ConcurrentQueue<ErrorReport> _queue = new();
    private readonly object _timerLock = new();

    private Timer? _flushTimer;

    // fields — cached at startup from IApplicationSettingsService; may change mid-session if user switches store
    private LogEventLevel _minimumReportLevel = LogEventLevel.Error;
    private string _storeNumber = string.Empty;
    private string _storeName = string.Empty;
    private string _vendorType = string.Empty;
    private string _pointOfSaleName = string.Empty;
    private string _appVersion = string.Empty;
    private string _machineName = Environment.MachineName;
    /// <summary>
    /// Evaluated once at construction. A debugger attached later does not suppress reporting unless
    /// SuppressReporting is called.
    /// </summary>
    private bool _suppressReporting = ErrorClassifier.IsDeveloperMachine(
        Environment.MachineName,
        System.Diagnostics.Debugger.IsAttached);

    /// <summary>
    /// Initialises a new <see cref="ErrorReportingService"/> with its required
    /// settings, API, token, HTTP and logging dependencies.
    /// </summary>
    /// <param name="settings">Application settings store.</param>
    /// <param name="apiClient">API client used to reach the LorraBex server.</param>
    /// <param name="tokenManager">Manages API bearer tokens.</param>
    /// <param name="httpClientFactory">Creates <see cref="HttpClient"/> instances.</param>
    /// <param name="logger">Logger instance.</param>
    public ErrorReportingService(
        IApplicationSettingsService settings,
        IApiClientService apiClient,
        IApiTokenManager tokenManager,
        IHttpClientFactory httpClientFactory,
        ILogger<ErrorReportingService> logger)
    {
        // injected DI services and settings
        _settings = settings;
        _apiClient = apiClient;
        _tokenManager = tokenManager;
        _httpClientFactory = httpClientFactory;
        _logger = logger;

        // cache store context
        CacheStoreContext();
    }

    /// <summary>Lowest log level that is shipped to the collector.</summary>
    public LogEventLevel MinimumReportLevel => _minimumReportLevel;

    private void CacheStoreContext()
    {
        try
        {
            // If a getter throws, the fields assigned before it keep their new values and the rest
            // keep their previous values.
            _storeNumber = _settings.StoreNumber ?? string.Empty;
            _storeName = _settings.StoreName ?? string.Empty;
            _vendorType = _settings.PrimaryVendorNameShort ?? string.Empty;
            _pointOfSaleName = _settings.PointOfSaleSystemTypeName ?? string.Empty;
            _appVersion = GetReportableAppVersion();
        }
        catch
        {
            // best-effort caching; defaults remain in effect on failure
        }
    }

    private static string GetReportableAppVersion()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string? fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;

        // The file version is preferred; the assembly version is used only when the file version
        // is blank.
        return !string.IsNullOrWhiteSpace(fileVersion)
            ? fileVersion
            : assembly.GetName().Version?.ToString() ?? string.Empty;
    }

    /// <inheritdoc />
    public async Task InitializeAsync()
    {
        try
        {
            if (_suppressReporting)
            {
                _logger.LogInformation(
                    "ErrorReportingService: cloud error reporting is SUPPRESSED on this machine ({Machine}, debugger attached: {Debugger}). Errors are logged locally only.",
                    _machineName,
                    System.Diagnostics.Debugger.IsAttached);
                return;
            }

            // Refresh store context now that settings are hydrated
            CacheStoreContext();

            // Without a store number the config lookup is skipped, and the Error level default
            // stays.
            if (string.IsNullOrEmpty(_storeNumber))
            {
                return;
            }

            string? baseUrl = await _apiClient.GetLorraBexServerUrlAsync(forceRevalidation: false);
            if (string.IsNullOrEmpty(baseUrl))
            {
                return;
            }

            using HttpClient client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            await AttachTokenAsync(client);

            string url = $"{baseUrl.TrimEnd('/')}/{DiagnosticConfigEndpoint}/{Uri.EscapeDataString(_storeNumber)}";

            using HttpResponseMessage response = await client.GetAsync(url);

            if (response.StatusCode == System.Net.HttpStatusCode.NoContent)
            {
                return; // no active config for this store — default Error level stays
            }

            if (!response.IsSuccessStatusCode)
            {
                return;
            }

            ClientDiagnosticConfig? config = await response.Content
                .ReadFromJsonAsync<ClientDiagnosticConfig>();

            // A config that has expired, or that cannot be read, leaves the current level
            // untouched.
            if (config is null || config.ExpiresAt <= DateTime.UtcNow)
            {
                return;
            }

            // An unparseable level name is ignored rather than failing startup.
            if (Enum.TryParse<LogEventLevel>(config.MinimumLogLevel, ignoreCase: true, out LogEventLevel level))
            {
                _minimumReportLevel = level;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ErrorReportingService: Failed to fetch diagnostic config at startup — using default Error level");
        }
    }

    /// <summary>
    /// Disables cloud error reporting for the rest of the session and discards
    /// anything already queued. Idempotent — logs on the false→true flip only,
    /// not on repeat calls.
    /// </summary>
    public void SuppressReporting(string reason)
    {
        if (_suppressReporting)
        {
            return;
        }

        _suppressReporting = true;
        _logger.LogInformation(
            "ErrorReportingService: cloud error reporting SUPPRESSED for the rest of this session — {Reason}. Errors are logged locally only.",
            reason);

        // Draining the queue here means a pending timer's flush finds an empty batch and returns
        // without sending.
        while (_queue.TryDequeue(out _)) { }
    }

    /// <inheritdoc />
    public void Enqueue(ErrorReport report)
    {
        if (_suppressReporting)
        {
            return;
        }

        // The count check and the enqueue below are not atomic, so concurrent callers can briefly
        // push the queue past the cap.
        if (_queue.Count >= MaxQueueSize)
        {
            return; // safety cap — drop silently
        }

        // Lazy cache fallback — if startup context hydration failed, settings
        // hydrate during the login flow, so retry here before stamping the report.
        if (string.IsNullOrEmpty(_storeNumber))
        {
            // Context is re-read only while the store number is empty; once set, a store switch is
            // not picked up here.
            CacheStoreContext();
        }

        // Stamp report with cached session context
        report.StoreNumber = _storeNumber;
        report.StoreName = _storeName;
        report.VendorType = _vendorType;
        report.PointOfSaleName = _pointOfSaleName;
        report.AppVersion = _appVersion;
        report.MachineName = _machineName;

        _queue.Enqueue(report);

        lock (_timerLock)
        {
            // Create the timer if absent (first enqueue in this batch window)
            _flushTimer ??= new Timer(
                _ => _ = FlushAsync(),
                state: null,
                dueTime: TimeSpan.FromSeconds(FlushDelaySeconds),
                period: Timeout.InfiniteTimeSpan);
        }
    }

    private async Task FlushAsync()
    {
        // Dispose timer under lock before dequeuing
        lock (_timerLock)
        {
            // The timer is cleared before the queue is drained, so any report enqueued during the
            // flush starts a fresh timer instead of being stranded.
            _flushTimer?.Dispose();
            _flushTimer = null;
        }

        List<ErrorReport> batch = [];
        while (_queue.TryDequeue(out ErrorReport? item))
        {
            batch.Add(item);
        }

        if (batch.Count == 0)
        {
            return;
        }

        try
        {
            string? baseUrl = await _apiClient.GetLorraBexServerUrlAsync(forceRevalidation: false);
            if (string.IsNullOrEmpty(baseUrl))
            {
                // Dequeued reports are not re-queued on any failure; each batch gets one attempt.
                _logger.LogWarning("ErrorReportingService: No server URL available — {Count} error report(s) dropped", batch.Count);
                return;
            }

            using HttpClient client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(10);
            await AttachTokenAsync(client);

            string url = baseUrl.TrimEnd('/') + "/" + BatchEndpoint;

            using HttpResponseMessage response = await client.PostAsJsonAsync(url, batch);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "ErrorReportingService: Batch submission returned {Status} — {Count} report(s) dropped",
                    (int)response.StatusCode,
                    batch.Count);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "ErrorReportingService: Batch submission failed — {Count} error report(s) dropped", batch.Count);
        }
    }

    private async Task AttachTokenAsync(HttpClient client)
    {
        try
        {
            string? token = await _tokenManager.GetTokenAsync();
            if (!string.IsNullOrEmpty(token))
            {
                // The token goes on this short-lived client's default headers, so it never leaks
                // onto other clients.
                client.DefaultRequestHeaders.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
        }
        catch
        {
            // proceed without token — server will 401 and the batch is dropped
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_timerLock)
        {
            _flushTimer?.Dispose();
            _flushTimer = null;
        }
    }
}
