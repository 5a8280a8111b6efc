/*
 * Calls the support server's HTTP API for sign-in and booking links, an appointment count,
 * developer issue lists and details, issue submission, submission completion and attachment
 * uploads. Each network method resolves the server base URL (most also check connectivity first),
 * creates its own HttpClient with a per-call timeout, and turns failures into null, zero, an empty
 * list, false, or a response object carrying an ErrorCode instead of throwing. User-facing calls
 * go through SendWithAuthRetryAsync, while the developer issue calls identify the machine with an
 * X-Machine-Hash header. Issues are submitted first, attachments are uploaded against the returned
 * issue, and CompleteIssueSubmissionAsync then tells the server the uploads are done.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Models.Support;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using AlveTro.Common;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using AlveTro.Common.Services.Blob;

namespace AlveTro.Services
{
    public partial class ApiClientService : IApiClientService
    {
        /// <inheritdoc />
        public async Task<string?> GetMagicLinkAsync(string targetPath)
        {

            // Every exit path returns null, so callers only need a null check to fall back to
            // another URL. The outer catch also covers timeouts and JSON parse errors.
            try
            {
                // Connectivity is checked before resolving the server URL, so an offline machine
                // gets a single warning and no request is attempted.
                if (!await InternetConnectionIsAvailableAsync().ConfigureAwait(false))
                {
                    logger.LogWarning("Magic link skipped for {TargetPath} — no internet connection", targetPath);
                    return null;
                }
                // An empty or null server URL means no request can be built, so the link is
                // skipped rather than posting to a relative path.
                var serverUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    logger.LogWarning("Magic link skipped for {TargetPath} — server URL unavailable", targetPath);
                    return null;
                }

                var url = $"{serverUrl}/api/auth/magic-link";
                // The body is an anonymous object, so it serializes as {"TargetPath": "..."} using
                // Newtonsoft's default property naming.
                var request = new { TargetPath = targetPath };
                var json = JsonConvert.SerializeObject(request);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                using var httpClient = CreateHttpClientWithTimeout(timeoutSeconds: DefaultTimeoutSeconds);
                // The request is passed as a delegate rather than as a started task, so
                // SendWithAuthRetryAsync decides when, and how often, to issue it on this client.
                using var response = await SendWithAuthRetryAsync(httpClient, () => httpClient.PostAsync(url, content)).ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var result = JsonConvert.DeserializeAnonymousType(responseJson, new { Url = "" });
                    if (!string.IsNullOrEmpty(result?.Url))
                    {
                        logger.LogInformation("Magic link generated for {TargetPath}", targetPath);
                        return result.Url;
                    }
                    logger.LogWarning("Magic link response was empty for {TargetPath}", targetPath);
                    return null;
                }

                // The error body is read and logged together with the numeric status code (for
                // example 401) to help diagnose server-side rejections. The caller still only sees
                // null.
                var errorBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                logger.LogWarning("Magic link failed for {TargetPath} — HTTP {StatusCode}: {ErrorBody}",
                    targetPath, (int)response.StatusCode, errorBody);
                return null;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Magic link request failed for {TargetPath} — falling back to direct URL", targetPath);
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<int> GetAvailableAppointmentCountAsync()
        {
            // No connectivity check is made here. The count is 0 when the URL is missing, the
            // status is not a success, the body lacks Count, or any exception occurs, so 0 also
            // stands for every failure.
            try
            {
                var serverUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return 0;
                }

                var url = $"{serverUrl}/api/schedule/available-count";

                using var httpClient = CreateHttpClientWithTimeout(timeoutSeconds: DefaultTimeoutSeconds);
                using var response = await SendWithAuthRetryAsync(httpClient, () => httpClient.GetAsync(url)).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    return 0;
                }

                var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // With the { Count = 0 } template, a body such as {"Count":3} returns 3, and a
                // JSON null body makes result null, which the next line maps to 0.
                var result = JsonConvert.DeserializeAnonymousType(responseJson, new { Count = 0 });
                return result?.Count ?? 0;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to get available appointment count");
                return 0;
            }
        }

        /// <inheritdoc />
        public async Task<string?> GetBookingLinkAsync()
        {
            // Unlike GetMagicLinkAsync, this does not check connectivity first. An offline call
            // fails inside SendWithAuthRetryAsync and is caught below as null.
            try
            {
                var serverUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return null;
                }

                var url = $"{serverUrl}/api/auth/booking-link";

                using var httpClient = CreateHttpClientWithTimeout(timeoutSeconds: DefaultTimeoutSeconds);
                // A POST with null content sends an empty body. The endpoint needs no request data
                // beyond the caller's authentication.
                using var response = await SendWithAuthRetryAsync(httpClient, () => httpClient.PostAsync(url, null)).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // The nullable string template lets a missing Url come back as null rather than an
                // empty string, so the caller gets either a link or null.
                var result = JsonConvert.DeserializeAnonymousType(responseJson, new { Url = (string?)null });
                return result?.Url;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to get booking link");
                return null;
            }
        }

        /// <inheritdoc />
        public async Task<List<OpenIssueListItem>> GetOpenIssuesForDevAsync()
        {
            // Failures of any kind produce an empty list, so callers cannot tell "no open issues"
            // apart from "server unreachable" except through the logs.
            try
            {
                if (!await InternetConnectionIsAvailableAsync().ConfigureAwait(false))
                {
                    return [];
                }
                var serverUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return [];
                }

                var url = $"{serverUrl}/api/support/issues/open";
                // The machine name is hashed before it is sent. This call skips
                // SendWithAuthRetryAsync, so the X-Machine-Hash header is its only identification.
                var machineHash = HashMachineName(Environment.MachineName);

                // The header is added to DefaultRequestHeaders of a client created just for this
                // call and disposed afterwards, so it cannot leak into other requests.
                using var httpClient = CreateHttpClientWithTimeout(timeoutSeconds: 15);
                httpClient.DefaultRequestHeaders.Add("X-Machine-Hash", machineHash);

                using var response = await httpClient.GetAsync(url).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // A body of the JSON literal null deserializes to null and is replaced with an
                    // empty list, keeping the non-null return contract.
                    return JsonConvert.DeserializeObject<List<OpenIssueListItem>>(json) ?? [];
                }

                logger.LogWarning("GetOpenIssuesForDevAsync: Server returned {StatusCode}", response.StatusCode);
                return [];
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "GetOpenIssuesForDevAsync: Failed to fetch open issues");
                return [];
            }
        }

        /// <inheritdoc />
        public async Task<List<ReplicableIssueListItem>> GetAllIssuesForReplicationAsync()
        {
            // This follows the same pattern as GetOpenIssuesForDevAsync, but with a 30-second
            // timeout instead of 15, presumably for a larger list of issues.
            try
            {
                if (!await InternetConnectionIsAvailableAsync().ConfigureAwait(false))
                {
                    return [];
                }
                var serverUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return [];
                }

                // The issue list is fetched from the all-for-replication endpoint, authenticated
                // by the same machine-hash header.
                var url = $"{serverUrl}/api/support/issues/all-for-replication";
                var machineHash = HashMachineName(Environment.MachineName);

                using var httpClient = CreateHttpClientWithTimeout(timeoutSeconds: 30);
                httpClient.DefaultRequestHeaders.Add("X-Machine-Hash", machineHash);

                using var response = await httpClient.GetAsync(url).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return JsonConvert.DeserializeObject<List<ReplicableIssueListItem>>(json) ?? [];
                }

                logger.LogWarning("GetAllIssuesForReplicationAsync: Server returned {StatusCode}", response.StatusCode);
                return [];
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "GetAllIssuesForReplicationAsync: Failed to fetch issues for replication");
                return [];
            }
        }

        /// <inheritdoc />
        public async Task<IssueDetailForDevResponse?> GetIssueDetailForDevAsync(int issueId)
        {
            // Returns null for offline, no server URL, a non-success status, a JSON null body, or
            // an exception, so callers must treat null as "detail unavailable".
            try
            {
                if (!await InternetConnectionIsAvailableAsync().ConfigureAwait(false))
                {
                    return null;
                }
                var serverUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return null;
                }

                // The issue id is placed directly into the path. For example, issue 42 becomes
                // {serverUrl}/api/support/issues/42/detail.
                var url = $"{serverUrl}/api/support/issues/{issueId}/detail";
                var machineHash = HashMachineName(Environment.MachineName);

                using var httpClient = CreateHttpClientWithTimeout(timeoutSeconds: 15);
                httpClient.DefaultRequestHeaders.Add("X-Machine-Hash", machineHash);

                using var response = await httpClient.GetAsync(url).ConfigureAwait(false);
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Unlike the list methods, a JSON null body passes straight through as a null
                    // result.
                    return JsonConvert.DeserializeObject<IssueDetailForDevResponse>(json);
                }

                logger.LogWarning("GetIssueDetailForDevAsync: Server returned {StatusCode}", response.StatusCode);
                return null;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "GetIssueDetailForDevAsync: Failed to fetch issue detail for {IssueId}", issueId);
                return null;
            }
        }

        /// <summary>
        /// Returns <c>true</c> only when the <see cref="IssueDraftErrorResponse"/> carries at
        /// least one of the fields we actually recognise (<see cref="IssueDraftErrorResponse.ErrorCode"/>,
        /// <see cref="IssueDraftErrorResponse.Message"/>).
        /// </summary>
        private static bool HasContent([NotNullWhen(true)] IssueDraftErrorResponse? errorResponse)
            => errorResponse != null && (!string.IsNullOrWhiteSpace(errorResponse.ErrorCode)
                                      || !string.IsNullOrWhiteSpace(errorResponse.Message));

        /// <summary>
        /// Centralises hashing so all three developer endpoints send the same X-Machine-Hash value
        /// for this machine.
        /// </summary>
        private static string HashMachineName(string machineName)
            => SupportMachineAuth.Hash(machineName);

        /// <inheritdoc />
        public Task<IssueSubmitResponse> MyAlveTroAsync(IssueSubmitRequest request)
        {
            return Task.FromResult(new IssueSubmitResponse
            {
                ErrorCode = "NOT_IMPLEMENTED",
                ErrorMessage = "Not yet implemented"
            });
        }

        /// <inheritdoc />
        public async Task<IssueSubmitResponse> SubmitIssueAsync(IssueSubmitRequest request)
        {
            // The null check sits outside the try block, so a null request returns
            // VALIDATION_ERROR without touching the network or the logs.
            if (request == null)
            {
                return new IssueSubmitResponse
                {
                    ErrorCode = "VALIDATION_ERROR",
                    ErrorMessage = "Request cannot be null"
                };
            }

            try
            {
                if (!await InternetConnectionIsAvailableAsync().ConfigureAwait(false))
                {
                    return new IssueSubmitResponse
                    {
                        ErrorCode = "NO_CONNECTION",
                        ErrorMessage = "Internet connection not available"
                    };
                }
                // Each early return uses a distinct ErrorCode (NO_CONNECTION, NO_SERVER) so
                // callers can tell offline apart from an unresolved server.
                var serverUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return new IssueSubmitResponse
                    {
                        ErrorCode = "NO_SERVER",
                        ErrorMessage = "Unable to connect to server"
                    };
                }

                var url = $"{serverUrl}/api/issues/submit";
                // The whole request object is serialized as the JSON body. Its shape on the wire
                // is whatever Newtonsoft produces for IssueSubmitRequest.
                var json = JsonConvert.SerializeObject(request);
                using var content = new StringContent(json, Encoding.UTF8, "application/json");

                using var httpClient = CreateHttpClientWithTimeout(timeoutSeconds: 30);
                logger.LogInformation("{Method}: Submitting issue to {Url}", nameof(SubmitIssueAsync), url);
                // The same StringContent instance is captured by the delegate, so any resend by
                // SendWithAuthRetryAsync reuses that content object.
                using var response = await SendWithAuthRetryAsync(
                    httpClient, () => httpClient.PostAsync(url, content))
                    .ConfigureAwait(false);

                // The body is read before the status check so it can be logged for every outcome
                // and parsed as either a success or an error shape.
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                logger.LogInformation("{Method}: Response {StatusCode}: {Body}",
                    nameof(SubmitIssueAsync), response.StatusCode, body);

                if (response.IsSuccessStatusCode)
                {
                    var successResponse = JsonConvert.DeserializeObject<IssueSubmitResponse>(body);
                    // A success status with a JSON null body still returns a response, marked
                    // PARSE_ERROR, so callers never receive null.
                    return successResponse ?? new IssueSubmitResponse
                    {
                        ErrorCode = "PARSE_ERROR",
                        ErrorMessage = "Failed to parse response"
                    };
                }

                // Try to extract the server's actual error code/message so callers can react.
                try
                {
                    // The error body is parsed separately, with its own catch, so a non-JSON body
                    // (such as an HTML error page) falls through to HTTP_ERROR instead of reaching
                    // the outer EXCEPTION handler.
                    var errorResponse = JsonConvert.DeserializeObject<IssueDraftErrorResponse>(body);
                    // HasContent also narrows errorResponse to non-null for the compiler. A body
                    // of {} deserializes but has neither field, so it yields HTTP_ERROR rather
                    // than an empty error.
                    if (HasContent(errorResponse))
                    {
                        return new IssueSubmitResponse
                        {
                            ErrorCode = errorResponse.ErrorCode,
                            ErrorMessage = errorResponse.Message
                        };
                    }
                }
                catch { /* fall through to generic error */ }

                // This generic fallback reports only the status name, for example "Server returned
                // BadRequest", without the body.
                return new IssueSubmitResponse
                {
                    ErrorCode = "HTTP_ERROR",
                    ErrorMessage = $"Server returned {response.StatusCode}"
                };
            }
            catch (HttpRequestException hex)
            {
                // HttpRequestException is caught before the general handler so network failures
                // map to CONNECTION_ERROR and keep the exception's own message.
                logger.LogWarning(hex, "{Method}: HttpRequestException", nameof(SubmitIssueAsync));
                return new IssueSubmitResponse
                {
                    ErrorCode = "CONNECTION_ERROR",
                    ErrorMessage = hex.Message
                };
            }
            catch (TaskCanceledException tex)
            {
                // HttpClient signals its timeout with a TaskCanceledException, which is mapped to
                // TIMEOUT here. The order matters, because this handler must come before the
                // catch-all Exception clause.
                logger.LogWarning(tex, "{Method}: Request timed out", nameof(SubmitIssueAsync));
                return new IssueSubmitResponse
                {
                    ErrorCode = "TIMEOUT",
                    ErrorMessage = "Request timed out"
                };
            }
            catch (Exception ex)
            {
                // Only unexpected exceptions are logged at error level. Network and timeout
                // failures stay warnings.
                logger.LogError(ex, "{Method}: Unexpected error", nameof(SubmitIssueAsync));
                return new IssueSubmitResponse
                {
                    ErrorCode = "EXCEPTION",
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <inheritdoc />
        /// <remarks>
        /// Signals the server that issue-attachment uploads have finished. Failures here are logged
        /// but non-fatal — the issue is already submitted.
        /// </remarks>
        public async Task<bool> CompleteIssueSubmissionAsync(int issueId)
        {
            // A false result does not undo the submission. The caller decides whether to retry,
            // since every failure path, including exceptions, returns false.
            try
            {
                if (!await InternetConnectionIsAvailableAsync().ConfigureAwait(false))
                {
                    logger.LogWarning("{Method}: No internet connection", nameof(CompleteIssueSubmissionAsync));
                    return false;
                }

                var serverUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    logger.LogWarning("{Method}: Unable to resolve server URL", nameof(CompleteIssueSubmissionAsync));
                    return false;
                }

                // The issue id returned by submission is required here. For example, issue 42
                // posts to {serverUrl}/api/issues/42/complete-submission.
                var url = $"{serverUrl}/api/issues/{issueId}/complete-submission";
                using var httpClient = CreateHttpClientWithTimeout(timeoutSeconds: 30);
                logger.LogInformation("{Method}: Completing submission for issue {IssueId}",
                    nameof(CompleteIssueSubmissionAsync), issueId);

                // An empty POST is enough to signal completion. Only the status code is checked,
                // and the response body is ignored.
                using var response = await SendWithAuthRetryAsync(
                    httpClient, () => httpClient.PostAsync(url, null))
                    .ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    logger.LogInformation("{Method}: Submission completed successfully for issue {IssueId}",
                        nameof(CompleteIssueSubmissionAsync), issueId);
                    return true;
                }

                logger.LogWarning("{Method}: Server returned {StatusCode} for issue {IssueId}",
                    nameof(CompleteIssueSubmissionAsync), response.StatusCode, issueId);
                return false;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "{Method}: Failed to complete submission for issue {IssueId}",
                    nameof(CompleteIssueSubmissionAsync), issueId);
                return false;
            }
        }

        /// <summary>
        /// A positive server-provided limit wins. Zero or a negative value falls back to
        /// LegacyUploadMaxBytesFallback, so the limit is never zero or below.
        /// </summary>
        private long EffectiveLegacyUploadMaxBytes => serverLegacyUploadMaxBytes > 0
            ? serverLegacyUploadMaxBytes
            : LegacyUploadMaxBytesFallback;

        /// <inheritdoc />
        public async Task<IssueAttachmentUploadResponse> UploadIssueAttachmentAsync(
            int issueId,
            string filePath,
            string? description = null,
            IProgress<double>? uploadProgress = null)
        {
            // A missing file makes FileInfo.Length throw FileNotFoundException, which the general
            // catch below reports as EXCEPTION.
            try
            {
                // Refuse before any network I/O if the file exceeds the server's limit.
                var maxBytes = EffectiveLegacyUploadMaxBytes;
                var fileSizeBytes = new FileInfo(filePath).Length;
                // Sizes are shown in mebibytes. For example, a 157,286,400-byte file against a
                // 104,857,600-byte limit reports "150.0 MB, over the 100 MB limit" and returns
                // TOO_LARGE.
                if (fileSizeBytes > maxBytes)
                {
                    logger.LogError(
                        "{Method}: {FileName} is {SizeMB:F1} MB, over the server's {LimitMB:F0} MB " +
                        "multipart limit for issue {IssueId}. Not attempting — the attachment was NOT uploaded.",
                        nameof(UploadIssueAttachmentAsync), Path.GetFileName(filePath),
                        fileSizeBytes / (1024.0 * 1024.0), maxBytes / (1024.0 * 1024.0), issueId);

                    return new IssueAttachmentUploadResponse
                    {
                        ErrorCode = "TOO_LARGE",
                        ErrorMessage = $"File is {fileSizeBytes / (1024.0 * 1024.0):F1} MB, " +
                                       $"over the {maxBytes / (1024.0 * 1024.0):F0} MB limit for this upload method."
                    };
                }

                // The size check runs before the connectivity check, so an oversized file is
                // rejected even when offline.
                if (!await InternetConnectionIsAvailableAsync().ConfigureAwait(false))
                {
                    return new IssueAttachmentUploadResponse
                    {
                        ErrorCode = "NO_CONNECTION",
                        ErrorMessage = "Internet connection not available"
                    };
                }

                var serverUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(serverUrl))
                {
                    return new IssueAttachmentUploadResponse
                    {
                        ErrorCode = "NO_SERVER",
                        ErrorMessage = "Unable to connect to server"
                    };
                }

                var url = $"{serverUrl}/api/issues/{issueId}/attachments";

                // The 1800-second timeout, that is 30 minutes, applies to the whole multipart
                // POST, including sending the file body.
                using var httpClient = CreateHttpClientWithTimeout(timeoutSeconds: 1800);

                using var formContent = new MultipartFormDataContent();

                // Wrap the file stream so we can observe upload progress
                using var fileStream = File.OpenRead(filePath);
                var fileLength = fileStream.Length;

                // ProgressStreamContent is used only when a progress sink is supplied. Otherwise a
                // plain StreamContent sends the file without any reporting.
                HttpContent fileContent = uploadProgress != null
                    ? new ProgressStreamContent(fileStream, fileLength, uploadProgress)
                    : new StreamContent(fileStream);

                // The file part is labelled as generic binary whatever its real type is.
                fileContent.Headers.ContentType =
                    new MediaTypeHeaderValue("application/octet-stream");

                // The form field name "file" and the original file name (without its directory)
                // are what the server receives for the attachment part.
                formContent.Add(fileContent, "file", Path.GetFileName(filePath));

                // The description part is added only for a non-empty string, so null and "" both
                // omit the field.
                if (!string.IsNullOrEmpty(description))
                {
                    formContent.Add(new StringContent(description), "description");
                }

                logger.LogInformation("{Method}: Uploading {FileName} ({Size:N0} bytes) to {Url} for issue {IssueId}",
                    nameof(UploadIssueAttachmentAsync), Path.GetFileName(filePath), fileLength, url, issueId);

                using var response = await SendWithAuthRetryAsync(
                    httpClient, () => httpClient.PostAsync(url, formContent))
                    .ConfigureAwait(false);

                // The body is read for every status, so it can be logged on success and embedded
                // in the error message on failure.
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                if (response.IsSuccessStatusCode)
                {
                    logger.LogInformation("{Method}: Upload succeeded for issue {IssueId}: {Body}",
                        nameof(UploadIssueAttachmentAsync), issueId, body);

                    var successResponse = JsonConvert.DeserializeObject<IssueAttachmentUploadResponse>(body);
                    // A success status with a JSON null body returns PARSE_ERROR rather than a
                    // null response.
                    return successResponse ?? new IssueAttachmentUploadResponse
                    {
                        ErrorCode = "PARSE_ERROR",
                        ErrorMessage = "Failed to parse response"
                    };
                }

                logger.LogError("{Method}: Upload failed for issue {IssueId} — HTTP {StatusCode}: {Body}",
                    nameof(UploadIssueAttachmentAsync), issueId, (int)response.StatusCode, body);

                // The server error parse is isolated so a non-JSON body falls through to
                // HTTP_ERROR instead of the outer EXCEPTION handler.
                try
                {
                    var errorResponse = JsonConvert.DeserializeObject<IssueDraftErrorResponse>(body);
                    if (HasContent(errorResponse))
                    {
                        return new IssueAttachmentUploadResponse
                        {
                            ErrorCode = errorResponse.ErrorCode,
                            ErrorMessage = errorResponse.Message
                        };
                    }
                }
                catch { /* fall through */ }

                // Unlike SubmitIssueAsync, this fallback includes the numeric status and the raw
                // body, for example "Server returned 413: ...".
                return new IssueAttachmentUploadResponse
                {
                    ErrorCode = "HTTP_ERROR",
                    ErrorMessage = $"Server returned {(int)response.StatusCode}: {body}"
                };
            }
            catch (HttpRequestException hex)
            {
                logger.LogWarning(hex, "{Method}: HttpRequestException", nameof(UploadIssueAttachmentAsync));
                return new IssueAttachmentUploadResponse
                {
                    ErrorCode = "CONNECTION_ERROR",
                    ErrorMessage = hex.Message
                };
            }
            catch (TaskCanceledException tex)
            {
                // Because no cancellation token is passed to this method, a TaskCanceledException
                // here comes from the 30-minute client timeout.
                logger.LogWarning(tex, "{Method}: Upload timed out", nameof(UploadIssueAttachmentAsync));
                return new IssueAttachmentUploadResponse
                {
                    ErrorCode = "TIMEOUT",
                    ErrorMessage = "Upload timed out"
                };
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "{Method}: Unexpected error", nameof(UploadIssueAttachmentAsync));
                return new IssueAttachmentUploadResponse
                {
                    ErrorCode = "EXCEPTION",
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <inheritdoc />
        public async Task<IssueAttachmentUploadResponse> UploadIssueAttachmentViaBlobAsync(
            int issueId,
            string storeNumber,
            string filePath,
            string? description = null,
            IProgress<double>? uploadProgress = null,
            bool replacePriorByDescription = false,
            IProgress<BlobUploadProgress>? detailedProgress = null,
            CancellationToken ct = default,
            bool isBackup = false)
        {
            // Connectivity and the server URL are checked before the file, so an offline call
            // returns NO_CONNECTION even when the file is missing.
            try
            {
                if (!await InternetConnectionIsAvailableAsync().ConfigureAwait(false))
                {
                    return new IssueAttachmentUploadResponse
                    {
                        ErrorCode = "NO_CONNECTION",
                        ErrorMessage = "Internet connection not available"
                    };
                }

                var baseUrl = await GetLorraBexServerUrlAsync(forceRevalidation: false);
                if (string.IsNullOrEmpty(baseUrl))
                {
                    return new IssueAttachmentUploadResponse
                    {
                        ErrorCode = "NO_SERVER",
                        ErrorMessage = "Unable to connect to server"
                    };
                }

                var fileName = Path.GetFileName(filePath);
                var file = new FileInfo(filePath);
                // The file is checked just before slot negotiation so a file deleted since it was
                // queued fails with FILE_NOT_FOUND instead of an I/O exception mid-upload.
                if (!file.Exists)
                {
                    return new IssueAttachmentUploadResponse
                    {
                        ErrorCode = "FILE_NOT_FOUND",
                        ErrorMessage = $"The file no longer exists: {filePath}"
                    };
                }

                // Ask the server for a resumable upload slot.
                var (slotResponse, slotProbeResult, earlyStopResponse) = await TryOpenUploadSlotAsync(
                    baseUrl, issueId, filePath, fileName, file, ct).ConfigureAwait(false);
                // TryOpenUploadSlotAsync returns a triple. FileTooLarge stops here, using the
                // helper's prepared response or, if none was given, SLOT_FAILED.
                if (slotProbeResult == SlotProbe.FileTooLarge)
                {
                    return earlyStopResponse ?? new IssueAttachmentUploadResponse
                    {
                        ErrorCode = "SLOT_FAILED",
                        ErrorMessage = "The server could not open an upload for this file."
                    };
                }
                // Both conditions are required: an Opened result with a null slot response falls
                // through to the non-resumable path below.
                if (slotProbeResult == SlotProbe.Opened && slotResponse != null)
                {
                    // The resumable path receives the caller's cancellation token and the detailed
                    // progress sink as well as the simple progress.
                    return await UploadViaSlotAsync(
                        baseUrl, issueId, filePath, fileName, file, slotResponse,
                        description, replacePriorByDescription,
                        uploadProgress, detailedProgress, ct, isBackup).ConfigureAwait(false);
                }

                // No usable upload slot: fall back to the non-resumable upload-target path.
                logger.LogInformation(
                    "{Method}: server has no upload-slot endpoint for issue {IssueId}; " +
                    "using the non-resumable upload-target path",
                    nameof(UploadIssueAttachmentViaBlobAsync), issueId);
                // The non-resumable path is given the simple progress sink, the
                // replace-by-description flag and the backup flag. The cancellation token and
                // detailed progress sink are not passed to it.
                return await UploadViaLegacyTargetAsync(
                    baseUrl, issueId, filePath, fileName, description,
                    uploadProgress, replacePriorByDescription, isBackup).ConfigureAwait(false);
            }
            catch (HttpRequestException hex)
            {
                // Network failures from either upload path, or from slot negotiation, surface here
                // as CONNECTION_ERROR with the server-unreachable wording.
                logger.LogError(hex, "{Method}: HTTP error for issue {IssueId}",
                    nameof(UploadIssueAttachmentViaBlobAsync), issueId);
                return new IssueAttachmentUploadResponse
                {
                    ErrorCode = "CONNECTION_ERROR",
                    ErrorMessage = $"Could not reach the server: {hex.Message}"
                };
            }
            catch (TaskCanceledException tex) when (tex.CancellationToken.IsCancellationRequested)
            {
                // The filter separates caller cancellation from timeouts. When the exception's
                // token reports that cancellation was requested, the result is CANCELLED, logged
                // as information rather than as an error.
                logger.LogInformation("{Method}: Upload cancelled for issue {IssueId}",
                    nameof(UploadIssueAttachmentViaBlobAsync), issueId);
                return new IssueAttachmentUploadResponse
                {
                    ErrorCode = "CANCELLED",
                    ErrorMessage = "The upload was cancelled."
                };
            }
            catch (TaskCanceledException tex)
            {
                // Any other TaskCanceledException, such as an HttpClient timeout whose token was
                // not cancelled, is reported as TIMEOUT.
                logger.LogError(tex, "{Method}: Timed out for issue {IssueId}",
                    nameof(UploadIssueAttachmentViaBlobAsync), issueId);
                return new IssueAttachmentUploadResponse
                {
                    ErrorCode = "TIMEOUT",
                    ErrorMessage = "The upload timed out before it finished."
                };
            }
            catch (Exception ex)
            {
                // This catch-all uses UNEXPECTED_ERROR, not the EXCEPTION code of the other upload
                // method, so callers matching codes must handle both.
                logger.LogError(ex, "{Method}: Unexpected error for issue {IssueId}",
                    nameof(UploadIssueAttachmentViaBlobAsync), issueId);
                return new IssueAttachmentUploadResponse
                {
                    ErrorCode = "UNEXPECTED_ERROR",
                    ErrorMessage = $"The upload failed: {ex.Message}"
                };
            }
        }
    }
}
