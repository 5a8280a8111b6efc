namespace AlveTro.Common.Models.DTO
{
    public class BlobReadLinkRequest
    {
        public string ContainerName { get; set; } = ""; // e.g., "pspmastervendor"
        public string BlobName { get; set; } = "";      // blob path within the container
        /// <summary>
        /// Null falls back to the server-side default lifetime.
        /// </summary>
        public int? Hours { get; set; }                 // overrides server default if provided
    }
}
