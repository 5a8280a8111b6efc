/*
 * Cloud backup outcome wrapping the local-file result; Success starts false, BackupDate starts at
 * DateTime.MinValue and Exception starts null.
 */
using System;

namespace AlveTro.Common.Models
{
    public class BackupDataToCloudResult
    {
        public BackupDataToLocalFileResult BackupDataToLocalFileResult { get; set; }
        public bool Success { get; set; } = false;
        public DateTime BackupDate { get; set; } = DateTime.MinValue;
        public Exception Exception { get; set; } = null;
    }
}
