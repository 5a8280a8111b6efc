/*
 * Identifies one stored database blob by account, container and blob name for a download request.
 */
namespace AlveTro.Common.Models.Support
{
    public class SupportDatabaseDownloadRequest
    {
        public string AccountName { get; set; } = "";
        public string ContainerName { get; set; } = "";
        public string BlobName { get; set; } = "";
    }
}
