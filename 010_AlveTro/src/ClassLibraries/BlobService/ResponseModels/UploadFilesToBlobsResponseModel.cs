/*
 * Timed result of uploading files from a local path into a container subfolder, where the longer
 * constructor chains to the short one and adds the search pattern, search option and
 * delete-existing flag, and FilesTransferedCount is read live from the collected per-file results.
 */
namespace AlveTro.ClassLibraries.BlobService.ResponseModels;
public class UploadFilesToBlobsResponseModel : BaseResponseModel
{
    /// <summary>
    /// Used on its own, this constructor leaves SearchPattern null and SearchOption at
    /// TopDirectoryOnly, its zero value.
    /// </summary>
    public UploadFilesToBlobsResponseModel(string localPath, string containerName, string subFolder)
    {
        LocalPath = localPath;
        ContainerName = containerName;
        SubFolder = subFolder;
    }

    public UploadFilesToBlobsResponseModel(string localPath, string searchPattern, SearchOption searchOption,
        bool deleteExisitngFiles, string containerName, string subFolder) :
        this(localPath, containerName, subFolder)
    {
        SearchPattern = searchPattern;
        SearchOption = searchOption;
        DeleteExisitngFiles = deleteExisitngFiles;
        FileTransferResults = [];
    }

    public string ContainerName { get; }

    public bool DeleteExisitngFiles { get; }

    public int FilesTransferedCount => FileTransferResults.Count;

    public List<UploadFileTransferResult> FileTransferResults { get; set; } = [];

    public string LocalPath { get; }

    public SearchOption SearchOption { get; }

    public string SearchPattern { get; }

    public string SubFolder { get; }
}
