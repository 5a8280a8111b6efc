using System;

namespace AlveTro.Common.Models.DTO
{
    public class BlobSasTokenResponse
    {
        public string SasUri { get; set; } = ""; // full container URL + SAS (keep for compatibility)
        public string ContainerUri { get; set; } = ""; // explicit
        public string SasToken { get; set; } = ""; // token only
        public string AccountName { get; set; } = "";
        public string ContainerName { get; set; } = "";
        public DateTime ExpiresAtUtc { get; set; }
        /// <summary>
        /// Server clock at issue time, so clients can compare with ExpiresAtUtc without trusting
        /// their own clock.
        /// </summary>
        public DateTime ServerUtcNow { get; set; }
    }
}
