/*
 * Runs a caller-supplied licence check, where a null return means valid and a returned string or
 * thrown exception message is the failure reason. Each failure is logged. The first failure of
 * each licence name per instance also starts an unawaited HTTP POST of a JSON alert. The returned
 * task is always already completed, and the alert reports its own problems only through the
 * logger.
 */
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AlveTro.ComponentLicensing;

/// <summary>
/// ErrorMessage is null exactly when IsValid is true.
/// </summary>
public record LicenseCheckResult(
    string LicenseName,
    bool IsValid,
    string? ErrorMessage
);

public class LicenseChecker : ILicenseChecker
{
    private readonly IConfiguration _configuration;
    private readonly ILogger<LicenseChecker> _logger;
    /// <summary>
    /// Holds the names already alerted for this instance's lifetime, so repeated failures do not
    /// resend.
    /// </summary>
    private readonly HashSet<string> _notifiedThisSession;

    public LicenseChecker(IConfiguration configuration, ILogger<LicenseChecker> logger)
    {
        _configuration = configuration;
        _logger = logger;
        _notifiedThisSession = new HashSet<string>();
    }

    public Task<LicenseCheckResult> ValidateAndNotifyAsync(string licenseName, Func<string?> validationFunc)
    {
        string? errorMessage;

        try
        {
            errorMessage = validationFunc();
        }
        catch (Exception ex)
        {
            // A thrown exception counts as a failure, and its message becomes the reason.
            errorMessage = ex.Message;
        }

        if (errorMessage is null)
        {
            return Task.FromResult(new LicenseCheckResult(licenseName, true, null));
        }

        _logger.LogError("License validation failed for {LicenseName}: {Error}", licenseName, errorMessage);

        // Add returns false for a name already present. The name is recorded even when the alert
        // is later suppressed for a missing API key.
        if (_notifiedThisSession.Add(licenseName))
        {
            // Discarded, so the caller never waits on the network; SendAlertAsync catches its own
            // exceptions.
            _ = SendAlertAsync(licenseName, errorMessage);
        }

        return Task.FromResult(new LicenseCheckResult(licenseName, false, errorMessage));
    }

    private async Task SendAlertAsync(string licenseName, string errorMessage)
    {
        try
        {
            var apiKey = _configuration["LicenseAlerts:ApiKey"];
            // Without an API key no request is made.
            if (string.IsNullOrEmpty(apiKey))
            {
                _logger.LogWarning("LicenseAlerts:ApiKey not configured — license alert suppressed for {LicenseName}", licenseName);
                return;
            }

            var baseUrl = _configuration["LicenseAlerts:ApiBaseUrl"] ?? "https://www.alvetro.com";
            var appName = _configuration["LicenseAlerts:AppName"] ?? "Unknown";
            var appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Unknown";

            var payload = JsonSerializer.Serialize(new
            {
                appName,
                appVersion,
                licenseName,
                errorMessage,
                machineName = Environment.MachineName
            });

            // A request that runs past 10 seconds throws and is logged by the catch below.
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            client.DefaultRequestHeaders.Add("X-App-ApiKey", apiKey);
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            // TrimEnd keeps a base URL ending in '/' from producing a double slash before the
            // path.
            var requestUri = $"{baseUrl.TrimEnd('/')}/api/licensing/alerts";
            using var response = await client.PostAsync(requestUri, content);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("License alert sent for {LicenseName}", licenseName);
            }
            else
            {
                // A non-success status is logged once and not retried.
                _logger.LogWarning("License alert API returned {StatusCode} for {LicenseName}", (int)response.StatusCode, licenseName);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to send license alert for {LicenseName} — notification suppressed", licenseName);
        }
    }
}
