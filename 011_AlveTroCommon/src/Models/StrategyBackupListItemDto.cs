/*
 * Backup entry shown in a list, with a human-readable size computed from the byte count.
 */
using System;

namespace AlveTro.Common.Models
{
    /// <summary>
    /// DTO for displaying backup list items in the UI
    /// </summary>
    public class StrategyBackupListItemDto
    {
        public int Id { get; set; }
        public string StoreNumber { get; set; } = "";
        public DateTime BackupDate { get; set; }
        public string BackupType { get; set; } = "";
        public string TriggerSource { get; set; } = "";
        public long FileSizeBytes { get; set; }
        public string FormattedSize
        {
            get
            {
                // Example: 1536 bytes gives "1.5 KB" and 1048576 gives "1.0 MB", using 1024-based
                // units with one decimal. Negative sizes fall into the bytes branch.
                if (FileSizeBytes < 1024)
                    return $"{FileSizeBytes} B";
                else if (FileSizeBytes < 1048576)
                    return $"{FileSizeBytes / 1024.0:F1} KB";
                else
                    return $"{FileSizeBytes / 1048576.0:F1} MB";
            }
        }
        public string BackupVersion { get; set; } = "";
    }
}
