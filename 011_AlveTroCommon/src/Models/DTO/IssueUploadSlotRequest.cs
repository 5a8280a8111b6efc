namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// Inputs for requesting a resumable attachment upload slot.
    /// </summary>
    public class IssueUploadSlotRequest
    {
        /// <summary>Original client filename.</summary>
        public string FileName { get; set; }

        /// <summary>Total bytes of the file.</summary>
        public long FileSizeBytes { get; set; }
    }
}
