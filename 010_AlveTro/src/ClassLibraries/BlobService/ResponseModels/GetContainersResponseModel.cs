/*
 * Timed response holding the container items returned by a container listing.
 */
using Azure.Storage.Blobs.Models;

namespace AlveTro.ClassLibraries.BlobService.ResponseModels;
public class GetContainersResponseModel : BaseResponseModel
{
    public List<BlobContainerItem> BlobContainerItems { get; set; } = [];
}
