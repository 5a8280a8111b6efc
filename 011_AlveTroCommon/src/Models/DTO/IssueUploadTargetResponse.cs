namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// Configuration for the resumable block-blob upload path. The client uses this
    /// when <c>FallbackToIssueAttachments</c> is false.
    /// </summary>
    public class IssueUploadTargetResponse
    {
        public string? AccountName { get; set; }
        public string? ContainerName { get; set; }
        /// <summary>
        /// BlobPrefix is non-nullable while account and container may be null.
        /// </summary>
        public string BlobPrefix { get; set; }
        /// <summary>
        /// When true, the client uploads through the multipart attachment path instead.
        /// </summary>
        public bool FallbackToIssueAttachments { get; set; }
        /// <summary>
        /// Size limit for that multipart path, separate from MaxAttachmentBytes.
        /// </summary>
        public long MaxLegacyMultipartBytes { get; set; }
        public long MaxAttachmentBytes { get; set; }
    }
}
