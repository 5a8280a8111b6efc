/*
 * Provides the client side of calls to a cloud API server. Each public method resolves the server
 * base URL, sends an HTTP request carrying a bearer token from a lazily resolved token manager,
 * and turns the JSON reply into models. On failure it returns null, false or an empty value
 * instead of throwing. Several lookups go through WithCacheAsync or WithCacheListAsync, which try
 * the live call first and read an expired entry from the response cache only when the call fails
 * or gives an unusable result. Other methods build a named HttpClient, attach the token, set
 * BaseAddress and get or post directly. Connectivity and server URL state sit in fields shared
 * across the partial class, next to two single-slot semaphores.
 */
using DevExpress.Mvvm.UI;
using AlveTro.Common.Enums;
using AlveTro.Common.Extensions;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DapperModels;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services;
using AlveTro.Models;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace AlveTro.Services
{
    public partial class ApiClientService : IApiClientService
    {
        /// <summary>
        /// Holds the same instance that _serviceProvider receives. _serviceProvider is the one
        /// null-checked at construction and used by TokenManager.
        /// </summary>
        private System.IServiceProvider rootServiceProvider;
        private IApiResponseCacheService apiCache;

        private const string ApplicationId = "MM";
        private const int DefaultRetryCount = 3;
        private const int DefaultTimeoutSeconds = 10;
        /// <summary>
        /// Last known connectivity result. InternetConnectionIsAvailable returns it as is, without
        /// running a new check.
        /// </summary>
        private bool connectionAvailable;
        /// <summary>
        /// Set in the constructor to a fixed time in the past rather than left at the default
        /// value.
        /// </summary>
        private DateTime connectionCheckTime;
        private LatestApplicationVersionInfo latestApplicationVersionInfo;
        private string serverUrl;
        private DateTime serverUrlLastValidated;
        private const int ServerUrlValidationIntervalMinutes = 5;
        private readonly ILogger<ApiClientService> logger;
        private readonly IHttpClientFactory httpClientFactory;
        private readonly SemaphoreSlim connectionCheckLock;
        private readonly SemaphoreSlim serverUrlLock;
        private readonly IServiceProvider _serviceProvider;
        private IApiTokenManager _tokenManager;
        /// <summary>
        /// 134217728 bytes is 128 × 1024 × 1024, that is 128 MiB.
        /// </summary>
        private const long LegacyUploadMaxBytesFallback = 134217728L;
        private long serverLegacyUploadMaxBytes;
        /// <summary>
        /// A null logger, httpClientFactory or serviceProvider throws ArgumentNullException.
        /// serviceProvider is checked through the copy stored in _serviceProvider, so that throw
        /// happens after rootServiceProvider and apiCache are already assigned. apiCache is stored
        /// without a check.
        /// </summary>
        public ApiClientService(ILogger<ApiClientService> logger, IHttpClientFactory httpClientFactory, IServiceProvider serviceProvider, IApiResponseCacheService apiCache)
        {
            this.rootServiceProvider = serviceProvider;
            this.apiCache = apiCache;
            this.connectionCheckTime = new DateTime(2000, 1, 1);
            this.serverUrlLastValidated = DateTime.MinValue;
            this.logger = logger ?? throw new ArgumentNullException("logger");
            this.httpClientFactory = httpClientFactory ?? throw new ArgumentNullException("httpClientFactory");
            // Both semaphores start at one free slot with a maximum of one, so at most one holder
            // at a time.
            this.connectionCheckLock = new SemaphoreSlim(1, 1);
            this.serverUrlLock = new SemaphoreSlim(1, 1);
            this._serviceProvider = rootServiceProvider ?? throw new ArgumentNullException("serviceProvider");
        }

        /// <summary>
        /// Executes an API call, caching successful results. On failure, falls back to expired cache.
        /// Returns null if both the API and cache fail.
        /// </summary>
        private async Task<T> WithCacheAsync<T>(string cacheKey, TimeSpan ttl, Func<Task<T>> apiCall) where T : class
        {
            T fresh = null;
            try
            {
                // Any exception from apiCall is logged and handled the same as a null result, so
                // callers of this wrapper never see it.
                fresh = await apiCall();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "API call failed for {CacheKey}, attempting cache fallback", cacheKey);
            }

            if (fresh != null)
            {
                // Only a non-null result is written under cacheKey, replacing what was cached
                // before, and it is returned straight away.
                apiCache.SetAsync(cacheKey, fresh);
                return fresh;
            }

            // Reached on an exception or a null result. It reads the entry even when it is past
            // expiry, so stale data beats no data. It returns null when nothing was ever cached,
            // which is why callers add their own ?? fallback.
            var stale = await apiCache.GetExpiredAsync<T>(cacheKey);
            if (stale != null)
                logger.LogInformation("Serving cached data for {CacheKey} (API unavailable)", cacheKey);
            return stale;
        }

        /// <summary>
        /// List overload — caches non-empty results, falls back to expired cache on failure.
        /// </summary>
        private async Task<List<T>> WithCacheListAsync<T>(string cacheKey, TimeSpan ttl, Func<Task<List<T>>> apiCall) where T : class
        {
            List<T> fresh = null;
            try
            {
                fresh = await apiCall();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "API call failed for {CacheKey}, attempting cache fallback", cacheKey);
            }

            // An empty list counts as a failure here: it is not cached, and a stale list is
            // preferred over it. Example: the API returns 0 items and the cache holds 4 from an
            // earlier call, so the caller gets those 4.
            if (fresh != null && fresh.Count > 0)
            {
                apiCache.SetAsync(cacheKey, fresh);
                return fresh;
            }

            var stale = await apiCache.GetExpiredAsync<List<T>>(cacheKey);
            if (stale != null && stale.Count > 0)
                logger.LogInformation("Serving cached data for {CacheKey} (API unavailable)", cacheKey);
            // Never returns null. A missing cache entry gives a new empty list, and a cached empty
            // list is returned without the log line.
            return stale ?? new List<T>();
        }
        /// <summary>
        /// Returns a fixed list of two alternative base URLs, built anew on each call.
        /// </summary>
        private List<string> GetFallbackUrls() =>
        [
            "https://www.product-site.example",
            "https://product-app-fallback.example"
        ];

        /// <summary>
        /// The token manager is resolved on first access rather than in the constructor and reused
        /// afterwards. GetRequiredService throws if IApiTokenManager is not registered.
        /// </summary>
        private IApiTokenManager TokenManager
        {
            get
            {
                if (_tokenManager == null)
                    _tokenManager = _serviceProvider.GetRequiredService<IApiTokenManager>();
                return _tokenManager;
            }
        }


        public bool InternetConnectionIsAvailable => connectionAvailable;
        /// <summary>
        /// Runs a forced connectivity check and blocks until it finishes. Task.Run keeps the
        /// awaited continuations off the caller's synchronization context, so blocking a UI thread
        /// here does not wait on that same thread.
        /// </summary>
        public bool InternetConnectionIsAvailableForce =>
            Task.Run(async () => await InternetConnectionIsAvailableAsync(null, true)).GetAwaiter().GetResult();
        /// <summary>
        /// Unnamed client from the factory with a per-client timeout; the default is 10 seconds.
        /// </summary>
        private HttpClient CreateHttpClientWithTimeout(int timeoutSeconds = DefaultTimeoutSeconds)
        {
            var client = httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            return client;
        }

        private HttpClient CreateHttpClientWithCustomHandler(int timeoutSeconds = DefaultTimeoutSeconds)
        {
            // Named "CustomSSL" client. Its handler comes from the factory registration for that
            // name, and only the timeout is set here.
            var client = httpClientFactory.CreateClient("CustomSSL");
            client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
            return client;
        }

        /// <summary>
        /// Attaches a JWT Bearer token to the given HttpClient's default request headers.
        /// If no token is available, the headers are left unchanged.
        /// </summary>
        private async Task AttachBearerTokenAsync(HttpClient client)
        {
            // Token lookup failures are logged and swallowed, so the request still goes out
            // without an Authorization header instead of failing here. The header goes on
            // DefaultRequestHeaders, so it applies to every later request on this client instance.
            try
            {
                var token = await TokenManager.GetTokenAsync();
                if (!string.IsNullOrEmpty(token))
                {
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", token);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to attach Bearer token to request");
            }
        }

        /// <summary>
        /// Sends an HTTP request with Bearer token auth and automatic 401 retry.
        /// If the response is 401, refreshes the token and retries once.
        /// </summary>
        private async Task<HttpResponseMessage> SendWithAuthRetryAsync(
            HttpClient client,
            Func<Task<HttpResponseMessage>> sendFunc)
        {
            // sendFunc can run twice, so it must build a new HttpRequestMessage on each call,
            // because one request message cannot be sent a second time.
            await AttachBearerTokenAsync(client);
            var response = await sendFunc();

            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                logger.LogInformation("Received 401 — attempting token refresh and retry");
                var newToken = await TokenManager.RefreshTokenAsync();
                // If the refresh gives no token, the original 401 response goes back to the
                // caller. A second 401 after the retry is also returned unchanged, with no further
                // attempt.
                if (!string.IsNullOrEmpty(newToken))
                {
                    client.DefaultRequestHeaders.Authorization =
                        new AuthenticationHeaderValue("Bearer", newToken);
                    response = await sendFunc();
                }
            }

            return response;
        }

        /// <summary>
        /// Uploads the ContactDTO to the cloud and returns the resulting ContactSettings.
        /// </summary>
        public async Task<ContactSettings> UpdateContactToCloudAsync(ContactDTO contact)
        {
            // A null contact is logged and answered with null before any network work.
            if (contact == null)
            {
                logger.LogWarning("ContactDTO is null in UpdateContactToCloudAsync");
                return null;
            }

            try
            {
                var Url = "api/v2/DTO/Contact";
                // The as cast gives null when the helper returns anything other than a ContactDTO,
                // and that ends in the final return null.
                var result = await PostObjectAsync<ContactDTO>(Url, contact, 5) as ContactDTO;

                if (result != null)
                {
                    var contactSettings = new ContactSettings
                    {
                        ContactId = result.ContactId,
                        FirstName = result.FirstName,
                        LastName = result.LastName,
                        Email = result.EmailAddress,
                        Phone = result.PhoneNumber,
                        StoreId = result.StoreId,
                        Primary = result.PrimaryContact ?? false
                    };

                    // The cell number wins over the plain phone. With CellNumber "A" and
                    // PhoneNumber "B", Phone becomes "A" and the type becomes Cell. When both are
                    // empty, Phone keeps the value copied above and PhoneNumberType keeps its
                    // default.
                    if (!string.IsNullOrEmpty(result.CellNumber))
                    {
                        contactSettings.Phone = result.CellNumber;
                        contactSettings.PhoneNumberType = PhoneNumberType.Cell;
                    }
                    else if (!string.IsNullOrEmpty(result.PhoneNumber))
                    {
                        contactSettings.Phone = result.PhoneNumber;
                        contactSettings.PhoneNumberType = PhoneNumberType.Phone;
                    }

                    return contactSettings;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown by the post helper, is logged and reported
                // as null, the same as an empty response.
                logger.LogError(ex, "Failed to update contact to cloud");
            }

            return null;
        }

        /// <summary>
        /// Builds a readable report block for one URL rather than throwing. It shows SUCCESS only
        /// when the endpoint's value reads as true and FAIL for false, with separate lines for HTTP
        /// errors, timeouts and other exceptions. Each block ends with a blank line, so several
        /// results can be joined one after another.
        /// </summary>
        private async Task<string> AppendApiTestResultAsync(string url)
        {
            var result = new StringBuilder();

            try
            {
                logger.LogInformation("Testing API: " + url);
                var pingResult = await GetValueAsync<bool>(url);
                string status = pingResult == true ? "✅ SUCCESS" : "❌ FAIL";
                result.AppendLine($"HTTP Request to {url}: {status}");
                result.AppendLine();
                logger.LogInformation("API Test Result for " + url + ": " + status);
            }
            catch (HttpRequestException httpEx)
            {
                logger.LogError(httpEx, $"❌ HttpRequestException while testing API: {url} - {httpEx.Message}");
                result.AppendLine($"  ❌ API Test Failed: {url} - {httpEx.Message}");
                result.AppendLine();
            }
            catch (TaskCanceledException tce)
            {
                // HttpClient reports its Timeout running out as a TaskCanceledException, which is
                // why that case gets its own timeout line.
                logger.LogError(tce, $"⏳ API test timed out for {url}");
                result.AppendLine($"  ⏳ API Timeout: {url}");
                result.AppendLine();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"❌ Exception while testing API: {url} - {ex.Message}");
                result.AppendLine($"  ❌ Unhandled Exception: {url}");
                result.AppendLine();
            }

            return result.ToString();
        }

        /// <summary>
        /// Reports the outcome as display text rather than a bool. The connection is opened and
        /// disposed at once, and any exception becomes a FAILED message with the exception text,
        /// including one raised while building the connection from a malformed string.
        /// </summary>
        private async Task<string> IsSQLServerConnectionAvailableAsync(string connectionString)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                {
                    await connection.OpenAsync();
                    return $"SQL Server Connection Successful.";
                }
            }
            catch (Exception ex)
            {
                return $"SQL Server Connection FAILED: {ex.Message}";
            }
        }

        public async Task<List<Deptzone>> GetSybefenStoreDeptZonesAsync(string store)
        {
            // Validate input
            if (string.IsNullOrWhiteSpace(store))
            {
                // Blank input returns an empty list without touching the cache.
                logger.LogWarning("Store number is null or empty in GetSybefenStoreDeptZonesAsync");
                return new List<Deptzone>();
            }

            // TryParse only validates here. "000" parses to 0 and is rejected, while negative
            // numbers pass. The original string, not storeNumber, goes into the cache key and the
            // URL, so "012" and "12" are cached separately.
            if (!int.TryParse(store, out var storeNumber) || storeNumber == 0)
            {
                logger.LogWarning("Invalid store number provided: " + store);
                return new List<Deptzone>();
            }

            // When offline or when no server URL is found, the lambda returns an empty list.
            // WithCacheListAsync treats that as a failure and answers from the cached entry if one
            // exists.
            return await WithCacheListAsync(ApiCacheKeys.ZonePricing(store), ApiCacheTtl.Days7, async () =>
            {
                if (!await InternetConnectionIsAvailableAsync())
                    return new List<Deptzone>();

                var serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl)) return new List<Deptzone>();

                var tempUrl = serverUrl + "/api/v2/SybefenZonePricing?StoreNumber=" + store;
                var result = await RetryOperationAsync(
                    () => GetObjectAsync<List<Deptzone>>(tempUrl, DefaultTimeoutSeconds),
                    "GetSybefenStoreDeptZonesAsync for Store " + store);

                // A null from the retry path becomes an empty list, which again sends the wrapper
                // to the cache.
                return result ?? new List<Deptzone>();
            });
        }

        public async Task<List<ImportProcessingDetail>> GetVendorFileProcessingDetailAsync()
        {
            // Same live-then-stale pattern as the zone pricing lookup, but with no parameters, so
            // all callers share one cache entry.
            return await WithCacheListAsync(ApiCacheKeys.VendorFileProcessing, ApiCacheTtl.Days1, async () =>
            {
                if (!await InternetConnectionIsAvailableAsync())
                    return new List<ImportProcessingDetail>();

                var serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl)) return new List<ImportProcessingDetail>();

                var tempUrl = serverUrl + "/api/v2/ImportProcessingDetail";
                var result = await RetryOperationAsync(
                    () => GetObjectAsync<List<ImportProcessingDetail>>(tempUrl, DefaultTimeoutSeconds),
                    "ImportProcessingDetails");

                return result ?? new List<ImportProcessingDetail>();
            });
        }

        public async Task<List<CatalogFileStatus>> GetCatalogSyncInfoAsync(int vendorType)
        {
            // One cache entry per vendorType value. An empty reply from the server never
            // overwrites a non-empty cached list.
            return await WithCacheListAsync(
                ApiCacheKeys.CatalogSyncInfo(vendorType),
                ApiCacheTtl.Hours2,
                async () =>
                {
                    if (!await InternetConnectionIsAvailableAsync())
                        return new List<CatalogFileStatus>();

                    var serverUrl = await GetLorraBexServerUrlAsync();
                    if (string.IsNullOrEmpty(serverUrl)) return new List<CatalogFileStatus>();

                    var tempUrl = $"{serverUrl}/api/v2/CatalogSyncInfo/{vendorType}";
                    var result = await RetryOperationAsync(
                        () => GetObjectAsync<List<CatalogFileStatus>>(tempUrl, DefaultTimeoutSeconds),
                        $"CatalogSyncInfo for vendor {vendorType}");

                    return result ?? new List<CatalogFileStatus>();
                });
        }

        public async Task<CloudSkuLookupResult> GetCatalogSkuDetailAsync(int vendorType, string sku)
        {
            // Not cached. Every failure path returns null, including a null sku, because Trim on
            // null throws and the catch below handles it.
            try
            {
                if (!await InternetConnectionIsAvailableAsync())
                    return null;

                var serverUrlValue = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrlValue)) return null;

                // The SKU is trimmed, then escaped as a single path segment. For example, " AB/12
                // " becomes "AB%2F12", so the slash cannot split the route.
                var tempUrl = $"{serverUrlValue}/api/v2/CatalogLookup/{vendorType}/{Uri.EscapeDataString(sku.Trim())}";
                return await GetObjectAsync<CloudSkuLookupResult>(tempUrl, DefaultTimeoutSeconds);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to fetch cloud catalog detail for vendor {VendorType}, SKU {Sku}", vendorType, sku);
                return null;
            }
        }

        public async Task<List<int>> GetSybefenZonesAsync()
        {
            // Uses WithCacheAsync rather than the list variant, so an empty list from the server
            // is cached and returned as is. Only a null or an exception (offline, no URL, failed
            // retry) falls back to the stale entry, and then to a new empty list.
            return await WithCacheAsync(ApiCacheKeys.AllZones, ApiCacheTtl.Days30, async () =>
            {
                if (!await InternetConnectionIsAvailableAsync())
                    return null;
                var serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl)) return null;

                var tempUrl = serverUrl + "/api/v2/SybefenZones";
                return await RetryOperationAsync(
                    () => GetObjectAsync<List<int>>(tempUrl, DefaultTimeoutSeconds),
                    "GetSybefenZonesAsync");
            }) ?? new List<int>();
        }

        /// <summary>
        /// Returns an empty list for a blank store number. Otherwise it asks the server which zone
        /// ids the store should sync and falls back to the cached answer when the live call gives
        /// nothing.
        /// </summary>
        public async Task<List<int>> GetSybefenZonesToSync(string sybefenStoreNumber, bool forceRefresh = false)
        {
            if (string.IsNullOrWhiteSpace(sybefenStoreNumber))
            {
                logger.LogWarning("SybefenStoreNumber is null or empty in GetSybefenZonesToSync");
                return new List<int>();
            }

            // With forceRefresh, delete the cached entry so the API is always hit.
            if (forceRefresh)
                apiCache.Remove(ApiCacheKeys.ZonesToSync(sybefenStoreNumber));

            // WithCacheAsync always tries the API first, so removing the entry above matters for
            // the fallback. After a forced refresh, a failing call finds no stale entry and the
            // caller gets an empty list.
            return await WithCacheAsync(ApiCacheKeys.ZonesToSync(sybefenStoreNumber), ApiCacheTtl.Days7, async () =>
            {
                // Unlike the other lookups, this lambda does no connectivity check and catches its
                // own exceptions, returning null. The wrapper's catch is therefore never reached,
                // and the fallback is driven by the null.
                try
                {
                    string serverUrl = await GetLorraBexServerUrlAsync();
                    if (string.IsNullOrEmpty(serverUrl))
                    {
                        return null;
                    }

                    // Leading zeros are stripped for the URL only. "0042" becomes "42" in the
                    // request, while the cache key keeps "0042".
                    var trimmedStoreNumber = sybefenStoreNumber.TrimStart('0');
                    string url = "api/v2/SybefenZonePricing/GetSybefenZonesToSync/" + trimmedStoreNumber;

                    using (var httpClient = CreateHttpClientWithCustomHandler(DefaultTimeoutSeconds))
                    {
                        await AttachBearerTokenAsync(httpClient);
                        // The relative url is resolved against BaseAddress. A base with a path but
                        // no trailing slash has its last segment replaced, so only a host-only or
                        // slash-terminated server URL keeps its path.
                        httpClient.BaseAddress = new Uri(serverUrl);
                        logger.LogInformation("Sending GET request to " + serverUrl + "/" + url);

                        using (var response = await httpClient.GetAsync(url))
                        {
                            if (!response.IsSuccessStatusCode)
                            {
                                // The error body is read only to go into the log. The method still
                                // returns null, which leads to the cache fallback.
                                string errorContent = await response.Content.ReadAsStringAsync();
                                logger.LogWarning($"Unsuccessful Response in GetSybefenZonesToSync - HTTP {response.StatusCode}: {errorContent}");
                                return null;
                            }

                            // A body of JSON null deserializes to null, which the wrapper treats
                            // like a failure and answers from the cache.
                            var result = JsonConvert.DeserializeObject<List<int>>(await response.Content.ReadAsStringAsync());
                            logger.LogInformation($"Successfully retrieved {result?.Count ?? 0} zones to sync for SybefenStoreNumber {trimmedStoreNumber}");
                            return result;
                        }
                    }
                }
                catch (HttpRequestException httpEx)
                {
                    logger.LogWarning("HttpRequestException in GetSybefenZonesToSync for SybefenStoreNumber " + sybefenStoreNumber + ": " + httpEx.Message);
                }
                catch (TaskCanceledException timeoutEx)
                {
                    logger.LogError(timeoutEx, "Request timed out in GetSybefenZonesToSync for SybefenStoreNumber " + sybefenStoreNumber);
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Unhandled exception in GetSybefenZonesToSync for SybefenStoreNumber " + sybefenStoreNumber);
                }

                return null;
            }) ?? new List<int>();
        }

        /// <summary>
        /// Retrieves the org's store-level POS selections from the cloud server.
        /// Returns an empty bundle on any error so the caller can fall back gracefully.
        /// </summary>
        public async Task<OrgPosStoreSettingsBundle> GetOrgStoreSettingsAsync(int organizationId)
        {
            // One empty bundle instance serves every failure path, including a null
            // deserialization result, so callers receive the same value for an error and for an
            // org with no stored selections. Nothing here is cached.
            var empty = new OrgPosStoreSettingsBundle();
            try
            {
                string serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl)) return empty;

                string url = $"api/v2/OrgStoreSettings/{organizationId}";
                // The using declarations dispose the client and the response when the method
                // returns, after the body has been read.
                using var httpClient = CreateHttpClientWithCustomHandler(DefaultTimeoutSeconds);
                await AttachBearerTokenAsync(httpClient);
                httpClient.BaseAddress = new Uri(serverUrl);

                using var response = await httpClient.GetAsync(url);
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("GetOrgStoreSettingsAsync returned HTTP {StatusCode} for org {OrgId}", response.StatusCode, organizationId);
                    return empty;
                }

                var json = await response.Content.ReadAsStringAsync();
                return JsonConvert.DeserializeObject<OrgPosStoreSettingsBundle>(json) ?? empty;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "GetOrgStoreSettingsAsync failed for org {OrgId}", organizationId);
                return empty;
            }
        }

        /// <summary>
        /// Pushes all POS store selections to the cloud server.
        /// </summary>
        public async Task<bool> SaveOrgStoreSettingsAsync(int organizationId, List<OrgPosStoreSettingDto> settings)
        {
            try
            {
                string serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl)) return false;

                string url = $"api/v2/OrgStoreSettings/{organizationId}";
                // The whole list is sent as one JSON array in a single POST, not one request per
                // store.
                string json = JsonConvert.SerializeObject(settings);

                using var httpClient = CreateHttpClientWithCustomHandler(DefaultTimeoutSeconds);
                await AttachBearerTokenAsync(httpClient);
                httpClient.BaseAddress = new Uri(serverUrl);
                // Adds the local machine name as a custom header on every request sent with this
                // client.
                httpClient.DefaultRequestHeaders.Add("X-Submitted-By-Machine", Environment.MachineName);

                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await httpClient.PostAsync(url, content);

                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("SaveOrgStoreSettingsAsync returned HTTP {StatusCode} for org {OrgId}", response.StatusCode, organizationId);
                    return false;
                }

                logger.LogInformation("SaveOrgStoreSettingsAsync saved {Count} store settings for org {OrgId}", settings.Count, organizationId);
                // Returns true only for a 2xx status. Any exception, such as an unparsable server
                // URL in new Uri, gives false.
                return true;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "SaveOrgStoreSettingsAsync failed for org {OrgId}", organizationId);
                return false;
            }
        }

        /// <summary>
        /// Adds or updates a store on the server for the given organization.
        /// Returns the server response, or null if the call failed.
        /// </summary>
        public async Task<StoreUpsertResult> AddOrUpdateStoreAsync(int organizationId, StoreUpsertRequest request)
        {
            // A null request is rejected before any network work, so the code below can read
            // request fields directly.
            if (request == null)
            {
                logger.LogWarning("AddOrUpdateStoreAsync called with null request for org {OrgId}", organizationId);
                return null;
            }

            try
            {
                string serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl)) return null;

                string url = $"api/v2/Organization/{organizationId}/Stores";
                string json = JsonConvert.SerializeObject(request);

                using var httpClient = CreateHttpClientWithCustomHandler(DefaultTimeoutSeconds);
                await AttachBearerTokenAsync(httpClient);
                httpClient.BaseAddress = new Uri(serverUrl);
                httpClient.DefaultRequestHeaders.Add("X-Submitted-By-Machine", Environment.MachineName);

                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // Posts the serialized request with the token and machine-name header attached,
                // the same way SaveOrgStoreSettingsAsync does.
                using var response = await httpClient.PostAsync(url, content);

                if (!response.IsSuccessStatusCode)
                {
                    // On a non-2xx status the server's error body is logged with the store number,
                    // and null is returned, the same as for an exception.
                    var err = await response.Content.ReadAsStringAsync();
                    logger.LogWarning(
                        "AddOrUpdateStoreAsync returned HTTP {StatusCode} for org {OrgId}, store {StoreNumber}: {Error}",
                        response.StatusCode, organizationId, request.StoreNumber, err);
                    return null;
                }

                // The store-lookup cache is cleared only after a successful response, and only
                // when StoreNumber is not blank. The key is built from both the store number and
                // the vendor id, so a failed upsert leaves cached lookups in place.
                var result = JsonConvert.DeserializeObject<StoreUpsertResult>(
                    await response.Content.ReadAsStringAsync());

                // Invalidate the store-lookup cache for this store.
                if (!string.IsNullOrWhiteSpace(request.StoreNumber))
                    apiCache.Remove(ApiCacheKeys.OrgStores(request.StoreNumber, request.VendorId));

                logger.LogInformation(
                    "AddOrUpdateStoreAsync upserted store {StoreNumber} (org {OrgId}): Created={Created}, Claimed={Claimed}",
                    request.StoreNumber, organizationId, result?.Created, result?.Claimed);
                // A success body of JSON null leaves result null. It is still returned, and logged
                // with empty Created and Claimed values.
                return result;
            }
            catch (Exception ex)
            {
                // request is known to be non-null here because of the early return, so the log
                // reads StoreNumber without a check.
                logger.LogWarning(ex,
                    "AddOrUpdateStoreAsync failed for org {OrgId}, store {StoreNumber}",
                    organizationId, request.StoreNumber);
                return null;
            }
        }
    }
}
