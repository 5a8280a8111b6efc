/*
 * Obtains a bearer token for this shop from the server's /api/auth/token endpoint, keeps it in
 * memory, and hands it out until five minutes before it expires. GetTokenAsync is the normal entry
 * point: it serves the cached token when one is usable and otherwise goes through
 * AcquireTokenAsync. AcquireTokenAsync holds a single-slot semaphore while it minting a token and
 * checks the cache again once inside. InvalidateToken, SetStartupIdentity and RefreshTokenAsync
 * empty the cache so that the next acquisition mints a new token. The store and vendor identity
 * come from application settings, or from the identity seeded at startup when the settings carry
 * no store number.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using AlveTro.Common.Models.Support;
using AlveTro.Common.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace AlveTro.Services;

/// <summary>
/// Acquires, caches, and refreshes the per-shop API token minted by
/// <c>POST /api/auth/token</c>.
/// </summary>
public class ApiTokenManager : IApiTokenManager
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<ApiTokenManager> _logger;
    /// <summary>
    /// Tokens are replaced early. For a token that expires at 12:00, GetTokenAsync mints a new one
    /// from 11:55 onward, while IsAuthenticated keeps reporting true until 12:00.
    /// </summary>
    private static readonly TimeSpan RefreshBuffer = TimeSpan.FromMinutes(5);

    private string? _cachedToken;
    /// <summary>
    /// MinValue stands for "no token". It is always reset together with _cachedToken, so every
    /// expiry check fails while the cache is empty.
    /// </summary>
    private DateTime _tokenExpiresAt = DateTime.MinValue;
    /// <summary>
    /// Serialises minting so that concurrent callers never post to the token endpoint at the same
    /// time. The fast-path checks read the cache without taking it.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    // Identity seeded from startup config for minting when cached ApplicationSettings
    // don't yet carry it.
    private string? _startupStoreNumber;
    /// <summary>
    /// Stays 0 until SetStartupIdentity runs, and a vendor id of 0 makes AcquireTokenAsync refuse
    /// to mint.
    /// </summary>
    private int _startupVendorId;

    // Lazy-resolved to break circular dependency: ApiClientService → IApiTokenManager → ApiClientService
    private IApiClientService ApiClientService =>
        _apiClientService ??= _serviceProvider.GetRequiredService<IApiClientService>();
    private IApiClientService? _apiClientService;

    private IApplicationSettingsService ApplicationSettingsService =>
        _applicationSettingsService ??= _serviceProvider.GetRequiredService<IApplicationSettingsService>();
    private IApplicationSettingsService? _applicationSettingsService;

    public ApiTokenManager(
        IHttpClientFactory httpClientFactory,
        IServiceProvider serviceProvider,
        ILogger<ApiTokenManager> logger)
    {
        _httpClientFactory = httpClientFactory;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// Checks the real expiry with no refresh buffer, so this can be true while GetTokenAsync is
    /// already re-acquiring.
    /// </summary>
    public bool IsAuthenticated =>
        !string.IsNullOrEmpty(_cachedToken) && DateTime.UtcNow < _tokenExpiresAt;

    /// <summary>
    /// Fast path without the lock. Only a token with more than RefreshBuffer left is returned;
    /// anything else is re-acquired, and a failure yields null.
    /// </summary>
    public async Task<string?> GetTokenAsync()
    {
        if (!string.IsNullOrEmpty(_cachedToken) &&
            DateTime.UtcNow < _tokenExpiresAt - RefreshBuffer)
        {
            return _cachedToken;
        }

        return await AcquireTokenAsync();
    }

    public void InvalidateToken()
    {
        _cachedToken = null;
        _tokenExpiresAt = DateTime.MinValue;
        _logger.LogInformation("API token invalidated (identity change)");
    }

    /// <summary>
    /// Seeds the store/vendor identity from startup config and drops any cached token.
    /// </summary>
    public void SetStartupIdentity(string? storeNumber, int vendorId)
    {
        // Blank input is stored as null, so the fallback condition in AcquireTokenAsync treats it
        // as no startup identity.
        _startupStoreNumber = string.IsNullOrWhiteSpace(storeNumber) ? null : storeNumber.Trim();
        _startupVendorId = vendorId;
        InvalidateToken();
        _logger.LogInformation(
            "Startup identity set to store {StoreNumber} vendor {VendorId}",
            _startupStoreNumber ?? "(none)", vendorId);
    }

    /// <summary>
    /// Clearing the cache first makes the re-check inside AcquireTokenAsync fail, which forces a
    /// mint. The exception is when another caller fills the cache in the meantime; that caller's
    /// token is then returned.
    /// </summary>
    public async Task<string?> RefreshTokenAsync()
    {
        // Drop the cached token, then re-acquire under the lock.
        _cachedToken = null;
        _tokenExpiresAt = DateTime.MinValue;
        return await AcquireTokenAsync();
    }

    /// <summary>
    /// Returns null on every failure path and touches the cache only after a success, so a failed
    /// attempt leaves whatever was cached before.
    /// </summary>
    private async Task<string?> AcquireTokenAsync()
    {
        // The wait sits before the try, so the finally releases only a slot that was actually
        // taken.
        await _tokenLock.WaitAsync();
        try
        {
            // Re-check after acquiring the lock — another caller may have refreshed first.
            if (!string.IsNullOrEmpty(_cachedToken) &&
                DateTime.UtcNow < _tokenExpiresAt - RefreshBuffer)
            {
                return _cachedToken;
            }

            var serverUrl = await ApiClientService.GetLorraBexServerUrlAsync(false);
            if (string.IsNullOrEmpty(serverUrl))
            {
                _logger.LogWarning("Cannot acquire token — server URL unavailable");
                return null;
            }

            var storeNumber = ApplicationSettingsService.StoreNumber;
            var vendorId = ApplicationSettingsService.LorraBexVendor.VendorId;

            // Fall back to startup identity when the cached ApplicationSettings don't carry it yet.
            if (string.IsNullOrEmpty(storeNumber) && !string.IsNullOrEmpty(_startupStoreNumber))
            {
                storeNumber = _startupStoreNumber;
                vendorId = _startupVendorId;
            }

            if (string.IsNullOrEmpty(storeNumber) || vendorId == 0)
            {
                _logger.LogWarning("Cannot acquire token — StoreNumber or VendorId not configured");
                return null;
            }

            var url = $"{serverUrl}/api/auth/token";
            // The vendor id is sent as a string. Store "0042" with vendor 7 produces
            // {"storeNumber":"0042","vendorId":"7"}.
            var body = JsonSerializer.Serialize(new { storeNumber, vendorId = vendorId.ToString() });

            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var client = _httpClientFactory.CreateClient();
            // A request that runs past 15 seconds throws, and the catch below turns that into a
            // null result.
            client.Timeout = TimeSpan.FromSeconds(15);
            using var response = await client.PostAsync(url, content);

            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                _logger.LogWarning(
                    "Token acquisition failed — HTTP {StatusCode} from {Url}: {ErrorBody}",
                    (int)response.StatusCode, url, errorBody);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync();
            var tokenResponse = JsonSerializer.Deserialize<TokenResponse>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (tokenResponse == null || string.IsNullOrEmpty(tokenResponse.AccessToken))
            {
                _logger.LogWarning("Token acquisition returned empty token");
                return null;
            }

            _cachedToken = tokenResponse.AccessToken;
            // Converted to UTC so that every comparison against DateTime.UtcNow uses the same
            // clock basis.
            _tokenExpiresAt = tokenResponse.ExpiresAt.ToUniversalTime();

            _logger.LogInformation(
                "API token acquired for Store {StoreNumber}, expires at {ExpiresAt:u}",
                storeNumber, _tokenExpiresAt);

            return _cachedToken;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to acquire API token");
            return null;
        }
        finally
        {
            _tokenLock.Release();
        }
    }
}
