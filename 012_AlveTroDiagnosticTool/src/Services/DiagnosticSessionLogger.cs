/*
 * Builds one diagnostic session out of per-module results and hands it to DiagnosticApiClient for
 * posting. The constructor fixes the session's random ID, hashed machine ID and UTC start time, so
 * each instance stands for a single run. RecordModuleResult appends one summary per module, and
 * PostSessionAsync then snapshots those summaries together with the store identity and completion
 * time.
 */
using AlveTro.DiagnosticTool.Models;
using AlveTro.DiagnosticTool.Modules.Core;
using Microsoft.Extensions.Logging;

namespace AlveTro.DiagnosticTool.Services;

/// <summary>
/// Collects module results from a diagnostic run and posts an anonymized session to the API.
/// </summary>
public class DiagnosticSessionLogger
{
    private readonly DiagnosticApiClient _apiClient;
    private readonly IStoreIdentityService _identity;
    private readonly ILogger<DiagnosticSessionLogger> _logger;

    private readonly string _sessionId;
    private readonly string _machineId;
    private readonly DateTime _startedAt;
    /// <summary>
    /// Grows with each RecordModuleResult call and is never cleared, so posting twice resends
    /// earlier entries.
    /// </summary>
    private readonly List<ModuleSessionEntry> _modules;

    public DiagnosticSessionLogger(
        DiagnosticApiClient apiClient,
        IStoreIdentityService identity,
        ILogger<DiagnosticSessionLogger> logger)
    {
        _apiClient = apiClient;
        _identity = identity;
        _logger = logger;
        _sessionId = Guid.NewGuid().ToString();
        _machineId = ComputeMachineId();
        _startedAt = DateTime.UtcNow;
        _modules = new List<ModuleSessionEntry>();
    }

    /// <summary>The GUID session ID used for this run.</summary>
    public string SessionId => _sessionId;

    /// <summary>Record the result of one module run into the session.</summary>
    public void RecordModuleResult(DiagnosticResult result)
    {
        _modules.Add(new ModuleSessionEntry(
            Name: result.ModuleName,
            RanAt: result.RanAt,
            DurationMs: (long)result.Duration.TotalMilliseconds,
            IssueCount: result.Issues.Count,
            Issues: result.Issues.Select(i => $"[{i.Severity}] {i.Message}").ToList(),
            Resolutions: result.Resolutions.ToList(),
            Success: result.Success));
    }

    /// <summary>Post the session to the API. Errors are logged and swallowed.</summary>
    public async Task PostSessionAsync(CancellationToken ct = default)
    {
        // If no module was recorded, nothing is sent.
        if (_modules.Count == 0) return;

        var session = new DiagnosticSession(
            SessionId: _sessionId,
            MachineId: _machineId,
            AppVersion: GetAppVersion(),
            StoreNumber: _identity.StoreNumber,
            VendorId: _identity.VendorId,
            StartedAt: _startedAt,
            CompletedAt: DateTime.UtcNow,
            Modules: _modules.ToList());

        _logger.LogInformation("Posting diagnostic session {SessionId} with {Count} module(s).", _sessionId, _modules.Count);
        // Failures are caught and logged inside DiagnosticApiClient.PostSessionAsync, so nothing
        // is caught here.
        await _apiClient.PostSessionAsync(session, ct);
    }

    /// <summary>SHA-256 of MachineName, first 16 hex chars.</summary>
    private static string ComputeMachineId()
    {
        var raw = Environment.MachineName;
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw));
        // The first 16 hex characters cover 8 of the 32 digest bytes, and uppercase hex is
        // lowered, giving "sha256-" plus 16 characters, 23 in total.
        return "sha256-" + Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    private static string GetAppVersion()
    {
        try
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // A null Version, or any exception while reading it, yields "unknown".
            return version?.ToString() ?? "unknown";
        }
        catch { return "unknown"; }
    }
}
