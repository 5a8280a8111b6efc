/*
 * Wraps HTTP calls to the LorraBex server in task-returning methods that mostly turn failures into
 * null, empty lists or error-coded responses instead of throwing. Organization stores, release
 * notes and version history go through WithCacheAsync or WithCacheListAsync, keyed by ApiCacheKeys
 * or an inline string, with the network fetch passed in as a delegate. Several methods first
 * consult InternetConnectionIsAvailableAsync, whose result and timestamp live in shared fields
 * guarded by connectionCheckLock. They then resolve the target with GetLorraBexServerUrlAsync or
 * GetServerUrlAsync and attach credentials through AttachBearerTokenAsync or
 * SendWithAuthRetryAsync. RetryOperationAsync and ClearCachedServerUrl both act on server-address
 * state: the first forces revalidation between failed attempts, the second forgets the cached
 * address.
 */
using AlveTro.Common.Models;
using AlveTro.Helper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace AlveTro.Services
{
    public partial class ApiClientService : IApiClientService
    {
        /// <summary>
        /// Returns the stores of the organization that owns storeNumber for the given vendor. It
        /// first looks up the organization, then reads its stores with one organization-wide call
        /// or, failing that, one call per store id. It returns an empty list when the store number
        /// is blank, the device is offline, the server address is empty, the organization lookup
        /// fails or an exception escapes.
        /// </summary>
        public async Task<List<RSStore>> GetOrganizationStoresAsync(string storeNumber, int primaryVendorId, bool forceRefresh = false)
        {
            // A blank store number returns a fresh empty list before any cache access, so nothing
            // is read or written under a key built from it.
            if (string.IsNullOrWhiteSpace(storeNumber))
            {
                logger.LogWarning("Store number is null or empty in GetOrganizationStoresAsync");
                return new List<RSStore>();
            }

            // forceRefresh drops the entry under the same key that WithCacheListAsync receives
            // below, before that call runs, so a list cached earlier for this store and vendor is
            // not reused.
            if (forceRefresh)
            {
                apiCache.Remove(ApiCacheKeys.OrgStores(storeNumber, primaryVendorId));
            }

            // The key combines store number and vendor id, so the same store under a different
            // vendor gets its own entry, and entries are given a thirty-day lifetime.
            return await WithCacheListAsync<RSStore>(
                ApiCacheKeys.OrgStores(storeNumber, primaryVendorId),
                ApiCacheTtl.Days30,
                async () =>
                {
                    // When offline, the method returns an empty list without contacting the
                    // server; the connectivity answer may itself come from
                    // InternetConnectionIsAvailableAsync's cached window.
                    if (!await InternetConnectionIsAvailableAsync())
                    {
                        return new List<RSStore>();
                    }

                    // Every early exit below returns this list, so a failure at any step before
                    // the per-store phase yields an empty list rather than null.
                    List<RSStore> stores = new List<RSStore>();
                    try
                    {
                        string baseUrl = await GetLorraBexServerUrlAsync();
                        // An empty base address ends the lookup, since every URL below is built on
                        // it.
                        if (string.IsNullOrEmpty(baseUrl)) return stores;
                        string url = $"{baseUrl}/api/v2/Organization?StoreNumber={storeNumber}&VendorId={primaryVendorId}";

                        string serverUrl = await GetServerUrlAsync(url);
                        logger.LogInformation("Fetching organization data from: " + serverUrl);

                        // Timeouts differ per phase: 15 seconds for the organization lookup, 20
                        // for the organization-wide store call and DefaultTimeoutSeconds for each
                        // per-store call.
                        using (var client = CreateHttpClientWithTimeout(15))
                        {
                            await AttachBearerTokenAsync(client);
                            using (var response = await client.GetAsync(serverUrl))
                            {
                                // A non-success status on the organization lookup ends the whole
                                // method with the empty list; neither store phase runs, because
                                // both need data from this response.
                                if (!response.IsSuccessStatusCode)
                                {
                                    var errorContent = await response.Content.ReadAsStringAsync();
                                    logger.LogWarning($"Failed to fetch organization data - HTTP {response.StatusCode}: {errorContent}");
                                    return stores;
                                }

                                var orgContent = await response.Content.ReadAsStringAsync();
                                var org = JsonConvert.DeserializeObject<RSOrganization>(orgContent);

                                // A body of JSON null deserializes to null and is treated like a
                                // failed lookup.
                                if (org == null)
                                {
                                    logger.LogWarning("Organization deserialization returned null");
                                    return stores;
                                }

                                // Preferred: single call for all stores in org
                                if (org.OrganizationId > 0)
                                {
                                    // An OrganizationId of zero or below skips straight to the
                                    // per-store fetch. Failures in this block are caught and only
                                    // logged, so an HTTP error, timeout or bad JSON from this
                                    // endpoint falls through to the per-store path instead of
                                    // ending the method.
                                    try
                                    {
                                        string orgStoresUrl = await GetServerUrlAsync($"{baseUrl}/api/v2/Organization/{org.OrganizationId}/Stores");
                                        using (var orgStoresClient = CreateHttpClientWithTimeout(20))
                                        {
                                            await AttachBearerTokenAsync(orgStoresClient);
                                            using (var orgStoresResponse = await orgStoresClient.GetAsync(orgStoresUrl))
                                            {
                                                if (orgStoresResponse.IsSuccessStatusCode)
                                                {
                                                    var orgStoresContent = await orgStoresResponse.Content.ReadAsStringAsync();
                                                    var orgStores = JsonConvert.DeserializeObject<List<RSStore>>(orgStoresContent);
                                                    // A non-null list is returned as is, even when
                                                    // empty, bypassing the shared stores list; a null
                                                    // body falls through to the per-store path.
                                                    if (orgStores != null)
                                                    {
                                                        logger.LogInformation($"Retrieved {orgStores.Count} stores for org {org.OrganizationId} in one call.");
                                                        return orgStores;
                                                    }
                                                }
                                                else
                                                {
                                                    logger.LogWarning($"Org-stores endpoint HTTP {orgStoresResponse.StatusCode}; falling back to per-store fetch.");
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception exOrgStores)
                                    {
                                        logger.LogWarning(exOrgStores, "Org-stores single call failed; falling back to per-store fetch.");
                                    }
                                }

                                // Fallback: per-store fetch using StoreIds from the org response
                                List<int> storeIds = org.StoreIds?.ToList() ?? new List<int>();
                                // StoreIds may be null, which gives zero ids, an empty WhenAll and
                                // an empty result.
                                logger.LogInformation($"Found {storeIds.Count} stores in the organization.");

                                // All per-store requests start together, and Task.WhenAll keeps
                                // the results in StoreIds order, with each failure appearing as
                                // null. For ids 5, 7 and 9 where store 7 answers 404, the array is
                                // store5, null, store9, and the returned list is store5, store9.
                                RSStore?[] storeResults = await Task.WhenAll(storeIds.Select(async storeId =>
                                {
                                    string storeUrl = $"{baseUrl}/api/v2/Store/{storeId}";
                                    // This call sits outside the per-store try, so an exception
                                    // from it faults the WhenAll and is handled by the outer
                                    // catches, which return the still-empty stores list.
                                    string fullStoreUrl = await GetServerUrlAsync(storeUrl);
                                    logger.LogInformation("Fetching store data from: " + fullStoreUrl);

                                    try
                                    {
                                        // Each store request uses its own client, timeout and
                                        // token attachment, so a timeout on one store only turns
                                        // that store's entry into null.
                                        using (var storeClient = CreateHttpClientWithTimeout(DefaultTimeoutSeconds))
                                        {
                                            await AttachBearerTokenAsync(storeClient);
                                            using (var storeResponse = await storeClient.GetAsync(fullStoreUrl))
                                            {
                                                if (!storeResponse.IsSuccessStatusCode)
                                                {
                                                    var errorContent = await storeResponse.Content.ReadAsStringAsync();
                                                    logger.LogWarning($"Failed to fetch store {storeId} - HTTP {storeResponse.StatusCode}: {errorContent}");
                                                    return null;
                                                }

                                                var storeContent = await storeResponse.Content.ReadAsStringAsync();
                                                // A body of JSON null also yields null here and is
                                                // filtered out like a failed request.
                                                return JsonConvert.DeserializeObject<RSStore>(storeContent);
                                            }
                                        }
                                    }
                                    catch (HttpRequestException httpEx)
                                    {
                                        // Each per-store catch logs and falls through to the
                                        // shared return null below, so one bad store never aborts
                                        // the others.
                                        logger.LogWarning($"HttpRequestException for store {storeId}: {httpEx.Message}");
                                    }
                                    catch (TaskCanceledException timeoutEx)
                                    {
                                        logger.LogError(timeoutEx, $"Request timeout for store {storeId}");
                                    }
                                    catch (JsonException jsonEx)
                                    {
                                        logger.LogWarning(jsonEx, $"JSON deserialization error for store {storeId}");
                                    }
                                    catch (Exception ex)
                                    {
                                        logger.LogWarning($"Unhandled exception for store {storeId}: {ex.Message}");
                                    }

                                    return null;
                                }));

                                // The stores list is still empty at this point, so it ends up
                                // holding exactly the stores that were fetched and parsed.
                                stores.AddRange(storeResults.Where(store => store != null));
                                logger.LogInformation($"Successfully retrieved {stores.Count} stores.");
                            }
                        }
                    }
                    catch (HttpRequestException httpEx)
                    {
                        // The outer catches cover the organization lookup, its deserialization and
                        // anything rethrown by WhenAll; all of them log and fall through to return
                        // the stores list, which is empty on these paths.
                        logger.LogWarning("HttpRequestException in GetOrganizationStoresAsync: " + httpEx.Message);
                    }
                    catch (TaskCanceledException timeoutEx)
                    {
                        logger.LogError(timeoutEx, "Request timeout in GetOrganizationStoresAsync");
                    }
                    catch (JsonException jsonEx)
                    {
                        logger.LogWarning(jsonEx, "JSON deserialization error in GetOrganizationStoresAsync");
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning("Unhandled exception in GetOrganizationStoresAsync: " + ex.Message);
                    }

                    return stores;
                });
        }

        /// <summary>
        /// Reports whether any connectivity target answered. It reuses the last result for 300
        /// seconds after a success and 30 seconds after a failure, unless forceCheck is set.
        /// Passing url checks only that address, but the outcome is stored in the same shared
        /// fields that every caller reads.
        /// </summary>
        public async Task<bool> InternetConnectionIsAvailableAsync(string url = null, bool forceCheck = false)
        {
            // For example, a check that succeeded 200 seconds ago is reused, while one that failed
            // 40 seconds ago is repeated. This first test runs without the lock so the common
            // cached case stays cheap.
            double cacheSeconds = connectionAvailable ? 300 : 30;
            if ((DateTime.Now.Subtract(connectionCheckTime).TotalSeconds <= cacheSeconds) && !forceCheck)
            {
                return connectionAvailable;
            }

            // Only one check runs at a time. Callers that queued behind it re-test the cache below
            // and reuse its fresh result instead of each probing again.
            await connectionCheckLock.WaitAsync();
            try
            {
                cacheSeconds = connectionAvailable ? 300 : 30;
                if ((DateTime.Now.Subtract(connectionCheckTime).TotalSeconds <= cacheSeconds) && !forceCheck)
                {
                    return connectionAvailable;
                }

                // Targets are tried in order until one answers: a success breaks out, while each
                // failure sets the flag to false and moves on. The final value is therefore true
                // exactly when some target responded. With an empty target list, the flag keeps
                // its previous value.
                string[] targets = url != null ? new[] { url } : ConnectivityCheckUrls;
                foreach (string checkUrl in targets)
                {
                    try
                    {
                        // Each target gets a fresh client, created with a five-second timeout
                        // argument.
                        using var httpClient = CreateHttpClientWithCustomHandler(timeoutSeconds: 5);
                        logger.LogInformation("Checking internet connection to {Url}", checkUrl);

                        // Any HTTP response (including an HTML 5xx from a captive portal) proves connectivity.
                        var response = await httpClient.GetAsync(checkUrl);
                        connectionAvailable = true;
                        logger.LogInformation("Internet check passed: {Url} returned HTTP {StatusCode}", checkUrl, response.StatusCode);
                        break;
                    }
                    catch (HttpRequestException httpEx)
                    {
                        logger.LogWarning("Internet check failed for {Url}: {Message}", checkUrl, httpEx.Message);
                        connectionAvailable = false;
                    }
                    catch (TaskCanceledException)
                    {
                        logger.LogWarning("Internet connection check timed out for {Url}", checkUrl);
                        connectionAvailable = false;
                    }
                    catch (Exception ex)
                    {
                        logger.LogWarning("Unexpected error checking {Url}: {Message}", checkUrl, ex.Message);
                        connectionAvailable = false;
                    }
                }

                // The timestamp is refreshed after every real check, success or failure, which
                // starts the next 300- or 30-second window.
                connectionCheckTime = DateTime.Now;
            }
            finally
            {
                // Releasing in finally ensures an exception cannot leave later callers waiting on
                // the lock.
                connectionCheckLock.Release();
            }

            return connectionAvailable;
        }

        /// <summary>
        /// Posts obj as JSON. It returns null on a blank url, a null obj, no connectivity, a
        /// non-success status, an exception or unparsable JSON. On success it returns true for an
        /// empty body, the parsed value for a body that bool.TryParse accepts, and otherwise the
        /// body deserialized back into T, so callers must test the runtime type.
        /// </summary>
        public async Task<object?> PostObjectAsync<T>(string url, T obj, int clientTimeoutSeconds) where T : class
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                logger.LogWarning("URL is null or empty in PostObjectAsync");
                return null;
            }

            if (obj == null)
            {
                logger.LogWarning("Object is null in PostObjectAsync");
                return null;
            }

            Type typeInfo = typeof(T);
            object? result = null;

            try
            {
                // The connectivity check is inside the try, so even a failure there becomes a
                // logged null.
                if (!await InternetConnectionIsAvailableAsync()) { logger.LogWarning("Internet connection not available."); return null; }
                using var client = CreateHttpClientWithCustomHandler(timeoutSeconds: clientTimeoutSeconds);
                var fullUrl = await GetServerUrlAsync(url);
                var json = JsonConvert.SerializeObject(obj);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                // The whole request body is written to the information log.
                logger.LogInformation("PostObjectAsync: Sending POST request to " + fullUrl + " with payload " + json);

                using var response = await SendWithAuthRetryAsync(client, () => client.PostAsync(fullUrl, content));
                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    logger.LogInformation("PostObjectAsync: Received response " + responseJson);

                    // For example, a successful response with body "true" or "False" yields that
                    // bool, an empty body yields true, and a JSON object yields a T.
                    if (string.IsNullOrWhiteSpace(responseJson))
                    {
                        result = true;
                    }
                    else if (bool.TryParse(responseJson, out bool boolResult))
                    {
                        result = boolResult;
                    }
                    else
                    {
                        try
                        {
                            // The response is read as the same type that was posted; a JSON null
                            // literal leaves result null.
                            result = JsonConvert.DeserializeObject<T>(responseJson);
                        }
                        catch (JsonException jex)
                        {
                            logger.LogError(jex, "JSON deserialization failed in PostObjectAsync: " + jex.Message);
                        }
                    }
                }
                else
                {
                    var errorContent = await response.Content.ReadAsStringAsync();
                    logger.LogWarning($"PostObjectAsync of type {typeInfo.GetFriendlyName()} got Unsuccessful Response: {response.StatusCode} - {response.ReasonPhrase} - {errorContent}");
                }
            }
            catch (HttpRequestException httpEx)
            {
                logger.LogWarning("HttpRequestException in PostObjectAsync " + url + ": " + httpEx.Message);
            }
            catch (TaskCanceledException timeoutEx)
            {
                logger.LogWarning(timeoutEx, "PostObjectAsync request timed out.");
            }
            catch (Exception ex)
            {
                logger.LogWarning("Unhandled exception in PostObjectAsync " + url + ": " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// POSTs a JSON body and deserializes a JSON response into <typeparamref name="TResult"/>.
        /// </summary>
        public async Task<TResult?> PostAndGetAsync<TRequest, TResult>(string url, TRequest request, int timeoutSeconds = 10)
            where TRequest : class
            where TResult : class
        {
            // Unlike PostObjectAsync, this method skips the connectivity check and catches every
            // exception. Offline, timeout, bad JSON and a non-success status therefore all surface
            // as the same null.
            try
            {
                var fullUrl = await GetServerUrlAsync(url);
                var json = JsonConvert.SerializeObject(request);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var client = CreateHttpClientWithTimeout(timeoutSeconds: timeoutSeconds);
                using var response = await SendWithAuthRetryAsync(client, () => client.PostAsync(fullUrl, content));

                if (!response.IsSuccessStatusCode)
                {
                    // Only the caller's relative url is logged, not the resolved address.
                    logger.LogWarning("PostAndGetAsync {Url} returned {StatusCode}", url, response.StatusCode);
                    return null;
                }

                var responseJson = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<TResult>(responseJson);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "PostAndGetAsync failed for {Url}", url);
                return null;
            }
        }

        /// <summary>
        /// Builds a multi-line report. When connected, it lists the resolved LorraBex URL, one
        /// result line per fallback base URL probed at /api/APIAvailable, and the SQL Server test
        /// result. When offline, it returns only two failure lines.
        /// </summary>
        public async Task<string> RunCommunicationsTestAsync()
        {
            List<string> result = new List<string>();
            if (await InternetConnectionIsAvailableAsync())
            {
                result.Add("Internet Connection was Successful.");
                result.Add("  Reached http://www.google.com");
                result.Add(string.Empty);

                // A null address is shown as UNAVAILABLE, but the endpoint tests still run over
                // GetFallbackUrls.
                string? lorraBexServerUrl = await GetLorraBexServerUrlAsync();
                result.Add("  Target LorraBex URL: " + (lorraBexServerUrl ?? "UNAVAILABLE"));
                result.Add(string.Empty);

                logger.LogInformation("Starting API communication tests...");

                var fallbackUrls = GetFallbackUrls();
                result.Add($"Testing {fallbackUrls.Count} API endpoint(s):");
                result.Add(string.Empty);

                // Endpoints are probed one after another, so total time grows with the number of
                // fallback URLs.
                foreach (var baseUrl in fallbackUrls)
                {
                    var apiTestResult = await AppendApiTestResultAsync(baseUrl + "/api/APIAvailable");
                    result.Add(apiTestResult);
                }

                result.Add(string.Empty);

                // The cloud service is resolved from the root provider on each call.
                // GetRequiredService throws if it is not registered, and that exception is not
                // caught here.
                var cloudService = rootServiceProvider.GetRequiredService<ICloudConnectionService>();
                var connectionString = await cloudService.GetConnectionStringAsync();
                var sqlTestResult = await IsSQLServerConnectionAvailableAsync(connectionString);
                result.Add(sqlTestResult);
                result.Add(string.Empty);
            }
            else
            {
                result.Add("Internet Connection FAILED.");
                result.Add("Unable to reach http://www.google.com");
            }

            return string.Join(Environment.NewLine, result);
        }

        /// <summary>
        /// Forgets the cached server address. Setting serverUrlLastValidated to DateTime.MinValue
        /// makes any age measured from it as large as possible.
        /// </summary>
        public void ClearCachedServerUrl()
        {
            logger.LogInformation("Clearing cached server URL");
            serverUrl = null;
            serverUrlLastValidated = DateTime.MinValue;
        }

        /// <summary>
        /// Runs operation up to maxRetries times, treating both a null result and any exception as
        /// failure, and returns the first non-null result or null. After a failure, the next
        /// attempt first forces GetLorraBexServerUrlAsync to revalidate the server address.
        /// </summary>
        private async Task<T?> RetryOperationAsync<T>(Func<Task<T?>> operation, string operationName, int maxRetries = DefaultRetryCount) where T : class
        {
            if (operation == null)
            {
                logger.LogWarning("Operation is null in RetryOperationAsync for " + operationName);
                return null;
            }

            if (string.IsNullOrWhiteSpace(operationName))
            {
                operationName = "Unknown Operation";
            }

            // The wait doubles after each failed attempt. With maxRetries 3 and all attempts
            // failing, it waits 1000 ms, then 2000 ms, and never waits after the last attempt. A
            // maxRetries of zero or less runs nothing and returns null.
            int delay = 1000;
            bool shouldForceRevalidation = false;

            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    logger.LogInformation($"Attempt {attempt}: {operationName}");

                    // The revalidation runs inside the try, so if it throws, that attempt counts
                    // as failed and the flag stays set for the next one.
                    if (shouldForceRevalidation)
                    {
                        logger.LogInformation("Forcing server URL revalidation after previous failure");
                        await GetLorraBexServerUrlAsync(forceRevalidation: true);
                        shouldForceRevalidation = false;
                    }

                    var result = await operation();
                    if (result != null)
                    {
                        logger.LogInformation(operationName + " succeeded.");
                        return result;
                    }
                    else
                    {
                        shouldForceRevalidation = true;
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    logger.LogWarning(httpEx, $"HttpRequestException in {operationName} (attempt {attempt}): {httpEx.Message}");
                    shouldForceRevalidation = true;
                }
                catch (TaskCanceledException timeoutEx)
                {
                    logger.LogError(timeoutEx, $"Request timeout in {operationName} (attempt {attempt})");
                    shouldForceRevalidation = true;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, $"Exception in {operationName} (attempt {attempt}): {ex.Message}");
                    shouldForceRevalidation = true;
                }

                if (attempt < maxRetries)
                {
                    await Task.Delay(delay);
                    delay *= 2;
                }
            }

            logger.LogWarning($"{operationName} failed after {maxRetries} attempts.");
            return null;
        }

        // ── Release notes API methods ──────────────────────────────────────────────────────────────

        public async Task<Common.Models.DTO.ReleaseNotesSinceDTO?> GetReleaseNotesSinceAsync(string sinceVersion)
        {
            // Cached for seven days per sinceVersion. EscapeDataString keeps characters such as
            // '/' or '?' in the version inside one path segment.
            return await WithCacheAsync(
                ApiCacheKeys.ReleaseNotesSince(sinceVersion),
                ApiCacheTtl.Days7,
                () => GetObjectAsync<Common.Models.DTO.ReleaseNotesSinceDTO>(
                    "/api/v2/releases/since/" + Uri.EscapeDataString(sinceVersion) + "?applicationId=MM", timeoutSeconds: 30));
        }

        public async Task<Common.Models.DTO.ReleaseNoteDetailDTO?> GetReleaseNoteAsync(string version)
        {
            // A single release's notes are cached for thirty days per version string, which is
            // escaped the same way.
            return await WithCacheAsync(
                ApiCacheKeys.ReleaseNote(version),
                ApiCacheTtl.Days30,
                () => GetObjectAsync<Common.Models.DTO.ReleaseNoteDetailDTO>(
                    "/api/v2/releases/" + Uri.EscapeDataString(version) + "?applicationId=MM", DefaultTimeoutSeconds));
        }

        public async Task<Common.Models.DTO.ReleaseNoteListDTO?> GetRecentReleaseSummariesAsync(int count = 10)
        {
            // Keyed by count, so each count gets its own seven-day entry.
            return await WithCacheAsync(
                ApiCacheKeys.ReleaseSummaries(count),
                ApiCacheTtl.Days7,
                () => GetObjectAsync<Common.Models.DTO.ReleaseNoteListDTO>($"/api/v2/releases?applicationId=MM&count={count}", DefaultTimeoutSeconds));
        }

        // ── Version history ──────────────────────────────────────────────────────────────────────

        /// <summary>Fetches the last <paramref name="count"/> version history entries from the API.</summary>
        public async Task<List<Common.Models.DTO.VersionHistoryDto>?> GetVersionHistoryAsync(int count = 50)
        {
            // Unlike the release-note calls, the key is built inline here, with one entry per
            // count kept for 24 hours.
            return await WithCacheAsync(
                $"VersionHistory_count_{count}",
                ApiCacheTtl.Hours24,
                () => GetObjectAsync<List<Common.Models.DTO.VersionHistoryDto>>($"/api/version-history?count={count}", DefaultTimeoutSeconds));
        }

        /// <summary>
        /// Posts a Strategy Execution tracking request.
        /// </summary>
        public async Task<Common.Models.DTO.StrategyExecutionTrackingResponse?> PostStrategyExecutionAsync(
            Common.Models.DTO.StrategyExecutionTrackingRequest request)
        {
            // Every path returns a response object rather than null or a thrown exception.
            // Problems are reported through the ErrorCode values VALIDATION_ERROR, NO_CONNECTION,
            // NO_SERVER, PARSE_ERROR, HTTP_ERROR, CONNECTION_ERROR, TIMEOUT or EXCEPTION.
            if (request == null)
            {
                return new Common.Models.DTO.StrategyExecutionTrackingResponse
                {
                    ErrorCode = "VALIDATION_ERROR",
                    ErrorMessage = "Request cannot be null"
                };
            }

            try
            {
                if (!await InternetConnectionIsAvailableAsync())
                {
                    return new Common.Models.DTO.StrategyExecutionTrackingResponse
                    {
                        ErrorCode = "NO_CONNECTION",
                        ErrorMessage = "Internet connection not available"
                    };
                }

                var lorraBexServerUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(lorraBexServerUrl))
                {
                    return new Common.Models.DTO.StrategyExecutionTrackingResponse
                    {
                        ErrorCode = "NO_SERVER",
                        ErrorMessage = "Unable to connect to server"
                    };
                }

                // The absolute URL is built directly from the LorraBex address, rather than passed
                // through GetServerUrlAsync as in the other POST helpers.
                string url = $"{lorraBexServerUrl}/api/strategy-execution";
                var json = JsonConvert.SerializeObject(request);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var client = CreateHttpClientWithTimeout(timeoutSeconds: 30);

                logger.LogInformation("{Method}: Posting strategy execution to {Url}",
                    nameof(PostStrategyExecutionAsync), url);

                using var response = await SendWithAuthRetryAsync(client, () => client.PostAsync(url, content));
                var responseJson = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<Common.Models.DTO.StrategyExecutionTrackingResponse>(responseJson);
                    // A body that deserializes to null, such as the JSON literal null, becomes a
                    // PARSE_ERROR response; malformed JSON throws and lands in the EXCEPTION
                    // catch.
                    return result ?? new Common.Models.DTO.StrategyExecutionTrackingResponse { ErrorCode = "PARSE_ERROR", ErrorMessage = "Failed to parse response" };
                }

                logger.LogWarning("{Method}: Server returned {StatusCode}",
                    nameof(PostStrategyExecutionAsync), response.StatusCode);

                return new Common.Models.DTO.StrategyExecutionTrackingResponse
                {
                    ErrorCode = "HTTP_ERROR",
                    ErrorMessage = $"Server returned {response.StatusCode}"
                };
            }
            catch (HttpRequestException httpEx)
            {
                logger.LogWarning(httpEx, "{Method}: HttpRequestException", nameof(PostStrategyExecutionAsync));
                return new Common.Models.DTO.StrategyExecutionTrackingResponse
                {
                    ErrorCode = "CONNECTION_ERROR",
                    ErrorMessage = httpEx.Message
                };
            }
            catch (TaskCanceledException timeoutEx)
            {
                // Cancellation, including a client timeout, is reported as TIMEOUT instead of the
                // generic EXCEPTION code.
                logger.LogWarning(timeoutEx, "{Method}: Request timed out", nameof(PostStrategyExecutionAsync));
                return new Common.Models.DTO.StrategyExecutionTrackingResponse
                {
                    ErrorCode = "TIMEOUT",
                    ErrorMessage = "Request timed out"
                };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(PostStrategyExecutionAsync));
                return new Common.Models.DTO.StrategyExecutionTrackingResponse
                {
                    ErrorCode = "EXCEPTION",
                    ErrorMessage = ex.Message
                };
            }
        }
    }
}
