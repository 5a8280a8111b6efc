/*
 * Describes one uploaded support database blob, with its storage location, size, upload date and
 * source details, and formats the size for display.
 */
namespace AlveTro.Common.Models.Support
{
    public class SupportDatabaseInfo
    {
        public string BlobName { get; set; } = "";
        public string FileName { get; set; } = "";
        public long SizeBytes { get; set; }
        public DateTime? UploadDate { get; set; }
        public string Vendor { get; set; }
        public string StoreNumber { get; set; }
        public string AppVersion { get; set; }
        public string DatabaseName { get; set; }
        public string Container { get; set; } = "";
        public string AccountName { get; set; } = "";

        public string SizeDisplay => FormatFileSize(SizeBytes);

        /// <summary>
        /// Uses 1024-based tiers: bytes under 1 KB, then KB and MB to one decimal, then GB to two,
        /// so 3221225472 bytes gives "3.00 GB".
        /// </summary>
        private static string FormatFileSize(long bytes)
        {
            if (bytes < 1024 * 1024)
                return bytes < 1024 ? $"{bytes} B" : $"{bytes / 1024.0:F1} KB";
            if (bytes < 1024 * 1024 * 1024)
                return $"{bytes / (1024.0 * 1024):F1} MB";
            return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        }
    }
}
