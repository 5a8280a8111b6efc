/*
 * Uploads one local file to a named blob in the container supplied at construction. The Azure
 * SDK's cumulative byte counts are turned into ProgressReport updates for the caller, ending with
 * a Completed or Failed report.
 */
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage;
using AlveTro.Common.Enums;
using AlveTro.Common.Services;
using System.IO;

namespace AlveTro.Services;

/// <summary>
/// Low-level Blob Storage service with streaming upload and progress reporting.
/// </summary>
public class BlobStorageService
{
    private readonly BlobContainerClient _containerClient;

    public BlobStorageService(BlobContainerClient containerClient)
    {
        _containerClient = containerClient;
    }

    /// <summary>
    /// Streaming upload to Blob Storage with real-time progress reporting.
    /// Reads from a single file stream in transfers of up to 4MB.
    /// </summary>
    public async Task<bool> UploadFileAsync(
        string blobName,
        string filePath,
        IProgress<ProgressReport> progressHandler)
    {
        BlobClient client = _containerClient.GetBlobClient(blobName);
        // The size is read once before uploading so every report shares the same total; this sits
        // outside the try, so a missing file throws instead of producing a Failed report.
        long totalBytes = new FileInfo(filePath).Length;
        long bytesTransferred = 0;

        try
        {
            using var uploadFileStream = File.OpenRead(filePath);

            var uploadOptions = new BlobUploadOptions
            {
                TransferOptions = new StorageTransferOptions
                {
                    MaximumTransferSize = 4 * 1024 * 1024
                },
                ProgressHandler = new Progress<long>(transferred =>
                {
                    // The handler receives cumulative bytes, not deltas, and the captured value
                    // lets the catch report how far the upload got.
                    bytesTransferred = transferred;
                    progressHandler.Report(new ProgressReport(filePath, bytesTransferred, totalBytes, BlobTransferActionType.Inprogress));
                })
            };

            await client.UploadAsync(uploadFileStream, uploadOptions);

            // The final report uses totalBytes for both figures, so the caller always sees 100% on
            // success.
            progressHandler.Report(new ProgressReport(filePath, totalBytes, totalBytes, BlobTransferActionType.Completed));
            return true;
        }
        catch (Exception ex)
        {
            // Failures are reported through the handler with the exception attached and signalled
            // by returning false rather than by throwing.
            progressHandler.Report(new ProgressReport(filePath, bytesTransferred, totalBytes, BlobTransferActionType.Failed, ex));
            return false;
        }
    }
}
