/*
 * Wraps the server's issue endpoints for a store. Two reads fetch open issues and issue detail,
 * and six writes post app updates, developer resolutions, fix confirmations and rejections,
 * store-side resolution and store-driven status changes. Each method, after any argument check,
 * confirms connectivity, fetches the server base URL, builds an issue-specific URL, sends the
 * request on an HttpClient created and disposed for that call, and then maps the outcome. The
 * reads hand back the deserialized body, or null on any failure. The writes instead return a
 * response object whose ErrorCode and ErrorMessage describe the failure, so callers test ErrorCode
 * rather than catching exceptions. The logger and the helpers for connectivity, base URL, client
 * creation, bearer token and authenticated send are shared across the partial class.
 */
using System.Text;
using Serilog;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.IO.Compression;
using Newtonsoft.Json;

namespace AlveTro.Services
{
    public partial class ApiClientService : IApiClientService
    {
        /// <summary>
        /// Get the open issues of a store from the LorraBex server
        /// </summary>
        public async Task<AlveTro.Common.Models.DTO.OpenIssuesResponse> GetOpenIssuesForStoreAsync(
            string storeNumber, int vendorId)
        {
            // The whole body is guarded, so any failure ends as null, and the cause is visible
            // only in the log.
            try
            {
                // Returning here, before any URL work, means an offline device gets null with no
                // log entry, unlike the HTTP failures below.
                if (!await InternetConnectionIsAvailableAsync())
                    return null;

                string serverUrl = await GetLorraBexServerUrlAsync();
                // An unset or empty base URL is treated like being offline: a silent null.
                if (string.IsNullOrEmpty(serverUrl))
                    return null;

                // Vendor id comes before store number in the path. For vendorId 7 and storeNumber
                // "0042" the request goes to {server}/api/issues/store/7/0042/open, and the store
                // number is inserted as given, so its leading zeros are kept.
                string url = $"{serverUrl}/api/issues/store/{vendorId}/{storeNumber}/open";

                // A new client is made for this call and disposed when the block ends; 30 is
                // passed here, twice the value used by the detail fetch.
                using (var client = CreateHttpClientWithTimeout(30))
                {
                    // The response is disposed with the enclosing block, after its body has been
                    // read.
                    using var response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        // Newtonsoft returns null for an empty body, so a success with no content
                        // also yields null. A body that is not valid JSON throws and is turned
                        // into null by the general catch below.
                        return JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.OpenIssuesResponse>(json);
                    }
                    // Any non-success status, such as 404 or 500, is logged with its status code
                    // and turned into null.
                    logger.LogWarning("{Method}: Server returned {StatusCode}",
                        nameof(GetOpenIssuesForStoreAsync), response.StatusCode);
                    return null;
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its timeout as TaskCanceledException. C# requires this catch
                // and the one for HttpRequestException to stay ahead of the general Exception
                // catch.
                logger.LogWarning("{Method}: Request timed out fetching open issues", nameof(GetOpenIssuesForStoreAsync));
                return null;
            }
            catch (HttpRequestException)
            {
                // Network-level failures such as an unreachable host land here and are logged
                // without the exception object.
                logger.LogWarning("{Method}: Network error fetching open issues", nameof(GetOpenIssuesForStoreAsync));
                return null;
            }
            catch (Exception ex)
            {
                // Covers everything else, including JSON parse errors, and is the only branch in
                // this method that logs the exception itself.
                logger.LogWarning(ex, "{Method}: Failed to get open issues for store",
                    nameof(GetOpenIssuesForStoreAsync));
                return null;
            }
        }

        /// <summary>
        /// Fetch issue detail for a store
        /// </summary>
        public async Task<AlveTro.Common.Models.Support.IssueDetailForDevResponse> GetIssueDetailForStoreAsync(
            int issueId, string storeNumber, int vendorId)
        {
            // This method has a single catch, so timeouts, network errors and parse errors are all
            // logged with the exception under one message that names the issue id.
            try
            {
                if (!await InternetConnectionIsAvailableAsync())
                    return null;

                string serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl))
                    return null;

                // The issue id goes in the path, and the store and vendor go in the query string.
                // For issue 15, store "0042" and vendor 7 the request is
                // {server}/api/issues/15/detail?storeNumber=0042&vendorId=7.
                string url = $"{serverUrl}/api/issues/{issueId}/detail?storeNumber={storeNumber}&vendorId={vendorId}";

                // 15 is passed here, half the value the other requests in this class use.
                using (var client = CreateHttpClientWithTimeout(15))
                {
                    // Awaited before GetAsync, so the request carries whatever the helper attaches
                    // to this client.
                    await AttachBearerTokenAsync(client);
                    using var response = await client.GetAsync(url);
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        // A success with an empty body yields null here too, which the caller
                        // cannot tell apart from a failure.
                        return JsonConvert.DeserializeObject<AlveTro.Common.Models.Support.IssueDetailForDevResponse>(json);
                    }
                    logger.LogWarning("{Method}: Server returned {StatusCode}",
                        nameof(GetIssueDetailForStoreAsync), response.StatusCode);
                    return null;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "{Method}: Failed to fetch issue detail for {IssueId}",
                    nameof(GetIssueDetailForStoreAsync), issueId);
                return null;
            }
        }

        /// <summary>
        /// Send an updated copy of an issue from the app to the server.
        /// </summary>
        public async Task<AlveTro.Common.Models.DTO.IssueUpdateFromAppResponse> UpdateIssueFromAppAsync(
            int issueId, AlveTro.Common.Models.DTO.IssueUpdateFromAppRequest request)
        {
            // Checked outside the try, so a null request is rejected with VALIDATION_ERROR before
            // any connectivity check or network use.
            if (request == null)
                return new AlveTro.Common.Models.DTO.IssueUpdateFromAppResponse
                    { ErrorCode = "VALIDATION_ERROR", ErrorMessage = "Request cannot be null" };

            try
            {
                // The write methods report each early exit with its own code, NO_CONNECTION here
                // and NO_SERVER next, so callers can tell them apart without the log.
                if (!await InternetConnectionIsAvailableAsync())
                    return new AlveTro.Common.Models.DTO.IssueUpdateFromAppResponse
                        { ErrorCode = "NO_CONNECTION", ErrorMessage = "Internet connection not available" };

                string serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl))
                    return new AlveTro.Common.Models.DTO.IssueUpdateFromAppResponse
                        { ErrorCode = "NO_SERVER", ErrorMessage = "Unable to connect to server" };

                // For issue 15 this posts to {server}/api/issues/15/update-from-app. The issue id
                // in the path picks the target, and the serialized request is the body.
                string url = $"{serverUrl}/api/issues/{issueId}/update-from-app";
                string json = JsonConvert.SerializeObject(request);

                // Content and client are both disposed at the end of the block, after the response
                // and its body have been used.
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var client = CreateHttpClientWithTimeout(30))
                {
                    // The helper gets a delegate rather than a started task, so the POST begins
                    // only when the helper invokes it. The helper also receives the same client,
                    // and every invocation reuses this one content object.
                    using var response = await SendWithAuthRetryAsync(client,
                        () => client.PostAsync(url, content));
                    // The body is read before the status check because both the success parse and
                    // the error parse below need it.
                    string responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // A body that is not valid JSON throws here and reaches the general catch,
                        // which reports EXCEPTION. PARSE_ERROR covers only a body that
                        // deserializes to null, such as an empty one or the literal null.
                        var result = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueUpdateFromAppResponse>(responseContent);
                        if (result == null)
                        {
                            result = new AlveTro.Common.Models.DTO.IssueUpdateFromAppResponse();
                            result.ErrorCode = "PARSE_ERROR";
                            result.ErrorMessage = "Failed to parse response";
                        }
                        // On success the server's own object is returned unchanged, including any
                        // ErrorCode it set.
                        return result;
                    }

                    // Non-success bodies are tried as the server's structured error. The empty
                    // catch means an HTML or plain-text error page simply falls through to the
                    // generic HTTP_ERROR below.
                    try
                    {
                        var error = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueDraftErrorResponse>(responseContent);
                        // The server's code and text are passed on only when HasContent accepts
                        // the parsed error. The error type's Message field becomes ErrorMessage on
                        // the result.
                        if (HasContent(error))
                            return new AlveTro.Common.Models.DTO.IssueUpdateFromAppResponse
                                { ErrorCode = error.ErrorCode, ErrorMessage = error.Message };
                    }
                    catch {  }

                    // The status is formatted by its enum name, so a 503 gives "Server returned
                    // ServiceUnavailable".
                    return new AlveTro.Common.Models.DTO.IssueUpdateFromAppResponse
                        { ErrorCode = "HTTP_ERROR", ErrorMessage = $"Server returned {response.StatusCode}" };
                }
            }
            catch (HttpRequestException hex)
            {
                // For network failures the exception's own message becomes ErrorMessage, so the
                // text the caller sees comes from the HTTP stack.
                logger.LogWarning(hex, "{Method}: HttpRequestException", nameof(UpdateIssueFromAppAsync));
                return new AlveTro.Common.Models.DTO.IssueUpdateFromAppResponse
                    { ErrorCode = "CONNECTION_ERROR", ErrorMessage = hex.Message };
            }
            catch (TaskCanceledException tex)
            {
                // Timeouts get a fixed message rather than the exception text.
                logger.LogWarning(tex, "{Method}: Request timed out", nameof(UpdateIssueFromAppAsync));
                return new AlveTro.Common.Models.DTO.IssueUpdateFromAppResponse
                    { ErrorCode = "TIMEOUT", ErrorMessage = "Request timed out" };
            }
            catch (Exception ex)
            {
                // Only this unexpected case logs at error level; the other catches log warnings.
                logger.LogError(ex, "{Method}: Unexpected error", nameof(UpdateIssueFromAppAsync));
                return new AlveTro.Common.Models.DTO.IssueUpdateFromAppResponse
                    { ErrorCode = "EXCEPTION", ErrorMessage = ex.Message };
            }
        }
        /// <summary>
        /// Send a development resolution for an issue to the server.
        /// </summary>
        public async Task<AlveTro.Common.Models.DTO.IssueResolveFromDevResponse> ResolveIssueFromDevAsync(
            int issueId, AlveTro.Common.Models.DTO.IssueResolveFromDevRequest request)
        {
            // Same null guard as the update method, and the same error-code mapping throughout.
            if (request == null)
                return new AlveTro.Common.Models.DTO.IssueResolveFromDevResponse
                { ErrorCode = "VALIDATION_ERROR", ErrorMessage = "Request cannot be null" };

            try
            {
                if (!await InternetConnectionIsAvailableAsync())
                    return new AlveTro.Common.Models.DTO.IssueResolveFromDevResponse
                    { ErrorCode = "NO_CONNECTION", ErrorMessage = "Internet connection not available" };

                string serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl))
                    return new AlveTro.Common.Models.DTO.IssueResolveFromDevResponse
                    { ErrorCode = "NO_SERVER", ErrorMessage = "Unable to connect to server" };

                // For issue 15 this posts to {server}/api/issues/15/resolve-from-dev.
                string url = $"{serverUrl}/api/issues/{issueId}/resolve-from-dev";
                string json = JsonConvert.SerializeObject(request);

                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var client = CreateHttpClientWithTimeout(30))
                {
                    // Sent directly on the new client with no auth helper involved, so the request
                    // carries only what CreateHttpClientWithTimeout set up.
                    using var response = await client.PostAsync(url, content);
                    string responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        var result = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueResolveFromDevResponse>(responseContent);
                        if (result == null)
                        {
                            result = new AlveTro.Common.Models.DTO.IssueResolveFromDevResponse();
                            result.ErrorCode = "PARSE_ERROR";
                            result.ErrorMessage = "Failed to parse response";
                        }
                        return result;
                    }

                    try
                    {
                        // Error bodies are parsed with the same IssueDraftErrorResponse type the
                        // other write methods use.
                        var error = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueDraftErrorResponse>(responseContent);
                        if (HasContent(error))
                            return new AlveTro.Common.Models.DTO.IssueResolveFromDevResponse
                            { ErrorCode = error.ErrorCode, ErrorMessage = error.Message };
                    }
                    catch {  }

                    // Reached when the status failed and the body gave no structured error that
                    // HasContent accepted, or could not be parsed at all.
                    return new AlveTro.Common.Models.DTO.IssueResolveFromDevResponse
                    { ErrorCode = "HTTP_ERROR", ErrorMessage = $"Server returned {response.StatusCode}" };
                }
            }
            catch (HttpRequestException hex)
            {
                logger.LogWarning(hex, "{Method}: HttpRequestException", nameof(ResolveIssueFromDevAsync));
                return new AlveTro.Common.Models.DTO.IssueResolveFromDevResponse
                { ErrorCode = "CONNECTION_ERROR", ErrorMessage = hex.Message };
            }
            catch (TaskCanceledException tex)
            {
                logger.LogWarning(tex, "{Method}: Request timed out", nameof(ResolveIssueFromDevAsync));
                return new AlveTro.Common.Models.DTO.IssueResolveFromDevResponse
                { ErrorCode = "TIMEOUT", ErrorMessage = "Request timed out" };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(ResolveIssueFromDevAsync));
                return new AlveTro.Common.Models.DTO.IssueResolveFromDevResponse
                { ErrorCode = "EXCEPTION", ErrorMessage = ex.Message };
            }
        }
        /// <summary>
        /// Confirm a proposed fix for an issue on the server, with an optional comment.
        /// </summary>
        public async Task<AlveTro.Common.Models.DTO.IssueConfirmFixResponse> ConfirmIssueFixAsync(
            int issueId, string comment = null)
        {
            // There is no request argument to validate, so the method starts directly with the
            // connectivity check.
            try
            {
                if (!await InternetConnectionIsAvailableAsync())
                    return new AlveTro.Common.Models.DTO.IssueConfirmFixResponse
                    { ErrorCode = "NO_CONNECTION", ErrorMessage = "Internet connection not available" };

                string serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl))
                    return new AlveTro.Common.Models.DTO.IssueConfirmFixResponse
                    { ErrorCode = "NO_SERVER", ErrorMessage = "Unable to connect to server" };

                // For issue 15 this posts to {server}/api/issues/15/confirm-fix.
                string url = $"{serverUrl}/api/issues/{issueId}/confirm-fix";
                // The body is built here from the optional comment. A call without a comment still
                // sends a body, with Comment left null.
                var request = new AlveTro.Common.Models.DTO.IssueConfirmFixRequest { Comment = comment };
                string json = JsonConvert.SerializeObject(request);

                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var client = CreateHttpClientWithTimeout(30))
                {
                    // Goes through the same auth-wrapping send as the update method, with the
                    // delegate reusing this content.
                    using var response = await SendWithAuthRetryAsync(client,
                        () => client.PostAsync(url, content));
                    string responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        var result = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueConfirmFixResponse>(responseContent);
                        if (result == null)
                        {
                            result = new AlveTro.Common.Models.DTO.IssueConfirmFixResponse();
                            result.ErrorCode = "PARSE_ERROR";
                            result.ErrorMessage = "Failed to parse response";
                        }
                        // As in the update method, a body that deserializes to null is reported as
                        // PARSE_ERROR rather than as success.
                        return result;
                    }

                    try
                    {
                        var error = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueDraftErrorResponse>(responseContent);
                        if (HasContent(error))
                            return new AlveTro.Common.Models.DTO.IssueConfirmFixResponse
                            { ErrorCode = error.ErrorCode, ErrorMessage = error.Message };
                    }
                    catch {  }

                    return new AlveTro.Common.Models.DTO.IssueConfirmFixResponse
                    { ErrorCode = "HTTP_ERROR", ErrorMessage = $"Server returned {response.StatusCode}" };
                }
            }
            catch (HttpRequestException hex)
            {
                logger.LogWarning(hex, "{Method}: HttpRequestException", nameof(ConfirmIssueFixAsync));
                return new AlveTro.Common.Models.DTO.IssueConfirmFixResponse
                { ErrorCode = "CONNECTION_ERROR", ErrorMessage = hex.Message };
            }
            catch (TaskCanceledException tex)
            {
                logger.LogWarning(tex, "{Method}: Request timed out", nameof(ConfirmIssueFixAsync));
                return new AlveTro.Common.Models.DTO.IssueConfirmFixResponse
                { ErrorCode = "TIMEOUT", ErrorMessage = "Request timed out" };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(ConfirmIssueFixAsync));
                return new AlveTro.Common.Models.DTO.IssueConfirmFixResponse
                { ErrorCode = "EXCEPTION", ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Reject a proposed fix for an issue on the server, with an optional comment.
        /// </summary>
        public async Task<AlveTro.Common.Models.DTO.IssueRejectFixResponse> RejectIssueFixAsync(
            int issueId, string comment = null)
        {
            // Mirrors the confirm method step for step. Only the endpoint, the request type and
            // the response type differ.
            try
            {
                if (!await InternetConnectionIsAvailableAsync())
                    return new AlveTro.Common.Models.DTO.IssueRejectFixResponse
                    { ErrorCode = "NO_CONNECTION", ErrorMessage = "Internet connection not available" };

                string serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl))
                    return new AlveTro.Common.Models.DTO.IssueRejectFixResponse
                    { ErrorCode = "NO_SERVER", ErrorMessage = "Unable to connect to server" };

                // For issue 15 this posts to {server}/api/issues/15/reject-fix.
                string url = $"{serverUrl}/api/issues/{issueId}/reject-fix";
                // The optional comment is the only field set. A null comment still produces a
                // request body.
                var request = new AlveTro.Common.Models.DTO.IssueRejectFixRequest { Comment = comment };
                string json = JsonConvert.SerializeObject(request);

                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var client = CreateHttpClientWithTimeout(30))
                {
                    using var response = await SendWithAuthRetryAsync(client,
                        () => client.PostAsync(url, content));
                    string responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        var result = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueRejectFixResponse>(responseContent);
                        if (result == null)
                        {
                            result = new AlveTro.Common.Models.DTO.IssueRejectFixResponse();
                            result.ErrorCode = "PARSE_ERROR";
                            result.ErrorMessage = "Failed to parse response";
                        }
                        return result;
                    }

                    try
                    {
                        var error = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueDraftErrorResponse>(responseContent);
                        if (HasContent(error))
                            return new AlveTro.Common.Models.DTO.IssueRejectFixResponse
                            { ErrorCode = error.ErrorCode, ErrorMessage = error.Message };
                    }
                    catch {  }

                    return new AlveTro.Common.Models.DTO.IssueRejectFixResponse
                    { ErrorCode = "HTTP_ERROR", ErrorMessage = $"Server returned {response.StatusCode}" };
                }
            }
            catch (HttpRequestException hex)
            {
                logger.LogWarning(hex, "{Method}: HttpRequestException", nameof(RejectIssueFixAsync));
                return new AlveTro.Common.Models.DTO.IssueRejectFixResponse
                { ErrorCode = "CONNECTION_ERROR", ErrorMessage = hex.Message };
            }
            catch (TaskCanceledException tex)
            {
                logger.LogWarning(tex, "{Method}: Request timed out", nameof(RejectIssueFixAsync));
                return new AlveTro.Common.Models.DTO.IssueRejectFixResponse
                { ErrorCode = "TIMEOUT", ErrorMessage = "Request timed out" };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(RejectIssueFixAsync));
                return new AlveTro.Common.Models.DTO.IssueRejectFixResponse
                { ErrorCode = "EXCEPTION", ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Store marks an issue as resolved from their side.
        /// </summary>
        public async Task<AlveTro.Common.Models.DTO.IssueUserResolveResponse> UserResolveIssueAsync(
            int issueId, AlveTro.Common.Models.DTO.IssueUserResolveRequest request)
        {
            // The write methods below handle a 2xx differently from those above: they never report
            // PARSE_ERROR.
            try
            {
                if (!await InternetConnectionIsAvailableAsync())
                    return new AlveTro.Common.Models.DTO.IssueUserResolveResponse
                        { ErrorCode = "NO_CONNECTION", ErrorMessage = "Internet connection not available" };

                string serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl))
                    return new AlveTro.Common.Models.DTO.IssueUserResolveResponse
                        { ErrorCode = "NO_SERVER", ErrorMessage = "Unable to connect to server" };

                // For issue 15 this posts to {server}/api/issues/15/user-resolved.
                // UserChangeIssueStatusAsync also calls this method as its fallback.
                string url = $"{serverUrl}/api/issues/{issueId}/user-resolved";
                string json = JsonConvert.SerializeObject(request);

                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var client = CreateHttpClientWithTimeout(30))
                {
                    using var response = await SendWithAuthRetryAsync(client,
                        () => client.PostAsync(url, content));
                    string responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // Any parse outcome on a 2xx counts as success. Invalid JSON and a null
                        // result both return an empty response whose ErrorCode keeps its default.
                        try
                        {
                            return JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueUserResolveResponse>(responseContent)
                                   ?? new AlveTro.Common.Models.DTO.IssueUserResolveResponse();
                        }
                        catch
                        {
                            return new AlveTro.Common.Models.DTO.IssueUserResolveResponse();
                        }
                    }

                    // This method logs the full response body of a failed request, which the
                    // earlier write methods do not.
                    logger.LogWarning("{Method}: Server returned {StatusCode}: {Body}",
                        nameof(UserResolveIssueAsync), response.StatusCode, responseContent);

                    // The anonymous object only supplies the shape. By default Newtonsoft matches
                    // ErrorCode and Message by name, ignoring case.
                    var errorAnon = new { ErrorCode = "", Message = "" };
                    // This parse is not wrapped in an inner try. A body that is not JSON therefore
                    // throws into the general catch and comes back as EXCEPTION with the parser's
                    // message, not as HTTP_ERROR.
                    var err = JsonConvert.DeserializeAnonymousType(responseContent, errorAnon);
                    // A server error is passed through only when it carries a non-empty ErrorCode.
                    // A body with just a Message falls through to HTTP_ERROR.
                    if (err != null && !string.IsNullOrEmpty(err.ErrorCode))
                        return new AlveTro.Common.Models.DTO.IssueUserResolveResponse
                        {
                            ErrorCode = err.ErrorCode,
                            ErrorMessage = err.Message
                        };

                    return new AlveTro.Common.Models.DTO.IssueUserResolveResponse
                    { ErrorCode = "HTTP_ERROR", ErrorMessage = $"Server returned {response.StatusCode}" };
                }
            }
            catch (HttpRequestException hex)
            {
                logger.LogWarning(hex, "{Method}: Connection error", nameof(UserResolveIssueAsync));
                return new AlveTro.Common.Models.DTO.IssueUserResolveResponse
                    { ErrorCode = "CONNECTION_ERROR", ErrorMessage = hex.Message };
            }
            catch (TaskCanceledException tex)
            {
                logger.LogWarning(tex, "{Method}: Request timed out", nameof(UserResolveIssueAsync));
                return new AlveTro.Common.Models.DTO.IssueUserResolveResponse
                    { ErrorCode = "TIMEOUT", ErrorMessage = "Request timed out" };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(UserResolveIssueAsync));
                return new AlveTro.Common.Models.DTO.IssueUserResolveResponse
                    { ErrorCode = "EXCEPTION", ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Store-driven status change of an issue. If the server answers 404 and the
        /// requested status is "Resolved", falls back to UserResolveIssueAsync.
        /// </summary>
        public async Task<AlveTro.Common.Models.DTO.IssueUserStatusResponse> UserChangeIssueStatusAsync(
            int issueId, AlveTro.Common.Models.DTO.IssueUserStatusRequest request)
        {
            try
            {
                if (!await InternetConnectionIsAvailableAsync())
                    return new AlveTro.Common.Models.DTO.IssueUserStatusResponse
                        { ErrorCode = "NO_CONNECTION", ErrorMessage = "Internet connection not available" };

                string serverUrl = await GetLorraBexServerUrlAsync();
                if (string.IsNullOrEmpty(serverUrl))
                    return new AlveTro.Common.Models.DTO.IssueUserStatusResponse
                        { ErrorCode = "NO_SERVER", ErrorMessage = "Unable to connect to server" };

                // For issue 15 this posts to {server}/api/issues/15/user-status.
                string url = $"{serverUrl}/api/issues/{issueId}/user-status";
                string json = JsonConvert.SerializeObject(request);

                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var client = CreateHttpClientWithTimeout(30))
                {
                    using var response = await SendWithAuthRetryAsync(client,
                        () => client.PostAsync(url, content));
                    string responseContent = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // The 2xx handling is as lenient as in UserResolveIssueAsync: unparsable
                        // or null bodies give an empty response with no ErrorCode.
                        try
                        {
                            return JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueUserStatusResponse>(responseContent)
                                   ?? new AlveTro.Common.Models.DTO.IssueUserStatusResponse();
                        }
                        catch
                        {
                            return new AlveTro.Common.Models.DTO.IssueUserStatusResponse();
                        }
                    }

                    // The fallback applies only to a 404 whose Status is exactly "Resolved",
                    // compared ordinally and case-sensitively. A 404 for any other status, or for
                    // "resolved" in lower case, is reported as HTTP_ERROR.
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound && request.Status == "Resolved")
                    {
                        logger.LogInformation("{Method}: user-status endpoint not available, falling back to user-resolved",
                            nameof(UserChangeIssueStatusAsync));
                        // Only Comment and SystemInfo carry over, because the target status is
                        // implied by the user-resolved endpoint.
                        var fallbackRequest = new AlveTro.Common.Models.DTO.IssueUserResolveRequest
                        {
                            Comment = request.Comment,
                            SystemInfo = request.SystemInfo
                        };
                        // This is a second full round trip. UserResolveIssueAsync repeats the
                        // connectivity and server URL checks and opens its own client, while this
                        // method's client and 404 response stay held until the block ends.
                        var fallback = await UserResolveIssueAsync(issueId, fallbackRequest);
                        // NewStatus is set to "Resolved" whatever the fallback returned, so
                        // callers must check ErrorCode to know whether the resolve worked. A
                        // fallback that timed out, for example, yields NewStatus "Resolved" with
                        // ErrorCode TIMEOUT.
                        return new AlveTro.Common.Models.DTO.IssueUserStatusResponse
                        {
                            IssueId = fallback.IssueId,
                            PublicId = fallback.PublicId,
                            NewStatus = "Resolved",
                            ErrorCode = fallback.ErrorCode,
                            ErrorMessage = fallback.ErrorMessage
                        };
                    }

                    // Only failures that skip the fallback reach this log. No structured server
                    // error is parsed here, so each of them becomes HTTP_ERROR.
                    logger.LogWarning("{Method}: Server returned {StatusCode}: {Body}",
                        nameof(UserChangeIssueStatusAsync), response.StatusCode, responseContent);
                    return new AlveTro.Common.Models.DTO.IssueUserStatusResponse
                    { ErrorCode = "HTTP_ERROR", ErrorMessage = $"Server returned {response.StatusCode}" };
                }
            }
            catch (HttpRequestException hex)
            {
                // An HttpRequestException thrown inside the fallback is caught there, so this
                // catch sees only failures of the user-status request itself.
                logger.LogWarning(hex, "{Method}: Connection error", nameof(UserChangeIssueStatusAsync));
                return new AlveTro.Common.Models.DTO.IssueUserStatusResponse
                    { ErrorCode = "CONNECTION_ERROR", ErrorMessage = hex.Message };
            }
            catch (TaskCanceledException tex)
            {
                logger.LogWarning(tex, "{Method}: Request timed out", nameof(UserChangeIssueStatusAsync));
                return new AlveTro.Common.Models.DTO.IssueUserStatusResponse
                    { ErrorCode = "TIMEOUT", ErrorMessage = "Request timed out" };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(UserChangeIssueStatusAsync));
                return new AlveTro.Common.Models.DTO.IssueUserStatusResponse
                    { ErrorCode = "EXCEPTION", ErrorMessage = ex.Message };
            }
        }
    }
}
