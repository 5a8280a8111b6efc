using System.Net.Http;
using System.Net.Http.Json;

using AlveTro.Common.Models.DTO;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace AlveTro.BackgroundService.Services;

/// <summary>
/// Posts the service's check-in to the platform API and returns what the platform answers
/// (commands to run, the next poll interval, whether service updates are paused).
/// The API address is the <c>AlveTro:ApiBaseUrl</c> setting; without it no check-in is sent.
/// </summary>
public sealed class ServiceCheckinClient
{
    public const string ApiBaseUrlSetting = "AlveTro:ApiBaseUrl";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly ILogger<ServiceCheckinClient> logger;
    private readonly string? baseUrl;

    public ServiceCheckinClient(IConfiguration configuration, ILogger<ServiceCheckinClient> logger)
    {
        this.logger = logger;
        baseUrl = configuration[ApiBaseUrlSetting];
    }

    /// <summary>
    /// Null when no API address is configured or the platform did not answer with success; the
    /// caller keeps its queued results for the next check-in.
    /// </summary>
    public async Task<ServiceCheckinResponseDto?> CheckInAsync(
        string storeNumber, int vendorId, ServiceCheckinRequestDto request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            logger.LogDebug("No platform API address configured ({Setting}); check-in skipped.", ApiBaseUrlSetting);
            return null;
        }

        var url = BuildCheckinUrl(baseUrl, storeNumber, vendorId);
        using var response = await Http.PostAsJsonAsync(url, request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            logger.LogWarning("Service check-in to {Url} returned HTTP {StatusCode}.", url, (int)response.StatusCode);
            return null;
        }

        return await response.Content.ReadFromJsonAsync<ServiceCheckinResponseDto>(ct).ConfigureAwait(false);
    }

    private static string BuildCheckinUrl(string baseUrl, string storeNumber, int vendorId) =>
        $"{baseUrl.TrimEnd('/')}/api/v2/ServiceCheckin/{Uri.EscapeDataString(storeNumber.Trim())}/{vendorId}";
}
