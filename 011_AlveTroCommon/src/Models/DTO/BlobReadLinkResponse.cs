using System;

namespace AlveTro.Common.Models.DTO
{
    public class BlobReadLinkResponse
    {
        public string Url { get; set; } = "";           // full HTTPS URL to blob with SAS
        /// <summary>
        /// Holds the link expiry, which callers can check before reusing the URL.
        /// </summary>
        public DateTime ExpiresAtUtc { get; set; }      // when it expires
    }
}
