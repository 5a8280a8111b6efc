/*
 * Says whether a blob transfer is an upload or a download.
 */
namespace AlveTro.Common.Enums
{
    public enum BlobTransferDirectionType
    {
        Upload,
        Download
    }
}
