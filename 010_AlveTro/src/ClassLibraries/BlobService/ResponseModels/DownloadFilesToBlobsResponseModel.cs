/*
 * Timed result of a batch download from one container to a local path, where each constructor
 * fills a different request shape (a single named blob, a prefix with an ETag, or a prefix with a
 * delete-existing flag) and the per-file results are collected in FileTransferResults.
 */
namespace AlveTro.ClassLibraries.BlobService.ResponseModels;
public class DownloadFilesToBlobsResponseModel : BaseResponseModel
{
    public DownloadFilesToBlobsResponseModel(string containerName, string downloadPath, string blobClientName)
    {
        ContainerName = containerName;
        DownloadPath = downloadPath;
        BlobClientName = blobClientName;
    }

    public DownloadFilesToBlobsResponseModel(string containerName, string downloadPath, string preFix, string eTag)
    {
        ContainerName = containerName;
        DownloadPath = downloadPath;
        PreFix = preFix;
        ETag = eTag;
    }

    public DownloadFilesToBlobsResponseModel(string containerName, string downloadPath,
        string preFix, bool deleteExisitngFiles)
    {
        ContainerName = containerName;
        PreFix = preFix;
        DownloadPath = downloadPath;
        DeleteExisitngFiles = deleteExisitngFiles;
    }

    /// <summary>
    /// Get-only properties that the chosen constructor does not assign stay null; for example,
    /// BlobClientName is null unless the first constructor was used.
    /// </summary>
    public string BlobClientName { get; }

    public string ContainerName { get; }

    public bool DeleteExisitngFiles { get; }

    public string DownloadPath { get; }

    public string ETag { get; }

    public List<DownloadFileTransferResult> FileTransferResults { get; set; } = [];

    public string PreFix { get; }
}
