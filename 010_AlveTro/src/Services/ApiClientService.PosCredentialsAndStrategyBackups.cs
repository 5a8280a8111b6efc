/*
 * Wraps a group of server endpoints for ApiClientService: POS credential save, list and secret
 * fetch, sitting-margin updates, blob cleanup, demo database and vendor listings, strategy backup
 * upload, list and download, and the shared strategy catalog. Most methods follow the same
 * sequence: an optional connectivity check, then the server base URL from
 * GetLorraBexServerUrlAsync, then a request URL, then an HttpClient from
 * CreateHttpClientWithTimeout, then a send through SendWithAuthRetryAsync, and finally a
 * Newtonsoft read of the body. Failures are logged through the shared logger and turned into a
 * null, an empty list or an error-coded response, depending on the method, so callers must check
 * the result. No state is kept between calls beyond what the partial class's shared helpers hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using AlveTro.Common;
using AlveTro.Common.Enums;
using AlveTro.Common.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Models.SharedStrategy;
using AlveTro.Database;
using AlveTro.Database.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlveTro.Services
{
    public partial class ApiClientService : IApiClientService
    {
        /// <summary>
        /// Submits POS credentials to the server.
        /// </summary>
        public async Task<PosCredentialSubmitResponse> SavePosCredentialAsync(PosCredentialRequest request)
        {
            // Both StoreNumber and PosSystemType must be non-blank, and they are also logged
            // below. A request that fails this check is rejected before any network work, and
            // returns the same null as a server failure.
            if (request == null || string.IsNullOrWhiteSpace(request.StoreNumber) || string.IsNullOrWhiteSpace(request.PosSystemType))
            {
                logger.LogWarning("{Method}: invalid request (missing StoreNumber or PosSystemType)", nameof(SavePosCredentialAsync));
                return null;
            }

            // Everything after the argument check is inside this try, so connectivity, URL lookup,
            // serialization and HTTP errors all end in the catch below and yield null.
            try
            {
                // The connectivity check comes before the server lookup, so an offline machine
                // returns null without resolving the server URL.
                bool isInternetConnected = await this.InternetConnectionIsAvailableAsync().ConfigureAwait(false);
                if (!isInternetConnected)
                {
                    logger.LogInformation("{Method}: no internet — skipping POS credential submit", nameof(SavePosCredentialAsync));
                    return null;
                }

                // A null or empty server URL means no server is configured or reachable. The
                // submit is skipped rather than sent to a relative path.
                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    logger.LogInformation("{Method}: no server — skipping POS credential submit", nameof(SavePosCredentialAsync));
                    return null;
                }

                // The endpoint is the base URL with a fixed suffix added by plain concatenation,
                // so the base must not already end in that path.
                string url = serverUrl + "/api/pos/credentials";
                // The whole request object is serialized with Newtonsoft, so every public property
                // of PosCredentialRequest goes into the JSON body.
                string jsonPayload = JsonConvert.SerializeObject(request);
                using (var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json"))
                using (var client = this.CreateHttpClientWithTimeout(15))
                {
                    logger.LogInformation("{Method}: posting {PosSystemType} credential for store {Store} to {Url}",
                        nameof(SavePosCredentialAsync), request.PosSystemType, request.StoreNumber, url);

                    // SendWithAuthRetryAsync gets a delegate rather than a task, so it decides
                    // when, and how often, the POST is issued. The response is disposed when this
                    // block exits.
                    using (var response = await SendWithAuthRetryAsync(client, () => client.PostAsync(url, content)))
                    {
                        string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        // The body is read before the status check so it can be logged on failure
                        // as well as parsed on success.
                        if (response.IsSuccessStatusCode)
                        {
                            // A success body of literal JSON null deserializes to null, which the
                            // caller cannot tell apart from a failure.
                            return JsonConvert.DeserializeObject<PosCredentialSubmitResponse>(responseJson);
                        }

                        logger.LogWarning("{Method}: server returned {StatusCode} — {Body}",
                            nameof(SavePosCredentialAsync), response.StatusCode, responseJson);
                        // A non-success status gives the same null as offline or exception cases;
                        // the logged status code and body are the only way to tell them apart.
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including timeouts and JSON parse errors, is logged as a warning
                // and swallowed.
                logger.LogWarning(ex, "{Method}: failed to submit POS credential", nameof(SavePosCredentialAsync));
                return null;
            }
        }

        /// <summary>
        /// Returns the credential summaries saved on the server for a store/vendor. Returns null on error,
        /// empty list on no rows.
        /// </summary>
        public async Task<List<PosCredentialSummaryDto>> ListPosCredentialsAsync(string storeNumber, int vendorId)
        {
            // A blank store number would produce an empty path segment, so it returns null as an
            // error without logging.
            if (string.IsNullOrWhiteSpace(storeNumber))
            {
                return null;
            }

            try
            {
                // Unlike SavePosCredentialAsync, this skips the connectivity check and goes
                // straight to resolving the server URL. Offline failures then surface through the
                // exception path.
                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return null;
                }

                // EscapeDataString keeps the store number in a single path segment. For example,
                // "12 A/3" becomes "12%20A%2F3" instead of adding an extra path level. vendorId is
                // an int and needs no escaping.
                string url = $"{serverUrl}/api/pos/credentials/{Uri.EscapeDataString(storeNumber)}?vendorId={vendorId}";
                using (var client = this.CreateHttpClientWithTimeout(15))
                {
                    logger.LogInformation("{Method}: listing POS credentials for store {Store} from {Url}",
                        nameof(ListPosCredentialsAsync), storeNumber, url);

                    using (var response = await SendWithAuthRetryAsync(client, () => client.GetAsync(url)))
                    {
                        string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        if (response.IsSuccessStatusCode)
                        {
                            // The ?? keeps the documented contract: a success with a null or
                            // "null" body becomes an empty list, so null always means an error
                            // rather than no rows.
                            return JsonConvert.DeserializeObject<List<PosCredentialSummaryDto>>(responseJson) ?? new();
                        }

                        logger.LogWarning("{Method}: server returned {StatusCode}", nameof(ListPosCredentialsAsync), response.StatusCode);
                        // Only the status code is logged here, not the body.
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "{Method}: failed to list POS credentials", nameof(ListPosCredentialsAsync));
                return null;
            }
        }

        /// <summary>
        /// Returns a single server-side credential (with secret portion) by server-assigned ID. Returns null on error.
        /// </summary>
        public async Task<PosCredentialSecretDto> GetPosCredentialSecretAsync(int id)
        {
            try
            {
                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return null;
                }

                // The id is an int, so it is inserted into the path as-is; the "/secret" suffix
                // targets the credential's secret portion.
                string url = $"{serverUrl}/api/pos/credentials/{id}/secret";
                using (var client = this.CreateHttpClientWithTimeout(15))
                {
                    logger.LogInformation("{Method}: restoring POS credential {Id} from {Url}",
                        nameof(GetPosCredentialSecretAsync), id, url);

                    using (var response = await SendWithAuthRetryAsync(client, () => client.GetAsync(url)))
                    {
                        string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                        if (response.IsSuccessStatusCode)
                        {
                            // Returns whatever the server sent, deserialized; a JSON null body
                            // yields null, the same as an error.
                            return JsonConvert.DeserializeObject<PosCredentialSecretDto>(responseJson);
                        }

                        logger.LogWarning("{Method}: server returned {StatusCode}", nameof(GetPosCredentialSecretAsync), response.StatusCode);
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "{Method}: failed to restore POS credential {Id}", nameof(GetPosCredentialSecretAsync), id);
                return null;
            }
        }

        /// <summary>
        /// Posts sitting-margin items for one strategy execution. Unlike the other methods here,
        /// every outcome returns a SittingMarginUpdateResponse, and failures are marked with an
        /// ErrorCode string instead of null, so callers must inspect ErrorCode.
        /// </summary>
        public async Task<SittingMarginUpdateResponse> PostSittingMarginAsync(int executionId, List<SittingMarginItemDto> items)
        {
            // A null or empty list is rejected locally with VALIDATION_ERROR, so the server never
            // receives an empty update.
            if (items == null || items.Count == 0)
                return new SittingMarginUpdateResponse { ErrorCode = "VALIDATION_ERROR", ErrorMessage = "No sitting-margin items to post" };

            try
            {
                // Offline and no-server cases get their own error codes, NO_CONNECTION and
                // NO_SERVER, so a caller can tell them apart from HTTP or parse failures.
                bool isInternetConnected = await this.InternetConnectionIsAvailableAsync().ConfigureAwait(false);
                if (!isInternetConnected)
                {
                    return new SittingMarginUpdateResponse { ErrorCode = "NO_CONNECTION", ErrorMessage = "Internet connection not available" };
                }

                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return new SittingMarginUpdateResponse { ErrorCode = "NO_SERVER", ErrorMessage = "Unable to connect to server" };
                }

                // executionId is placed in the path and the items are wrapped in a
                // SittingMarginUpdateRequest envelope, not sent as a bare array.
                string url = $"{serverUrl}/api/strategy-execution/{executionId}/sitting-margin";
                var payload = new SittingMarginUpdateRequest { Items = items };
                string jsonPayload = JsonConvert.SerializeObject(payload);

                using (var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json"))
                using (var client = this.CreateHttpClientWithTimeout(30))
                {
                    logger.LogInformation("{Method}: Posting {Count} sitting-margin items to {Url}",
                        nameof(PostSittingMarginAsync), items.Count, url);

                    // This call uses a 30-second client, twice the timeout of the credential
                    // calls.
                    using (var response = await SendWithAuthRetryAsync(client, () => client.PostAsync(url, content)))
                    {
                        string responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            var result = JsonConvert.DeserializeObject<SittingMarginUpdateResponse>(responseJson);
                            // A success status with a body that deserializes to null is reported
                            // as PARSE_ERROR instead of returning null.
                            return result ?? new SittingMarginUpdateResponse { ErrorCode = "PARSE_ERROR", ErrorMessage = "Failed to parse response" };
                        }

                        logger.LogWarning("{Method}: Server returned {StatusCode}",
                            nameof(PostSittingMarginAsync), response.StatusCode);
                        // The status enum's name is put into ErrorMessage; for example, a 404
                        // gives "Server returned NotFound".
                        return new SittingMarginUpdateResponse { ErrorCode = "HTTP_ERROR", ErrorMessage = $"Server returned {response.StatusCode}" };   
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // The catch order matters: the specific HttpRequestException and
                // TaskCanceledException handlers must come before the general Exception handler,
                // or they would be unreachable.
                logger.LogWarning(ex, "{Method}: HttpRequestException", nameof(PostSittingMarginAsync));
                return new SittingMarginUpdateResponse { ErrorCode = "CONNECTION_ERROR", ErrorMessage = ex.Message };
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports a request that outruns the client's timeout as
                // TaskCanceledException, which is mapped here to the TIMEOUT code.
                logger.LogWarning(ex, "{Method}: Request timed out", nameof(PostSittingMarginAsync));
                return new SittingMarginUpdateResponse { ErrorCode = "TIMEOUT", ErrorMessage = "Request timed out" };
            }
            catch (Exception ex)
            {
                // Anything else, such as a JSON parse exception, is logged at Error level and
                // mapped to EXCEPTION with the raw exception message.
                logger.LogError(ex, "{Method}: Unexpected error", nameof(PostSittingMarginAsync));
                return new SittingMarginUpdateResponse { ErrorCode = "EXCEPTION", ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Requests the server to delete old blobs from a specific folder, keeping only the latest N files.
        /// Failures are logged but do not throw.
        /// </summary>
        public async Task RequestBlobCleanupAsync(string vendorShort, string storeNumber, string folder, int filesToKeep = 1)
        {
            try
            {
                // No connectivity check is made here; an offline failure ends in the catch as a
                // logged warning.
                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    this.logger.LogWarning("{Method}: No server URL available, skipping blob cleanup", nameof(RequestBlobCleanupAsync));
                    return;
                }

                // All three path parts are escaped separately, so a folder value containing "/"
                // stays one segment. filesToKeep defaults to 1 and is passed to the server
                // unchanged.
                string url = $"{serverUrl}/api/support/cleanup/{Uri.EscapeDataString(vendorShort)}/{Uri.EscapeDataString(storeNumber)}/{Uri.EscapeDataString(folder)}?filesToKeep={filesToKeep}";
                // This POST goes directly through client.PostAsync with a null body, not through
                // SendWithAuthRetryAsync like the other calls here.
                using (var client = CreateHttpClientWithTimeout(15))
                using (var response = await client.PostAsync(url, content: null))
                {
                    // The method returns nothing, so the outcome is visible only in the log: the
                    // body on success, the status code otherwise.
                    if (response.IsSuccessStatusCode)
                    {
                        var responseContent = await response.Content.ReadAsStringAsync();
                        this.logger.LogInformation("{Method}: Cleanup successful for {Vendor}/{Store}/{Folder}: {Response}",
                            nameof(RequestBlobCleanupAsync), vendorShort, storeNumber, folder, responseContent);
                    }
                    else
                    {
                        this.logger.LogWarning("{Method}: Cleanup returned {StatusCode} for {Vendor}/{Store}/{Folder}",
                            nameof(RequestBlobCleanupAsync), response.StatusCode, vendorShort, storeNumber, folder);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so a cleanup failure never reaches the
                // caller.
                this.logger.LogWarning(ex, "{Method}: Failed to request blob cleanup for {Vendor}/{Store}/{Folder}",
                    nameof(RequestBlobCleanupAsync), vendorShort, storeNumber, folder);
            }
        }

        /// <summary>
        /// Fetches available demo databases from server.
        /// Failures are logged but return empty list.
        /// </summary>
        public async Task<List<DemoDatabaseInfo>> GetAvailableDemoDatabasesAsync()
        {
            try
            {
                // Every failure path returns a new empty list, so callers cannot tell "offline"
                // from "server has no demo databases".
                bool isInternetConnected = await this.InternetConnectionIsAvailableAsync().ConfigureAwait(false);
                if (!isInternetConnected)
                {
                    return new();
                }

                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return new();
                }

                string url = serverUrl + "/api/v2/Demo/AvailableDatabases";

                // The fetch is wrapped in RetryOperationAsync, and if the final result is null,
                // the ?? turns it into an empty list, so this method never returns null from here.
                return await this.RetryOperationAsync(
                    operation: async () => await this.GetObjectAsync<List<DemoDatabaseInfo>>(url, DefaultTimeoutSeconds),
                    operationName: nameof(GetAvailableDemoDatabasesAsync),
                    maxRetries: 3) ?? new List<DemoDatabaseInfo>();
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "{Method}: Failed to fetch available demo databases", nameof(GetAvailableDemoDatabasesAsync));
                // Exceptions that escape the retry helper are also reduced to an empty list.
                return new();
            }
        }

        /// <summary>
        /// Fetches available demo vendors from server.
        /// Failures are logged but return empty list.
        /// </summary>
        public async Task<List<DemoVendorInfo>> GetAvailableDemoVendorsAsync()
        {
            try
            {
                // Uses the same offline, no-server and exception handling as
                // GetAvailableDemoDatabasesAsync, and returns an empty list in each case.
                bool isInternetConnected = await this.InternetConnectionIsAvailableAsync().ConfigureAwait(false);
                if (!isInternetConnected)
                {
                    return new();
                }

                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return new();
                }

                // This uses the "/v2" sub-route of the same AvailableDatabases endpoint and
                // deserializes into DemoVendorInfo instead of DemoDatabaseInfo.
                string url = serverUrl + "/api/v2/Demo/AvailableDatabases/v2";

                return await this.RetryOperationAsync(
                    operation: async () => await this.GetObjectAsync<List<DemoVendorInfo>>(url, DefaultTimeoutSeconds),
                    operationName: nameof(GetAvailableDemoVendorsAsync),
                    maxRetries: 3) ?? new List<DemoVendorInfo>();
            }
            catch (Exception ex)
            {
                this.logger.LogWarning(ex, "{Method}: Failed to fetch demo vendors", nameof(GetAvailableDemoVendorsAsync));
                return new();
            }
        }

        /// <summary>
        /// Submits a strategy backup to the server.
        /// Failures are logged but do not throw.
        /// Returns BackupDate from server response on success, or null on failure.
        /// </summary>
        public async Task<DateTime?> SubmitStrategyBackupAsync(string storeNumber, int vendorId, string triggerSource, string backupJson)
        {
            // Every failure path, whether offline, no server, bad status, null parse result or
            // exception, ends at the shared return null at the bottom of the method.
            try
            {
                bool isInternetConnected = await this.InternetConnectionIsAvailableAsync().ConfigureAwait(false);
                if (!isInternetConnected) return null;

                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl)) return null;

                string url = serverUrl + "/api/strategy/backup";
                // An anonymous object gives the JSON property names StoreNumber, VendorId,
                // TriggerSource and BackupJson. The backup JSON is embedded as a string value, so
                // it is escaped inside the outer payload.
                var payload = new { StoreNumber = storeNumber, VendorId = vendorId, TriggerSource = triggerSource, BackupJson = backupJson };
                string jsonPayload = JsonConvert.SerializeObject(payload);

                // These using declarations dispose the content, client and response in reverse
                // order when the try block ends, including on early exit through an exception.
                using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                using var client = CreateHttpClientWithTimeout(60);
                // A 60-second client is used because the whole backup travels in memory as one
                // JSON string.
                using var response = await SendWithAuthRetryAsync(client, () => client.PostAsync(url, content));

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<StrategyBackupSubmitResponse>(responseJson);
                    // On success with a null parse result, control falls out of the try and
                    // reaches the final return null.
                    if (result != null)
                    {
                        logger.LogInformation("{Method}: Backup submitted — Id={Id}, BackupDate={BackupDate}",
                            nameof(SubmitStrategyBackupAsync), result.Id, result.BackupDate);
                        return result.BackupDate;
                    }
                }
                else
                {
                    // The error body is logged in full here, unlike the file variant, which
                    // summarizes it.
                    var errorBody = await response.Content.ReadAsStringAsync();
                    logger.LogWarning("{Method}: Server returned {Status} — {Error}",
                        nameof(SubmitStrategyBackupAsync), response.StatusCode, errorBody);
                }
            }
            catch (HttpRequestException ex)
            {
                // Each catch only logs. The method then continues to the shared return null, so no
                // exception reaches the caller.
                logger.LogWarning(ex, "{Method}: HttpRequestException", nameof(SubmitStrategyBackupAsync));
            }
            catch (TaskCanceledException ex)
            {
                logger.LogWarning(ex, "{Method}: Request timed out", nameof(SubmitStrategyBackupAsync));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(SubmitStrategyBackupAsync));
            }
            // This is the single failure return for all non-success paths above.
            return null;
        }

        /// <summary>
        /// Submits a strategy backup to the server by streaming a pre-built file.
        /// Avoids LOH pressure vs. string overload.
        /// Returns BackupDate from server response on success, or null on failure.
        /// </summary>
        public async Task<DateTime?> SubmitStrategyBackupFileAsync(string storeNumber, int vendorId, string triggerSource, string filePath)
        {
            try
            {
                bool isInternetConnected = await this.InternetConnectionIsAvailableAsync().ConfigureAwait(false);
                if (!isInternetConnected) return null;

                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl)) return null;

                string url = serverUrl + "/api/strategy/backup";
                using var client = CreateHttpClientWithTimeout(600); // 10 min — backups can be several MB
                // The multipart content and file stream are built inside the delegate, so each
                // call of the delegate opens the file again and builds a new body, rather than
                // reusing a stream another attempt has already consumed.
                using var response = await SendWithAuthRetryAsync(client, async () =>
                {
                    // Disposing the multipart content when the delegate returns also disposes the
                    // parts added to it. The response returned from PostAsync outlives them.
                    using var multipart = new MultipartFormDataContent();
                    multipart.Add(new StringContent(storeNumber), "StoreNumber");
                    multipart.Add(new StringContent(vendorId.ToString()), "VendorId");
                    multipart.Add(new StringContent(triggerSource), "TriggerSource");
                    // FileShare.Read lets other readers open the backup file while it is streamed.
                    // The await using closes it when the delegate ends, after PostAsync has
                    // finished sending.
                    await using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // StreamContent sends the file without loading it into a string. The form
                    // field is "BackupFile", and only the file name, not the local directory, is
                    // sent as the upload name.
                    multipart.Add(new StreamContent(fileStream), "BackupFile", Path.GetFileName(filePath));
                    return await client.PostAsync(url, multipart);
                });

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    var result = JsonConvert.DeserializeObject<StrategyBackupSubmitResponse>(responseJson);
                    if (result != null)
                    {
                        logger.LogInformation("{Method}: Backup submitted — Id={Id}, BackupDate={BackupDate}",
                            nameof(SubmitStrategyBackupFileAsync), result.Id, result.BackupDate);
                        return result.BackupDate;
                    }
                }
                else
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    // The status is cast to int to log the numeric code with the reason phrase,
                    // for example "413 (Request Entity Too Large)", and the body is shortened
                    // through SummarizeErrorBody.
                    logger.LogWarning("{Method}: Server returned {Status} ({Reason}) — {Detail}",
                        nameof(SubmitStrategyBackupFileAsync), (int)response.StatusCode,
                        response.ReasonPhrase, SummarizeErrorBody(errorBody));
                }
            }
            catch (HttpRequestException ex)
            {
                logger.LogWarning(ex, "{Method}: HttpRequestException", nameof(SubmitStrategyBackupFileAsync));
            }
            catch (TaskCanceledException ex)
            {
                logger.LogWarning(ex, "{Method}: Request timed out", nameof(SubmitStrategyBackupFileAsync));
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(SubmitStrategyBackupFileAsync));
            }
            return null;
        }

        // HTML error pages are suppressed; other bodies are normalized to one line and truncated.
        private static string SummarizeErrorBody(string? body)
        {
            // Null, empty or whitespace-only bodies give a fixed placeholder instead of an empty
            // log field.
            if (string.IsNullOrWhiteSpace(body))
                return "(no body)";

            // Any body whose first non-space character is "<" is treated as HTML and left out
            // entirely. The ordinal comparison avoids culture rules for the single character.
            if (body.TrimStart().StartsWith("<", StringComparison.Ordinal))
                return "(HTML error page suppressed)";

            // Every run of whitespace, including newlines, becomes one space before trimming. For
            // example, "  Bad\n   request " becomes "Bad request", so the summary stays on one log
            // line.
            var single = System.Text.RegularExpressions.Regex.Replace(body, @"\s+", " ").Trim();
            // Bodies up to 300 characters are returned whole. A 350-character body becomes its
            // first 300 characters plus "…", 301 characters in total; AsSpan avoids building a
            // substring first.
            return single.Length <= 300 ? single : string.Concat(single.AsSpan(0, 300), "…");
        }

        /// <summary>
        /// Gets the list of stored backups for a store.
        /// </summary>
        public async Task<List<StrategyBackupListItemDto>> GetStrategyBackupListAsync(string storeNumber, int vendorId)
        {
            try
            {
                bool isInternetConnected = await this.InternetConnectionIsAvailableAsync().ConfigureAwait(false);
                // Unlike the POS credential listing, this method returns an empty list for every
                // failure, so "no backups" and "could not ask" look the same to callers.
                if (!isInternetConnected) return new();

                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl)) return new();

                // The store number is escaped as a single path segment, and the vendor narrows the
                // list through the query string.
                string url = $"{serverUrl}/api/strategy/backup/{Uri.EscapeDataString(storeNumber)}?vendorId={vendorId}";
                using var client = CreateHttpClientWithTimeout(30);
                using var response = await SendWithAuthRetryAsync(client, () => client.GetAsync(url));

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    // A success with a null or "null" body still yields an empty list.
                    return JsonConvert.DeserializeObject<List<StrategyBackupListItemDto>> (responseJson) ?? new();
                }

                logger.LogWarning("{Method}: Server returned {Status}", nameof(GetStrategyBackupListAsync), response.StatusCode);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(GetStrategyBackupListAsync));
            }
            // This is the shared fallback after a bad status or a caught exception.
            return new();
        }

        /// <summary>
        /// Downloads the full backup JSON for a specific backup ID.
        /// Uses an extended timeout for large backups.
        /// </summary>
        public async Task<string?> GetStrategyBackupJsonAsync(int id)
        {
            try
            {
                bool isInternetConnected = await this.InternetConnectionIsAvailableAsync().ConfigureAwait(false);
                if (!isInternetConnected) return null;

                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl)) return null;

                string url = $"{serverUrl}/api/strategy/backup/{id}/json";
                // The longer client timeout covers downloading a large backup body in one read.
                using var client = CreateHttpClientWithTimeout(300); // 5 min
                using var response = await SendWithAuthRetryAsync(client, () => client.GetAsync(url));

                if (response.IsSuccessStatusCode)
                {
                    // The body is returned as a raw string without parsing, so validating the
                    // backup JSON is left to the caller.
                    return await response.Content.ReadAsStringAsync();
                }

                logger.LogWarning("{Method}: Server returned {Status} for id={Id}", nameof(GetStrategyBackupJsonAsync), response.StatusCode, id);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error for id={Id}", nameof(GetStrategyBackupJsonAsync), id);
            }
            // Returns null for offline, no server, bad status or exception, which lets callers
            // tell a failed download apart from an empty string body.
            return null;
        }

        /// <summary>
        /// Returns the catalog of shared strategies for a Vendor Type.
        /// </summary>
        public async Task<List<SharedStrategyCatalogItem>> GetSharedStrategyCatalogAsync(int vendorType)
        {
            try
            {
                bool isInternetConnected = await this.InternetConnectionIsAvailableAsync().ConfigureAwait(false);
                if (!isInternetConnected) return new();

                string serverUrl = await GetLorraBexServerUrlAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(serverUrl)) return new();

                // vendorType is an int sent only in the query string; the catalog route takes no
                // store number.
                string url = $"{serverUrl}/api/v2/SharedStrategy?vendorType={vendorType}";
                using var client = CreateHttpClientWithTimeout(30);
                using var response = await SendWithAuthRetryAsync(client, () => client.GetAsync(url));

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync();
                    // Any shape problem in the JSON throws, and the exception is logged and turned
                    // into an empty list below.
                    return JsonConvert.DeserializeObject<List<SharedStrategyCatalogItem>>(responseJson) ?? new();
                }

                logger.LogWarning("{Method}: Server returned {Status}", nameof(GetSharedStrategyCatalogAsync), response.StatusCode);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(GetSharedStrategyCatalogAsync));
            }
            // As with the backup list, every failure gives an empty catalog, not null.
            return new();
        }
    }
}
