/*
 * Declares one upload call that takes a resumable request, an optional progress sink and a
 * cancellation token, and returns an outcome.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using AlveTro.Common.Models.DTO;

namespace AlveTro.Common.Services.Blob;

/// <summary>
/// SAS-based, resumable PPD uploader.
/// </summary>
public interface IResumableBlobUploader
{
    Task<BlobUploadOutcome> UploadAsync(
        ResumableUploadRequest request,
        IProgress<BlobUploadProgress>? progress = null,
        CancellationToken ct = default);
}
