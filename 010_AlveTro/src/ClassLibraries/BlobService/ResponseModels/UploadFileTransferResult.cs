/*
 * Timed result of uploading one local file, naming the local file and the target blob client.
 */
namespace AlveTro.ClassLibraries.BlobService.ResponseModels;
public class UploadFileTransferResult(string blobClientName, string localFile) : BaseResponseModel
{
    public string BlobClientName { get; } = blobClientName;

    public string LocalFileName { get; } = localFile;
}
