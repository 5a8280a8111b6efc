#nullable enable

using System.IO;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.Services
{
    /// <summary>
    /// Handles API client operations for communicating with the LorraBex server
    /// </summary>
    public partial class ApiClientService : IApiClientService
    {
        /// <summary>
        /// Gets the licence activation estimate from the LorraBex server.
        /// Returns a failed Result when it cannot be obtained.
        /// </summary>
        public async Task<AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationEstimate>> GetLicenseActivationEstimateAsync()
        {
            try
            {
                string? lorraBexServerUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(lorraBexServerUrl))
                {
                    return AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationEstimate>
                        .Failure("The LorraBex server address is not configured.");
                }

                using HttpClient client = CreateHttpClientWithCustomHandler(DefaultTimeoutSeconds);
                client.BaseAddress = new Uri(lorraBexServerUrl);

                using HttpResponseMessage response = await SendWithAuthRetryAsync(client,
                    () => client.GetAsync("api/v2/LicenseActivation/Estimate"));
                // Read before the status check so that the failure log can include the server's
                // body.
                string body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("GetLicenseActivationEstimateAsync returned HTTP {StatusCode}: {Body}", response.StatusCode, body);
                    return AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationEstimate>
                        .Failure($"The LorraBex server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                }

                // A body of the JSON literal null deserialises to null and is reported as an empty
                // estimate, not as a success.
                var estimate = JsonConvert.DeserializeObject<AlveTro.Common.Models.Licensing.LicenseActivationEstimate>(body);
                return estimate == null
                    ? AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationEstimate>
                        .Failure("The LorraBex server returned an empty estimate.")
                    : AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationEstimate>.Success(estimate);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "GetLicenseActivationEstimateAsync failed");
                return AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationEstimate>
                    .Failure("Could not reach the LorraBex server: " + ex.Message);
            }
        }

        /// <summary>
        /// Posts a licence activation request to the LorraBex server,
        /// identifying this machine by name.
        /// </summary>
        public async Task<AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationResult>> ActivateLicenseAsync(
            AlveTro.Common.Models.Licensing.LicenseActivationRequest request)
        {
            try
            {
                string? lorraBexServerUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(lorraBexServerUrl))
                {
                    return AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationResult>
                        .Failure("The LorraBex server address is not configured.");
                }

                string json = JsonConvert.SerializeObject(request);

                using HttpClient client = CreateHttpClientWithCustomHandler(DefaultTimeoutSeconds);
                client.BaseAddress = new Uri(lorraBexServerUrl);
                // Set as a default header on the client, so any resend made by
                // SendWithAuthRetryAsync carries it as well.
                client.DefaultRequestHeaders.Add("X-Submitted-By-Machine", Environment.MachineName);
                using HttpResponseMessage response = await SendWithAuthRetryAsync(client,
                    () => client.PostAsync("api/v2/LicenseActivation/Activate",
                        new StringContent(json, Encoding.UTF8, "application/json")));
                string body = await response.Content.ReadAsStringAsync();

                AlveTro.Common.Models.Licensing.LicenseActivationResult? result = null;
                // Parsed before the status check so that an error response carrying a JSON
                // ErrorMessage can be shown to the user; an HTML or plain-text error page leaves
                // result null.
                try { result = JsonConvert.DeserializeObject<AlveTro.Common.Models.Licensing.LicenseActivationResult>(body); }
                catch (JsonException) { /* non-JSON error page */ }

                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("ActivateLicenseAsync returned HTTP {StatusCode}: {Body}", response.StatusCode, body);
                    // Prefers the server's own error text and falls back to the numeric status and
                    // reason phrase, e.g. "The LorraBex server answered 403 Forbidden."
                    string? friendly = result?.ErrorMessage
                        ?? $"The LorraBex server answered {(int)response.StatusCode} {response.ReasonPhrase}.";
                    return AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationResult>.Failure(friendly);
                }

                return result == null
                    ? AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationResult>
                        .Failure("The LorraBex server returned an empty response.")
                    : AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationResult>.Success(result);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "ActivateLicenseAsync failed");
                return AlveTro.Common.Models.Result<AlveTro.Common.Models.Licensing.LicenseActivationResult>
                    .Failure("Could not reach the LorraBex server: " + ex.Message);
            }
        }

        /// <summary>
        /// Fetches the server-stored AI instructions, optionally the slice for
        /// one feature. Returns null when unavailable.
        /// </summary>
        public async Task<string?> GetAiInstructionsAsync(string? feature = null)
        {
            try
            {
                string? baseUrl = await GetLorraBexServerUrlAsync(false);
                if (string.IsNullOrEmpty(baseUrl))
                    return null;

                using var client = CreateHttpClientWithCustomHandler(DefaultTimeoutSeconds);
                await AttachBearerTokenAsync(client);
                client.BaseAddress = new Uri(baseUrl);

                // The feature name is escaped so that spaces, ampersands or equals signs in it
                // cannot break or extend the query string.
                string url = string.IsNullOrWhiteSpace(feature)
                    ? "api/v2/ai/instructions"
                    : "api/v2/ai/instructions?feature=" + Uri.EscapeDataString(feature);

                using var response = await client.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning(
                        "GetAiInstructionsAsync returned HTTP {StatusCode}", response.StatusCode);
                    return null;
                }

                string body = await response.Content.ReadAsStringAsync();
                var dto = JsonConvert.DeserializeObject<AiInstructionsDto>(body);
                // A 2xx response with no Instructions field yields null, the same as a failure.
                return dto?.Instructions;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "GetAiInstructionsAsync failed");
                return null;
            }
        }

        /// <summary>
        /// POST the AI request JSON to the LorraBex server's AI messages
        /// endpoint. Returns (statusCode, responseBody) — statusCode 0 on failure.
        /// </summary>
        /// <param name="sessionId">Client-generated id shared by every
        /// /ai/messages call in one turn. Empty leaves the session header off.</param>
        /// <param name="sequence">Sent as the X-AI-Sequence header.</param>
        public async Task<(int StatusCode, string ResponseJson)> SendAiMessagesAsync(string requestJson, string? feature, string? sessionId, int sequence)
        {
            try
            {
                string? baseUrl = await GetLorraBexServerUrlAsync(false);
                if (string.IsNullOrEmpty(baseUrl))
                    return (0, string.Empty);

                // The AI call gets a 120-second timeout instead of the default because a model
                // reply can take much longer than an ordinary API call.
                using var client = CreateHttpClientWithCustomHandler(120);
                await AttachBearerTokenAsync(client);
                client.BaseAddress = new Uri(baseUrl);

                if (!string.IsNullOrEmpty(feature))
                {
                    client.DefaultRequestHeaders.Add("X-AI-Feature", feature);
                }
                // Empty or null session ids leave the header off entirely rather than sending a
                // blank value.
                if (!string.IsNullOrEmpty(sessionId))
                {
                    client.DefaultRequestHeaders.Add("X-AI-Session-Id", sessionId);
                }
                // The sequence is always sent, including 0 and negative values, unlike the feature
                // and session headers.
                client.DefaultRequestHeaders.Add("X-AI-Sequence", sequence.ToString());

                using var content = new StringContent(requestJson, Encoding.UTF8, "application/json");
                using var response = await client.PostAsync("api/v2/ai/messages", content);
                string body = await response.Content.ReadAsStringAsync();
                // Non-2xx responses are still returned with their body so the caller can read the
                // server's error; status 0 is kept for cases where no response arrived at all.
                return ((int)response.StatusCode, body);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "SendAiMessagesAsync failed");
                return (0, string.Empty);
            }
        }

        /// <summary>
        /// Opens a support-chat conversation server-side. Returns the new
        /// ConversationId, or null when anything goes wrong.
        /// </summary>
        public async Task<Guid?> StartSupportChatConversationAsync(SupportChatStartRequest request)
        {
            string? responseBody = await PostSupportChatAsync(
                "api/v2/support-chat/conversations",
                request,
                timeoutSeconds: 30,
                methodName: nameof(StartSupportChatConversationAsync));
            if (responseBody == null)
                return null;

            try
            {
                var response = JsonConvert.DeserializeObject<SupportChatStartResponse>(responseBody);
                // A response that parses but carries Guid.Empty is treated like a failure, so
                // callers only ever receive a usable conversation id.
                return response != null && response.ConversationId != Guid.Empty
                    ? response.ConversationId
                    : null;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, $"{nameof(StartSupportChatConversationAsync)}: unparseable response");
                return null;
            }
        }

        /// <summary>
        /// Posts support-chat messages to the server. Returns true when there
        /// is nothing to send or on a 2xx response, false otherwise.
        /// </summary>
        public async Task<bool> PostSupportChatMessagesAsync(Guid conversationId, IReadOnlyList<SupportChatTranscriptMessage> messages)
        {
            // An empty batch returns success without resolving the server or opening a connection.
            if (messages.Count == 0)
                return true;

            var payload = new SupportChatMessagesRequest { Messages = messages.ToList() };
            string? responseBody = await PostSupportChatAsync(
                $"api/v2/support-chat/conversations/{conversationId}/messages",
                payload,
                timeoutSeconds: 30,
                methodName: nameof(PostSupportChatMessagesAsync));
            return responseBody != null;
        }

        /// <summary>
        /// Requests a human handoff for a support-chat conversation. Returns
        /// the parsed response or null on failure.
        /// </summary>
        public async Task<SupportChatHandoffResponse?> HandoffSupportChatAsync(Guid conversationId, SupportChatHandoffRequest request)
        {
            string? responseBody = await PostSupportChatAsync(
                $"api/v2/support-chat/conversations/{conversationId}/handoff",
                request,
                timeoutSeconds: 120,
                methodName: nameof(HandoffSupportChatAsync));
            if (responseBody == null)
                return null;

            try
            {
                return JsonConvert.DeserializeObject<SupportChatHandoffResponse>(responseBody);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, $"{nameof(HandoffSupportChatAsync)}: unparseable response");
                return null;
            }
        }

        /// <summary>
        /// Shared POST helper for the three support-chat endpoints. Returns
        /// the raw response body on 2xx, null on any failure (HTTP non-2xx,
        /// transport error, timeout).
        /// </summary>
        private async Task<string?> PostSupportChatAsync(string relativeUrl, object payload, int timeoutSeconds, string methodName)
        {
            try
            {
                string? lorraBexServerUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(lorraBexServerUrl))
                    return null;

                using HttpClient client = CreateHttpClientWithCustomHandler(timeoutSeconds);
                client.BaseAddress = new Uri(lorraBexServerUrl);

                string json = JsonConvert.SerializeObject(payload);
                using HttpResponseMessage response = await SendWithAuthRetryAsync(client,
                    () =>
                    {
                        // A new StringContent is built on each invocation so that a resend through
                        // SendWithAuthRetryAsync never reuses content that has already been sent.
                        var content = new StringContent(json, Encoding.UTF8, "application/json");
                        return client.PostAsync(relativeUrl, content);
                    });

                string body = await response.Content.ReadAsStringAsync();
                // The body is read before the status check so that it is always consumed, but on a
                // non-2xx only the status code is logged, not the body.
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("{Method} returned HTTP {StatusCode}", methodName, (int)response.StatusCode);
                    return null;
                }

                return body;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "{Method} failed", methodName);
                return null;
            }
        }

        /// <summary>
        /// Gets the full server URL from a relative or absolute URL path
        /// </summary>
        /// <param name="url">The URL path (relative or absolute)</param>
        /// <returns>The full server URL</returns>
        public async Task<string> GetServerUrlAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("URL cannot be null or empty", nameof(url));

            // If it's already an absolute URL, return it as-is
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return url;

            // Resolve relative URL against base server
            string? lorraBexServerUrl = await GetLorraBexServerUrlAsync();
            if (string.IsNullOrEmpty(lorraBexServerUrl))
                throw new InvalidOperationException("Unable to determine LorraBex server URL");

            return new Uri(new Uri(lorraBexServerUrl), url).ToString();
        }

        /// <summary>
        /// Gets the LorraBex server URL by attempting connections to available servers
        /// </summary>
        /// <param name="forceRevalidation">If true, re-validate cached URL even if recently validated</param>
        /// <returns>The server URL or null if not available</returns>
        public async Task<string?> GetLorraBexServerUrlAsync(bool forceRevalidation = false)
        {
            // Check cache first - but verify it's still valid within a time window
            if (!forceRevalidation && !string.IsNullOrEmpty(serverUrl))
            {
                // Re-validate the cached URL if it's been more than 5 minutes since last validation
                if (DateTime.Now.Subtract(serverUrlLastValidated).TotalMinutes <= 5)
                {
                    return serverUrl;
                }
            }

            // The lock serialises discovery so that concurrent callers whose cache has gone stale
            // run one probe sequence between them, not one each.
            await serverUrlLock.WaitAsync();
            try
            {
                // Double-check after acquiring lock
                if (!forceRevalidation && !string.IsNullOrEmpty(serverUrl))
                {
                    // Re-checked under the lock because another caller may have refreshed
                    // serverUrl and its timestamp while this one was waiting, in which case no
                    // probe is needed.
                    if (DateTime.Now.Subtract(serverUrlLastValidated).TotalMinutes <= 5)
                    {
                        return serverUrl;
                    }
                }

                // Validate cached URL before using it
                if (!string.IsNullOrEmpty(serverUrl) && !forceRevalidation)
                {
                    logger.LogInformation("Validating cached server URL: {Url}", serverUrl);
                    // A cached URL older than five minutes is probed once more before any fallback
                    // is tried, so a working server keeps its place and only its timestamp is
                    // renewed.
                    if (await IsServerAvailableAsync(serverUrl, DefaultTimeoutSeconds))
                    {
                        logger.LogInformation("Cached server URL is still valid: {Url}", serverUrl);
                        serverUrlLastValidated = DateTime.Now;
                        return serverUrl;
                    }
                    else
                    {
                        logger.LogWarning("Cached server URL {Url} is no longer available, trying fallback URLs...", serverUrl);
                        // Cleared so the fallback loop starts from nothing and the last-resort
                        // pass below can tell that no server has been found yet.
                        serverUrl = null; // Clear invalid cache
                    }
                }

                // Try fallback URLs in order
                List<string> fallbackUrls = GetFallbackUrls();

                logger.LogInformation("Attempting to connect to API servers. Trying {Count} URLs in order...", fallbackUrls.Count);

                foreach (string? url in fallbackUrls)
                {
                    logger.LogInformation("Attempting to connect to: {Url}", url);
                    // The connectivity check runs once per fallback URL, and a negative answer
                    // skips that URL without probing it, so with no connectivity the loop probes
                    // nothing.
                    if (!await InternetConnectionIsAvailableAsync())
                    {
                        logger.LogWarning("Internet connection not available, skipping remote URLs");
                        continue;
                    }

                    if (await IsServerAvailableAsync(url, DefaultTimeoutSeconds))
                    {
                        // Cache the result with current timestamp
                        serverUrl = url;
                        serverUrlLastValidated = DateTime.Now;
                        logger.LogInformation("Successfully connected to API server: {Url}", url);
                        return serverUrl;
                    }
                    else
                    {
                        logger.LogWarning("Failed to connect to {Url}, trying next URL...", url);
                    }
                }

                // Last resort: if connectivity check said no internet but we couldn't verify
                // with actual API URLs, they were skipped in the loop above (connectionAvailable=false).
                // Hit API URLs directly to distinguish a stale cached state from a real outage.
                if (serverUrl == null && !connectionAvailable)
                {
                    foreach (string? url in fallbackUrls)
                    {
                        logger.LogInformation("Connectivity check failed but may be a false negative — trying API URL directly: {Url}", url);
                        // A short 5-second timeout keeps this pass from adding the full default
                        // timeout for every fallback URL when the machine really is offline.
                        if (await IsServerAvailableAsync(url, 5))
                        {
                            // A successful direct probe also marks the connection as available, so
                            // later connectivity-gated calls stop treating the machine as offline.
                            connectionAvailable = true;
                            connectionCheckTime = DateTime.Now;
                            serverUrl = url;
                            serverUrlLastValidated = DateTime.Now;
                            logger.LogInformation("Direct API check succeeded — internet IS available, connectivity check was a false negative: {Url}", url);
                            return serverUrl;
                        }
                    }
                }

                logger.LogWarning("Unable to connect to any API server after trying all fallback URLs");
                // When forceRevalidation is true the cache is never cleared above, so a failed
                // rediscovery returns the previous URL without proving it works; otherwise this is
                // null.
                return serverUrl; // Return null or cached value if all fail
            }
            finally
            {
                serverUrlLock.Release();
            }
        }

        /// <summary>
        /// Checks if the server is available by pinging it
        /// </summary>
        /// <param name="url">The server URL to check</param>
        /// <param name="timeoutSeconds">Timeout in seconds</param>
        /// <returns>True if the server is available, false otherwise</returns>
        private async Task<bool> IsServerAvailableAsync(string url, int timeoutSeconds = DefaultTimeoutSeconds)
        {
            try
            {
                logger.LogInformation("Checking if server is available: {Url}/api/APIAvailable", url);

                using HttpClient client = CreateHttpClientWithCustomHandler(timeoutSeconds);
                using HttpResponseMessage response = await client.GetAsync(url + "/api/APIAvailable");

                // The server counts as available only on a 2xx whose body is the JSON value true;
                // a body of false gives false, and a body that is not a boolean throws and is
                // caught below, also giving false.
                bool isAvailable = response.IsSuccessStatusCode && JsonConvert.DeserializeObject<bool>(await response.Content.ReadAsStringAsync());
                logger.LogInformation("Server availability check result for {Url}: {IsAvailable}", url, isAvailable);
                return isAvailable;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Server availability check failed for {Url}: {Message}", url, ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Downloads an image from a URL and saves it to a local path
        /// </summary>
        /// <param name="imageUrl">The URL of the image to download</param>
        /// <param name="savePath">The local directory path to save the image</param>
        /// <param name="forceIfExists">If true, overwrites existing files</param>
        /// <returns>True if successful, false otherwise</returns>
        public async Task<bool> DownloadImageFromUrlAsync(string imageUrl, string savePath, bool forceIfExists = false)
        {
            try
            {
                // Ensure the save directory exists
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }

                // The local file name is the last path segment of the URL, so two URLs ending in
                // the same name share one local file.
                string? fileName = Path.GetFileName(imageUrl);
                string localFilePathandName = Path.Combine(savePath, fileName);

                // Check if we should download
                if (!File.Exists(localFilePathandName) | forceIfExists)
                {
                    // Delete existing file if forcing
                    if (File.Exists(localFilePathandName))
                    {
                        File.Delete(localFilePathandName);
                    }

                    // Download the image
                    try
                    {
                        using HttpClient client = CreateHttpClientWithTimeout(DefaultTimeoutSeconds);
                        byte[] imageBytes = await client.GetByteArrayAsync(imageUrl);
                        await File.WriteAllBytesAsync(localFilePathandName, imageBytes);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error downloading image: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unexpected error: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Gets the application license details from the server
        /// </summary>
        /// <param name="requestModel">The license request model</param>
        /// <returns>License detail or null if not available</returns>
        public async Task<AlveTro.Common.Models.DTO.SoftwareLicenseDetailModelDTO?> GetApplicationLicenseAsync(AlveTro.Common.Models.DTO.ApplicationLicenseRequestModel requestModel)
        {
            // A null request returns null at once, without a connectivity check or any retry.
            if (requestModel == null)
            {
                logger.LogWarning("GetApplicationLicenseAsync: RequestModel is null");
                return null;
            }

            return await RetryOperationAsync(async () =>
            {
                // Each attempt re-checks connectivity and re-resolves the server, so a retry can
                // pick up a different fallback URL.
                if (!await InternetConnectionIsAvailableAsync())
                {
                    logger.LogWarning("Internet Connection is NOT Available");
                    return null;
                }

                // Get the API endpoint URL
                string? lorraBexServerUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(lorraBexServerUrl))
                {
                    logger.LogWarning("GetApplicationLicenseAsync: Unable to determine server URL");
                    return null;
                }

                // This is already absolute, so GetServerUrlAsync below returns it unchanged.
                string relativeUrl = lorraBexServerUrl + "/api/ApplicationLicense";

                string url = await GetServerUrlAsync(relativeUrl);

                // Serialize the request model to JSON
                string json = JsonConvert.SerializeObject(requestModel);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Send the request
                logger.LogInformation("Sending POST request to " + url);

                // A fixed 15-second timeout applies here instead of the default.
                using var client = CreateHttpClientWithTimeout(15);
                using var response = await client.PostAsync(url, content);

                if (!response.IsSuccessStatusCode)
                {
                    string? errorResult = await response.Content.ReadAsStringAsync();
                    logger.LogWarning($"Unsuccessful Response in {nameof(GetApplicationLicenseAsync)} - HTTP {response.StatusCode}: {errorResult}");
                    return null;
                }

                // Deserialize the response
                var result = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.SoftwareLicenseDetailModelDTO>(await response.Content.ReadAsStringAsync());
                if (result != null)
                {
                    logger.LogInformation($"License Expiration = {result.ExpirationDate:d}");
                }
                return result;
            }, nameof(GetApplicationLicenseAsync), 3);
        }

        /// <summary>
        /// Sends a GET request to the given URL (relative or absolute) and returns the response
        /// </summary>
        /// <returns>The server response, or an error response if the request could not be made</returns>
        public async Task<HttpResponseMessage> GetHttpWebResponse(string? url)
        {

            // Bad input is answered with a synthetic 400 rather than an exception, so callers only
            // ever have to check the status code.
            if (string.IsNullOrWhiteSpace(url))
            {
                logger.LogWarning("URL is null or empty in GetHttpWebResponse");
                return new HttpResponseMessage(System.Net.HttpStatusCode.BadRequest) { ReasonPhrase = "URL is null or empty" };
            }

            logger.LogInformation("Beginning GetHttpWebResponse " + url);


            if (!await InternetConnectionIsAvailableAsync())
            {
                logger.LogWarning("Internet Connection is NOT Available");
                return new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable) { ReasonPhrase = "Internet Connection is NOT Available" };
            }

            try
            {
                string fullUrl = await GetServerUrlAsync(url);
                using HttpClient client = CreateHttpClientWithTimeout(DefaultTimeoutSeconds);
                // The response is returned undisposed; the caller owns it and must dispose it.
                HttpResponseMessage response = await client.GetAsync(fullUrl);
                logger.LogInformation($"Received response: HTTP {response.StatusCode} from {fullUrl}");
                return response;
            }
            catch (HttpRequestException ex)
            {
                logger.LogWarning("HttpRequestException in GetHttpWebResponse " + url + ": " + ex.Message);
            }
            catch (TaskCanceledException ex)
            {
                logger.LogError(ex, "GetHttpWebResponse request timed out: " + url);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unhandled exception in GetHttpWebResponse " + url);
            }

            // If we reach this point, return a 500 Internal Server Error
            return new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError) { ReasonPhrase = "Error occurred while processing the request" };
        }



        /// <summary>
        /// Gets the latest application version information from the server
        /// </summary>
        /// <returns>Latest application version info or null if not available</returns>
        public async Task<AlveTro.Common.Models.LatestApplicationVersionInfo?> GetLatestApplicationVersionInfoAsync(bool force)
        {
            // The in-memory copy is returned without touching WithCacheAsync unless force is set;
            // with force, the 24-hour cache is still consulted.
            if (latestApplicationVersionInfo != null && !force)
            {
                return latestApplicationVersionInfo;
            }

            latestApplicationVersionInfo = await WithCacheAsync(
                ApiCacheKeys.AppVersions,
                ApiCacheTtl.Hours24,
                async () =>
            {
                try
                {
                    string? lorraBexServerUrl = await GetLorraBexServerUrlAsync();
                    if (string.IsNullOrEmpty(lorraBexServerUrl))
                    {
                        return null;
                    }

                    // Construct the full URL for the app versions endpoint
                    string relativeUrl = lorraBexServerUrl + "/api/v2/Versions/Application/MM";

                    string url = await GetServerUrlAsync(relativeUrl);

                    // Only 3 seconds are allowed so that a slow server does not hold up the
                    // version check.
                    using var client = CreateHttpClientWithTimeout(3);
                    await AttachBearerTokenAsync(client);
                    HttpResponseMessage response = await client.GetAsync(url);

                    if (!response.IsSuccessStatusCode)
                    {
                        string? errorResponse = await response.Content.ReadAsStringAsync();
                        logger.LogWarning($"Failed to fetch latest application version - HTTP {response.StatusCode}: {errorResponse}");
                        return null;
                    }

                    List<AlveTro.Common.Models.DapperModels.ApplicationVersion>? applicationVersions = JsonConvert.DeserializeObject<List<AlveTro.Common.Models.DapperModels.ApplicationVersion>>(await response.Content.ReadAsStringAsync());

                    // Exactly two entries are expected, a general release and a beta; any other
                    // count yields null and nothing new is stored.
                    if (applicationVersions != null && applicationVersions.Count == 2)
                    {
                        logger.LogInformation("Successfully updated application version info.");
                        return new AlveTro.Common.Models.LatestApplicationVersionInfo
                        {
                            LastUpdate = DateTime.Now,
                            ApplicationVersion = applicationVersions.FirstOrDefault(x => x.GeneralRelease),
                            ApplicationVersionBETA = applicationVersions.FirstOrDefault(x => !x.GeneralRelease)
                        };
                    }

                    return null;
                }
                catch (HttpRequestException ex)
                {
                    logger.LogWarning("HttpRequestException in GetLatestApplicationVersionInfoAsync: " + ex.Message);
                }
                catch (TaskCanceledException ex)
                {
                    logger.LogError(ex, "Request timeout in GetLatestApplicationVersionInfoAsync");
                }
                catch (JsonException ex)
                {
                    logger.LogWarning(ex, "JSON deserialization error in GetLatestApplicationVersionInfoAsync");
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Unhandled exception in GetLatestApplicationVersionInfoAsync");
                }

                return null;
            });

            // Holds null when the fetch failed, so the next call without force fetches again.
            return latestApplicationVersionInfo;
        }

        /// <summary>
        /// Fetches and deserializes a JSON response from a LorraBex API endpoint.
        /// </summary>
        public Task<T?> GetObjectAsync<T>(string url, int timeoutSeconds = DefaultTimeoutSeconds) where T : class
            => GetObjectCoreAsync<T>(url, timeoutSeconds, asSupportMachine: false);

        /// <summary>
        /// Support-chat-client variant of <see cref="GetObjectAsync{T}"/>.
        /// </summary>
        public Task<T?> GetSupportObjectAsync<T>(string url, int timeoutSeconds = DefaultTimeoutSeconds) where T : class
            => GetObjectCoreAsync<T>(url, timeoutSeconds, asSupportMachine: true);
    }
}
