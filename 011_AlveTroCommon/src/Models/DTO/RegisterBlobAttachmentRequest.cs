namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// Body of the post-commit register-blob call, which registers an uploaded
    /// blob as an issue attachment.
    /// </summary>
    public class RegisterBlobAttachmentRequest
    {
        /// <summary>Blob name as returned by the resumable upload.</summary>
        public string BlobName { get; set; }

        /// <summary>Original client filename.</summary>
        public string FileName { get; set; }

        /// <summary>
        /// Optional description; with ReplacePriorByDescription it chooses which prior attachment
        /// is replaced.
        /// </summary>
        public string? Description { get; set; }

        /// <summary>Total committed byte count.</summary>
        public long FileSizeBytes { get; set; }

        /// <summary>
        /// Same semantics as the multipart <c>replacePriorByDescription</c> flag.
        /// </summary>
        public bool ReplacePriorByDescription { get; set; }

        /// <summary>The attachment is a database backup.</summary>
        public bool IsBackup { get; set; }
    }
}
