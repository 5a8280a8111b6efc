/*
 * Timed result of downloading one blob to a local path, recording the blob client and the name of
 * the file written.
 */
using Azure.Storage.Blobs;

namespace AlveTro.ClassLibraries.BlobService.ResponseModels;
public class DownloadFileTransferResult(BlobClient blobClient, string localPath) : BaseResponseModel
{
    public BlobClient BlobClient { get; } = blobClient;

    public string DownloadedFileName { get; set; } = string.Empty;

    public string LocalPath { get; } = localPath;
}
