/*
 * Timed result of a delete operation, recording the container and subfolder acted on, which kind
 * of delete ran and the blob items removed.
 */
using Azure.Storage.Blobs.Models;

namespace AlveTro.ClassLibraries.BlobService.ResponseModels;
public class DeleteItemsResponseModel : BaseResponseModel
{
    public enum DeleteTypeEnum
    {
        Container, SubFolder, OldestFiles, HistoryPattern
    }

    public string ContainerName { get; set; } = string.Empty;

    public DeleteTypeEnum DeleteType { get; set; }

    public List<BlobItem> ItemsDeleted { get; set; } = [];

    public string SubFolder { get; set; } = string.Empty;
}
