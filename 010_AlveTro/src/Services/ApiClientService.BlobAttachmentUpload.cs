/*
 * Uploads a local file as an attachment to an issue through cloud blob storage and then registers
 * the stored blob with the server. TryOpenUploadSlotAsync either reuses a cached slot from
 * openUploadSlots, keyed by issue, path, file length and last write time, or asks the server for a
 * new one and classifies the answer with UploadPathDecider. UploadViaSlotAsync gives an opened
 * slot to IResumableBlobUploader, with RenewUploadSlotAsync as its SAS-renewal callback, and drops
 * the cache entry on success or on a failure that cannot be resumed. UploadViaLegacyTargetAsync
 * fetches an upload target through GetWithShortRetriesAsync, falls back to multipart on a bare
 * 404, and writes the blob through a container client. Both upload paths finish in
 * RegisterBlobAsync, and the legacy path also records the server's multipart limit in
 * serverLegacyUploadMaxBytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using AlveTro.Common.Models.DTO;
using AlveTro.Common.Services.Blob;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace AlveTro.Services
{
    public partial class ApiClientService : IApiClientService
    {
        /// <summary>
        /// Asks the server to open an upload slot (POST .../attachments/upload-slot).
        /// <para>
        /// A failure here is almost always transient -- the database behind the server is
        /// momentarily unreachable and the endpoint sheds load with 503. Three attempts with
        /// 2s/6s pauses ride out a short outage without keeping the user waiting long; after
        /// that we give up and report that no slot could be opened.
        /// </para>
        /// </summary>
        private async Task<(AlveTro.Common.Models.DTO.IssueUploadSlotResponse slot, AlveTro.Common.Services.Blob.SlotProbe probe, AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse rejection)> TryOpenUploadSlotAsync(
            string baseUrl, int issueId, string filePath, string fileName, System.IO.FileInfo fileInfo,
            System.Threading.CancellationToken ct)
        {
            // An OPEN slot for the same file and the same file state. This is what makes a
            // second attempt continue the blocks already staged instead of opening a new
            // slot and re-sending from zero.
            var key = new ApiClientService.SlotCacheKey(issueId, filePath, fileInfo.Length, fileInfo.LastWriteTimeUtc);
            // The key includes the file length and last write time, so after the file is edited
            // the lookup misses and a new slot is requested instead of resuming blocks staged from
            // older content.
            if (openUploadSlots.TryGetValue(key, out var open))
            {
                logger.LogInformation(
                    "{Method}: reusing the open upload slot for {FileName} on issue {IssueId} — blocks already staged will not be sent again",
                    nameof(UploadIssueAttachmentViaBlobAsync), fileName, issueId);
                // A cache hit makes no network call and reports Opened, so the caller treats it
                // exactly like a slot the server has just issued.
                return (open, AlveTro.Common.Services.Blob.SlotProbe.Opened, null);
            }

            string slotUrl = $"{baseUrl}/api/issues/{issueId}/attachments/upload-slot";
            var request = new AlveTro.Common.Models.DTO.IssueUploadSlotRequest
            {
                FileName = fileName,
                FileSizeBytes = fileInfo.Length,
            };

            // These are only starting values; every pass of the loop below overwrites both, so
            // after it they hold the last attempt's status and body.
            HttpStatusCode status = HttpStatusCode.ServiceUnavailable;
            string body = string.Empty;

            // Attempt 0 sends at once, attempt 1 waits 2 s and attempt 2 waits 6 s, so the pauses
            // add at most 8 s on top of three 30-second request timeouts. The delay sits outside
            // the try, so cancelling during a pause throws out of this method.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0) await Task.Delay(System.TimeSpan.FromSeconds(attempt == 1 ? 2 : 6), ct);

                try
                {
                    // A new client and a new content object are built on each pass because the
                    // using declarations dispose both when the iteration ends.
                    using var client = CreateHttpClientWithTimeout(30);
                    var json = JsonConvert.SerializeObject(request);
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");

                    using var response = await SendWithAuthRetryAsync(client, () => client.PostAsync(slotUrl, content, ct));
                    status = response.StatusCode;
                    // The body is read whatever the status, so error bodies also reach the slot
                    // and error parsing below.
                    body = await response.Content.ReadAsStringAsync(ct);

                    // Anything that is not a transient is final.
                    if (!AlveTro.Common.Services.Blob.UploadPathDecider.IsWorthRetrying(status))
                        break;

                    logger.LogWarning(
                        "{Method}: upload-slot returned {Status} for issue {IssueId}; retrying",
                        nameof(UploadIssueAttachmentViaBlobAsync), (int)status, issueId);
                }
                catch (System.Exception ex) when ((ex is HttpRequestException or System.Threading.Tasks.TaskCanceledException) && !ct.IsCancellationRequested)
                {
                    // Timed out or would not connect: no capability answer at all.
                    logger.LogWarning(ex, "{Method}: upload-slot request failed for issue {IssueId} (attempt {Attempt})",
                        nameof(UploadIssueAttachmentViaBlobAsync), issueId, attempt + 1);
                    // The catch path never breaks, so a timeout or connection failure always leads
                    // to the next attempt until all three are used; if the last attempt fails this
                    // way, 503 and the exception text are what get classified.
                    status = HttpStatusCode.ServiceUnavailable;
                    body = ex.Message;
                }
            }

            // The body is parsed as a slot regardless of status; an HTML page or an error body
            // either throws, leaving null, or yields a slot with blank fields.
            IssueUploadSlotResponse parsedSlot = null;
            try { parsedSlot = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueUploadSlotResponse>(body); }
            catch { /* no slot in the body */ }

            // A slot counts only when all three fields are non-blank; for example, a 200 body that
            // lacks UploadTag gives false and is then handled as a non-slot answer.
            bool gotSlot = parsedSlot != null
                           && !string.IsNullOrWhiteSpace(parsedSlot.SasUri)
                           && !string.IsNullOrWhiteSpace(parsedSlot.BlobName)
                           && !string.IsNullOrWhiteSpace(parsedSlot.UploadTag);

            IssueDraftErrorResponse parsedError = null;
            // The error shape is parsed only when no slot was found; Classify only needs to know
            // whether it carried a non-blank ErrorCode.
            if (!gotSlot)
            {
                try { parsedError = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueDraftErrorResponse>(body); }
                catch { /* HTML error page or similar; the error body is shown as-is */ }
            }

            // Classify turns the status, the slot check and the error-code check into one
            // SlotProbe. Only Opened and Refused are handled here; any other value falls through
            // to the final return with no slot and no rejection.
            var probe = AlveTro.Common.Services.Blob.UploadPathDecider.Classify(
                status, gotSlot, !string.IsNullOrWhiteSpace(parsedError?.ErrorCode));

            // The slot is stored under the same key computed at the start; UploadViaSlotAsync
            // builds an identical key from the same arguments, which lets it remove this entry
            // later.
            if (probe == AlveTro.Common.Services.Blob.SlotProbe.Opened && parsedSlot != null)
            {
                // Remember it, so that when this attempt fails and the user retries, the
                // retry continues THIS slot rather than opening a new one and uploading the
                // file from the beginning.
                openUploadSlots[key] = parsedSlot;
                logger.LogInformation(
                    "{Method}: opened upload slot {UploadId} for issue {IssueId} — blob {BlobName}, {BlockSize:N0} byte blocks, SAS expires {Expires:u}",
                    nameof(UploadIssueAttachmentViaBlobAsync), parsedSlot.UploadId, issueId,
                    parsedSlot.BlobName, parsedSlot.RecommendedBlockSizeBytes, parsedSlot.ExpiresAtUtc);
                return (parsedSlot, probe, null);
            }

            // Refused yields a SLOT_FAILED response. The server's Message is used when HasContent
            // accepts the error and the Message is non-null; otherwise the text carries the status
            // and raw body, and Trim drops the trailing space when the body is empty, e.g.
            // "...(HTTP 400).".
            if (probe == AlveTro.Common.Services.Blob.SlotProbe.Refused)
            {
                logger.LogError("{Method}: upload-slot refused for issue {IssueId} -- HTTP {Status}: {Body}",
                    nameof(UploadIssueAttachmentViaBlobAsync), issueId, (int)status, body);
                var message = HasContent(parsedError) ? parsedError.Message : null;
                return (null, probe, new AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse
                {
                    ErrorCode = "SLOT_FAILED",
                    ErrorMessage = message ?? $"The server could not open an upload for this file (HTTP {(int)status}). {body}".Trim(),
                });
            }

            // No capability answer; the caller decides what to tell the user.
            return (null, probe, null);
        }
        /// <summary>
        /// Takes a slot from TryOpenUploadSlotAsync, runs the resumable block upload and then
        /// registers the blob. The cache key must match the one the slot was stored under, so every
        /// removal here hits that entry.
        /// </summary>
        private async Task<AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse> UploadViaSlotAsync(
            string baseUrl, int issueId, string filePath, string fileName, System.IO.FileInfo fileInfo,
            AlveTro.Common.Models.DTO.IssueUploadSlotResponse slot, string description, bool replacePriorByDescription,
            System.IProgress<double> uploadProgress, System.IProgress<AlveTro.Common.Models.DTO.BlobUploadProgress> detailedProgress,
            System.Threading.CancellationToken ct, bool isBackup = false)
        {
            var key = new ApiClientService.SlotCacheKey(issueId, filePath, fileInfo.Length, fileInfo.LastWriteTimeUtc);

            // Zero or a negative limit disables this check. Example: a 314572800-byte file against
            // a 262144000-byte limit reads "is 300.0 MB, over the 250 MB limit". The slot is
            // removed because it can never succeed for this file state.
            if (slot.MaxAttachmentBytes > 0 && fileInfo.Length > slot.MaxAttachmentBytes)
            {
                openUploadSlots.TryRemove(key, out _);
                return new AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse
                {
                    ErrorCode = "SIZE_EXCEEDS_LIMIT",
                    ErrorMessage = $"\"{fileName}\" is {fileInfo.Length / 1048576.0:N1} MB, over the {slot.MaxAttachmentBytes / 1048576.0:N0} MB limit for an attachment."
                };
            }

            // The uploader is resolved from the root provider on every call, not held in a field.
            var uploader = rootServiceProvider.GetRequiredService<AlveTro.Common.Services.Blob.IResumableBlobUploader>();

            // The lambda's ct parameter shadows this method's ct, so renewal runs under whatever
            // token the uploader passes in. The callback captures the original slot, so
            // RenewUploadSlotAsync can compare the renewed blob name with it.
            var request = new AlveTro.Common.Models.DTO.ResumableUploadRequest
            {
                FilePath = filePath,
                BlobUri = new System.Uri(slot.SasUri),
                BlobName = slot.BlobName,
                UploadTag = slot.UploadTag,
                BlockSizeBytes = slot.RecommendedBlockSizeBytes,
                ContentType = slot.ContentType,
                SasExpiresAtUtc = slot.ExpiresAtUtc,
                ServerUtcNowAtIssue = slot.ServerUtcNow,
                RenewSasAsync = ct => RenewUploadSlotAsync(baseUrl, issueId, slot, ct),
            };

            // When detailedProgress is supplied it takes precedence; otherwise the plain
            // percentage reporter is adapted with ToPercentAdapter.
            var percentAdapter = detailedProgress ?? uploadProgress.ToPercentAdapter();
            var outcome = await uploader.UploadAsync(request, percentAdapter, ct);

            // A resumable failure leaves the slot cached, so a retry with the same unchanged file
            // continues staging into it.
            if (!outcome.Success)
            {
                // A non-resumable failure means the staged blocks are of no further use,
                // so forget the slot and let the next attempt open a fresh one.
                if (!outcome.IsResumable)
                    openUploadSlots.TryRemove(key, out _);

                logger.LogError(
                    "{Method}: upload failed for issue {IssueId} — {Kind} (Azure {Status} {ErrorCode}); {Resumed:N0} bytes had been resumed, resumable={Resumable}",
                    nameof(UploadIssueAttachmentViaBlobAsync), issueId,
                    outcome.FailureKind, outcome.AzureStatus, outcome.AzureErrorCode, outcome.BytesResumed, outcome.IsResumable);

                // The slot id, the resumable flag and the byte counts go back with the error, so
                // the caller can tell how much was already sent and whether a retry will continue
                // it.
                return new AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse
                {
                    ErrorCode = ErrorCodeFor(outcome.FailureKind),
                    ErrorMessage = MessageFor(outcome, fileName),
                    BlobName = outcome.BlobName,
                    UploadId = slot.UploadId,
                    IsResumable = outcome.IsResumable,
                    BytesTransferred = outcome.BytesTransferred,
                    BytesResumed = outcome.BytesResumed,
                };
            }

            // The slot is forgotten before registration. If registration fails, a later attempt
            // misses the cache and opens a new slot instead of reusing this one.
            openUploadSlots.TryRemove(key, out _);
            var registered = await RegisterBlobAsync(
                baseUrl, issueId, slot.BlobName, fileName, description, fileInfo.Length, replacePriorByDescription, isBackup);

            // The registration response is overwritten with the upload's byte counts, so the
            // caller sees transfer figures on success as well as on failure.
            registered.BytesTransferred = outcome.BytesTransferred;
            registered.BytesResumed = outcome.BytesResumed;
            // The upload itself succeeded; if registration failed, keep the slot id on the
            // response so the caller can refer back to it.
            if (!registered.IsSuccess) registered.UploadId = slot.UploadId;
            return registered;
        }

        /// <summary>
        /// Asks the server for a fresh SAS on the slot already in use. Same blob, same
        /// validator, same block names -- so blocks staged before the renewal remain usable.
        /// Returns null if the slot can no longer be renewed.
        /// </summary>
        private async Task<AlveTro.Common.Models.DTO.BlobSasLease> RenewUploadSlotAsync(
            string baseUrl, int issueId, IssueUploadSlotResponse slot, System.Threading.CancellationToken ct)
        {
            string renewUrl;
            try
            {
                // UploadId is escaped because it forms one path segment. If it is null,
                // EscapeDataString throws, and the catch below turns that into a null lease.
                renewUrl = $"{baseUrl}/api/issues/{issueId}/attachments/upload-slot/{System.Uri.EscapeDataString(slot.UploadId)}/renew";
                using var client = CreateHttpClientWithTimeout(30);
                // The renew POST sends no body; the slot is identified only by the URL.
                using var response = await SendWithAuthRetryAsync(client, () => client.PostAsync(renewUrl, null, ct));
                var body = await response.Content.ReadAsStringAsync(ct);

                // Any non-success status ends renewal, and the null result tells the uploader that
                // no new lease is available.
                if (!response.IsSuccessStatusCode)
                {
                    logger.LogWarning("{Method}: could not renew upload slot {UploadId} for issue {IssueId} -- HTTP {Status}: {Body}",
                        nameof(UploadIssueAttachmentViaBlobAsync), slot.UploadId, issueId, (int)response.StatusCode, body);
                    return null;
                }

                var renewed = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueUploadSlotResponse>(body);
                // Only SasUri is checked here; the blob name is checked separately next.
                if (renewed == null || string.IsNullOrWhiteSpace(renewed.SasUri))
                {
                    logger.LogWarning("{Method}: renew returned no usable SAS for slot {UploadId}",
                        nameof(UploadIssueAttachmentViaBlobAsync), slot.UploadId);
                    return null;
                }
                // Blocks staged so far belong to the original blob, so a lease for another blob is
                // not handed back even though its SAS may be valid.
                if (!string.Equals(renewed.BlobName, slot.BlobName, System.StringComparison.Ordinal))
                {
                    logger.LogError("{Method}: renew returned a DIFFERENT blob name for slot {UploadId} ({Old} -> {New}); refusing to continue",
                        nameof(UploadIssueAttachmentViaBlobAsync), slot.UploadId, slot.BlobName, renewed.BlobName);
                    return null;
                }

                // The lease uses only the renewed URI, expiry and server time; any other fields in
                // the renewal body are ignored.
                return new AlveTro.Common.Models.DTO.BlobSasLease(
                    new System.Uri(renewed.SasUri), renewed.ExpiresAtUtc, renewed.ServerUtcNow);
            }
            catch (System.Exception ex) when (ex is not System.OperationCanceledException)
            {
                // Every failure except cancellation, including unparseable JSON or a bad URI, is
                // logged and turned into a null lease; cancellation propagates to the uploader.
                logger.LogWarning(ex, "{Method}: renewing upload slot {UploadId} failed", nameof(UploadIssueAttachmentViaBlobAsync), slot.UploadId);
                return null;
            }
        }

        /// <summary>
        /// TransportFailure and any kind not listed here both map to BLOB_UPLOAD_FAILED, so callers
        /// cannot tell them apart by code alone.
        /// </summary>
        private static string ErrorCodeFor(AlveTro.Common.Models.DTO.BlobUploadFailureKind kind) => kind switch
        {
            AlveTro.Common.Models.DTO.BlobUploadFailureKind.Cancelled => "CANCELLED",
            AlveTro.Common.Models.DTO.BlobUploadFailureKind.SasDenied => "SAS_DENIED",
            AlveTro.Common.Models.DTO.BlobUploadFailureKind.TransportFailure => "BLOB_UPLOAD_FAILED",
            AlveTro.Common.Models.DTO.BlobUploadFailureKind.ChecksumMismatch => "CHECKSUM_MISMATCH",
            AlveTro.Common.Models.DTO.BlobUploadFailureKind.LengthMismatch => "LENGTH_MISMATCH",
            _ => "BLOB_UPLOAD_FAILED",
        };

        private static string MessageFor(AlveTro.Common.Models.DTO.BlobUploadOutcome outcome, string fileName)
        {
            // With an Azure status, the text reads for example "Cloud storage rejected the upload
            // (HTTP 403 AuthorizationFailure). ..."; without one, the outcome's own message or a
            // generic sentence is used.
            var detail = outcome.AzureStatus.HasValue
                ? $"Cloud storage rejected the upload (HTTP {outcome.AzureStatus} {outcome.AzureErrorCode}). {outcome.ErrorMessage}"
                : outcome.ErrorMessage ?? "The upload to cloud storage failed.";

            // The resume hint is added only when the failure is resumable and some bytes actually
            // went up. Example: 52428800 bytes transferred gives "is 50.0 MB uploaded — trying
            // again will continue from there".
            if (!outcome.IsResumable || outcome.BytesTransferred <= 0) return detail;

            // Tell the user that trying again continues the upload rather than restarting it.
            return $"{detail} \"{fileName}\" is {outcome.BytesTransferred / 1048576.0:N1} MB uploaded — trying again will continue from there rather than starting over.";
        }

        /// <summary>
        /// Takes no cancellation token, so each try is bounded only by the client's own timeout. A
        /// response whose status IsWorthRetrying rejects is returned at once, and the caller then
        /// owns and disposes it.
        /// </summary>
        private async Task<HttpResponseMessage> GetWithShortRetriesAsync(System.Net.Http.HttpClient client, string url)
        {
            // Brief retry loop around the direct-upload target lookup. The retry decision
            // lives in UploadPathDecider; here we just apply it.
            HttpResponseMessage last = null;

            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (attempt > 0)
                {
                    // The previous retryable response is disposed before the pause because it is
                    // about to be replaced; after a transport failure it is already null.
                    last?.Dispose();
                    await Task.Delay(System.TimeSpan.FromSeconds(attempt == 1 ? 2 : 6));
                }

                try
                {
                    last = await client.GetAsync(url);
                    if (!AlveTro.Common.Services.Blob.UploadPathDecider.IsWorthRetrying(last.StatusCode))
                        return last;
                }
                catch (System.Exception ex) when (ex is HttpRequestException or System.Threading.Tasks.TaskCanceledException)
                {
                    // Transport failure -- retryable on the next loop iteration.
                    if (attempt == 2) throw;
                    // Transport failures on the first two attempts are only logged; the one on the
                    // third attempt is rethrown to the caller unchanged.
                    logger.LogWarning(ex, "GET {Url} failed (attempt {Attempt}); retrying", url, attempt + 1);
                    last = null;
                }
            }

            // After three retryable statuses, the third response is returned undisposed, so the
            // caller sees that failing status and body.
            return last ?? await client.GetAsync(url);
        }

        /// <summary>
        /// Upload to the blob location the server names for the issue, then register the
        /// blob with the server. A server without the upload-target route gets the file
        /// through the older multipart upload instead.
        /// </summary>
        private async Task<AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse> UploadViaLegacyTargetAsync(
            string baseUrl, int issueId, string filePath, string fileName, string description, System.IProgress<double> uploadProgress, bool replacePriorByDescription = false, bool isBackup = false)
        {
            // The file name is escaped because it travels in the query string.
            string targetUrl = $"{baseUrl}/api/issues/{issueId}/upload-target?fileName={System.Uri.EscapeDataString(fileName)}";

            using (var targetClient = CreateHttpClientWithTimeout(15))
            {
                // The token is attached once before the retries, so all three GETs send the same
                // token.
                await AttachBearerTokenAsync(targetClient);

                // Brief retry loop. A transient timeout or network blip otherwise surfaces
                // as an error for what would have succeeded a second later.
                HttpResponseMessage targetResponse = await GetWithShortRetriesAsync(targetClient, targetUrl);

                // This using disposes whichever response was returned, failing ones included, when
                // the method leaves the block.
                using (targetResponse)
                {
                    if (!targetResponse.IsSuccessStatusCode)
                    {
                        var errorJson = await targetResponse.Content.ReadAsStringAsync();

                        IssueDraftErrorResponse parsedError = null;
                        try { parsedError = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueDraftErrorResponse>(errorJson); }
                        catch { /* body is not the documented error shape */ }

                        // A 404 with no structured error code means the route itself is
                        // absent: an OLDER server that still expects the file in the
                        // request body. A 404 that carries an error code must NOT trigger
                        // this fallback.
                        if (targetResponse.StatusCode == HttpStatusCode.NotFound && string.IsNullOrWhiteSpace(parsedError?.ErrorCode))
                        {
                            logger.LogWarning(
                                "{Method}: upload-target not found for issue {IssueId} — server predates the blob path, using legacy multipart",
                                nameof(UploadIssueAttachmentViaBlobAsync), issueId);
                            // Only the issue, path, description and progress reporter are passed
                            // to the multipart upload.
                            return await UploadIssueAttachmentAsync(issueId, filePath, description, uploadProgress);
                        }

                        logger.LogError(
                            "{Method}: upload-target failed for issue {IssueId} -- HTTP {StatusCode}: {Body}",
                            nameof(UploadIssueAttachmentViaBlobAsync), issueId, (int)targetResponse.StatusCode, errorJson);

                        // Surface the server's own rejection text rather than a generic message.
                        return new AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse
                        {
                            ErrorCode = "TARGET_FAILED",
                            ErrorMessage = HasContent(parsedError) && !string.IsNullOrWhiteSpace(parsedError.Message)
                                ? parsedError.Message
                                : $"The server could not provide an upload location (HTTP {(int)targetResponse.StatusCode}). {errorJson}".Trim()
                        };
                    }

                    var targetJson = await targetResponse.Content.ReadAsStringAsync();
                    // A success body that is not valid JSON throws out of this method; only a
                    // literal null body reaches the PARSE_ERROR response below.
                    var uploadTarget = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueUploadTargetResponse>(targetJson);

                    if (uploadTarget == null)
                    {
                        return new AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse { ErrorCode = "PARSE_ERROR", ErrorMessage = "Failed to parse upload target response" };
                    }

                    logger.LogInformation(
                        "{Method}: Upload target for issue {IssueId}: Account={Account}, Container={Container}, Prefix={Prefix}, SharedContainer={Shared}, MaxMultipart={MaxMultipart}",
                        nameof(UploadIssueAttachmentViaBlobAsync), issueId, uploadTarget.AccountName, uploadTarget.ContainerName, uploadTarget.BlobPrefix, uploadTarget.FallbackToIssueAttachments, uploadTarget.MaxLegacyMultipartBytes);

                    // Remember the server's limit for the legacy multipart upload.
                    if (uploadTarget.MaxLegacyMultipartBytes > 0)
                    {
                        // The value is kept in a field shared by the class; zero or a negative
                        // value leaves the previously recorded limit unchanged.
                        serverLegacyUploadMaxBytes = uploadTarget.MaxLegacyMultipartBytes;
                    }

                    if (uploadTarget.FallbackToIssueAttachments)
                    {
                        logger.LogInformation(
                            "{Method}: Issue {IssueId} has no store-specific container; uploading to the shared container {Container}",
                            nameof(UploadIssueAttachmentViaBlobAsync), issueId, uploadTarget.ContainerName);
                    }

                    var fileInfo = new System.IO.FileInfo(filePath);
                    // No separator is inserted, e.g. prefix "issues/42/" and "a.pdf" give
                    // "issues/42/a.pdf".
                    string blobName = uploadTarget.BlobPrefix + fileName;

                    try
                    {
                        // The exact account+container token: the container SAS the server
                        // issues is valid for this container only and never for the
                        // account, so an account-wide token cannot do this upload.
                        var blobAccess = rootServiceProvider.GetRequiredService<AlveTro.Common.Services.IBlobAccessService>();
                        // One minute per 3 MiB, with a floor of five minutes: 31457280 bytes gives
                        // 10 minutes, while 6291456 bytes gives 2 and is raised to 5.
                        var uploadTimeout = TimeSpan.FromMinutes(Math.Max(5, fileInfo.Length / (3.0 * 1024 * 1024)));
                        // The account, container and "wd" triple given here is the same one passed
                        // to InvalidateToken below, so a 403 clears exactly the token used for
                        // this upload.
                        var containerClient = await blobAccess.GetContainerClientAsync(
                            uploadTarget.AccountName, uploadTarget.ContainerName,
                            "wd", uploadTimeout);
                        var blobClient = containerClient.GetBlobClient(blobName);

                        logger.LogInformation(
                            "{Method}: Uploading {FileName} ({Size:N0} bytes) directly to blob {BlobName} for issue {IssueId}",
                            nameof(UploadIssueAttachmentViaBlobAsync), fileName, fileInfo.Length, blobName, issueId);

                        using var fileStream = System.IO.File.OpenRead(filePath);
                        var uploadOptions = new Azure.Storage.Blobs.Models.BlobUploadOptions();

                        if (uploadProgress != null)
                        {
                            // Bytes are turned into a percentage of the file length, e.g. 26214400
                            // of 104857600 gives 25; an empty file reports nothing, which avoids
                            // dividing by zero.
                            uploadOptions.ProgressHandler = new Progress<long>(bytesTransferred =>
                            {
                                if (fileInfo.Length > 0)
                                    uploadProgress.Report((bytesTransferred / (double)fileInfo.Length) * 100.0);
                            });
                        }

                        // No cancellation token is passed, so this upload is bounded only by the
                        // timeout given to the container client.
                        await blobClient.UploadAsync(fileStream, uploadOptions);

                        logger.LogInformation(
                            "{Method}: Blob upload complete for {BlobName}",
                            nameof(UploadIssueAttachmentViaBlobAsync), blobName);
                    }
                    catch (Azure.RequestFailedException azEx)
                    {
                        logger.LogError(azEx,
                            "{Method}: Blob upload failed for issue {IssueId} — Azure {Status} {ErrorCode}",
                            nameof(UploadIssueAttachmentViaBlobAsync), issueId, azEx.Status, azEx.ErrorCode);

                        // The container SAS may have been revoked or rotated since it was
                        // fetched; drop the cached token so the next attempt re-requests
                        // rather than reusing a known-bad one.
                        if (azEx.Status == 403)
                        {
                            // Any RequestFailedException raised in the try reaches this catch,
                            // including one from fetching the container client, and a 403
                            // invalidates the cached token in either case.
                            var staleAccess = rootServiceProvider.GetRequiredService<AlveTro.Common.Services.IBlobAccessService>();
                            staleAccess.InvalidateToken(uploadTarget.AccountName, uploadTarget.ContainerName, "wd");
                        }

                        return new AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse
                        {
                            ErrorCode = "BLOB_UPLOAD_FAILED",
                            ErrorMessage = $"Cloud storage rejected the upload (HTTP {azEx.Status} {azEx.ErrorCode}). {azEx.Message}",
                            BlobName = blobName
                        };
                    }
                    catch (Exception uploadEx)
                    {
                        // Everything else, such as a file that cannot be opened or a timeout, is
                        // reported as BLOB_UPLOAD_FAILED with the blob name, and registration is
                        // skipped.
                        logger.LogError(uploadEx,
                            "{Method}: Blob upload failed for issue {IssueId}",
                            nameof(UploadIssueAttachmentViaBlobAsync), issueId);

                        return new AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse
                        {
                            ErrorCode = "BLOB_UPLOAD_FAILED",
                            ErrorMessage = $"The upload to cloud storage failed: {uploadEx.Message}",
                            BlobName = blobName
                        };
                    }

                    // Registration runs outside the upload try blocks, so an exception thrown
                    // while registering propagates to the caller instead of becoming an error
                    // response.
                    var registered = await RegisterBlobAsync(
                        baseUrl, issueId, blobName, fileName, description, fileInfo.Length, replacePriorByDescription, isBackup);

                    return registered;
                }
            }
        }

        /// <summary>
        /// Shared final step of both upload paths: tells the server that the blob exists and what
        /// it is, and maps the server's answer into an IssueAttachmentUploadResponse.
        /// </summary>
        private async Task<AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse> RegisterBlobAsync(
            string baseUrl, int issueId, string blobName, string fileName, string description, long fileLength, bool replacePriorByDescription = false, bool isBackup = false)
        {
            var registerRequest = new RegisterBlobAttachmentRequest
            {
                BlobName = blobName,
                FileName = fileName,
                Description = description,
                FileSizeBytes = fileLength,
                ReplacePriorByDescription = replacePriorByDescription,
                IsBackup = isBackup
            };

            string registerUrl = $"{baseUrl}/api/issues/{issueId}/attachments/register";
            var registerJson = JsonConvert.SerializeObject(registerRequest);
            using (var content = new StringContent(registerJson, Encoding.UTF8, "application/json"))
            {
                using (var client = CreateHttpClientWithTimeout(30))
                {
                    // No cancellation token is passed, so registration cannot be cancelled once it
                    // has started.
                    var response = await SendWithAuthRetryAsync(client, () => client.PostAsync(registerUrl, content));

                    using (response)
                    {
                        var responseJson = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            logger.LogInformation(
                                "{Method}: Attachment registered for issue {IssueId}: {Body}",
                                nameof(UploadIssueAttachmentViaBlobAsync), issueId, responseJson);

                            // A literal null body becomes PARSE_ERROR; a malformed body throws,
                            // because this branch has no try around the parse.
                            var registered = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse>(responseJson)
                                ?? new AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse { ErrorCode = "PARSE_ERROR", ErrorMessage = "Failed to parse response" };
                            return registered;
                        }

                        // At this point the blob is already stored, and each response below
                        // carries its name, so the caller can refer to the uploaded file.
                        logger.LogError(
                            "{Method}: Registration failed for issue {IssueId} after a successful upload of {BlobName} -- HTTP {StatusCode}: {Body}",
                            nameof(UploadIssueAttachmentViaBlobAsync), issueId, blobName, (int)response.StatusCode, responseJson);

                        // Surface the server's own explanation for the rejection, so the
                        // calling UI can show more than a generic error.
                        try
                        {
                            // The server's ErrorCode and Message are passed through unchanged, but
                            // only when HasContent accepts the parsed error.
                            var errorDto = JsonConvert.DeserializeObject<AlveTro.Common.Models.DTO.IssueDraftErrorResponse>(responseJson);
                            if (HasContent(errorDto))
                            {
                                return new AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse
                                {
                                    ErrorCode = errorDto.ErrorCode,
                                    ErrorMessage = errorDto.Message,
                                    BlobName = blobName
                                };
                            }
                        }
                        catch
                        {
                            // Body was not the documented error shape; fall through to below.
                        }

                        // This is the last resort when the body is not a usable error: the raw
                        // status and body become the message under HTTP_ERROR.
                        return new AlveTro.Common.Models.DTO.IssueAttachmentUploadResponse
                        {
                            ErrorCode = "HTTP_ERROR",
                            ErrorMessage = $"Server returned {(int)response.StatusCode}: {responseJson}",
                            BlobName = blobName
                        };
                    }
                }
            }
        }
    }
}
