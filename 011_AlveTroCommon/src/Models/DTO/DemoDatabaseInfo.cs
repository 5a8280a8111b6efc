namespace AlveTro.Common.Models.DTO
{
    /// <summary>
    /// One demo database offered for download: which vendor it belongs to and where its backup
    /// blob lives. A SAS download address, when given, is used instead of the container and path.
    /// </summary>
    public class DemoDatabaseInfo
    {
        public string DatabaseKey { get; set; } = string.Empty;
        public string VendorKey { get; set; } = string.Empty;
        public string VendorName { get; set; } = string.Empty;
        public string BlobContainer { get; set; } = string.Empty;
        public string BlobPath { get; set; } = string.Empty;
        public string? SasDownloadUri { get; set; }
        public bool IsDefault { get; set; }
    }
}
