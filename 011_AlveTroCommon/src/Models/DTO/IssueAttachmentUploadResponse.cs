using System.Linq;

namespace AlveTro.Common.Models.DTO
{
    public class IssueAttachmentUploadResponse
    {
        /// <summary>
        /// Null when the upload failed before an attachment was created.
        /// </summary>
        public int? AttachmentId { get; set; }
        public string FileName { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Blob object name relative to the container. Null for the multipart path.
        /// </summary>
        public string? BlobName { get; set; }

        /// <summary>
        /// True when the response originated from a resumable block-blob upload.
        /// </summary>
        public bool IsResumable { get; set; }

        /// <summary>
        /// Identifier correlating the resumable upload.
        /// </summary>
        public string? UploadId { get; set; }

        /// <summary>
        /// Bytes transferred by the upload.
        /// </summary>
        public long BytesTransferred { get; set; }
        /// <summary>Bytes inherited from a previous attempt.</summary>
        public long BytesResumed { get; set; }

        /// <summary>
        /// Success needs both an attachment ID and an empty error code; an ID alongside an error
        /// still counts as failure.
        /// </summary>
        public bool IsSuccess => AttachmentId.HasValue && string.IsNullOrEmpty(ErrorCode);
    }
}
