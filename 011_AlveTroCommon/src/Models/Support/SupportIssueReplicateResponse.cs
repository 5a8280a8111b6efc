/*
 * Issue data returned for replication. Each attachment carries a download URL, a size label and a
 * classification that ClassifyByFileName can derive from the file name.
 */
namespace AlveTro.Common.Models.Support
{
    public class SupportIssueReplicateResponse
    {
        public int IssueId { get; set; }
        public string PublicId { get; set; } = "";
        public string Title { get; set; } = "";
        public string Status { get; set; } = "";
        public string StoreNumber { get; set; } = "";
        public string VendorName { get; set; } = "";
        public List<SupportIssueAttachmentDownload> Attachments { get; set; } = [];
    }

    public class SupportIssueAttachmentDownload
    {
        public int AttachmentId { get; set; }
        public string FileName { get; set; } = "";
        public long FileSizeBytes { get; set; }
        public DateTime CreateDate { get; set; }
        public string DownloadUrl { get; set; } = "";
        public IssueAttachmentClassification Classification { get; set; }

        /// <summary>
        /// Four 1024-based tiers, with GB shown to two decimals.
        /// </summary>
        public string SizeDisplay => FileSizeBytes switch
        {
            < 1024 => $"{FileSizeBytes} B",
            < 1024 * 1024 => $"{FileSizeBytes / 1024.0:F1} KB",
            < 1024 * 1024 * 1024 => $"{FileSizeBytes / (1024.0 * 1024):F1} MB",
            _ => $"{FileSizeBytes / (1024.0 * 1024 * 1024):F2} GB"
        };

        /// <summary>
        /// Checks the lower-cased name in order, and the log test must come first. Any .log file,
        /// or a .zip whose name contains "log" anywhere, is LogFile, so "catalog.zip" counts as a
        /// log. Other .zip files and all .bak files are DatabaseBackup, and everything else is
        /// Other.
        /// </summary>
        public static IssueAttachmentClassification ClassifyByFileName(string fileName)
        {
            var lower = fileName.ToLowerInvariant();

            if (lower.EndsWith(".log") || (lower.EndsWith(".zip") && lower.Contains("log")))
                return IssueAttachmentClassification.LogFile;

            if (lower.EndsWith(".bak") || lower.EndsWith(".zip"))
                return IssueAttachmentClassification.DatabaseBackup;

            return IssueAttachmentClassification.Other;
        }
    }
}
