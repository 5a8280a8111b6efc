/*
 * Returns a download URL together with the UTC time it expires.
 */
namespace AlveTro.Common.Models.Support
{
    public class SupportDatabaseDownloadResponse
    {
        public string DownloadUrl { get; set; } = "";
        public DateTime ExpiresAtUtc { get; set; }
    }
}
