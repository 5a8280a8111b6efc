/*
 * Wraps the server's REST endpoints for store lookup, issue drafts and types, store contacts and
 * deletions. Each call builds its URL from GetLorraBexServerUrlAsync or GetServerUrlAsync, sends
 * it on a per-call HttpClient and deserializes the JSON with Newtonsoft. Most methods check
 * connectivity first and turn failures into values instead of exceptions: null for the generic
 * getters and cached readers, a StoreLookupOutcome for store lookups, an error-code response for
 * drafts and contact deletion, and false for issue deletion. Store lookups manage apiCache
 * themselves, writing each store found and reading a cached store back only when the server could
 * not give an answer. OutcomeForFailedStatus decides which HTTP failures count as such an answer.
 * Issue types and contact lists go through WithCacheAsync, and a successful contact deletion calls
 * InvalidateStoreContactsCache so that no cached list from before the deletion is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.Services
{
    public partial class ApiClientService : IApiClientService
    {
        /// <summary>
        /// Generic helper method for API calls that return object
        /// </summary>
        private async Task<T> GetObjectCoreAsync<T>(string url, int timeoutSeconds, bool asSupportMachine) where T : class
        {
            // Because T is constrained to class, default(T) is null, so every path other than a
            // successful, non-null deserialization returns null; callers cannot tell a timeout
            // from an HTTP error or an offline device.
            T result = default(T);
            try
            {
                logger.LogInformation("Beginning GetObjectAsync " + url);

                // Connectivity is checked before any client is built, so an offline device gets
                // null without sending a request or waiting out a timeout.
                if (!await InternetConnectionIsAvailableAsync())
                {
                    logger.LogWarning("Internet connection not available.");
                    return null;
                }

                using (var client = CreateHttpClientWithCustomHandler(timeoutSeconds))
                {
                    // Support-machine credentials are added to the client itself before anything
                    // is sent, so they are on every request this client sends.
                    if (asSupportMachine)
                    {
                        SupportMachineAuth.AddTo(client);
                    }

                    // Get the correct server URL based on the endpoint being called
                    var fullUrl = await GetServerUrlAsync(url);


                    // The request is passed as a lambda rather than as a started task, so
                    // SendWithAuthRetryAsync can issue it itself and issue it again if it needs
                    // to; GetValueAsync below calls GetAsync directly and has no such wrapper.
                    using (var response = await SendWithAuthRetryAsync(client, () => client.GetAsync(fullUrl)))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var jsonString = await response.Content.ReadAsStringAsync();
                            // A body holding the JSON literal null deserializes to null, so a 200
                            // with null content looks the same to the caller as a failure.
                            result = JsonConvert.DeserializeObject<T>(jsonString);
                            return result;
                        }
                        else
                        {
                            // Reading the error body can itself throw; that lands in the catch
                            // blocks below and still yields null.
                            logger.LogWarning($"HTTP {response.StatusCode} in GetObjectAsync {url}: {await response.Content.ReadAsStringAsync()}");
                        }
                    }
                }
            }
            catch (HttpRequestException hrEx)
            {
                // HttpRequestException covers transport failures such as DNS, connection or TLS
                // errors; only its message is logged, not the stack trace.
                logger.LogWarning("HttpRequestException in GetObjectAsync " + url + ": " + hrEx.Message);
            }
            catch (TaskCanceledException tcEx)
            {
                // HttpClient reports its own timeout as TaskCanceledException, so a call that runs
                // past timeoutSeconds ends in this branch.
                logger.LogWarning(tcEx, "Request timeout in GetObjectAsync " + url);
            }
            catch (Exception ex)
            {
                // Anything else, including a Newtonsoft JsonException from a malformed body, also
                // ends here and yields null.
                logger.LogWarning(ex, "Unhandled exception in GetObjectAsync " + url);
            }
            
            return result;
        }

        /// <summary>
        /// Generic helper method for API calls that return value types (int, bool, etc.)
        /// </summary>
        public async Task<TValue?> GetValueAsync<TValue>(string url) where TValue : struct
        {
            // TValue? starts as null, so null marks every failure path and stays distinct from a
            // real zero or false sent by the server; for example, a body of 42 with TValue int
            // gives 42, while an HTTP 500 gives null.
            TValue? result = null;
            try
            {
                logger.LogInformation("Beginning GetValueAsync " + url);

                if (!await InternetConnectionIsAvailableAsync())
                {
                    logger.LogWarning("Internet connection not available.");
                    return null;
                }

                // Unlike GetObjectCoreAsync, the timeout is fixed at DefaultTimeoutSeconds and no
                // support-machine credentials are added.
                using (var client = CreateHttpClientWithCustomHandler(DefaultTimeoutSeconds))
                {
                    // Get the correct server URL based on the endpoint being called
                    var fullUrl = await GetServerUrlAsync(url);

                    // The request is sent directly, not through SendWithAuthRetryAsync, so a
                    // failing status is only logged and gives null.
                    using (var response = await client.GetAsync(fullUrl))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var jsonString = await response.Content.ReadAsStringAsync();
                            // A body that is not a valid TValue makes Newtonsoft throw a
                            // JsonException, which the catch below turns into null.
                            result = JsonConvert.DeserializeObject<TValue>(jsonString);
                            return result;
                        }
                        else
                        {
                            logger.LogWarning($"HTTP {response.StatusCode} in GetValueAsync {url}: {await response.Content.ReadAsStringAsync()}");
                        }
                    }
                }
            }
            catch (HttpRequestException hrEx)
            {
                logger.LogWarning("HttpRequestException in GetValueAsync " + url + ": " + hrEx.Message);
            }
            catch (TaskCanceledException tcEx)
            {
                logger.LogWarning(tcEx, "Request timeout in GetValueAsync " + url);
            }
            catch (JsonException jsonEx)
            {
                logger.LogWarning(jsonEx, "JSON deserialization error in GetValueAsync " + url);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Unhandled exception in GetValueAsync " + url);
            }

            return result;
        }

        /// <summary>
        /// Gets store information from v1 API with database fallback
        /// </summary>
        public async Task<RSStore> GetStoreAsync(string storeNumber, int vendorId) =>
            (await LookupStoreAsync(storeNumber, vendorId)).Store;

        /// <summary>
        /// Looks up a store via <c>api/v2/Store/{storeNumber}/{vendorId}</c>, distinguishing a
        /// successful not-found (authoritative) from an unreachable server (transient).
        /// </summary>
        public async Task<StoreLookupResult> LookupStoreAsync(string storeNumber, int vendorId)
        {
            // A blank store number is answered as NotFound at once, with no network call and no
            // cache read or write, so it never reaches the cache fallback.
            if (string.IsNullOrWhiteSpace(storeNumber))
            {
                logger.LogWarning("Store number is null or empty in LookupStoreAsync");
                return new StoreLookupResult(null, StoreLookupOutcome.NotFound);
            }

            // The same key serves the write after a successful fetch and the read in the fallback
            // below, so both are tied to this storeNumber and vendorId pair.
            var cacheKey = ApiCacheKeys.StoreDetail(storeNumber, vendorId);
            // Starting at Unreachable means an exception thrown out of FetchStoreFromApiAsync
            // leaves the lookup treated as transient, so it still falls back to the cache.
            var outcome = StoreLookupOutcome.Unreachable;

            try
            {
                var (store, attemptOutcome) = await FetchStoreFromApiAsync(storeNumber, vendorId);
                outcome = attemptOutcome;

                if (store != null)
                {
                    // Every store fetched from the server replaces the cached copy, which is what
                    // the fallback below reads when the server later cannot be reached.
                    apiCache.SetAsync(cacheKey, store);
                    return new StoreLookupResult(store, StoreLookupOutcome.Found);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "API call failed for {CacheKey}, attempting cache fallback", cacheKey);
            }

            // An authoritative NotFound is returned as is; only a transient miss may fall back to
            // an expired cached store. The returned outcome is Unreachable only when the cache is
            // empty too.
            if (outcome == StoreLookupOutcome.NotFound)
            {
                // For example, an HTTP 404 from the server ends here with a null store even when
                // an older copy is cached.
                return new StoreLookupResult(null, outcome);
            }

            // Reached when the fetch threw or reported Unreachable; for example, an HTTP 503 gives
            // Unreachable, and if a store is cached under cacheKey it is returned here.
            var cachedStore = await apiCache.GetExpiredAsync<RSStore>(cacheKey);

            if (cachedStore != null)
            {
                logger.LogInformation("Serving cached data for {CacheKey} (API unavailable)", cacheKey);
                // The outcome is Found whether the store came from the server or from the cache,
                // so callers cannot tell the two apart from the result; only the log line marks
                // cached data.
                return new StoreLookupResult(cachedStore, StoreLookupOutcome.Found);
            }

            return new StoreLookupResult(null, outcome);
        }

        /// <summary>
        /// Performs the actual (uncached) store lookup, returning the store with its outcome.
        /// Retries once on a timeout (TaskCanceledException), covering both the canonical
        /// and v1 fallback fetches.
        /// </summary>
        private async Task<(RSStore, StoreLookupOutcome)> FetchStoreFromApiAsync(string storeNumber, int vendorId)
        {
            // Two attempts in all: a timeout on the first attempt loops once more, and a timeout
            // on the second is reported as Unreachable.
            const int maxAttempts = 2;

            // Connectivity is checked once, before the loop, so the retry after a timeout does not
            // check it again.
            if (!await InternetConnectionIsAvailableAsync())
            {
                return (null, StoreLookupOutcome.Unreachable);
            }

            for (var attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    // The base URL and both store URLs are rebuilt on each attempt, so a retry
                    // uses whatever server address is current at that moment.
                    var baseUrl = await GetLorraBexServerUrlAsync();
                    if (string.IsNullOrEmpty(baseUrl))
                    {
                        // A missing server address says nothing about the store, so it is reported
                        // as transient and LookupStoreAsync may fall back to the cache.
                        return (null, StoreLookupOutcome.Unreachable);
                    }

                    // Call API v2 store endpoint
                    var storeUrl = $"{baseUrl}/api/v2/Store/{storeNumber}/{vendorId}";
                    var fullStoreUrl = await GetServerUrlAsync(storeUrl);

                    using (var client = CreateHttpClientWithTimeout(DefaultTimeoutSeconds))
                    {
                        // The bearer token is attached directly, without SendWithAuthRetryAsync; a
                        // 401 is instead handled by the anonymous v1 request below.
                        await AttachBearerTokenAsync(client);

                        using (var storeResponse = await client.GetAsync(fullStoreUrl))
                        {
                            if (storeResponse.IsSuccessStatusCode)
                            {
                                var storeJson = await storeResponse.Content.ReadAsStringAsync();
                                var store = JsonConvert.DeserializeObject<RSStore>(storeJson);

                                if (store != null)
                                {
                                    logger.LogInformation("Successfully retrieved store " + storeNumber + " from API");
                                    return (store, StoreLookupOutcome.Found);
                                }

                                // A success status with a null body is taken as the server saying
                                // the store does not exist, so it is authoritative and skips the
                                // cache fallback.
                                return (null, StoreLookupOutcome.NotFound);
                            }

                            var errorContent = await storeResponse.Content.ReadAsStringAsync();
                            logger.LogWarning($"Failed to fetch store {storeNumber} - HTTP {storeResponse.StatusCode}: {errorContent}");

                            // Only Unauthorized triggers the v1 request; every other failing
                            // status goes straight to OutcomeForFailedStatus below.
                            if (storeResponse.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                logger.LogInformation("Retrying store " + storeNumber + " lookup via anonymous v1 endpoint");
                                var v1Url = $"{baseUrl}/api/Store/{storeNumber}/{vendorId}";
                                var fullV1Url = await GetServerUrlAsync(v1Url);

                                // A fresh client is built with no bearer token attached, since the
                                // v1 path is the anonymous endpoint.
                                using (var v1Client = CreateHttpClientWithTimeout(DefaultTimeoutSeconds))
                                using (var v1Response = await v1Client.GetAsync(fullV1Url))
                                {
                                    if (v1Response.IsSuccessStatusCode)
                                    {
                                        var storeJson = await v1Response.Content.ReadAsStringAsync();
                                        var store = JsonConvert.DeserializeObject<RSStore>(storeJson);
                                        if (store != null)
                                        {
                                            logger.LogInformation("Successfully retrieved store " + storeNumber + " via v1 fallback");
                                            return (store, StoreLookupOutcome.Found);
                                        }

                                        return (null, StoreLookupOutcome.NotFound);
                                    }

                                    logger.LogWarning($"V1 fallback also failed for store {storeNumber} - HTTP {v1Response.StatusCode}");
                                    // The v1 status decides the outcome, not the original 401; for
                                    // example, a v1 404 gives NotFound and a v1 502 gives
                                    // Unreachable.
                                    return (null, OutcomeForFailedStatus(v1Response.StatusCode));
                                }
                            }

                            // For example, a v2 404 becomes NotFound and a v2 500 becomes
                            // Unreachable.
                            return (null, OutcomeForFailedStatus(storeResponse.StatusCode));
                        }
                    }
                }
                catch (TaskCanceledException tcEx) when (attempt < maxAttempts)
                {
                    // The exception filter matches only while attempt is below maxAttempts, so on
                    // attempt 1 the timeout is logged and the loop runs again. On attempt 2 the
                    // filter fails and the next catch handles it. A timeout in the v1 request is
                    // caught the same way, and the retry starts again from the v2 request.
                    logger.LogWarning(tcEx, "Request timeout in LookupStoreAsync for store {StoreNumber} (attempt {Attempt} of {MaxAttempts}) - retrying",
                        storeNumber, attempt, maxAttempts);
                }
                catch (TaskCanceledException tcEx)
                {
                    logger.LogError(tcEx, "Request timeout in GetStoreAsync for store " + storeNumber);
                    // The second timeout ends the lookup as Unreachable, so LookupStoreAsync falls
                    // back to the cache.
                    return (null, StoreLookupOutcome.Unreachable);
                }
                catch (HttpRequestException hrEx)
                {
                    logger.LogWarning("HttpRequestException in GetStoreAsync for store " + storeNumber + ": " + hrEx.Message);
                    return (null, StoreLookupOutcome.Unreachable);
                }
                catch (JsonException jsonEx)
                {
                    logger.LogWarning(jsonEx, "JSON deserialization error in GetStoreAsync for store " + storeNumber);
                    // Malformed JSON is treated as transient rather than as a not-found answer, so
                    // it also leads to the cache fallback.
                    return (null, StoreLookupOutcome.Unreachable);
                }
                catch (Exception ex)
                {
                    logger.LogWarning("Unhandled exception in GetStoreAsync for store " + storeNumber + ": " + ex.Message);
                    // Any other exception returns Unreachable at once without retrying; only
                    // timeouts get the second attempt.
                    return (null, StoreLookupOutcome.Unreachable);
                }
            }

            return (null, StoreLookupOutcome.Unreachable);
        }

        /// <summary>
        /// Classifies a failed HTTP status as authoritative not-found (4xx) or transient
        /// unreachable (5xx, 408, 429, or any other failure).
        /// </summary>
        internal static StoreLookupOutcome OutcomeForFailedStatus(HttpStatusCode status)
        {
            // Casting to int lets every 5xx status be matched with one comparison.
            var value = (int)status;
            if (value >= 500 ||
                status == HttpStatusCode.RequestTimeout ||
                status == HttpStatusCode.TooManyRequests)
            {
                // Worked cases: 500, 502 and 503 give Unreachable here, and so do 408 and 429 even
                // though they are below 500.
                return StoreLookupOutcome.Unreachable;
            }

            // Any other status below 500, such as 400, 401, 403 or 404, gives NotFound; within
            // this class the method is called only after IsSuccessStatusCode was false.
            return StoreLookupOutcome.NotFound;
        }

        /// <summary>
        /// Creates a new issue draft on the server. Maps to POST api/issues/draft.
        /// Uses a 15s timeout.
        /// </summary>
        public async Task<IssueDraftCreateResponse> CreateIssueDraftAsync(IssueDraftCreateRequest request)
        {
            // A null request is rejected with VALIDATION_ERROR before any connectivity check or
            // network call, and nothing is thrown.
            if (request == null)
            {
                logger.LogWarning("{Method}: Request is null", nameof(CreateIssueDraftAsync));
                return new IssueDraftCreateResponse { ErrorCode = "VALIDATION_ERROR", ErrorMessage = "Request cannot be null" };
            }

            try
            {
                if (!await InternetConnectionIsAvailableAsync())
                {
                    logger.LogWarning("{Method}: Internet connection not available", nameof(CreateIssueDraftAsync));
                    return new IssueDraftCreateResponse { ErrorCode = "NO_CONNECTION", ErrorMessage = "Internet connection not available" };
                }

                // Unlike the generic getters, the URL is built straight from the base address
                // without GetServerUrlAsync, and the post uses neither AttachBearerTokenAsync nor
                // SendWithAuthRetryAsync.
                var baseUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(baseUrl))
                {
                    logger.LogWarning("{Method}: Unable to determine server URL", nameof(CreateIssueDraftAsync));
                    return new IssueDraftCreateResponse { ErrorCode = "NO_SERVER", ErrorMessage = "Unable to connect to server" };
                }

                var url = baseUrl + "/api/issues/draft";

                var json = JsonConvert.SerializeObject(request);

                // The content and client are using declarations, so both are disposed when the
                // method returns, after the response has been read.
                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // The 15-second timeout is fixed here instead of DefaultTimeoutSeconds; going past
                // it surfaces as TaskCanceledException and becomes TIMEOUT.
                using var client = CreateHttpClientWithTimeout(15);

                logger.LogInformation("{Method}: Posting draft to {Url}", nameof(CreateIssueDraftAsync), url);
                using var response = await client.PostAsync(url, content);

                // The body is read before the status check because both branches need it: the
                // success branch deserializes it, and the failure branch tries to parse it as an
                // error envelope. It is also logged in full.
                var body = await response.Content.ReadAsStringAsync();
                logger.LogInformation("{Method}: Response {StatusCode}: {Body}", nameof(CreateIssueDraftAsync), response.StatusCode, body);

                if (response.IsSuccessStatusCode)
                {
                    var createResponse = JsonConvert.DeserializeObject<IssueDraftCreateResponse>(body);
                    // A success body of JSON null gives PARSE_ERROR instead of a null response, so
                    // callers always get an object to check.
                    return createResponse ?? new IssueDraftCreateResponse { ErrorCode = "PARSE_ERROR", ErrorMessage = "Failed to parse successful response" };
                }

                // Try to parse the server's structured error envelope
                try
                {
                    // If the envelope parses and HasContent accepts it, its ErrorCode and Message
                    // are passed through unchanged, so the server's own codes reach the caller in
                    // place of HTTP_ERROR.
                    var errEnvelope = JsonConvert.DeserializeObject<IssueDraftErrorResponse>(body);
                    if (HasContent(errEnvelope))
                    {
                        return new IssueDraftCreateResponse
                        {
                            ErrorCode = errEnvelope.ErrorCode,
                            ErrorMessage = errEnvelope.Message
                        };
                    }
                }
                catch
                {
                    // Body wasn't a JSON error envelope, that's fine
                }

                // Reached when the error body is empty, not JSON, or an envelope that HasContent
                // rejects; for example, a bare 502 gives HTTP_ERROR with the message "Server
                // returned BadGateway".
                return new IssueDraftCreateResponse
                {
                    ErrorCode = "HTTP_ERROR",
                    ErrorMessage = $"Server returned {response.StatusCode}"
                };
            }
            catch (HttpRequestException ex)
            {
                logger.LogWarning(ex, "{Method}: HttpRequestException", nameof(CreateIssueDraftAsync));
                // Each catch maps to one error code: CONNECTION_ERROR for transport failures,
                // TIMEOUT for the 15-second limit, and EXCEPTION for anything else.
                return new IssueDraftCreateResponse { ErrorCode = "CONNECTION_ERROR", ErrorMessage = ex.Message };
            }
            catch (TaskCanceledException ex)
            {
                logger.LogWarning(ex, "{Method}: Request timed out", nameof(CreateIssueDraftAsync));
                return new IssueDraftCreateResponse { ErrorCode = "TIMEOUT", ErrorMessage = "Request timed out" };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(CreateIssueDraftAsync));
                return new IssueDraftCreateResponse { ErrorCode = "EXCEPTION", ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Retrieves the list of supported issue types from the support server.
        /// Uses a 30-day cache with stale fallback.
        /// </summary>
        public async Task<IssueTypesResponse> GetIssueTypesAsync()
        {
            // The factory below never throws; every failure returns null, so WithCacheAsync sees
            // each failure only as a null result.
            return await WithCacheAsync(ApiCacheKeys.IssueTypes, ApiCacheTtl.Days30, async () =>
            {
                try
                {
                    if (!await InternetConnectionIsAvailableAsync())
                    {
                        return null;
                    }

                    // The types endpoint is called without AttachBearerTokenAsync or
                    // SendWithAuthRetryAsync, unlike the contacts calls below.
                    var baseUrl = await GetLorraBexServerUrlAsync();
                    if (string.IsNullOrEmpty(baseUrl))
                    {
                        return null;
                    }

                    var url = baseUrl + "/api/issues/types";

                    using (var client = CreateHttpClientWithTimeout(DefaultTimeoutSeconds))
                    using (var response = await client.GetAsync(url))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var jsonString = await response.Content.ReadAsStringAsync();
                            return JsonConvert.DeserializeObject<IssueTypesResponse>(jsonString);
                        }
                        else
                        {
                            logger.LogWarning("{Method}: Server returned {StatusCode}", nameof(GetIssueTypesAsync), response.StatusCode);
                            return null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "{Method}: Failed to get issue types", nameof(GetIssueTypesAsync));
                    return null;
                }
            });
        }

        /// <summary>
        /// Retrieves contacts for a specific store from the API. Uses a 7-day cache
        /// with stale fallback; the cache key depends on whether support employees and deleted contacts are included.
        /// fetchAll fetches every contact, the support employees included.
        /// </summary>
        public async Task<StoreContactsResponse> GetStoreContactsAsync(string storeNumber, int vendorId, bool includeSupportEmployees = false, bool showDeleted = false, bool fetchAll = false)
        {
            // fetchAll is folded into includeSupportEmployees before the cache key is built, so
            // fetchAll=true shares its cache entry and query string with
            // includeSupportEmployees=true; fetchAll has no other effect.
            includeSupportEmployees |= fetchAll;
            // showDeleted is part of the cache key, so calls with and without it keep separate
            // cache entries.
            return await WithCacheAsync(ApiCacheKeys.StoreContacts(storeNumber, vendorId, includeSupportEmployees, showDeleted), ApiCacheTtl.Days7, async () =>
            {
                try
                {
                    if (!await InternetConnectionIsAvailableAsync())
                    {
                        return null;
                    }

                    var baseUrl = await GetLorraBexServerUrlAsync();
                    if (string.IsNullOrEmpty(baseUrl))
                    {
                        return null;
                    }

                    // The path puts vendorId before storeNumber, the reverse of the parameter
                    // order; for example, store 1234 at vendor 7 gives .../store/7/1234/contacts.
                    var url = $"{baseUrl}/api/issues/store/{vendorId}/{storeNumber}/contacts";
                    var queryParams = new List<string>();

                    if (includeSupportEmployees)
                    {
                        queryParams.Add("includeSupportEmployees=true");
                    }

                    if (showDeleted)
                    {
                        queryParams.Add("showDeleted=true");
                    }

                    // Each parameter is added only when its flag is true, so the default call has
                    // no query string; with both flags set, the URL ends in
                    // ?includeSupportEmployees=true&showDeleted=true.
                    if (queryParams.Count > 0)
                    {
                        url += "?" + string.Join("&", queryParams);
                    }

                    // Contacts go through SendWithAuthRetryAsync with the request passed as a
                    // lambda, as in GetObjectCoreAsync.
                    using (var client = CreateHttpClientWithTimeout(DefaultTimeoutSeconds))
                    using (var response = await SendWithAuthRetryAsync(client, () => client.GetAsync(url)))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var jsonString = await response.Content.ReadAsStringAsync();
                            return JsonConvert.DeserializeObject<StoreContactsResponse>(jsonString);
                        }
                        else
                        {
                            logger.LogWarning("{Method}: Server returned {StatusCode}", nameof(GetStoreContactsAsync), response.StatusCode);
                            return null;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "{Method}: Failed to get store contacts", nameof(GetStoreContactsAsync));
                    return null;
                }
            });
        }

        /// <summary>
        /// Deletes (soft-deletes) a contact via API by its issue ID
        /// </summary>
        public async Task<DeleteContactResponse> DeleteContactAsync(int contactId, string storeNumber, int vendorId)
        {
            try
            {
                // Each failure is reported as an error code rather than an exception:
                // NO_CONNECTION, NO_SERVER, NOT_FOUND, SERVER_ERROR or EXCEPTION.
                if (!await InternetConnectionIsAvailableAsync())
                {
                    return new DeleteContactResponse { ErrorCode = "NO_CONNECTION", ErrorMessage = "No internet connection" };
                }

                var baseUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(baseUrl))
                {
                    return new DeleteContactResponse { ErrorCode = "NO_SERVER", ErrorMessage = "Server URL not available" };
                }

                // Uses the same vendor-then-store path as GetStoreContactsAsync, with the contact
                // id appended.
                var url = $"{baseUrl}/api/issues/store/{vendorId}/{storeNumber}/contacts/{contactId}";

                using (var client = CreateHttpClientWithTimeout(DefaultTimeoutSeconds))
                using (var response = await SendWithAuthRetryAsync(client, () => client.DeleteAsync(url)))
                {
                    // The cache is cleared only after the server confirms the delete, so a failed
                    // delete leaves the cached lists as they were.
                    if (response.IsSuccessStatusCode)
                    {
                        // Invalidate all filter variants of this store's contacts list
                        InvalidateStoreContactsCache(storeNumber, vendorId);
                        return new DeleteContactResponse { IsSuccess = true };
                    }
                    else
                    {
                        var errorBody = await response.Content.ReadAsStringAsync();
                        logger.LogWarning("{Method}: Server returned {StatusCode}: {Body}", nameof(DeleteContactAsync), response.StatusCode, errorBody);

                        // A 404 may mean the contact or the route itself is missing, so both share
                        // NOT_FOUND; any other failing status, 4xx or 5xx, becomes SERVER_ERROR.
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            return new DeleteContactResponse { ErrorCode = "NOT_FOUND", ErrorMessage = "Contact not found or endpoint not available" };
                        }

                        return new DeleteContactResponse { ErrorCode = "SERVER_ERROR", ErrorMessage = $"Server returned {response.StatusCode}" };
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Failed to delete contact {ContactId}", nameof(DeleteContactAsync), contactId);
                return new DeleteContactResponse { ErrorCode = "EXCEPTION", ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Clears all cached contact-list variants (with and without support employees or deleted
        /// contacts) so a mutation is never masked by stale data.
        /// </summary>
        public void InvalidateStoreContactsCache(string storeNumber, int vendorId)
        {
            // The first two calls leave the fourth StoreContacts argument at its default and vary
            // only the support-employee flag; the last two pass true for it. GetStoreContactsAsync
            // builds its keys from the same two flags after folding fetchAll in, so fetchAll has
            // no key of its own.
            apiCache.Remove(ApiCacheKeys.StoreContacts(storeNumber, vendorId, false));
            apiCache.Remove(ApiCacheKeys.StoreContacts(storeNumber, vendorId, true));
            apiCache.Remove(ApiCacheKeys.StoreContacts(storeNumber, vendorId, false, true));
            apiCache.Remove(ApiCacheKeys.StoreContacts(storeNumber, vendorId, true, true));
        }

        /// <summary>
        /// Delete an issue from the AlveTro app
        /// POST api/issues/{issueId}/delete-from-app
        /// </summary>
        public async Task<bool> DeleteIssueFromAppAsync(int issueId, string storeNumber, int vendorId)
        {
            try
            {
                if (!await InternetConnectionIsAvailableAsync())
                {
                    return false;
                }

                var baseUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(baseUrl))
                {
                    return false;
                }

                var url = $"{baseUrl}/api/issues/{issueId}/delete-from-app";

                // The store number and vendor id travel in the JSON body, not the URL, which holds
                // only the issue id; for example, the body is {"StoreNumber":"1234","VendorId":7}.
                var payload = new { StoreNumber = storeNumber, VendorId = vendorId };
                var json = JsonConvert.SerializeObject(payload);

                // The content, client and response are disposed together when the block ends, and
                // the timeout is fixed at 15 seconds.
                using (var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json"))
                using (var client = CreateHttpClientWithTimeout(15))
                using (var response = await SendWithAuthRetryAsync(client, () => client.PostAsync(url, content)))
                {
                    // Only a success status gives true. A failing status, an offline device, a
                    // missing server address or an exception all give false, so callers cannot
                    // tell the causes apart.
                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }

                    var body = await response.Content.ReadAsStringAsync();
                    logger.LogWarning("{Method}: Server returned {StatusCode}: {Body}", nameof(DeleteIssueFromAppAsync), response.StatusCode, body);
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Failed to delete issue {IssueId}", nameof(DeleteIssueFromAppAsync), issueId);
                return false;
            }
        }
    }
}
