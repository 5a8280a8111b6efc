/*
 * Timed response listing the blob clients found in a container.
 */
using Azure.Storage.Blobs;

namespace AlveTro.ClassLibraries.BlobService.ResponseModels;
public class GetContainerBlobsResponseModel : BaseResponseModel
{
    public List<BlobClient> ContainerBlobs { get; set; } = [];
}
