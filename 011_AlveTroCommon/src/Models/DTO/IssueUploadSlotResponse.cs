using System;

namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// SAS for the issue attachment upload path, paired with the server-side blob name.
    /// </summary>
    public class IssueUploadSlotResponse
    {
        /// <summary>
        /// Identifier that correlates this slot with later upload responses.
        /// </summary>
        public string UploadId { get; set; }
        public string AccountName { get; set; }
        public string ContainerName { get; set; }

        /// <summary>
        /// Relative blob name within the container.
        /// </summary>
        public string BlobName { get; set; }

        /// <summary>
        /// Kept as a string here; the client turns it into a Uri for the upload request.
        /// </summary>
        public string SasUri { get; set; }
        public DateTime ExpiresAtUtc { get; set; }
        /// <summary>
        /// Server clock at issue, letting the client measure expiry against server time rather than
        /// its own clock.
        /// </summary>
        public DateTime ServerUtcNow { get; set; }

        /// <summary>
        /// Block size the client should use when splitting the file.
        /// </summary>
        public long RecommendedBlockSizeBytes { get; set; }
        public string UploadTag { get; set; }
        public string BlockIdFormat { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// Upper limit on attachment size the client should check before uploading.
        /// </summary>
        public long MaxAttachmentBytes { get; set; }
    }
}
