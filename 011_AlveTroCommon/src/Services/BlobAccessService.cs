using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Azure.Core;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using AlveTro.Common.Enums;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services.Blob;
using Microsoft.Extensions.Logging;

namespace AlveTro.Common.Services;

/// <summary>
/// Implements IBlobAccessService.
/// 
/// Token caching: caches the full SAS URI per (account, container, permissions) tuple.
/// Tokens are cached until 5 minutes before expiration.
///
/// Calls the server endpoint: POST /api/v2/BlobAccess/SasToken
/// Server validates user permissions and generates the actual SAS token.
/// </summary>
public class BlobAccessService : IBlobAccessService
{
    private readonly Func<Task<string>> _resolveApiBaseUrl;   // returns empty string when no backup IP is configured
    private readonly Func<Task<string>>? _resolveBearerToken;  // auth token sent to the server, else the server refuses the request as anonymous
    private readonly Func<Task<string>>? _refreshBearerToken;  // signs the user in afresh, for when the held token has been refused
    private readonly HttpMessageHandler? _httpHandler;        // tests put a fake server behind this
    private readonly string? _clientVersion;                   // this program's own version, so the server can tell which versions are out there
    private readonly ILogger<BlobAccessService> _logger;

    /// <summary>How long to wait before asking the server for a token a second time.</summary>
    internal TimeSpan RetryDelay { get; set; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How far this machine's clock is from the server's, measured with the last token asked for. The
    /// server reports its own current time with each token, so expiry is checked against the server's
    /// clock rather than this machine's.
    /// </summary>
    private TimeSpan _clockSkew = TimeSpan.Zero;

    // Token cache: key = "{accountName}/{containerName}/{permissions}".
    // Tokens are held as SAS URI strings for simpler reuse without signature validation.
    private readonly ConcurrentDictionary<string, CachedSasToken> _tokenCache = new();

    // Why the most recent acquisition attempt for each container failed. Read back when a download
    // finds no token, so the caller gets the server's own answer rather than a bare "no token".
    private readonly ConcurrentDictionary<string, string> _lastFailureReason = new();

    // Proactive renewal buffer: refresh tokens 5 minutes before expiry.
    private static readonly TimeSpan TokenRefreshBuffer = TimeSpan.FromMinutes(5);
    // Upper limit for the renewal buffer a caller may ask for.
    private static readonly TimeSpan MaxRefreshBuffer   = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Constructor for standalone usage (e.g., testing or CLI tools).
    ///
    /// resolveApiBaseUrl: function that returns the API base URL.
    ///                    Must return empty string (not null) if no backup IP configured.
    /// </summary>
    public BlobAccessService(
        Func<Task<string>> resolveApiBaseUrl,
        ILogger<BlobAccessService> logger,
        Func<Task<string>>? resolveBearerToken = null,
        string? clientVersion = null,
        Func<Task<string>>? refreshBearerToken = null,
        HttpMessageHandler? httpHandler = null)
    {
        _resolveApiBaseUrl  = resolveApiBaseUrl;
        _resolveBearerToken = resolveBearerToken;
        _refreshBearerToken = refreshBearerToken;
        _httpHandler        = httpHandler;
        _clientVersion      = clientVersion;
        _logger             = logger;
    }

    /// <summary>
    /// A null naming policy serialises property names exactly as declared in the DTOs.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNamingPolicy = null
    };

    /// <summary>
    /// One client configuration for every blob account: exponential retries (up to three, from two
    /// seconds up to thirty) and a ten-minute network timeout.
    /// </summary>
    private static BlobClientOptions BuildClientOptions()
    {
        // The storage service version is pinned, so requests do not follow the library's default.
        var options = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2025_11_05);
        options.Retry.Mode           = RetryMode.Exponential;
        options.Retry.MaxRetries     = 3;
        options.Retry.Delay          = TimeSpan.FromSeconds(2);
        options.Retry.MaxDelay       = TimeSpan.FromSeconds(30);
        options.Retry.NetworkTimeout = TimeSpan.FromMinutes(10);
        return options;
    }

    public async Task<BlobContainerClient> GetContainerClientAsync(
        AzureStorageAccountType accountType,
        string containerName,
        string permissions = "rwl",
        TimeSpan? expectedUseWindow = null)
    {
        // The enum's name is used as the account name, so it must match what the server expects.
        return await GetContainerClientAsync(accountType.ToString(), containerName, permissions, expectedUseWindow);
    }

    /// <summary>
    /// Forgets a container's cached SAS token, so the next request asks the server for a fresh one.
    ///
    /// Used when a request is refused for authorisation rather than because the clock has run out: signing
    /// in again changes the identity that asks, so the container client built from the old token can no
    /// longer be authorised either.
    /// </summary>
    public void InvalidateToken(string accountName, string containerName, string permissions = "rwl")
    {
        // The key format must match GetCachedSasTokenAsync, including the permissions string, or
        // nothing is removed.
        var cacheKey = $"{accountName}/{containerName}/{permissions}";
        if (_tokenCache.TryRemove(cacheKey, out _))
        {
            _logger.LogInformation("InvalidateToken: dropped the cached SAS token for '{CacheKey}'", cacheKey);
        }
    }

    /// <summary>
    /// Gets a BlobContainerClient with a valid SAS token for the specified storage account and container.
    /// Handles token caching, refresh, and fallback scenarios.
    /// </summary>
    /// <param name="accountName">Storage account name (e.g., "examplestorage")</param>
    /// <param name="containerName">Container name within the storage account</param>
    /// <param name="permissions">SAS permission string: "r" (read), "rw" (read+write), "rdwl" (read+write+delete+list)</param>
    /// <returns>BlobContainerClient configured with valid SAS token; throws InvalidOperationException if no token can be obtained</returns>
    public async Task<BlobContainerClient> GetContainerClientAsync(string accountName, string containerName, string permissions = "rwl", TimeSpan? expectedUseWindow = null)
    {
        _logger.LogInformation(
            "GetContainerClientAsync: START for {Account}/{Container} (permissions={Permissions})",
            accountName, containerName, permissions);

        // Get or refresh SAS token from server (server generates the actual SAS token)
        var cachedToken = await GetCachedSasTokenAsync(accountName, containerName, permissions, expectedUseWindow);

        if (cachedToken != null)
        {
            _logger.LogInformation(
                "GetContainerClientAsync: Using SAS token for {Account}/{Container} - SasUri length={UriLength}",
                accountName, containerName, cachedToken.SasUri?.Length ?? 0);

            // Build BlobContainerClient directly from the SAS URI string
            return new BlobContainerClient(new Uri(cachedToken.SasUri), BuildClientOptions());
        }

        // The key here must match GetCachedSasTokenAsync's format exactly, or the recorded reason
        // will not be found.
        _lastFailureReason.TryGetValue($"{accountName}/{containerName}/{permissions}", out var reason);
        throw new InvalidOperationException(
            $"Could not obtain an access token for {accountName}/{containerName} after 2 attempts: " +
            (reason ?? "no reason was recorded") + ".");
    }

    /// <summary>
    /// Builds a lease for a single blob from the container's cached SAS token: the blob's SAS URI, the
    /// token's expiry, and the current time on the server's clock. Null when no usable token is available.
    /// </summary>
    public async Task<BlobSasLease?> GetBlobSasLeaseAsync(string accountName, string containerName, string blobName, string permissions, bool forceFresh = false)
    {
        // Drop the cached token when the caller asks for a fresh one.
        if (forceFresh)
        {
            InvalidateToken(accountName, containerName, permissions);
        }

        // Ask for a token that stays valid for the longest use window.
        var token = await GetCachedSasTokenAsync(accountName, containerName, permissions, expectedUseWindow: MaxRefreshBuffer);
        // A lease needs the container URI and token separately. A response that only filled SasUri
        // cannot make one, so null is returned instead of a partial URI.
        if (token == null || string.IsNullOrEmpty(token.ContainerUri) || string.IsNullOrEmpty(token.SasToken))
        {
            return null;
        }

        return new BlobSasLease(
            BlobSasUri.ForBlob(token.ContainerUri, blobName, token.SasToken),
            token.ExpiresAtUtc,
            DateTime.UtcNow + _clockSkew);
    }

    // ------------------------------------------------------------------
    // DOWNLOAD LINKS
    // ------------------------------------------------------------------

    /// <summary>
    /// Returns a time-limited, read-only link to a blob in one of the stores. Null rather than a
    /// throw when no server address is available, the server refuses, or the request fails.
    /// </summary>
    public async Task<string?> GetReadLinkAsync(string containerName, string blobName, TimeSpan validFor)
    {
        try
        {
            var baseUrl = await _resolveApiBaseUrl();
            if (string.IsNullOrEmpty(baseUrl))
            {
                return null;
            }

            using var httpClient = NewHttpClient();
            await AddBearerAsync(httpClient);

            var request = new BlobReadLinkRequest
            {
                ContainerName = containerName,
                BlobName      = blobName,
                Hours         = Math.Max(1, (int)Math.Ceiling(validFor.TotalHours))
            };

            using var response = await httpClient.PostAsJsonAsync(
                $"{baseUrl}/api/v2/BlobAccess/ReadLink",
                request,
                _jsonOptions);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "GetReadLinkAsync: HTTP {StatusCode} for {Container}/{Blob}",
                    response.StatusCode, containerName, blobName);
                return null;
            }

            var payload = await response.Content.ReadFromJsonAsync<BlobReadLinkResponse>(_jsonOptions);
            return string.IsNullOrEmpty(payload?.Url) ? null : payload.Url;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetReadLinkAsync: could not get a link for {Container}/{Blob}", containerName, blobName);
            return null;
        }
    }

    /// <summary>
    /// Creates a client for calling our own API with a 15-second timeout, over the injected handler
    /// when one was given.
    /// </summary>
    private HttpClient NewHttpClient()
    {
        // disposeHandler: false lets the shared injected handler survive each per-request client's
        // disposal.
        var httpClient = _httpHandler != null ? new HttpClient(_httpHandler, disposeHandler: false) : new HttpClient();
        httpClient.Timeout = TimeSpan.FromSeconds(15);
        return httpClient;
    }

    /// <summary>
    /// Adds this program's version header and, when a token can be had, the bearer token.
    ///
    /// <paramref name="fresh"/> asks for a new sign-in token instead of the one already held,
    /// for when the held token has been refused.
    /// </summary>
    private async Task AddBearerAsync(HttpClient httpClient, bool fresh = false)
    {
        if (!string.IsNullOrWhiteSpace(_clientVersion))
        {
            // The header is added only when a version was supplied. Whitespace-only values are
            // skipped.
            httpClient.DefaultRequestHeaders.TryAddWithoutValidation("X-MM-Version", _clientVersion);
        }

        if (_resolveBearerToken == null)
        {
            return;
        }

        try
        {
            // The header is computed each time it is sent, so it names whoever is signed in at that moment.
            var token = fresh && _refreshBearerToken != null
                ? await _refreshBearerToken()
                : await _resolveBearerToken();
            // An empty token leaves the request without an Authorization header, which makes
            // signedIn false for the failure message.
            if (!string.IsNullOrEmpty(token))
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
        }
        catch
        {
            // Signed out, or the token store is unreadable: send without one rather than not at all.
        }
    }

    /// <summary>
    /// Gets a SAS token from cache or fetches from API.
    /// Implements proactive refresh: refreshes tokens before they expire.
    /// </summary>
    private async Task<CachedSasToken?> GetCachedSasTokenAsync(string accountName, string containerName, string permissions, TimeSpan? expectedUseWindow = null)
    {
        var cacheKey = $"{accountName}/{containerName}/{permissions}";

        // How long before expiry to renew: at least the default buffer, never more than the limit.
        var refreshBuffer = expectedUseWindow.HasValue
            ? TimeSpan.FromTicks(Math.Clamp(expectedUseWindow.Value.Ticks, TokenRefreshBuffer.Ticks, MaxRefreshBuffer.Ticks))
            : TokenRefreshBuffer;

        // Different clocks, same instant: the token carries an absolute time in UTC, and this
        // machine's reading of UTC can differ from the server's. Compare across that known difference,
        // and reset it whenever a fresh token comes in with the server's own clock.
        var now = DateTime.UtcNow + _clockSkew;

        // Proactive renewal: refresh before expiry, not after the 403s start.
        if (_tokenCache.TryGetValue(cacheKey, out var cachedToken) && cachedToken.ExpiresAtUtc > now.Add(refreshBuffer))
        {
            _logger.LogInformation(
                "GetCachedSasTokenAsync: Cache HIT for '{CacheKey}' - token expires {Expires} (buffer={Buffer}min)",
                cacheKey, cachedToken.ExpiresAtUtc,
                refreshBuffer.TotalMinutes);
            return cachedToken;
        }

        _logger.LogInformation(
            "GetCachedSasTokenAsync: Cache MISS for '{CacheKey}' - fetching from API",
            cacheKey);

        // Ask the server up to twice.
        CachedSasToken? fetchedToken;
        string failure;
        var (firstAttempt, firstReason, unauthorized) =
            await FetchSasTokenFromApiAsync(accountName, containerName, permissions, freshBearer: false);
        fetchedToken = firstAttempt;
        failure      = firstReason;

        if (fetchedToken == null)
        {
            _logger.LogWarning(
                "GetCachedSasTokenAsync: first attempt for '{CacheKey}' failed ({Reason}) - trying once more",
                cacheKey, failure);

            // Wait before the second attempt, except after a 401: then ask again at once with a
            // freshly obtained sign-in token.
            if (!unauthorized)
            {
                await Task.Delay(RetryDelay);
            }

            var (secondAttempt, secondReason, _) =
                await FetchSasTokenFromApiAsync(accountName, containerName, permissions, freshBearer: unauthorized);
            fetchedToken = secondAttempt;
            failure      = secondReason;
        }

        if (fetchedToken != null)
        {
            // Forget any earlier failure reason and cache the new token.
            _lastFailureReason.TryRemove(cacheKey, out _);
            _tokenCache[cacheKey] = fetchedToken;
            _logger.LogInformation(
                "GetCachedSasTokenAsync: Token cached for '{CacheKey}' (expires {Expires})",
                cacheKey, fetchedToken.ExpiresAtUtc);
        }
        else
        {
            // The reason is kept under the same key as the cache, so GetContainerClientAsync can
            // quote it in its exception.
            _lastFailureReason[cacheKey] = failure;
            _logger.LogWarning(
                "GetCachedSasTokenAsync: no token for '{CacheKey}' after 2 attempts: {Reason}",
                cacheKey, failure);
        }

        return fetchedToken;
    }

    /// <summary>
    /// Calls the server endpoint POST /api/v2/BlobAccess/SasToken
    /// Server validates user permissions and generates the actual SAS token.
    /// Credentials never leave the server.
    /// </summary>
    private async Task<(CachedSasToken? Token, string Failure, bool Unauthorized)> FetchSasTokenFromApiAsync(string accountName, string containerName, string permissions, bool freshBearer)
    {
        try
        {
            var baseUrl = await _resolveApiBaseUrl();

            if (string.IsNullOrEmpty(baseUrl))
            {
                _logger.LogWarning(
                    "FetchSasTokenFromApiAsync: No API base URL available - cannot fetch SAS token for {Account}/{Container}",
                    accountName, containerName);
                return (null, "no server address is available", false);
            }

            var requestObj = new BlobSasTokenRequest
            {
                AccountName = accountName,
                ContainerName = containerName,
                Permissions = permissions,
                StoreNumber = "",  // Not needed - all endpoints use AccountName
                VendorId = 0        // Not needed - all endpoints use AccountName
            };

            using var httpClient = NewHttpClient();
            await AddBearerAsync(httpClient, freshBearer);
            // This is read after AddBearerAsync so the failure reason can say whether a token was
            // actually sent.
            var signedIn = httpClient.DefaultRequestHeaders.Authorization != null;
            var url = $"{baseUrl}/api/v2/BlobAccess/SasToken";

            _logger.LogInformation(
                "FetchSasTokenFromApiAsync: POST {Url} for {Account}/{Container} (permissions={Permissions})",
                url, accountName, containerName, permissions);

            using var response = await httpClient.PostAsJsonAsync(url, requestObj, _jsonOptions);

            if (response.IsSuccessStatusCode)
            {
                var tokenResponse = await response.Content.ReadFromJsonAsync<BlobSasTokenResponse>(_jsonOptions);
                if (tokenResponse != null && !string.IsNullOrEmpty(tokenResponse.SasUri))
                {
                    _logger.LogInformation(
                        "FetchSasTokenFromApiAsync: Deserialized SAS token for {Account}/{Container} - SasUri length={UriLength}, ExpiresAtUtc={Expires}",
                        accountName, containerName, tokenResponse.SasUri.Length, tokenResponse.ExpiresAtUtc);

                    // Learn this machine's clock's difference from the server's, so expiry can be checked
                    // against the server's own clock rather than this one.
                    if (tokenResponse.ServerUtcNow != default)
                    {
                        // Positive skew means the server's clock is ahead of this machine's. For
                        // example, a server time of 10:03 against a local 10:00 gives +3 minutes,
                        // and later checks then add those 3 minutes to local time.
                        var skew = tokenResponse.ServerUtcNow - DateTime.UtcNow;
                        if (Math.Abs(skew.TotalMinutes) > 1)
                        {
                            _logger.LogInformation(
                                "FetchSasTokenFromApiAsync: this machine's clock is {Skew:n1} minute(s) off the server's; adjusting token expiry checks",
                                skew.TotalMinutes);
                        }
                        // The skew is replaced every time a token carries a server time, even when
                        // it is under a minute. So a single reply resets the correction, and every
                        // cache key shares it.
                        _clockSkew = skew;
                    }

                    return (new CachedSasToken
                    {
                        SasUri       = tokenResponse.SasUri,
                        ContainerUri = tokenResponse.ContainerUri,
                        SasToken     = tokenResponse.SasToken,
                        ExpiresAtUtc = tokenResponse.ExpiresAtUtc,
                        AccountName  = tokenResponse.AccountName,
                        ContainerName = tokenResponse.ContainerName
                    }, string.Empty, false);
                }
                else
                {
                    // Deserialization returned null - log raw response body for diagnostics
                    var rawBody = await response.Content.ReadAsStringAsync();
                    _logger.LogWarning(
                        "FetchSasTokenFromApiAsync: Deserialization returned NULL or empty SasUri for {Account}/{Container}. Response body: {Body}",
                        accountName, containerName, rawBody.Length > 500 ? rawBody.Substring(0, 500) : rawBody);
                    return (null, "the server's answer held no token", false);
                }
            }
            else
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                _logger.LogWarning(
                    "FetchSasTokenFromApiAsync: HTTP {StatusCode} for {Account}/{Container}. " +
                    "URL={Url}, Response: {ErrorBody}",
                    response.StatusCode, accountName, containerName, url,
                    errorBody.Length > 500 ? errorBody.Substring(0, 500) : errorBody);
                // Only 401 triggers the immediate fresh-token retry. 403 and other errors take the
                // delayed path.
                var unauthorized = response.StatusCode == System.Net.HttpStatusCode.Unauthorized;

                // What the server said, and whether this app was signed in when it asked.
                var answer = $"the server answered {(int)response.StatusCode} {response.StatusCode}";
                return (null, signedIn ? answer : $"{answer} and this app had no sign-in token to send", unauthorized);
            }
        }
        catch (TaskCanceledException)
        {
            _logger.LogWarning(
                "FetchSasTokenFromApiAsync: TIMEOUT fetching SAS token for {Account}/{Container}",
                accountName, containerName);
            return (null, "the server did not answer within 15 seconds", false);
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogWarning(httpEx,
                "FetchSasTokenFromApiAsync: HTTP request failed for {Account}/{Container} - {Message}",
                accountName, containerName, httpEx.Message);
            return (null, $"the server could not be reached ({httpEx.Message})", false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "FetchSasTokenFromApiAsync: Unexpected error fetching SAS token for {Account}/{Container}",
                accountName, containerName);
            return (null, $"unexpected error ({ex.GetType().Name}: {ex.Message})", false);
        }
    }

    /// <summary>
    /// Internal record for caching SAS tokens.
    /// </summary>
    internal class CachedSasToken
    {
        /// <summary>
        /// The empty defaults are why callers test ContainerUri and SasToken with IsNullOrEmpty
        /// instead of for null.
        /// </summary>
        public string SasUri { get; set; } = "";
        public string ContainerUri { get; set; } = "";
        public string SasToken { get; set; } = "";
        /// <summary>
        /// ExpiresAtUtc is on the server's clock and is compared after adding _clockSkew to local
        /// time.
        /// </summary>
        public DateTime ExpiresAtUtc { get; set; }
        public string AccountName { get; set; } = "";
        public string ContainerName { get; set; } = "";
    }
}
